/*
 * Lists calendar activities for a range of day numbers, going one day at a time from the newest to
 * the oldest. For each day it asks OutlookCalendarImporter for that day's events, bounded by the
 * day-start shift from the global settings, and yields them latest-ending first.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Serves activities one day at a time. Each day's events come from the importer, and groups
    /// and activities are built through the entity factory.
    /// </summary>
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Runs as an iterator, so no import happens until the result is enumerated. If startDate
        /// is greater than endDate, nothing is yielded. For example, startDate 3 and endDate 5
        /// query days 5, 4 and 3, in that order.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string? query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            // The shift is read once per enumeration, so every day in the range uses the same day
            // boundaries.
            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

            for (var day = endDate; day >= startDate; day--)
            {
                // Throws InvalidCastException for any other timeline type, but only once
                // enumeration reaches the first day.
                var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

                var calendarActivities = OutlookCalendarImporter.GetEvents(
                    outlookCalendarTimeline.OutlookCalendars,
                    outlookCalendarTimeline.UseCategories,
                    () => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                    () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                    WindowsDayStartShiftHelper.AsStartDateTime(day, dayStartShift),
                    WindowsDayStartShiftHelper.AsEndDateTime(day, dayStartShift),
                    dayStartShift);

                // Sorting newest-first within each day keeps the whole sequence in descending time
                // order across days.
                foreach (var activity in calendarActivities.OrderByDescending(a => a.EndTime))
                    yield return activity;
            }
        }
    }
}
