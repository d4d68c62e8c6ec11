namespace Dranovel.DavServer.Methods
{
    using System.Collections.Generic;
    using System.Net;

    /// <summary>
    /// Handles MOVE through the shared Deploy routine. The false argument sets it apart from
    /// copying.
    /// </summary>
    internal class MoveMethod : HttpMethod
    {
        public MoveMethod()
        {
        }

        public override string Name { get; } = "MOVE";

        public override void Handle(HttpListenerContext context, Server server)
        {
            if (server.ReadOnly == true)
            {
                Server.SetForbiddenStatus(context);
                return;
            }

            var faileds = new List<string>();

            // Deploy fills faileds with the paths it could not move, and CreateXml reports them in
            // the response.
            Deploy(context, server, false, ref faileds);
            CreateXml(context, faileds);
        }
    }
}
