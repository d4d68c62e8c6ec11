/*
 * Handles POST exactly like PUT by passing the request to a PutMethod.
 */
namespace Dranovel.DavServer.Methods
{
    using System.Net;

    internal class PostMethod : HttpMethod
    {
        /// <summary>
        /// Static, so every POST reuses this one instance.
        /// </summary>
        private static PutMethod put = new PutMethod();

        public PostMethod()
        {
        }

        public override string Name { get; } = "POST";

        public override void Handle(HttpListenerContext context, Server server)
        {
            put.Handle(context, server);
        }
    }
}
