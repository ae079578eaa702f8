/*
 * Loads calendar events for a day view on a thread-pool thread and reports the results through a
 * callback. Each timeline is handled on its own: it is cast to OutlookCalendarTimeline, its events
 * are imported for the requested local time window, and onLoadComplete runs once for that
 * timeline. That call passes a single-entry dictionary holding either a result or null plus the
 * exception.
 */
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object?> timelinesWithTimestamps, DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult?>, Exception?> onLoadComplete)
        {
            // Returns at once. All importing and every callback happen on the worker thread, so
            // onLoadComplete must be safe to call off the caller's thread.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        // The catch is per timeline, so one failing calendar is logged and
                        // reported while the rest still load.
                        try
                        {
                            var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

                            var activities = OutlookCalendarImporter.GetEvents(
                                outlookCalendarTimeline.OutlookCalendars,
                                outlookCalendarTimeline.UseCategories,
                                () => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                                () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                                fromLocalTime,
                                toLocalTime,
                                _globalAppSettings.GetSnapshot().GetDayStartShift());

                            // The result carries the imported activities, an empty folder list and
                            // null as its third argument.
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a,
                                _ => (DayViewLoadResult?)new DayViewLoadResult(activities, Array.Empty<Folder>(), null)), null);
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.WriteError(ex);
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, _ => (DayViewLoadResult?)null), ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached only if a failure escapes the per-timeline handling. It reports null
                    // for every key, including timelines that may already have had their own
                    // callback.
                    ApplicationLog.WriteError(ex);
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, _ => (DayViewLoadResult?)null),
                        ex);
                }
            });
        }
    }
}
