/*
 * Creates a directory for an MKCOL request and sets the status: 403 when the server is read-only
 * or creation fails, 405 for the root or an existing node, 409 when the parent is missing, and 201
 * otherwise.
 */
namespace Dranovel.DavServer.Methods
{
    using System;
    using System.Net;

    internal class MkcolMethod : HttpMethod
    {
        public MkcolMethod()
        {
        }

        public override string Name { get; } = "MKCOL";

        public override void Handle(HttpListenerContext context, Server server)
        {
            if (server.ReadOnly == true)
            {
                Server.SetForbiddenStatus(context);
                return;
            }

            var home = GetPathElements(server.Home);
            var dirs = GetPathElements(context.Request.Url);
            // An empty element list means the request names the root, which cannot be created.
            if (dirs.Count < 1)
            {
                Server.SetMethodNotAllowedStatus(context);
                return;
            }

            // The parent is the home elements plus every request element except the last.
            var parent = Combine(home, dirs.GetRange(0, dirs.Count - 1));
            if (server.Bridge.GetNode(parent) == null)
            {
                Server.SetConflictStatus(context);
                return;
            }

            var path = Combine(home, GetPathElements(Uri.UnescapeDataString(context.Request.Url.AbsolutePath)));

            if (server.Bridge.GetNode(path) != null)
            {
                Server.SetMethodNotAllowedStatus(context);
                return;
            }

            if (server.Bridge.CreateDirectory(path) == false)
            {
                Server.SetForbiddenStatus(context);
                return;
            }

            Server.SetCreatedStatus(context);
        }
    }
}
