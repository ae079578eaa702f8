using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Finkit.ManicTime.Plugins;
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

        AssertRegistered<ExchangeCalendarActivityFetcher, ExchangeCalendarDayViewLoader, AddExchangeCalendarSourceTimelineViewModel,
            ExchangeCalendarTimeline>(timelines, ExchangeCalendarLoaderPluginConstants.SourceTypeName);
        AssertRegistered<GoogleCalendarActivityFetcher, GoogleCalendarDayViewLoader, AddGoogleCalendarTimelineViewModel,
            GoogleCalendarTimeline>(timelines, GoogleCalendarPlugin.SourceTypeName);
        AssertRegistered<OutlookCalendarActivityFetcher, OutlookCalendarDayViewLoader, AddOutlookCalendarSourceTimelineViewModel,
            OutlookCalendarTimeline>(timelines, OutlookCalendarPlugin.SourceTypeName);

        // Exchange and Google timelines may be added more than once.
        Assert.True(timelines.TimelineTypes[ExchangeCalendarLoaderPluginConstants.TimelineTypeName].AllowMultipleInstances);
        Assert.True(timelines.TimelineTypes[GoogleCalendarPlugin.TimelineTypeName].AllowMultipleInstances);
        // The Outlook source offers exactly its one timeline type.
        Assert.Equal(new[] { timelines.TimelineTypes[OutlookCalendarPlugin.TimelineTypeName] },
            timelines.SourceTypes[OutlookCalendarPlugin.SourceTypeName].TimelineTypes);
    }

    /// <summary>
    /// The source's fetcher, loader and wizard with its view (the named one, else the view model's name less "Model"),
    /// and its timelines with their activities.
    /// </summary>
    private static void AssertRegistered<TFetcher, TLoader, TViewModel, TTimeline>(TimelineRegistry timelines, string source)
    {
        Assert.True(timelines.SourceTypes.ContainsKey(source));
        Assert.IsType<TFetcher>(timelines.ActivityFetchers[source]);
        Assert.IsType<TLoader>(timelines.DayViewLoaders[source]);
        Assert.IsType<TViewModel>(timelines.AddTimelineViewModelFactories[source]());
        // For example, "X.AddGoogleCalendarTimelineViewModel" falls back to the view
        // "X.AddGoogleCalendarTimelineView".
        var view = timelines.SourceTypes[source].AddTimelineView ?? typeof(TViewModel).FullName[..^"Model".Length];
        Assert.Contains(view, TypeNames(typeof(TViewModel).Assembly.Location));
        // Created from the source name with an empty second argument.
        var timeline = timelines.Create(source, "");
        Assert.IsType<TTimeline>(timeline);
        // Every timeline here makes single-group activities.
        Assert.IsType<SingleGroupActivity>(timelines.Create<Activity>(timeline));
    }

    /// <summary>Read from the metadata, since the WPF views can't be loaded here.</summary>
    private static string[] TypeNames(string assemblyPath)
    {
        // The PEReader takes the file stream and closes it when disposed.
        using var pe = new PEReader(File.OpenRead(assemblyPath));
        var metadata = pe.GetMetadataReader();
        return metadata.TypeDefinitions.Select(metadata.GetTypeDefinition)
            .Select(t => metadata.GetString(t.Namespace) + "." + metadata.GetString(t.Name)).ToArray();
    }
}
