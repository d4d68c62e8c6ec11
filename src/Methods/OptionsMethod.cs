/*
 * Answers OPTIONS with 200. It advertises DAV class 1 and lists the accepted methods in the Allow
 * header.
 */
namespace Dranovel.DavServer.Methods
{
    using System.Net;

    internal class OptionsMethod : HttpMethod
    {
        public OptionsMethod()
        {
        }

        public override string Name { get; } = "OPTIONS";

        public override void Handle(HttpListenerContext context, Server server)
        {
            Server.SetOkStatus(context);

            // AddHeader appends this value to the response headers.
            context.Response.AddHeader("DAV", "1");
            context.Response.Headers[HttpResponseHeader.Allow] = "OPTIONS,PROPFIND,PROPPATCH,MKCOL,GET,HEAD,POST,DELETE,PUT,COPY,MOVE,LOCK,UNLOCK";
        }
    }
}
