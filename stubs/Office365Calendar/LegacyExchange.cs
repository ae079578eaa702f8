// Stand-in for the legacy Exchange Web Services client: a FindItem (CalendarView) SOAP call on the
// default calendar with basic authentication. Its address comes from EXCHANGE_EWS_URL, else the
// public Exchange Online address.
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;
using Exchange365WS;

namespace Exchange365WS
{
    public class ItemIdType
    {
        public string Id { get; set; }
    }

    public class CalendarItemType
    {
        public ItemIdType ItemId { get; set; }
        public string Subject { get; set; }
        public string Location { get; set; }
        public string[] Categories { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool IsAllDayEvent { get; set; }
    }
}

namespace LegacyApi
{
    public static class ExchangeCalendarService
    {
        public static string Url { get; set; } =
            Environment.GetEnvironmentVariable("EXCHANGE_EWS_URL") ?? "https://outlook.office365.com/EWS/Exchange.asmx";

        private static readonly HttpClient Http = new();
        private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";

        /// <summary>The default calendar's items between the two local times, in UTC.</summary>
        public static CalendarItemType[] GetCalendarItems(string login, string password, DateTime from, DateTime to)
        {
            var body = $"""
                <soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/" xmlns:m="{Messages}" xmlns:t="{Types}">
                  <soap:Body>
                    <m:FindItem Traversal="Shallow">
                      <m:ItemShape><t:BaseShape>AllProperties</t:BaseShape></m:ItemShape>
                      <m:CalendarView StartDate="{Utc(from)}" EndDate="{Utc(to)}" />
                      <m:ParentFolderIds><t:DistinguishedFolderId Id="calendar" /></m:ParentFolderIds>
                    </m:FindItem>
                  </soap:Body>
                </soap:Envelope>
                """;
            using var request = new HttpRequestMessage(HttpMethod.Post, Url) { Content = new StringContent(body, Encoding.UTF8, "text/xml") };
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password)));
            using var response = Http.Send(request);
            response.EnsureSuccessStatusCode();
            var document = XDocument.Load(response.Content.ReadAsStream());
            return document.Descendants(Types + "CalendarItem").Select(item => new CalendarItemType
            {
                ItemId = new ItemIdType { Id = (string)item.Element(Types + "ItemId")?.Attribute("Id") },
                Subject = (string)item.Element(Types + "Subject"),
                Location = (string)item.Element(Types + "Location"),
                Categories = item.Element(Types + "Categories")?.Elements(Types + "String").Select(s => s.Value).ToArray(),
                Start = Time(item.Element(Types + "Start")),
                End = Time(item.Element(Types + "End")),
                IsAllDayEvent = (bool?)item.Element(Types + "IsAllDayEvent") ?? false,
            }).ToArray();
        }

        private static string Utc(DateTime time) => time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");

        private static DateTime Time(XElement element) => DateTime.Parse(element.Value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
    }
}
