// Stand-in for the calendar services: serves the Microsoft Graph calendar calls, the Exchange Web
// Services FindItem call and the Google Calendar calls from the calendars and events of a JSON data
// file, on a loopback address. Graph and Google calls need a bearer token; EWS needs the data
// file's login and password.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;

namespace CalendarServer;

public record Recurrence(int IntervalDays, int Count);

/// <summary>An event; its times are UTC, an all-day event's from midnight to midnight.</summary>
public record CalendarEvent(string Id, string Subject, string Location, string Description, string[] Categories,
    DateTime Start, DateTime End, bool IsAllDay, Recurrence Recurrence)
{
    /// <summary>The occurrences that overlap [from, to), recurring ones expanded.</summary>
    public IEnumerable<CalendarEvent> Occurrences(DateTime from, DateTime to) =>
        Enumerable.Range(0, Recurrence?.Count ?? 1)
            .Select(i => this with
            {
                Id = i == 0 ? Id : $"{Id}_{i}",
                Start = Start.AddDays(i * (Recurrence?.IntervalDays ?? 0)),
                End = End.AddDays(i * (Recurrence?.IntervalDays ?? 0)),
            })
            .Where(e => e.Start < to && e.End > from);
}

public record Calendar(string Id, string Name, string Color, bool IsDefault, CalendarEvent[] Events);

public record CalendarData(string MailboxTimeZone, string LegacyLogin, string LegacyPassword, Calendar[] Calendars);

public static class StandInServer
{
    private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";

    public static void Main(string[] args) =>
        Create(args[0], args.Length > 1 ? args[1] : "http://127.0.0.1:5080").Run();

    public static WebApplication Create(string dataFile, string url)
    {
        var data = JsonSerializer.Deserialize<CalendarData>(File.ReadAllText(dataFile), JsonSerializerOptions.Web);
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        // Like the real services, a field without a value is left out.
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull);
        var app = builder.Build();

        var graph = app.MapGroup("/me").AddEndpointFilter(RequireBearerToken);
        graph.MapGet("/calendars", () => new
        {
            value = data.Calendars.Select(c => new { id = c.Id, name = c.Name, hexColor = c.Color, isDefaultCalendar = c.IsDefault }),
        });
        graph.MapGet("/calendars/{id}/calendarView", (string id, string startDateTime, string endDateTime) =>
            data.Calendars.FirstOrDefault(c => c.Id == id) is { } calendar
                ? Results.Ok(new
                {
                    value = Occurrences(calendar, Utc(startDateTime), Utc(endDateTime)).Select(e => new
                    {
                        id = e.Id,
                        subject = e.Subject,
                        isAllDay = e.IsAllDay,
                        start = new { dateTime = e.Start, timeZone = "UTC" },
                        end = new { dateTime = e.End, timeZone = "UTC" },
                        location = new { displayName = e.Location },
                        categories = e.Categories ?? [],
                    }),
                })
                : Results.NotFound());
        graph.MapGet("/mailboxSettings", () => new { timeZone = data.MailboxTimeZone });

        var google = app.MapGroup("/calendar/v3").AddEndpointFilter(RequireBearerToken);
        // Every calendar comes in one response with no nextPageToken, while Google splits long
        // listings into pages.
        google.MapGet("/users/me/calendarList", () => new
        {
            items = data.Calendars.Select(c => new { id = c.Id, summary = c.Name, backgroundColor = c.Color }),
        });
        // Recurring events are always expanded here. Google expands them only when
        // singleEvents=true is asked.
        google.MapGet("/calendars/{id}/events", (string id, string timeMin, string timeMax) =>
            data.Calendars.FirstOrDefault(c => c.Id == id) is { } calendar
                ? Results.Ok(new
                {
                    items = Occurrences(calendar, Utc(timeMin), Utc(timeMax)).Select(e => new
                    {
                        id = e.Id,
                        summary = e.Subject,
                        location = e.Location,
                        description = e.Description,
                        start = GoogleTime(e.Start, e.IsAllDay),
                        end = GoogleTime(e.End, e.IsAllDay),
                    }),
                })
                : Results.NotFound());

        // Every request is answered as a FindItem over the default calendars, whatever operation
        // or folder the body names.
        app.MapPost("/EWS/Exchange.asmx", async (HttpRequest request) =>
        {
            var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(data.LegacyLogin + ":" + data.LegacyPassword));
            if (request.Headers.Authorization.ToString() != expected)
            {
                return Results.Unauthorized();
            }
            var view = (await XDocument.LoadAsync(request.Body, LoadOptions.None, default))
                .Descendants().First(e => e.Name.LocalName == "CalendarView");
            var items = data.Calendars.Where(c => c.IsDefault)
                .SelectMany(c => Occurrences(c, Utc((string)view.Attribute("StartDate")), Utc((string)view.Attribute("EndDate"))))
                .Select(e => new XElement(Types + "CalendarItem",
                    new XElement(Types + "ItemId", new XAttribute("Id", e.Id)),
                    new XElement(Types + "Subject", e.Subject),
                    new XElement(Types + "Start", Iso(e.Start)),
                    new XElement(Types + "End", Iso(e.End)),
                    new XElement(Types + "IsAllDayEvent", e.IsAllDay),
                    new XElement(Types + "Location", e.Location),
                    new XElement(Types + "Categories", (e.Categories ?? []).Select(c => new XElement(Types + "String", c)))));
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/", messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
            var response = new XElement(soap + "Envelope", new XElement(soap + "Body",
                new XElement(messages + "FindItemResponse", new XElement(messages + "ResponseMessages",
                    new XElement(messages + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                        new XElement(messages + "RootFolder", new XElement(Types + "Items", items)))))));
            return Results.Text(response.ToString(), "text/xml");
        });
        return app;
    }

    /// <summary>
    /// Any non-empty bearer token is accepted, while Graph and Google also check that the token is
    /// valid.
    /// </summary>
    private static async ValueTask<object> RequireBearerToken(EndpointFilterInvocationContext context, EndpointFilterDelegate next) =>
        context.HttpContext.Request.Headers.Authorization.ToString() is var header
        && header.StartsWith("Bearer ") && header.Length > "Bearer ".Length
            ? await next(context)
            : Results.Unauthorized();

    /// <summary>An all-day event has a date, a timed one a UTC date-time.</summary>
    private static object GoogleTime(DateTime time, bool isAllDay) => isAllDay
        ? new { date = time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }
        : new { dateTime = Iso(time) };

    private static IEnumerable<CalendarEvent> Occurrences(Calendar calendar, DateTime from, DateTime to) =>
        (calendar.Events ?? []).SelectMany(e => e.Occurrences(from, to));

    private static DateTime Utc(string time) =>
        DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    private static string Iso(DateTime time) => time.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
}
