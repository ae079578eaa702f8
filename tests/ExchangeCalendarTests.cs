using System.Reflection;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using ManicTime.Office365Calendar;
using Xunit;

namespace Tests;

public class ExchangeCalendarTests : IClassFixture<CalendarServerFixture>
{
    private const string Source = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
    /// <summary>
    /// A token valid until 2099, spliced into a timeline's properties object.
    /// </summary>
    private const string Token = "\"AccessToken\":\"token\",\"ValidUntilUtc\":\"2099-01-01T00:00:00Z\",\"SerializedTokenCache\":[1]";
    private static readonly Assembly Part = typeof(ExchangeCalendarPlugin).Assembly;
    /// <summary>
    /// 14 December 2026 is a Monday.
    /// </summary>
    private static readonly DateOnly Monday = new(2026, 12, 14);

    public ExchangeCalendarTests(CalendarServerFixture server)
    {
        // These addresses are static, so each test points both services at the local calendar
        // server before it runs.
        DataAccessApi.BaseAddress = server.Address;
        LegacyApi.ExchangeCalendarService.Url = server.Address + "EWS/Exchange.asmx";
    }

    /// <summary>
    /// Doubled braces are literal braces, and the properties are placed inside the inner object.
    /// </summary>
    private static Timeline Timeline(TestHost host, string properties) => host.Loader.LoadTimeline(
        $"{{\"sourceType\":\"{Source}\",\"timelineKey\":\"key\",\"properties\":{{{properties}}}}}");

    private static (string, string, int, string, string)[] Summary(IEnumerable<Activity> activities) =>
        activities.Select(a => (a.DisplayName, a.Group.DisplayName, a.Group.Color, $"{a.StartTime:dd HH:mm}", $"{a.EndTime:dd HH:mm}")).ToArray();

    [Fact]
    public void Office365_SelectedCalendars_GiveGroupPerCalendar_DayClippedEvents_SortedByEnd()
    {
        using var host = new TestHost(Part);
        var activities = host.Loader.FetchActivities(
            Timeline(host, Token + ",\"SelectedCalendars\":[\"work\",\"home\"]"), Monday, Monday.AddDays(1)).ToList();

        // Monday to Monday+1 covers two days. The 22:00–02:00 deploy is split at midnight into one
        // activity per day, and each selected calendar keeps its own group and colour.
        Assert.Equal(new[]
        {
            ("Standup (Room 1) [Team, Daily]", "Work", 0x3366CC, "14 09:00", "14 09:15"),
            ("Dentist (Main Street)", "Home", 0xCC3333, "14 16:00", "14 17:00"),
            ("Deploy", "Work", 0x3366CC, "14 22:00", "15 00:00"),
            ("Deploy", "Work", 0x3366CC, "15 00:00", "15 02:00"),
            ("Offsite", "Work", 0x3366CC, "15 00:00", "16 00:00"),
        }, Summary(activities));
        Assert.All(activities, a => Assert.False(a.IsActive));
    }

    [Fact]
    public void Office365_NoSelection_GivesDefaultCalendarsInOneGreyGroup()
    {
        using var host = new TestHost(Part);
        // The same date twice fetches one day only. Without a selection the default calendars are
        // used, so Dentist from "home" is missing and Review appears.
        var activities = host.Loader.FetchActivities(Timeline(host, Token), Monday, Monday);

        Assert.Equal(new[]
        {
            ("Standup (Room 1) [Team, Daily]", "Exchange Calendars", 0x808080, "14 09:00", "14 09:15"),
            ("Review", "Exchange Calendars", 0x808080, "14 13:00", "14 14:00"),
            ("Deploy", "Exchange Calendars", 0x808080, "14 22:00", "15 00:00"),
        }, Summary(activities));
    }

    [Fact]
    public void Legacy_LoginAndPassword_GiveEachDaysOwnEvents_WrongPasswordFails()
    {
        using var host = new TestHost(Part);
        var activities = host.Loader.FetchActivities(
            Timeline(host, "\"Login\":\"user@example.org\",\"Password\":\"secret\""), Monday, Monday.AddDays(1));

        // Login and password give the same events as the selected calendars, but all in the single
        // grey group.
        Assert.Equal(new[]
        {
            ("Standup (Room 1) [Team, Daily]", "Exchange Calendars", 0x808080, "14 09:00", "14 09:15"),
            ("Review", "Exchange Calendars", 0x808080, "14 13:00", "14 14:00"),
            ("Deploy", "Exchange Calendars", 0x808080, "14 22:00", "15 00:00"),
            ("Deploy", "Exchange Calendars", 0x808080, "15 00:00", "15 02:00"),
            ("Offsite", "Exchange Calendars", 0x808080, "15 00:00", "16 00:00"),
        }, Summary(activities));

        var wrong = Timeline(host, "\"Login\":\"user@example.org\",\"Password\":\"wrong\"");
        // ToList forces the lazy fetch. The server's 401 must appear in the exception message.
        Assert.Contains("401", Assert.ThrowsAny<HttpRequestException>(() => host.Loader.FetchActivities(wrong, Monday, Monday).ToList()).Message);
    }

    [Fact]
    public void NeitherTokenNorLogin_EndsInCouldNotCreateError()
    {
        using var host = new TestHost(Part);
        var timeline = Timeline(host, "\"Login\":\"user@example.org\"");
        // A login with no password and no token leaves no way to connect.
        Assert.StartsWith("Could not create", Assert.ThrowsAny<Exception>(() => host.Loader.FetchActivities(timeline, Monday, Monday).ToList()).Message);
    }

    [Fact]
    public void DayView_OneCallbackWithEveryTimeline_FailingTimelineGivesOnlyTheException()
    {
        using var host = new TestHost(Part);
        var work = Timeline(host, Token + ",\"SelectedCalendars\":[\"work\"]");
        var home = Timeline(host, Token + ",\"SelectedCalendars\":[\"home\"]");

        // Exchange answers the whole day view with a single callback holding every timeline.
        var (results, error) = Assert.Single(host.Loader.LoadDayView([work, home], Monday, Monday));
        Assert.Null(error);
        Assert.Contains(results[work].Activities, a => a.DisplayName == "Offsite");
        Assert.Equal(new[] { "Dentist (Main Street)" }, results[home].Activities.Select(a => a.DisplayName));

        // Empty properties make this timeline fail. The whole callback then carries only the
        // error, with no results at all.
        var failing = Timeline(host, "");
        (results, error) = Assert.Single(host.Loader.LoadDayView([work, failing], Monday, Monday));
        Assert.Null(results);
        Assert.StartsWith("Could not create", error.Message);
    }
}
