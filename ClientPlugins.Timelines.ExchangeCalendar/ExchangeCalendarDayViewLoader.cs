/*
 * Loads calendar activities for a day view on a worker thread and reports them through a callback.
 * BeginLoad widens the requested local range by a day on each side and asks the Office 365
 * calendar service for each timeline's activities. It then passes one result per timeline, or the
 * exception on failure, to onLoadComplete.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;

#endregion

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _ipeService;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE ipe,
            GlobalAppSettings globalAppSettings
        )

        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalenderService = office365CalenderService;
            _ipeService = ipe;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Returns at once, and onLoadComplete runs later from the queued work item. It receives
        /// either the filled dictionary with a null exception, or null with the exception. If the
        /// success callback itself throws, it is called a second time with that exception.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception>
                onLoadComplete)
        {
            void Action()
            {
                try
                {
                    // Example: a view from 10:00 to 18:00 on the 5th widens to midnight of the 4th
                    // through midnight of the 6th before DateOfDay converts each bound.
                    var startDate = fromLocalTime.AddDays(-1)
                        .Date // in case if middle night is displayed we should load more events
                        .DateOfDay();
                    var endDate = toLocalTime.AddDays(1)
                        .Date // in case if middle night is displayed we should load more events
                        .DateOfDay();

                    // Every requested timeline gets a key up front, so the dictionary already
                    // holds all of them while values are filled in one by one.
                    var timelines = timelinesWithTimestamps.Keys
                        .ToDictionary(a => a,
                            _ => (DayViewLoadResult)null);

                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        var activities = _office365CalenderService
                            .GetActivities(_timelineEntityFactory, timeline, startDate, endDate)
                            .ToArray();

                        timelines[timeline] = new DayViewLoadResult(
                            activities,
                            [],
                            null);
                    }

                    onLoadComplete(timelines, null);
                }
                catch (Exception ex)
                {
                    // One failing timeline aborts the whole load. Results already gathered are
                    // dropped, and the callback gets null plus the exception.
                    LogSystem.LogEx(ex, LogVerbosityLevel.Debug, "Error loading Azure calendar events");

                    onLoadComplete(null, ex);
                }
            }

            // fetch events in other thread
            ThreadHelper.QueueUserWorkItem(Action);
        }
    }
}
