/*
 * Gives the tracker documents reported over the socket: constructing it creates the
 * DocumentSocketServer and starts the listener, and GetDocument looks up the application's process
 * in the static caches.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket
{
    public class SocketDocumentRetreiver : IDocumentRetreiver
    {
        private readonly DocumentSocketServer _socketServer;

        public SocketDocumentRetreiver()
        {
            _socketServer = new DocumentSocketServer();
        }

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            return DocumentSocketServer.GetDocument(application.ProcessName, application.ProcessId);
        }
    }

   
}
