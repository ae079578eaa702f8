// Stand-in for the Google calendar library: signs in through Google.Apis.Auth, keeps each
// timeline's token in a FileDataStore in the plug-in's content folder, keyed by the timeline key,
// and reads the calendar list and events by REST. Its address comes from GOOGLE_CALENDAR_URL,
// else the public Google Calendar address.
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Util.Store;

namespace ManicTime.GoogleCalendar;

public class GoogleCalendarListItem
{
    public string Id { get; set; }
    public string Title { get; set; }
    public int Color { get; set; }
    public bool IsChecked { get; set; }
}

public class GoogleCalendarEvent
{
    public string Id { get; set; }
    public string Summary { get; set; }
    public string Location { get; set; }
    public string Description { get; set; }
    public bool IsAllDay { get; set; }
    /// <summary>In local time; an all-day event's date at local midnight.</summary>
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
}

public class GoogleCalendarWithEvents
{
    public string Id { get; set; }
    public string Title { get; set; }
    public int Color { get; set; }
    public GoogleCalendarEvent[] CalendarEvents { get; set; }
}

public class GoogleCalendarService
{
    public static string BaseAddress { get; set; } =
        Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_URL") ?? "https://www.googleapis.com/calendar/v3/";

    private static readonly ClientSecrets Secrets = new() { ClientId = "YOUR_CLIENT_ID", ClientSecret = "YOUR_CLIENT_SECRET" };
    private static readonly string[] Scopes = ["https://www.googleapis.com/auth/calendar.readonly"];
    private static readonly HttpClient Http = new();

    private readonly FileDataStore _dataStore;
    private readonly GoogleAuthorizationCodeFlow _flow;

    public GoogleCalendarService(string contentDir)
    {
        _dataStore = new FileDataStore(contentDir, true);
        _flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
        {
            ClientSecrets = Secrets,
            Scopes = Scopes,
            DataStore = _dataStore,
        });
    }

    /// <summary>Signs in with the broker; the token is stored under the key.</summary>
    public Task<UserCredential> GetCredentialsAsync(string key, CancellationToken cancellationToken) =>
        GoogleWebAuthorizationBroker.AuthorizeAsync(Secrets, Scopes, key, cancellationToken, _dataStore);

    public async Task<GoogleCalendarListItem[]> GetCalendarList(string key)
    {
        var list = await Get(key, "users/me/calendarList").ConfigureAwait(false);
        return list.Select(c => new GoogleCalendarListItem
        {
            Id = c.GetProperty("id").GetString(),
            Title = c.GetProperty("summary").GetString(),
            Color = c.TryGetProperty("backgroundColor", out var color) ? int.Parse(color.GetString().TrimStart('#'), NumberStyles.HexNumber) : 0,
        }).ToArray();
    }

    /// <summary>
    /// The events between the two local times of the given calendars, or of every calendar of the
    /// list when none are given; recurring events come expanded.
    /// </summary>
    public async Task<GoogleCalendarWithEvents[]> GetCalendarEvents(string key, DateTime from, DateTime to, string[] calendarIds)
    {
        var calendars = (await GetCalendarList(key).ConfigureAwait(false))
            .Where(c => calendarIds == null || calendarIds.Length == 0 || calendarIds.Contains(c.Id));
        var result = new List<GoogleCalendarWithEvents>();
        foreach (var calendar in calendars)
        {
            var events = await Get(key, $"calendars/{Uri.EscapeDataString(calendar.Id)}/events?singleEvents=true" +
                $"&timeMin={Rfc3339(from)}&timeMax={Rfc3339(to)}").ConfigureAwait(false);
            result.Add(new GoogleCalendarWithEvents
            {
                Id = calendar.Id,
                Title = calendar.Title,
                Color = calendar.Color,
                CalendarEvents = events.Select(e => new GoogleCalendarEvent
                {
                    Id = e.GetProperty("id").GetString(),
                    Summary = Text(e, "summary"),
                    Location = Text(e, "location"),
                    Description = Text(e, "description"),
                    IsAllDay = e.GetProperty("start").TryGetProperty("date", out _),
                    StartTime = Time(e.GetProperty("start")),
                    EndTime = Time(e.GetProperty("end")),
                }).ToArray(),
            });
        }
        return result.ToArray();
    }

    private static string Text(JsonElement item, string name) => item.TryGetProperty(name, out var value) ? value.GetString() : null;

    private static DateTimeOffset Time(JsonElement time) => time.TryGetProperty("date", out var date)
        ? new DateTimeOffset(DateTime.ParseExact(date.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture))
        : DateTimeOffset.Parse(time.GetProperty("dateTime").GetString(), CultureInfo.InvariantCulture).ToLocalTime();

    private static string Rfc3339(DateTime time) =>
        Uri.EscapeDataString(new DateTimeOffset(time).ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture));

    /// <summary>Every item of a listing, page by page, with the stored token of the key.</summary>
    private async Task<List<JsonElement>> Get(string key, string address)
    {
        var token = await _flow.LoadTokenAsync(key, CancellationToken.None).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"No stored sign-in for the timeline {key}.");
        var accessToken = await new UserCredential(_flow, key, token).GetAccessTokenForRequestAsync().ConfigureAwait(false);
        var items = new List<JsonElement>();
        string pageToken = null;
        do
        {
            var page = address + (pageToken == null ? "" : (address.Contains('?') ? "&" : "?") + "pageToken=" + Uri.EscapeDataString(pageToken));
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(BaseAddress), page));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var listing = await response.Content.ReadFromJsonAsync<JsonElement>().ConfigureAwait(false);
            items.AddRange(listing.TryGetProperty("items", out var pageItems) ? pageItems.EnumerateArray() : []);
            pageToken = listing.TryGetProperty("nextPageToken", out var next) ? next.GetString() : null;
        }
        while (pageToken != null);
        return items;
    }
}
