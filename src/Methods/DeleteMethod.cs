/*
 * Handles DELETE: a read-only server answers 403 and the root 405. Any other path under the home
 * path goes to the bridge's Delete, and the reply is 204 whatever happened, since Delete returns
 * nothing.
 */
using System;

namespace Dranovel.DavServer.Methods
{
	internal class DeleteMethod : HttpMethod
	{
		public override string Name { get; } = "DELETE";

		public override void Handle(System.Net.HttpListenerContext context, Server server)
		{
			if (server.ReadOnly)
			{
				Server.SetForbiddenStatus(context);
				return;
			}

			var target = HttpMethod.GetPathElements(context.Request.Url);
			if (target.Count < 1)
			{
				Server.SetMethodNotAllowedStatus(context);
				return;
			}

			server.Bridge.Delete
			(
				HttpMethod.Combine
				(
					HttpMethod.GetPathElements(server.Home),
					HttpMethod.GetPathElements(Uri.UnescapeDataString(context.Request.Url.AbsolutePath))
				)
			);
			Server.SetNoContentStatus(context);
		}
	}
}
