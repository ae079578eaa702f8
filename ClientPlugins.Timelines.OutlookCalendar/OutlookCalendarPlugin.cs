/*
 * Registers an Outlook calendar timeline type and a matching source type with the host, then binds
 * the activity fetcher, day-view loader and add-timeline wizard view model to that source type.
 * Register must create the timeline type first, because the same instance is both added to the
 * timeline types and handed to the source type. The service configurator supplies the fetcher,
 * loader and view model factory that Register receives. Timelines built from the source type keep
 * their calendar selection and category flag in the timeline's property bag.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        private const string NameTranslationKey = "ManicTime.Plugin.OutlookCalendar.Name";
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";

        [Plugin]
        public void Register(ITranslator translator, TimelineTypes timelineTypes, ISourceTypes sourceTypes,
            ISourceTypeRegistry sourceTypeRegistry, OutlookCalendarActivityFetcher activityFetcher,
            OutlookCalendarDayViewLoader dayViewLoader,
            Func<Wizard.AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel)
        {
            // The display name is produced by a delegate, so the translation is looked up each
            // time it is requested rather than once here.
            var timelineType = new TimelineType(
                TimelineTypeName,
                () => translator.GetTranslation(NameTranslationKey),
                () => new SingleGroupActivity());

            timelineTypes.Add(timelineType);

            // Source and timeline type names share the same string, and the view is named by its
            // full type name.
            sourceTypes.Add(new SourceType(
                SourceTypeName,
                () => translator.GetTranslation(SourceTypeTranslationKeys.DescriptionKey),
                () => translator.GetTranslation(SourceTypeTranslationKeys.DetailsKey),
                new[] {timelineType},
                () => new OutlookCalendarTimeline(timelineType, TimelineTypeName, TimelineTypeName, t => t.TimelineType.GetDefaultDisplayName()),
                "ClientPlugins.Timelines.OutlookCalendar.Wizard.AddOutlookCalendarSourceTimelineView",
                false));

            // All three handlers are keyed by SourceTypeName, so they must stay in step with the
            // name used when the source type was added above.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddOutlookCalendarSourceTimelineViewModel);
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, activityFetcher);
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, dayViewLoader);
        }
    }

    public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // Singletons, so Register and any other consumer get the same fetcher and loader
            // instances.
            services.AddSingleton<OutlookCalendarDayViewLoader>();
            services.AddSingleton<OutlookCalendarActivityFetcher>();
            // Transient, so each opening of the add-timeline wizard gets a fresh view model.
            services.AddTransient<Wizard.AddOutlookCalendarSourceTimelineViewModel>();
        }
    }

    public class OutlookCalendar
    {
        public string Name { get; set; }
        public int Color { get; set; }

        public string OutlookCalendarId { get; set; }
    }

    public class OutlookCalendarTimeline : Timeline
    {
        public List<OutlookCalendar> OutlookCalendars
        {
            // When nothing usable is read, a new empty list is stored through the setter and
            // returned, so callers never get null here.
            get => GetPropertyValueOrDefault<List<OutlookCalendar>>(nameof(OutlookCalendars)) ?? (OutlookCalendars = new List<OutlookCalendar>());
            set => Properties[nameof(OutlookCalendars)] = value;
        }

        public bool UseCategories
        {
            // Same pattern as OutlookCalendars: a missing value is written back as false before
            // being returned.
            get => GetPropertyValueOrDefault<bool?>(nameof(UseCategories)) ?? (UseCategories = false);
            set => Properties[nameof(UseCategories)] = value;
        }

        public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        { }

    }
}
