// The start: loads the parts through the host stand-in's loader with the data folder given on the
// command line, then answers the commands read from standard input, one a line.
using System.IO;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

var dataDir = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "plugins-example-data");
using var loader = new PluginLoader(dataDir, new[]
{
    typeof(Plugins.Acrobat.AcrobatRetreiver).Assembly,
    typeof(Plugins.CustomTitle.CustomTitlePlugin).Assembly,
    typeof(Plugins.Socket.SocketDocumentRetreiver).Assembly,
});
Console.WriteLine("ready");

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (words.FirstOrDefault())
        {
            case "document":
                var document = loader.GetDocument(new ApplicationInfo
                {
                    ProcessName = words[1],
                    ProcessId = int.Parse(words[2]),
                    WindowTitle = words.Length > 3 ? words[3] : "",
                });
                Console.WriteLine(document == null
                    ? "none"
                    : $"{document.DocumentGroupName}\t{document.DocumentName}\t{document.DocumentType}");
                break;
            case "status":
                var status = loader.GetStatus(new ActiveProcess { ProcessName = words[1], ProcessId = int.Parse(words[2]) });
                Console.WriteLine(status?.ToString() ?? "none");
                break;
            case "set":
                loader.Settings.Set(words[1], string.Join(' ', words.Skip(2)));
                Console.WriteLine("ok");
                break;
            case null:
                break;
            default:
                Console.WriteLine("unknown command: " + words[0]);
                break;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine("error: " + ex.Message);
    }
}
