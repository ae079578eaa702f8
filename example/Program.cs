// The start: loads the parts through the host stand-in's loader with the data folder given on the
// command line, then answers the commands read from standard input, one a line.
using System.Globalization;
using System.IO;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

// Without an argument, data goes to a fixed folder under the temp path, so separate runs share it.
var dataDir = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "plugins-example-data");
using var loader = new PluginLoader(dataDir, new[]
{
    typeof(ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarPlugin).Assembly,
    typeof(ClientPlugins.Timelines.GoogleCalendar.GoogleCalendarPlugin).Assembly,
    typeof(ClientPlugins.Timelines.OutlookCalendar.OutlookCalendarPlugin).Assembly,
    typeof(Plugins.Acrobat.AcrobatRetreiver).Assembly,
    typeof(Plugins.CustomTitle.CustomTitlePlugin).Assembly,
    typeof(Plugins.Socket.SocketDocumentRetreiver).Assembly,
});
Console.WriteLine("ready");

string line;
while ((line = Console.ReadLine()) != null)
{
    // The line splits into at most four parts and the last keeps the rest of the line, so
    // "document chrome 12 My page" gives the title "My page".
    var words = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
    // A missing word or a bad number throws here. The error is printed and the next line is read.
    try
    {
        // An empty or blank line gives no words, so the value is null and nothing happens.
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
            case "timeline":
                var timeline = loader.LoadTimeline(File.ReadAllText(words[1]));
                foreach (var activity in loader.FetchActivities(timeline, Day(words[2]), Day(words[3])))
                {
                    Print(activity);
                }
                break;
            case "dayview":
                var dayViewTimeline = loader.LoadTimeline(File.ReadAllText(words[1]));
                // Only one timeline is loaded, and its source type picks the loader.
                foreach (var (results, error) in loader.LoadDayView([dayViewTimeline], Day(words[2]), Day(words[3])))
                {
                    Console.WriteLine(error == null ? "loaded" : "error: " + error.GetBaseException().Message);
                    foreach (var activity in results?.Values.SelectMany(r => r?.Activities ?? []) ?? [])
                    {
                        Print(activity);
                    }
                }
                break;
            case "types":
                foreach (var type in loader.Timelines.TimelineTypes.Keys.Order())
                {
                    Console.WriteLine("timeline type\t" + type);
                }
                foreach (var type in loader.Timelines.SourceTypes.Keys.Order())
                {
                    Console.WriteLine("source type\t" + type);
                }
                break;
            case "set":
                // words.Skip(2) holds at most two parts, so the value is the rest of the line
                // after the key.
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
        Console.WriteLine("error: " + ex.GetBaseException().Message);
    }
}

static DateOnly Day(string text) => DateOnly.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);

// The colour prints as six hex digits, so 255 gives #0000FF. With no group the line shows just
// "#".
static void Print(Activity activity) => Console.WriteLine(string.Join('\t',
    activity.StartTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
    activity.EndTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
    activity.DisplayName, activity.Group?.DisplayName, $"#{activity.Group?.Color:X6}", activity.IsActive ? "active" : "inactive"));
