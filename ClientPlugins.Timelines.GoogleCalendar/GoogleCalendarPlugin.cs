/*
 * Registers a Google Calendar timeline type and a matching source type with the host registries,
 * all during construction. One TimelineType object is built first and then used by the timeline
 * factory and by the timeline registration. The SingleGroupActivity entity factory is also keyed
 * by the timeline type name. The source type registrations key the add-timeline view model
 * factory, the activity fetcher and the day view loader by the source type name. The plugin keeps
 * no fields after its constructor runs.
 */
using System.Collections.Immutable;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar;

#pragma warning disable 67

/// <summary>
/// Marks this class for plugin discovery. Source and timeline share one identifier string, so
/// changing either constant alone splits records written under the old value.
/// </summary>
[Plugin]
public class GoogleCalendarPlugin
{
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";
    /// <summary>
    /// The name lambdas call GetTranslation with this key on each invocation, not once at
    /// registration.
    /// </summary>
    private const string NameTranslationKey = "ManicTime.Plugin.GoogleCalendar.Name";

    public GoogleCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        GoogleCalendarDayViewLoader loader,
        Func<Wizard.AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
        GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
    {
        // Multiple instances are allowed, so several calendar timelines, each with its own
        // account, can coexist.
        var timelineType = new TimelineType(
                pluginContext.Spec,
                TimelineTypeName,
                () => translator.GetTranslation(NameTranslationKey))
            .WithAllowMultipleInstances(true);

        // The factory lambda captures the single timelineType, so every GoogleCalendarTimeline it
        // creates shares that one instance.
        timelineTypeRegistry.RegisterTimelineFactory<GoogleCalendarTimeline>(
            TimelineTypeName,
            () => new GoogleCalendarTimeline(
                timelineType,
                "Google Calendar",
                "Google Calendar",
                x => x.TimelineType.GetDefaultDisplayName()));

        timelineTypeRegistry.RegisterTimeline(timelineType);
        // Activities on this timeline are SingleGroupActivity entities.
        timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName, () => new SingleGroupActivity());

        // Only the CanAddTimeline capability is set, and it is passed as an int.
        sourceTypeRegistry.RegisterSourceType(
            new SourceType(
                    SourceTypeName,
                    () => translator.GetTranslation(NameTranslationKey),
                    (int)SourceTypeCapability.CanAddTimeline)
                .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));

        // The registry receives the Func itself, so each call to it asks the container for a new
        // transient view model.
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(
            SourceTypeName,
            createAddGoogleCalendarTimelineViewModel);

        sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, googleCalendarActivityFetcher);
        sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
    }
}
