/*
 * Imports calendar events from either a legacy Exchange web service or Office 365 and turns them
 * into timeline activities for a requested day window. It also registers the Exchange calendar
 * timeline and source types with the host. GetEvents chooses the backend from the timeline's
 * stored properties: a Password together with a Login selects the legacy path, and otherwise a
 * non-null access token selects Office 365. Both paths fetch one extra day on each side of the
 * window, then filter the items back down and give each activity a group. The plugin class does
 * all of its registration in its constructor, wiring every factory, fetcher and loader under one
 * shared type name.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using Exchange365WS;

    using Finkit.ManicTime.Client.Plugins;
    using Finkit.ManicTime.Client.Views;
    using Finkit.ManicTime.Client.Views.DayView;
    using Finkit.ManicTime.Common;
    using Finkit.ManicTime.Plugins;
    using Finkit.ManicTime.Plugins.Activities;
    using Finkit.ManicTime.Plugins.Groups;
    using Finkit.ManicTime.Plugins.Timelines;
    using Finkit.ManicTime.Shared;
    using Finkit.ManicTime.Shared.DayStartShifting;
    using Finkit.ManicTime.Shared.Helpers;
    using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
    using Finkit.ManicTime.Shared.Reporting.ActivityReport;
    using Finkit.ManicTime.Shared.TimeProviders;
    using ManicTime.Office365Calendar;
    using ManicTime.Office365Calendar.Models;

    public static class ExchangeCalendarImporter
    {
        /// <summary>
        /// Returns the activities for the window [from, to]. It throws a plain Exception when the
        /// timeline has neither a Password and Login pair nor an access token.
        /// </summary>
        public static Activity[] GetEvents(
            ExchangeCalendarTimeline timeline,
            Func<Group> getNewGroup,
            Func<Activity> getNewActivity,
            DateTime from,
            DateTime to,
            Office365CalendarService office365CalenderService,
            Func<string, string> decryptPassword,
            TimeSpan dayStartShift)
        {
            // Check if we use 365. Old exchange does not have 365 tokens
            if (timeline.Properties.TryGetValue("Password", out var password))
            {
                // A Password without a Login does not stop here; control falls through to the
                // access-token check below.
                if (timeline.Properties.TryGetValue("Login", out var login))
                {
                    // The query is widened by one day on each side so that events crossing the
                    // window edges are fetched. ConvertLegacy then drops or clips anything outside
                    // [from, to].
                    var events = LegacyApi.ExchangeCalendarService.GetCalendarItems(
                                                       (string)login,
                                                       decryptPassword((string)password),
                                                       from.AddDays(-1),
                                                       to.AddDays(+1));

                    return ConvertLegacy(getNewActivity, getNewGroup, events.ToArray(), from, to, dayStartShift);
                }
            }

            if (timeline.AccessToken is not null)
            {
                // The items request is started before the time zone request is waited on, so the
                // two calls can overlap. Both are then awaited synchronously with .Result, which
                // blocks the calling thread.
                Task<CalendarWithItems[]> itemsTask = office365CalenderService.GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline).ToArrayAsync().AsTask();
                var timeZone = office365CalenderService.GetTimezoneSetting(timeline).Result;
                var calendarItems = itemsTask.Result;
                // When no calendars are selected, simpleGrouping is true and every item goes into
                // the grey "Exchange Calendars" group. Otherwise each calendar gets a group named
                // and coloured after it.
                var activities = Convert(getNewActivity, getNewGroup, calendarItems, from, to, dayStartShift, timeZone, timeline.SelectedCalendars.IsNullOrEmpty());

                return activities;
            }

            // Reached when there are no usable credentials at all, or when a Password exists
            // without a Login and there is also no token.
            throw new Exception("Could not create an service instance using the timeline settings");
        }


        private static Activity[] Convert(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarWithItems[] calendarItems, DateTime from, DateTime to, TimeSpan dayStartShift, Office365TimeZone tz, bool simpleGrouping)
        {
            var activities = new List<Activity>();
            // tz.TimeZone must be an id known to the local system. FindSystemTimeZoneById throws
            // for an unknown id, which aborts the whole conversion.
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(tz.TimeZone);
            foreach (var c in calendarItems)
            {
                // getNewGroup is called once per calendar even with simple grouping, so each
                // calendar gets its own Group object. In that mode all of these objects carry the
                // same SourceId.
                var group = simpleGrouping ? getNewGroup().To1GroupForAll() : getNewGroup().ToGroup(c.CalendarData.Name, c.CalendarData.Color);

                foreach (var e in c.Items)
                {
                    // An all-day event is kept only if its start exactly equals from after
                    // GetShiftedTime applies dayStartShift. Any other all-day event from the
                    // widened fetch is skipped.
                    if (e.IsAllDay &&
                                from.GetShiftedTime(dayStartShift) != e.Start.DateTime)
                    {
                        continue;
                    }

                    var times = CalendarItemService.GetTimes(e, timeZone, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));
                    // A null result from GetTimes drops a timed event. For all-day events the
                    // result is not used, because their times come from the window instead.
                    if (!e.IsAllDay && times == null)
                    {
                        continue;
                    }

                    var activity = getNewActivity();
                    activity.SourceId = e.Id;
                    // The display name is the subject, followed by " (location)" when the location
                    // has a non-empty display name and " [a, b]" when there are categories. For
                    // example, subject "Standup", location "Room 2" and category "Team" give
                    // "Standup (Room 2) [Team]".
                    activity.DisplayName = e.Subject + (e.Location?.DisplayName != null && !string.IsNullOrEmpty(e.Location?.DisplayName) ? " (" + e.Location.DisplayName + ")" : "") + (e.Categories != null && e.Categories.Count > 0  ? " [" + string.Join(", ", e.Categories) + "]" : "");

                    if (e.IsAllDay)
                    {
                        // An all-day event fills the whole requested window, whatever its own end
                        // time is.
                        activity.StartTime = from;
                        activity.EndTime = to;
                    }
                    else
                    {
                        activity.StartTime = times.StartTime;
                        activity.EndTime = times.EndTime;
                    }

                    var text = e.Subject;
                    // Both the tooltip and the details text combine the composed display name with
                    // the bare subject.
                    activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, text);
                    activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, text);
                    activity.Group = group;
                    activity.IsActive = false;
                    activities.Add(activity);
                }
            }

            return activities.ToArray();
        }

        /// <summary>
        /// Sets the name, display key and source id all to "Exchange Calendars" and uses grey (128,
        /// 128, 128). Every activity grouped this way therefore resolves to the same group
        /// identity.
        /// </summary>
        private static Group To1GroupForAll(this Group group)
        {
            group.DisplayName = "Exchange Calendars";
            group.DisplayKey = group.DisplayName;
            group.Color = ColorHelper.RgbValuesToColor(128, 128, 128);
            group.SourceId = group.DisplayName;
            return group;
        }
        /// <summary>
        /// Keys the group by the calendar name, so two calendars with the same name share a
        /// SourceId. A null colour falls back to the same grey used by the shared group.
        /// </summary>
        private static Group ToGroup(this Group group, string name, string col)
        {
            group.DisplayName = name;
            group.DisplayKey = group.DisplayName;
            group.Color = col is not null ? ColorHelper.ToRgb(col) : ColorHelper.RgbValuesToColor(128, 128, 128);
            group.SourceId = name;
            return group;
        }


        private static Activity[] ConvertLegacy(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItemType[] events, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            var activities = new List<Activity>();

            // The legacy path builds a single group once, and every activity it returns shares it.
            var group = getNewGroup();
            group.DisplayName = "Exchange Calendars";
            group.SourceId = "Exchange Calendars";
            group.DisplayKey = group.DisplayName;
            group.Color = ColorHelper.RgbValuesToColor(128, 128, 128);

            for (var i = 0; i < events.Length; i++)
            {
                var e = events[i];
                // This uses the same all-day rule as the Office 365 path. Here the event start is
                // first converted with ToClockLocalTime before being compared with the shifted
                // start of from.
                if (e.IsAllDayEvent &&
                            from.GetShiftedTime(dayStartShift) != e.Start.ToClockLocalTime())
                {
                    continue;
                }

                // Timed events that do not overlap [from, to] belong to a neighbouring day.
                if (!e.IsAllDayEvent &&
                            (e.Start.ToClockLocalTime() >= to || e.End.ToClockLocalTime() <= from))
                {
                    continue;
                }

                var activity = getNewActivity();
                // ItemId.Id becomes the activity's SourceId, which links the activity back to the
                // Exchange item.
                activity.SourceId = e.ItemId.Id;

                activity.DisplayName = e.Subject + (!string.IsNullOrEmpty(e.Location) ? " (" + e.Location + ")" : "") + (e.Categories != null && e.Categories.Length > 0 ? " [" + String.Join(", ", e.Categories) + "]" : "");

                if (e.IsAllDayEvent)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                }
                else
                {
                    // Timed events are clipped to [from, to]. An event running 08:00–10:00 on a
                    // day starting at 09:00 becomes 09:00–10:00.
                    activity.StartTime = from > e.Start.ToClockLocalTime() ? from : e.Start.ToClockLocalTime();
                    activity.EndTime = to < e.End.ToClockLocalTime() ? to : e.End.ToClockLocalTime();
                }
                var text = e.Subject;
                activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, text);
                activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, text);
                activity.Group = group;
                activity.IsActive = false;
                activities.Add(activity);
            }

            return activities.ToArray();
        }
    }

    /// <summary>
    /// The timeline type and the source type use the same string. Registrations below use one or
    /// the other of these constants as their key.
    /// </summary>
    public class ExchangeCalendarLoaderPluginConstants
    {
        public const string TimelineTypeName = "ManicTime/ExchangeCalendar";

        public const string SourceTypeName = "ManicTime/ExchangeCalendar";
    }

    /// <summary>
    /// All registration happens in this constructor, with every dependency injected by the host.
    /// </summary>
    [Finkit.ManicTime.Shared.Plugins.Plugin]
    public class ExchangeCalendarPlugin
    {
        private const string NameKey = @"ManicTime.Plugin.ExchangeCalendar.Name";

        public ExchangeCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            ExchangeCalendarDayViewLoader loader,
            Func<Wizard.AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
            ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
        {
            // Multiple instances are allowed, so a user can add more than one Exchange calendar
            // timeline. The name lambda asks the translator each time it is called, so the
            // displayed name follows the current translation.
            TimelineType timelineType = new TimelineType(
                                            pluginContext.Spec,
                                            ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                                            () => translator.GetTranslation(NameKey))
                .WithAllowMultipleInstances(true);

            // The factory captures timelineType, so every new timeline shares that one
            // TimelineType instance. Each timeline takes its display name from the type's default
            // display name.
            timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(
                                    ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                                    () => new ExchangeCalendarTimeline(
                                                timelineType,
                                                "Exchange Calendar",
                                                "Exchange Calendar",
                                                x => x.TimelineType.GetDefaultDisplayName()));

            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Entities loaded for this timeline type are created as SingleGroupActivity instances.
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());

            // The source type is registered with only the CanAddTimeline capability. Its title and
            // description are resolved through the translator when needed.
            sourceTypeRegistry.RegisterSourceType(
                new SourceType(
                        ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                        () => translator.GetTranslation(@"Key.ExchangeCalendarSourceType"),
                        (int)SourceTypeCapability.CanAddTimeline)
                    .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                    .WithIcon32Path("/Exchange/ExchangeCalendar48.png")
                    .WithGetDescription(() => translator.GetTranslation(@"Wizard.Page.AddLoginExchangeCalendarSourcePage.SubTitle")));

            // The wizard view model factory is used when the user adds a timeline from this source
            // type.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(
                ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                createAddExchangeCalendarSourceTimelineViewModel);

            // The activity fetcher and the day view loader are both keyed by the source type name,
            // so they are found under the same key as the source type registered above.
            sourceTypeRegistry.RegisterActivityFetcher(
                ExchangeCalendarLoaderPluginConstants.SourceTypeName, 
                exchangeCalendarActivityFetcher);
            sourceTypeRegistry.RegisterDayViewLoader(
                ExchangeCalendarLoaderPluginConstants.SourceTypeName, 
                loader);
        }
    }
}
