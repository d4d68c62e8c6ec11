/*
 * Handles GET by reusing HEAD's header logic to find the file and set length, type and ETag, then
 * streaming the file's content into the response. A missing file gives 404, a null stream 204, and
 * any exception while opening or copying 500. The stream is closed in every case.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Dranovel.DavServer.Methods
{
	internal class GetMethod : HttpMethod
	{
		public override string Name { get; } = "GET";

		private static HeadMethod Head { get; } = new HeadMethod();

		public override void Handle(System.Net.HttpListenerContext context, Server server)
		{
			var file = GetMethod.Head.SetHeader(context, server);
			if (file == null)
			{
				Server.SetNotFoundStatus(context);
				return;
			}

			var stream = default(Stream);
			try
			{
				stream = file.GetStream();
				if (stream == null)
				{
					Server.SetNoContentStatus(context);
					return;
				}
				else
				{
					// The status goes out with the headers when the body starts, so it is set first.
					Server.SetOkStatus(context);
					stream.CopyTo(context.Response.OutputStream);
				}
			}
			catch
			{
				Server.SetInternalServerErrorStatus(context);
				return;
			}
			finally {
				if (stream != null)
				{
					stream.Close();
				}
			}
		}
	}
}
