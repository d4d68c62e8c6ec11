/*
 * Handles HEAD and lends SetHeader to GET. SetHeader resolves the request path under the home path
 * and, only for a file, sets Content-Length, Content-Type and an ETag from the modification time's
 * ticks, then returns the file. Directories and missing paths return null, which both callers
 * answer with 404.
 */
using System;
using System.Net;

namespace Dranovel.DavServer.Methods
{
	internal class HeadMethod : HttpMethod
	{
		public override string Name { get; } = "HEAD";

		public override void Handle(System.Net.HttpListenerContext context, Server server)
		{
			var file = SetHeader(context, server);
			if (file == null)
			{
				Server.SetNotFoundStatus(context);
				return;
			}
			Server.SetOkStatus(context);
		}

		public IFile SetHeader(HttpListenerContext context, Server server)
		{
			var response = context.Response;

			var node = server.Bridge.GetNode
			(
				HttpMethod.Combine
				(
					HttpMethod.GetPathElements(server.Home),
					HttpMethod.GetPathElements(Uri.UnescapeDataString(context.Request.Url.AbsolutePath))
				)
			);
			if (node != null)
			{
				var file = node as IFile;
				if (file != null)
				{
					response.ContentLength64 = file.Length;
					response.ContentType = file.Type;
					response.Headers[HttpResponseHeader.ETag] = file.Modification.Ticks.ToString();
					return file;
				}
			}
			return null;
		}
	}
}
