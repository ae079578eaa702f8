using System.IO;
using System.Reflection;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;
using Xunit;

namespace Tests;

public class GoogleCalendarTests : IClassFixture<CalendarServerFixture>
{
    private static readonly Assembly Part = typeof(GoogleCalendarPlugin).Assembly;
    private static readonly DateOnly Monday = new(2026, 12, 14);

    public GoogleCalendarTests(CalendarServerFixture server)
    {
        // Points the Google service at the local calendar server.
        GoogleCalendarService.BaseAddress = server.Address + "calendar/v3/";
    }

    /// <summary>A host whose Google part holds a stored, still valid sign-in for the key "signed-in".</summary>
    private static TestHost SignedInHost() => new(dataDir =>
        new FileDataStore(Path.Combine(dataDir, "Plugins", Part.GetName().Name), true).StoreAsync("signed-in",
            new TokenResponse { AccessToken = "token", ExpiresInSeconds = 3600, IssuedUtc = DateTime.UtcNow }).Wait(), Part);

    private static Timeline Timeline(TestHost host, string key) => host.Loader.LoadTimeline(
        $"{{\"sourceType\":\"{GoogleCalendarPlugin.SourceTypeName}\",\"timelineKey\":\"{key}\"}}");

    private static (string, string, int, string, string, bool)[] Summary(IEnumerable<Activity> activities) => activities
        .Select(a => (a.DisplayName, a.Group.DisplayName, a.Group.Color, $"{a.StartTime:dd HH:mm}", $"{a.EndTime:dd HH:mm}", a.IsActive))
        .ToArray();

    [Fact]
    public void Activities_ChosenCalendarsOnly_NewestDayFirst_LatestEndFirst_GroupPerCalendar()
    {
        using var host = SignedInHost();
        var timeline = (GoogleCalendarTimeline)Timeline(host, "signed-in");
        timeline.CalendarsToShow = ["work", "shared"];
        var activities = host.Loader.FetchActivities(timeline, Monday, Monday.AddDays(1));

        // Newest day first, then latest end first. Only the all-day Offsite is inactive. "Shared"
        // has no colour, so it gets 0.
        Assert.Equal(new[]
        {
            ("Offsite", "Work", 0x3366CC, "15 00:00", "16 00:00", false),
            ("Deploy", "Work", 0x3366CC, "15 00:00", "15 02:00", true),
            ("Deploy", "Work", 0x3366CC, "14 22:00", "15 00:00", true),
            ("Review", "Shared", 0, "14 13:00", "14 14:00", true),
            ("Standup (Room 1)", "Work", 0x3366CC, "14 09:00", "14 09:15", true),
        }, Summary(activities));
    }

    [Fact]
    public void DayView_OneCallbackPerTimeline_FailingTimelineReportsItsExceptionAlone()
    {
        using var host = SignedInHost();
        var signedIn = Timeline(host, "signed-in");
        var signedOut = Timeline(host, "signed-out");

        var callbacks = host.Loader.LoadDayView([signedIn, signedOut], Monday, Monday);

        // Unlike Exchange, Google gives one callback per timeline, so one failure doesn't hide the
        // other's results.
        Assert.Equal(2, callbacks.Count);
        var (results, error) = callbacks.Single(c => c.Results.ContainsKey(signedIn));
        Assert.Null(error);
        Assert.Equal(4, results[signedIn].Activities.Length);
        (results, error) = callbacks.Single(c => c.Results.ContainsKey(signedOut));
        // The missing sign-in may arrive wrapped, hence GetBaseException.
        Assert.Null(results[signedOut]);
        Assert.Contains("No stored sign-in", error.GetBaseException().Message);
    }

    [Fact]
    public void Wizard_EditedTimelineWhoseCalendarsFailToLoad_ReportsTheError()
    {
        using var host = SignedInHost();
        var wizard = (AddGoogleCalendarTimelineViewModel)host.Loader.Timelines.AddTimelineViewModelFactories[GoogleCalendarPlugin.SourceTypeName]();
        wizard.State = new TimelineEditorWizardState { EditedTimeline = Timeline(host, "signed-out") };

        // Calendars load in the background, so the error is awaited rather than read at once.
        wizard.OnViewLoaded(false);

        TestHost.WaitFor(() => wizard.Error != null);
        Assert.Contains("No stored sign-in", wizard.Error?.Message);
        Assert.False(wizard.ConnectionSuccessful);
    }
}
