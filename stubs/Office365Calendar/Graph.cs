// Stand-in for the Office 365 calendar library: a Microsoft Graph REST client for the calendar
// calls, with the bearer token it is given. Its address comes from OFFICE365_GRAPH_URL, else the
// public Graph address.
using System.Drawing;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar.Models
{
    public class Office365CalendarData
    {
        public string Id { get; set; }
        public string Name { get; set; }
        [JsonPropertyName("hexColor")]
        public string Color { get; set; }
        [JsonPropertyName("isDefaultCalendar")]
        public bool IsDefault { get; set; }
    }

    public class Office365TimeZone
    {
        public string TimeZone { get; set; }
    }

    public class DateTimeTimeZone
    {
        public DateTime DateTime { get; set; }
        public string TimeZone { get; set; }
    }

    public class Office365Location
    {
        public string DisplayName { get; set; }
    }

    public class Office365CalendarItem
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeTimeZone Start { get; set; }
        public DateTimeTimeZone End { get; set; }
        public Office365Location Location { get; set; }
        public List<string> Categories { get; set; }
    }

    public class CalendarWithItems(Office365CalendarData calendarData, Office365CalendarItem[] items)
    {
        public Office365CalendarData CalendarData { get; } = calendarData;
        public Office365CalendarItem[] Items { get; } = items;
    }
}

namespace ManicTime.Office365Calendar
{
    public class DataAccessApi
    {
        public static string BaseAddress { get; set; } =
            Environment.GetEnvironmentVariable("OFFICE365_GRAPH_URL") ?? "https://graph.microsoft.com/v1.0/";

        private static readonly HttpClient Http = new();
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        public async Task<Office365CalendarData[]> GetCalendars(string accessToken) =>
            (await Get<Page<Office365CalendarData>>(accessToken, "me/calendars").ConfigureAwait(false)).Value;

        /// <summary>The calendar's events between the two times, recurring ones expanded, page by page.</summary>
        public async IAsyncEnumerable<Office365CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId,
            DateTime from, DateTime to, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var address = $"me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView?startDateTime={Utc(from)}&endDateTime={Utc(to)}";
            while (address != null)
            {
                var page = await Get<Page<Office365CalendarItem>>(accessToken, address).ConfigureAwait(false);
                foreach (var item in page.Value)
                {
                    yield return item;
                }
                address = page.NextLink;
            }
        }

        public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
            Get<Office365TimeZone>(accessToken, "me/mailboxSettings");

        private static string Utc(DateTime time) => Uri.EscapeDataString(time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"));

        private static async Task<T> Get<T>(string accessToken, string address)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(BaseAddress), address));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<T>(Json).ConfigureAwait(false);
        }

        private class Page<T>
        {
            public T[] Value { get; set; } = [];
            [JsonPropertyName("@odata.nextLink")]
            public string NextLink { get; set; }
        }
    }

    public record CalendarItemTimes(DateTime StartTime, DateTime EndTime);

    public static class CalendarItemService
    {
        /// <summary>
        /// The item's times in the given time zone, clipped to [from, to]; null when the item lies
        /// outside it.
        /// </summary>
        public static CalendarItemTimes GetTimes(Office365CalendarItem item, TimeZoneInfo timeZone, DateTime from, DateTime to)
        {
            var start = InZone(item.Start, timeZone);
            var end = InZone(item.End, timeZone);
            if (start >= to || end <= from)
            {
                return null;
            }
            return new CalendarItemTimes(start < from ? from : start, end > to ? to : end);
        }

        private static DateTime InZone(DateTimeTimeZone time, TimeZoneInfo timeZone) => TimeZoneInfo.ConvertTime(
            DateTime.SpecifyKind(time.DateTime, DateTimeKind.Unspecified),
            TimeZoneInfo.FindSystemTimeZoneById(time.TimeZone ?? "UTC"), timeZone);
    }

    public class Office365CalendarViewModelItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsChecked { get; set; }
        public Color CalendarColor { get; set; }
    }

    public static class Office365DefaultCalendarColor
    {
        /// <summary>The ARGB colour of a calendar that has none of its own.</summary>
        public static int Get() => unchecked((int)0xFF3A96DD);
    }
}
