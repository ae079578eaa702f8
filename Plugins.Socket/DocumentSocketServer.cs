/*
 * Receives browser reports over a WebSocket and answers, per process, which document is active and
 * whether browsing is private. DocumentExtension deserializes each JSON message and stores it in a
 * static cache, keyed by process id when present and otherwise by lowercased process name.
 * GetDocument and IsPrivate look up the id first, then the name, and GetDocument fills in a
 * missing document name or group from the URL or path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using WebSocketSharp;
using WebSocketSharp.Server;
using Timer = System.Timers.Timer;

namespace Plugins.Socket
{
    public partial class DocumentSocketServer
    {
        /// <summary>
        /// Recreated by each constructor call, which drops any stored messages; written from
        /// OnMessage and read by the static lookups.
        /// </summary>
        public static LruCache<int?, BrowserMessage> DocumentCacheById { get; private set; }
        public static LruCache<string, BrowserMessage> DocumentCacheByProcessName { get; private set; }

        private int _port = ServerPort;
        private WebSocketServer _server;
       
        public DocumentSocketServer()
        {
            DocumentCacheById = new LruCache<int?, BrowserMessage>(null, TimeSpan.FromMinutes(1));
            // Repeats every 300000 ms (five minutes) and calls StartServer on each tick.
            var timer = new Timer {AutoReset = true, Interval = 60000*5};
            timer.Elapsed += Timer_Elapsed;
            timer.Start();

            DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(null, TimeSpan.FromMinutes(1));
            StartServer();
        }
        public static DocumentInfo GetDocument(string processName, int? processId)
        {
            var activeDoc = GetBrowserMessage(processName,processId);

            return activeDoc == null ? null : CreateDocumentInfo(activeDoc);
        }

        private static DocumentInfo CreateDocumentInfo(BrowserMessage browserMessage)
        {
            // A message without DocumentType is taken as a URL visit; the callee sets the type, so
            // this recursion runs only once.
            if (browserMessage.DocumentType == null) return CreateUrlDocumentInfo(browserMessage);
            var documentType = browserMessage.DocumentType;
            // A derived name is the parsed URI string for Url and Document itself for other types;
            // an unparseable URL makes the whole result null.
            var documentName = browserMessage.DocumentName ?? GetDocumentName(browserMessage.Document, documentType);
            if (documentName == null)
                return null;
            var documentGroupName = browserMessage.DocumentGroup ?? GetDocumentGroup(documentName, documentType);

            return new DocumentInfo
            {
                DocumentGroupName = documentGroupName,
                DocumentName = documentName,
                DocumentType = documentType,
                Title = browserMessage.Title
            };
        }

        private static DocumentInfo CreateUrlDocumentInfo(BrowserMessage browserMessage)
        {
            // Mutates the cached message itself, so later lookups of the same message go straight
            // to the typed path.
            browserMessage.Document = browserMessage.Url;
            browserMessage.DocumentType = "Url";
            return  CreateDocumentInfo(browserMessage);
        }

        private static string GetDocumentName(string document, string documentType)
        {
            if (documentType != "Url")
                return document;
            var uri = UriParserHelper.TryParse(document);
            if (uri == null)
                return null;
            return uri.ToString();
        }

        private static string GetDocumentGroup(string documentName, string documentType)
        {
            if (documentType != "Url" && documentType != "FilePath")
            {
                return documentName;
            }
             if (documentType=="FilePath")
             {
                 return Path.GetFileName(documentName);
             }
            var uri = UriParserHelper.TryParse(documentName);
            if (uri == null)
                return null;
            return uri.Host;
        }

        public static bool? IsPrivate(string processName, int? processId)
        {
            var activeDocBrowser = GetBrowserMessage(processName, processId);

            // Null both when no message matches and when the message left IsPrivate unset.
            return activeDocBrowser?.IsPrivate;
        }
        
        /// <summary>
        /// Keys are lowercase; each listed process name reads messages stored under firefox when no
        /// id entry matches.
        /// </summary>
        public static Dictionary<string, string> _mapProcessNames = new Dictionary<string, string>
        {
            {"firefox", "firefox"},
            {"m1_browser", "firefox"},
            {"chrome", "firefox"},
            {"m1_chrome", "firefox"},
            {"m1_opera", "firefox"},
            {"m1_brave-browser", "firefox"},
            {"m1_ghost", "firefox"},
            {"m1_vivaldi", "firefox"},
            {"m1_vivaldi-stable", "firefox"},
            {"m1_epic", "firefox"},
        };
        /// <summary>
        /// On an id miss, the lowercased name is mapped through _mapProcessNames if listed and then
        /// used as the key, so Chrome reads the firefox entry; processName must be non-null at that
        /// point.
        /// </summary>
        private static BrowserMessage GetBrowserMessage(string processName, int? processId)
        {
            var browserMessage = DocumentCacheById.GetValueOrDefault(processId);

            if (browserMessage == null)
            {
                var possibleOwnerProcess = _mapProcessNames.GetValueOrDefault(processName.ToLower());
                browserMessage = DocumentCacheByProcessName.GetValueOrDefault(possibleOwnerProcess?.ToLower() ?? processName.ToLower());
            }
            return browserMessage;
        }

        void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            StartServer();
        }
    }

    public class DocumentExtension : WebSocketBehavior
    {
        public DocumentExtension()
        {
            // Makes websocket-sharp ignore extensions the client requests in its handshake.
            IgnoreExtensions = true;
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            // Each message replaces the earlier one under the same key; the name key is lowercased
            // to match GetBrowserMessage.
            var browserMessage = Newtonsoft.Json.JsonConvert.DeserializeObject<BrowserMessage>(e.Data);

            if (browserMessage.ProcessId.HasValue)
                DocumentSocketServer.DocumentCacheById[browserMessage.ProcessId.Value] = browserMessage;
            else
                DocumentSocketServer.DocumentCacheByProcessName[browserMessage.ProcessName.ToLower()] = browserMessage;
        }

        protected override void OnOpen()
        {
        }

        protected override void OnClose(CloseEventArgs e)
        {
        }

        protected override void OnError(WebSocketSharp.ErrorEventArgs e)
        {
        }
    }
}
