/*
 * Answers an unlock request without touching any lock state. It only checks that the decoded path
 * under the home directory exists, replying not found if it doesn't and no content if it does.
 */
using System.Net;

namespace Dranovel.DavServer.Methods
{
    internal class UnlockMethod : HttpMethod
    {
        public override void Handle(HttpListenerContext context, Server server)
        {
            // ホームディレクトリ
            var home = GetPathElements(server.Home);

            // URL エンコードされた半角スペースは "+" で表現されるかもしれないので、UrlDecode() を使用しない。
            var decoded = System.Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
            var absolute = Combine(home, GetPathElements(decoded));

            // A null from GetNode is the only case that fails.
            var node = server.Bridge.GetNode(absolute);
            if (node == null)
            {
                Server.SetNotFoundStatus(context);
                return;
            }

            Server.SetNoContentStatus(context);
        }

        public override string Name { get; } = "UNLOCK";
    }
}
