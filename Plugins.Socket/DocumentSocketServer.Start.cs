using System;
using System.Net;
using Finkit.ManicTime.Shared.Logging;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
    public partial class DocumentSocketServer
    {
        /// <summary>
        /// The loopback port on which the browser extensions send their messages.
        /// </summary>
        public const int ServerPort = 48089;

        /// <summary>
        /// Starts the server unless it is already listening, so the timer restarts a server that
        /// stopped; a failure is logged and tried again on the next tick.
        /// </summary>
        private void StartServer()
        {
            try
            {
                if (_server != null && _server.IsListening)
                    return;

                _server = new WebSocketServer(IPAddress.Loopback, _port, false);
                _server.AddWebSocketService<DocumentExtension>("/");
                _server.Start();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }
    }
}
