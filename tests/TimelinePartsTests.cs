using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Plugins.Activities;
using Xunit;

namespace Tests;

public class TimelinePartsTests
{
    [Fact]
    public void Parts_RegisterTimelineAndSourceTypes_FetchersLoadersAndWizards()
    {
        using var host = new TestHost(typeof(ExchangeCalendarPlugin).Assembly, typeof(GoogleCalendarPlugin).Assembly,
            typeof(OutlookCalendarPlugin).Assembly);
        var timelines = host.Loader.Timelines;

        const string exchange = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
        Assert.True(timelines.TimelineTypes[ExchangeCalendarLoaderPluginConstants.TimelineTypeName].AllowMultipleInstances);
        Assert.True(timelines.SourceTypes.ContainsKey(exchange));
        Assert.IsType<ExchangeCalendarActivityFetcher>(timelines.ActivityFetchers[exchange]);
        Assert.IsType<ExchangeCalendarDayViewLoader>(timelines.DayViewLoaders[exchange]);
        Assert.IsType<AddExchangeCalendarSourceTimelineViewModel>(timelines.AddTimelineViewModelFactories[exchange]());
        Assert.IsType<SingleGroupActivity>(timelines.Create<Activity>(Assert.IsType<ExchangeCalendarTimeline>(timelines.Create(exchange, ""))));

        const string google = GoogleCalendarPlugin.SourceTypeName;
        Assert.True(timelines.TimelineTypes[GoogleCalendarPlugin.TimelineTypeName].AllowMultipleInstances);
        Assert.True(timelines.SourceTypes.ContainsKey(google));
        Assert.IsType<GoogleCalendarActivityFetcher>(timelines.ActivityFetchers[google]);
        Assert.IsType<GoogleCalendarDayViewLoader>(timelines.DayViewLoaders[google]);
        Assert.IsType<AddGoogleCalendarTimelineViewModel>(timelines.AddTimelineViewModelFactories[google]());
        Assert.IsType<SingleGroupActivity>(timelines.Create<Activity>(Assert.IsType<GoogleCalendarTimeline>(timelines.Create(google, ""))));

        const string outlook = OutlookCalendarPlugin.SourceTypeName;
        Assert.Equal(new[] { timelines.TimelineTypes[OutlookCalendarPlugin.TimelineTypeName] }, timelines.SourceTypes[outlook].TimelineTypes);
        Assert.IsType<OutlookCalendarActivityFetcher>(timelines.ActivityFetchers[outlook]);
        Assert.IsType<OutlookCalendarDayViewLoader>(timelines.DayViewLoaders[outlook]);
        Assert.IsType<AddOutlookCalendarSourceTimelineViewModel>(timelines.AddTimelineViewModelFactories[outlook]());
        Assert.IsType<SingleGroupActivity>(timelines.Create<Activity>(Assert.IsType<OutlookCalendarTimeline>(timelines.Create(outlook, ""))));
    }
}
