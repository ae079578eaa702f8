/*
 * Loads calendar activities for day-view timelines on a queued work item and reports them through
 * the completion callback one timeline at a time. Each timeline is cast to GoogleCalendarTimeline,
 * and its events for the requested range come from the importer. They are wrapped in a result with
 * an empty folder list. If one timeline fails, only that timeline gets a null result with the
 * error. If a failure escapes the loop, every timeline is reported as null with that error.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
	{
		private readonly ITimelineEntityFactory timelineEntityFactory;
		private readonly GoogleCalendarImporter googleCalendarImporter;

		public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
		{
			this.timelineEntityFactory = timelineEntityFactory;
			this.googleCalendarImporter = googleCalendarImporter;
		}
		
		public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
			Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
		{
			// The callback runs on the worker thread and may be invoked several times, once per
			// timeline, rather than once for the whole load.
			ThreadHelper.QueueUserWorkItem(() =>
			{
				try
				{
					foreach (var timeline in timelinesWithTimestamps.Keys)
					{
						try
						{
							// A single-entry dictionary lets each timeline's result reach the
							// caller as soon as it is ready.
							onLoadComplete(new[] { timeline }.ToDictionary(a => a, a =>
							{
								// A timeline of any other type makes this cast throw, which lands
								// in the per-timeline catch below.
								var calendarTimeline = (GoogleCalendarTimeline)a;
								return new DayViewLoadResult(googleCalendarImporter.GetEvents(calendarTimeline.TimelineKey,
									() => timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(timeline),
									() => timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Activities.Activity>(timeline), calendarTimeline.CalendarsToShow,
									fromLocalTime, toLocalTime), new Finkit.ManicTime.Plugins.Folders.Folder[0], null);
							}), null);
						}
						catch (Exception e)
						{
							// Reporting failure per timeline keeps the loop going, so later
							// timelines still load.
							onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
						}
					}
				}
				catch (Exception e)
				{
					onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
				}
			});
		}
    }
}
