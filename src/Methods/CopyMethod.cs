/*
 * Handles COPY: a read-only server answers 403; otherwise it runs the shared copy logic and writes
 * a multistatus body only when some paths failed.
 */
using System.Collections.Generic;

namespace Dranovel.DavServer.Methods
{
	internal class CopyMethod : HttpMethod
	{
		public override string Name { get; } = "COPY";

		public override void Handle(System.Net.HttpListenerContext context, Server server)
		{
			if (server.ReadOnly)
			{
				Server.SetForbiddenStatus(context);
				return;
			}
			var faileds = new List<string>();
			Deploy(context, server, true, ref faileds);
			HttpMethod.CreateXml(context, faileds);
		}
	}
}
