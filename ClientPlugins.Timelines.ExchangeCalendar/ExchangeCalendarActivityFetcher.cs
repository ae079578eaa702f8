/*
 * Supplies calendar activities for a timeline by asking the Office 365 calendar service for a date
 * range and returning them ordered by end time. The constructor only stores the injected
 * dependencies.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _ipeService;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE ipe,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalenderService = office365CalenderService;
            _ipeService = ipe;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Because this is an iterator, the service is not called until the caller starts
        /// enumerating. OrderBy then reads the service's whole result before the first activity is
        /// yielded.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            // The sort is ascending by EndTime. Activities with equal end times keep the order the
            // service returned them in, because OrderBy is stable.
            foreach (var actvt in _office365CalenderService.GetActivities(
                         _timelineEntityFactory, timeline, startDate, endDate)
                         .OrderBy(a => a.EndTime))
            {
                yield return actvt;
            }
        }
    }
}
