/*
 * Converts calendar events from the service into activities grouped by calendar. It waits
 * synchronously for the service, then creates one group per returned calendar, carrying the
 * calendar's title, color and id. Each kept event becomes an activity in that group, with its
 * times clipped to the requested range. All-day events are filtered differently from timed ones
 * and, when kept, cover the whole range as inactive activities.
 */
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using ManicTime.GoogleCalendar;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using System;
using System.Linq;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared.AppSettings;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class GoogleCalendarImporter
	{
        private readonly GoogleCalendarService googleCalendarService;
        private readonly GlobalAppSettings globalAppSettings;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
        {
            this.googleCalendarService = googleCalendarService;
            this.globalAppSettings = globalAppSettings;
        }

        public Activity[] GetEvents(
            string timelineKey,
            Func<Group> createGroup,
            Func<Activity> createActivity,
            string[] calendarIds,
            DateTime from,
            DateTime to)
        {
            // Result blocks the calling thread until the service call finishes, so callers should
            // run this off the UI thread, as the day-view loader does.
            return googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result
                .SelectMany(a =>
                {
                    // The day-start shift is re-read for every calendar and used only when
                    // filtering all-day events.
                    var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
                    var group = createGroup();
                    group.DisplayName = a.Title;
                    group.Color = a.Color;
                    group.SourceId = a.Id;
                    // The display key is the title, so two calendars with the same title get equal
                    // keys.
                    group.DisplayKey = group.DisplayName;

                    // Timed events are always kept. An all-day event is kept only if its unshifted
                    // start is not after the AsStartDate value for from and its unshifted end is
                    // not before the AsStartDate value for to.
                    return a.CalendarEvents.Where(b => !b.IsAllDay || 
                                                       !(b.StartTime.DateTime.FromUnshiftedDateTime() > from.AsStartDate(dayStartShift) ||
                                                         b.EndTime.DateTime.FromUnshiftedDateTime() < to.AsStartDate(dayStartShift))).Select(b =>
                        {
                            var activity = createActivity();
                            // The source id joins the group id and event id with a semicolon,
                            // tying the activity to its calendar.
                            activity.SourceId = $"{group.GroupId};{b.Id}";
                            // For example, summary "Standup" with location "Room 2" gives "Standup
                            // (Room 2)", and an empty location gives just "Standup".
                            activity.DisplayName =
                                $"{b.Summary}{(string.IsNullOrEmpty(b.Location) ? "" : $" ({b.Location})")}";
                            var description = b.Description;
                            activity.TooltipDescription =
                                activity.DisplayName.GetPluginTooltipDescription(description);
                            activity.Group = group;
                            activity.DetailsDescription =
                                activity.DisplayName.GetPluginDetailsDescription(description);

                            if (b.IsAllDay)
                            {
                                // All-day events ignore their own times and span the full
                                // requested range, marked inactive.
                                activity.StartTime = from;
                                activity.EndTime = to;
                                activity.IsActive = false;
                                return activity;
                            }
                            // Clipping keeps activities inside the range: an event from 08:00 to
                            // 10:00 loaded for 09:00 to 17:00 becomes 09:00 to 10:00.
                            activity.StartTime = from > b.StartTime.DateTime ? from : b.StartTime.DateTime;
                            activity.EndTime = to < b.EndTime.DateTime ? to : b.EndTime.DateTime;
                            return activity;
                        });
                })
                .ToArray();
        }
    }
}
