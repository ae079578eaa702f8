using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Acrobat;
using Plugins.CustomTitle;
using Plugins.Socket;
using WebSocketSharp;
using Xunit;

namespace Tests;

/// <summary>
/// The three document trackers, loaded once: the socket server listens on its fixed port for the
/// life of the process.
/// </summary>
public sealed class DocumentTrackersFixture : IDisposable
{
    public TestHost Host { get; } = new(typeof(CustomTitlePlugin).Assembly, typeof(AcrobatRetreiver).Assembly,
        typeof(SocketDocumentRetreiver).Assembly);

    public void Dispose() => Host.Dispose();
}

public class DocumentTrackerTests(DocumentTrackersFixture fixture) : IClassFixture<DocumentTrackersFixture>
{
    private readonly TestHost host = fixture.Host;

    [Fact]
    public void Parts_RegisterRetrieversInCallOrder_AndStatusProvider()
    {
        // Retrievers are asked in registration order, so Acrobat is tried before the socket and
        // the custom title comes last.
        Assert.Equal(new[] { typeof(AcrobatRetreiver), typeof(SocketDocumentRetreiver), typeof(CustomTitleRetreiver) },
            host.Loader.DocumentRetreivers.Select(r => r.GetType()));
        Assert.IsType<SocketStatusProvider>(Assert.Single(host.Loader.StatusProviders));
    }

    [Fact]
    public void Acrobat_GivesNoDocument_ForOtherProcess_NorWithoutCom()
    {
        Assert.Null(host.Loader.GetDocument(new ApplicationInfo { ProcessName = "notepad", WindowTitle = "a.pdf" }));
        // Even a matching Acrobat process gives no document when COM is unavailable.
        Assert.Null(host.Loader.GetDocument(new ApplicationInfo { ProcessName = "acrord32", WindowTitle = "a.pdf" }));
    }

    [Fact]
    public void Socket_KeepsBrowserMessages_ForDocumentsAndStatus()
    {
        DocumentInfo Document(string name, int id) => host.Loader.GetDocument(new ApplicationInfo { ProcessName = name, ProcessId = id });
        // On .NET the library's server closes a connection whose messages arrive while it is still
        // opening it (it calls Delegate.BeginInvoke there), so the client then connects again.
        for (var attempt = 0; attempt < 5 && Document("x", 4444) == null; attempt++)
        {
            using var client = new WebSocket($"ws://127.0.0.1:{DocumentSocketServer.ServerPort}/");
            client.Connect();
            client.Send("{\"ProcessId\":4242,\"ProcessName\":\"chrome\",\"Url\":\"https://example.org/a/page\",\"Title\":\"Page\",\"IsPrivate\":true}");
            // This message has no ProcessId, so the lookups below find it by process name,
            // whatever id they pass.
            client.Send("{\"ProcessName\":\"Firefox\",\"Url\":\"https://mozilla.org/\",\"IsPrivate\":false}");
            client.Send("{\"ProcessId\":4343,\"DocumentType\":\"FilePath\",\"Document\":\"/home/user/report.pdf\"}");
            client.Send("{\"ProcessId\":4444,\"DocumentType\":\"Email\",\"Document\":\"inbox\"}");
            // Also stops waiting once the server has closed the connection, so the next attempt
            // starts at once.
            TestHost.WaitFor(() => Document("x", 4444) != null || client.ReadyState != WebSocketState.Open);
        }

        var url = Document("chrome", 4242);
        Assert.Equal(("example.org", "https://example.org/a/page", "Url", "Page"),
            (url.DocumentGroupName, url.DocumentName, url.DocumentType, url.Title));
        Assert.Equal("mozilla.org", Document("m1_browser", 1).DocumentGroupName);
        // For a FilePath document the group is the file name alone.
        Assert.Equal(("report.pdf", "/home/user/report.pdf"), (Document("x", 4343).DocumentGroupName, Document("x", 4343).DocumentName));
        Assert.Equal(("inbox", "Email"), (Document("x", 4444).DocumentGroupName, Document("x", 4444).DocumentType));
        // No message names notepad, and the other retrievers give nothing for it either.
        Assert.Null(Document("notepad", 1));

        ApplicationStatus? Status(string name, int id) => host.Loader.GetStatus(new ActiveProcess { ProcessName = name, ProcessId = id });
        Assert.Equal(ApplicationStatus.Private, Status("chrome", 4242));
        // The message said "Firefox" and the lookup says "firefox". IsPrivate false maps to
        // Neutral.
        Assert.Equal(ApplicationStatus.Neutral, Status("firefox", 7));
        Assert.Null(Status("notepad", 1));
    }
}
