/*
 * Feeds a timeline's calendar events to the host by asking the importer for one day at a time,
 * newest day first, with each day's bounds shifted by the app's day-start setting. Results stream
 * lazily, so a day's events are fetched only when enumeration reaches it.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class GoogleCalendarActivityFetcher : IActivityFetcher
	{
		private readonly Finkit.ManicTime.Plugins.ITimelineEntityFactory timelineEntityFactory;
		private readonly GoogleCalendarImporter googleCalendarImporter;
		private readonly GlobalAppSettings globalAppSettings;

		public GoogleCalendarActivityFetcher(Finkit.ManicTime.Plugins.ITimelineEntityFactory timelineEntityFactory,
			GoogleCalendarImporter googleCalendarImporter,
			GlobalAppSettings globalAppSettings)
		{
			this.timelineEntityFactory = timelineEntityFactory;
			this.googleCalendarImporter = googleCalendarImporter;
			this.globalAppSettings = globalAppSettings;
		}

		public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
		{
			// Read once when enumeration begins, so every day in this pass uses the same shift.
			var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

			// Counts down so the newest day comes first; if startDate exceeds endDate nothing is
			// yielded.
			for (var day = endDate; day >= startDate; day--)
			{
				// The timeline must be a GoogleCalendarTimeline or this cast throws.
				var googleTimeline = (GoogleCalendarTimeline)timeline;
				var events = googleCalendarImporter.GetEvents(
					googleTimeline.TimelineKey,
					() => timelineEntityFactory.Create<Group>(timeline),
					() => timelineEntityFactory.Create<Activity>(timeline),
					googleTimeline.CalendarsToShow,
					day.AsStartDateTime(dayStartShift),
					day.AsEndDateTime(dayStartShift));

				// Sorting by descending end time keeps events newest-first within a day, matching
				// the day order.
				foreach (var activity in events.OrderByDescending(a => a.EndTime))
				{
					yield return activity;
				}
			}
		}
	}
}
