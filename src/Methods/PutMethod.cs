/*
 * Handles an upload by resolving the request path under the server home, checking conditions
 * through the bridge, and then storing the body. The request is refused when the server is read
 * only, when the path is empty or when an existing file is read only. A missing parent directory
 * produces a conflict.
 */
using System.Linq;
using System.IO;
using System.Net;

namespace Dranovel.DavServer.Methods
{
    internal class PutMethod : HttpMethod
    {
        public override void Handle(HttpListenerContext context, Server server)
        {
            // read only サーバの場合は拒否ステータスを応答する。
            if (server.ReadOnly)
            {
                Server.SetForbiddenStatus(context);
                return;
            }

            // ホームディレクトリ
            var home = GetPathElements(server.Home);

            // 要求パス
            var path = GetPathElements(context.Request.Url);

            // URL エンコードされた半角スペースは "+" で表現されるかもしれないので、UrlDecode() を使用しない。
            var decoded = System.Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
            var absolute = Combine(home, GetPathElements(decoded));

            // A request at the root has no element that could name a file, so there is nothing to
            // create.
            if (path.Count < 1)
            {
                Server.SetMethodNotAllowedStatus(context);
                return;
            }

            // The parent is the request path without its last element; for /a/b.txt, the node at
            // home plus a must exist.
            if (server.Bridge.GetNode(Combine(home, path.GetRange(0, path.Count - 1))) == null)
            {
                Server.SetConflictStatus(context);
                return;
            }

            var node = server.Bridge.GetNode(absolute);
            if (node is IFile)
                if (node.ReadOnly)
                {
                    Server.SetForbiddenStatus(context);
                    return;
                }

            using (var temporary = new MemoryStream())
            {
                // The body is buffered fully in memory and rewound, so CreateFile reads it from
                // the start.
                context.Request.InputStream.CopyTo(temporary);
                temporary.Position = 0;

                if (server.Bridge.CreateFile(absolute, temporary, context.Request.ContentType))
                {
                    // The node was fetched before the write, so it shows whether the file is new
                    // (created) or was replaced (no content).
                    if (!(node is IFile))
                        Server.SetCreatedStatus(context);
                    else
                        Server.SetNoContentStatus(context);
                }
                else
                    Server.SetForbiddenStatus(context);
            }
        }

        public override string Name { get; } = "PUT";
    }
}
