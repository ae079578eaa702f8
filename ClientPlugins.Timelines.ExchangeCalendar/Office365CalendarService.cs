using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;

using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Represents a set of operations for working with an exchange calendar.
    /// </summary>
    public class Office365CalendarService
    {
        /// <summary>
        /// Provides authentication for Office365.
        /// </summary>
        private readonly Office365Authentication authentication;

        /// <summary>
        /// Represents the credentials for Office 365.
        /// </summary>
        private readonly Office365Credentials globCredentials;

        /// <summary>
        /// Represents a messaging client for Timelines.
        /// </summary>
        private readonly TimelinesMessageClient timelinesMessageClient;

        /// <summary>
        /// Provides access to the data access API for Office 365 calendar.
        /// </summary>
        private readonly DataAccessApi dataAccessApi;

        private readonly GlobalAppSettings globalAppSettings;

        /// <summary>
        /// Decrypts the stored password of a legacy timeline.
        /// </summary>
        private readonly IPE ipe;

        /// <summary>
        /// Initializes a new instance of the <see cref="Office365CalendarService"/> class.
        /// </summary>
        /// <param name="globCredentials">
        /// The Office 365 credentials to use for authentication and authorization.
        /// </param>
        /// <param name="authentication">
        /// The Office 365 authentication service to use for authenticating and obtaining access tokens.
        /// </param>
        /// <param name="timelinesMessageClient">
        /// The Timelines message client to use for saving timelines.
        /// </param>
        /// <param name="dataAccessApi">
        /// The data access API to use for accessing calendar data in Office 365.
        /// </param>
        /// <param name="globalAppSettings">The settings that give the day-start shift.</param>
        /// <param name="ipe">Decrypts the stored password of a legacy timeline.</param>
        public Office365CalendarService(
            Office365Credentials globCredentials,
            Office365Authentication authentication,
            TimelinesMessageClient timelinesMessageClient,
            DataAccessApi dataAccessApi,
            GlobalAppSettings globalAppSettings,
            IPE ipe)
        {
            this.globCredentials = globCredentials;
            this.authentication = authentication;
            this.timelinesMessageClient = timelinesMessageClient;
            this.dataAccessApi = dataAccessApi;
            this.globalAppSettings = globalAppSettings;
            this.ipe = ipe;
        }

        /// <summary>
        /// Retrieves the activities of an exchange calendar timeline, day by day, for the days from
        /// <paramref name="startDate"/> to <paramref name="endDate"/>.
        /// </summary>
        /// <param name="entityFactory">Creates the timeline's groups and activities.</param>
        /// <param name="timeline">The <see cref="ExchangeCalendarTimeline"/> to read.</param>
        /// <param name="startDate">The first day.</param>
        /// <param name="endDate">The last day.</param>
        /// <returns>The activities of every day, a day's events clipped to that day.</returns>
        public IEnumerable<Activity> GetActivities(
            ITimelineEntityFactory entityFactory, Timeline timeline, int startDate, int endDate)
        {
            var calendarTimeline = (ExchangeCalendarTimeline)timeline;

            // The timeline's own sign-in replaces the shared one, so its token is the one used.
            if (calendarTimeline.AccessToken is not null)
            {
                this.globCredentials.SetGlobalCredentialsFromTimelineOptions(calendarTimeline);
            }

            var dayStartShift = this.globalAppSettings.GetSnapshot().GetDayStartShift();
            return Enumerable.Range(startDate, endDate - startDate + 1).SelectMany(day =>
                ExchangeCalendarImporter.GetEvents(
                    calendarTimeline,
                    () => entityFactory.Create<Group>(timeline),
                    () => entityFactory.Create<Activity>(timeline),
                    day.AsStartDateTime(dayStartShift),
                    day.AsEndDateTime(dayStartShift),
                    this,
                    this.ipe.Decrypt,
                    dayStartShift));
        }

        /// <summary>
        /// Retrieves a collection of <see cref="CalendarWithItems"/> based on the selected calendars within a specified date range.
        /// </summary>
        /// <param name="from">The start date of the range.</param>
        /// <param name="to">The end date of the range.</param>
        /// <param name="timeline">
        /// The <see cref="ExchangeCalendarTimeline"/> object representing the calendar timeline. If null or without selected calendars, the default calendars are used.
        /// </param>
        /// <returns>
        /// An <see cref="IAsyncEnumerable{CalendarWithItems}"/> containing the selected calendars along with their associated items within the specified date range.
        /// </returns>
        public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(
            DateTime from, 
            DateTime to, 
            ExchangeCalendarTimeline timeline = null)
        {
            // Every public call authenticates first, so the access token read below is never more
            // than the refresh check allows; refreshed tokens are saved only when a timeline is
            // passed.
            await AuthenticateAsync(timeline).ConfigureAwait(false);

            // Authentication happens once before enumeration starts, so a long enumeration keeps
            // using the same access token for every calendar.
            var calendars = await this.dataAccessApi.GetCalendars(this.globCredentials.AccessToken).ConfigureAwait(false);

            var selectedCalendarIds = timeline?.SelectedCalendars;

            // An empty or missing selection falls back to the calendars flagged as default, so a
            // new timeline still shows events; selected ids that no longer match any calendar are
            // dropped silently.
            var selectedCalendars = 
                !selectedCalendarIds.IsNullOrEmpty() 
                    ? calendars.Where(x => selectedCalendarIds.Contains(x.Id)).ToList()
                    : calendars.Where(x => x.IsDefault).ToList();

            foreach (var selectedCalendar in selectedCalendars)
            {
                // Items for one calendar are fully buffered before that calendar is yielded, and
                // calendars are fetched one after another, not in parallel.
                var items = await this.dataAccessApi
                    .GetCalendarItemsForCalendar(this.globCredentials.AccessToken, selectedCalendar.Id, from, to)
                    .ToArrayAsync();

                yield return new CalendarWithItems(selectedCalendar, items);
            }
        }

        /// <summary>
        /// Retrieves a collection of calendars.
        /// </summary>
        /// <param name="timeline">
        /// The <see cref="ExchangeCalendarTimeline"/> object to save refreshed authentication to. May be null.
        /// </param>
        /// <returns>
        /// A task that represents the asynchronous operation. The task result contains an array of <see cref="Office365CalendarData"/>.
        /// </returns>
        public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline timeline = null)
        {
            await this.AuthenticateAsync(timeline).ConfigureAwait(false);

            return await this.dataAccessApi.GetCalendars(this.globCredentials.AccessToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Retrieves an array of Office365CalendarViewModelItem objects representing the calendars in the user's Office365 account.
        /// </summary>
        /// <returns>
        /// An array of Office365CalendarViewModelItem objects representing the calendars.
        /// </returns>
        public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
        {
            // No timeline is passed, so a refresh triggered here updates the shared credentials
            // but is not saved to any timeline.
            var calendarData = await this.GetCalendars().ConfigureAwait(false);

            // Every calendar starts unchecked; a calendar without a color gets the default
            // calendar color.
            return calendarData.Select(x => new Office365CalendarViewModelItem
            {
                Id = x.Id,
                Name = x.Name,
                IsChecked = false,
                CalendarColor = ClientColorHelper.FromArgb(x.Color.IsNullOrEmpty()
                    ? Office365DefaultCalendarColor.Get() : 
                    ColorHelper.ToArgb(x.Color))
            }).ToArray();
        }

        /// <summary>
        /// Retrieves the timezone setting for the specified Exchange calendar timeline.
        /// </summary>
        /// <param name="timeline">The timeline for which to retrieve the timezone setting.</param>
        /// <returns>The Office365 timezone setting for the specified timeline.</returns>
        public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
        {
            // Refreshes the sign-in first if needed, like the other public calls.
            await this.AuthenticateAsync(timeline).ConfigureAwait(false);
            return await this.dataAccessApi.GetCalendarTimeZoneSetting(this.globCredentials.AccessToken).ConfigureAwait(false);
        }

        private async Task AuthenticateAsync(ExchangeCalendarTimeline timeline, CancellationToken cancellationToken = default)
        {
            // Refreshes early when the token expires within five minutes, so a token valid until
            // 12:04 is renewed at 12:00 rather than failing mid-request.
            if (this.globCredentials.ValidUntilUtc < DateTime.UtcNow.Add(TimeSpan.FromMinutes(5)))
            {
                // With no token cache there is nothing to refresh silently, so a full sign-in is
                // done instead.
                if (this.globCredentials.SerializedTokenCache == null)
                {
                    await this.authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await this.authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
                }

                // A refresh is only saved when a timeline is given; otherwise the new tokens stay
                // in the shared credentials only.
                if (timeline != null)
                {
                    this.SaveAuthenticationToTimeline(timeline);
                }
            }
        }

        private void SaveAuthenticationToTimeline(ExchangeCalendarTimeline timeline)
        {
            // Copies the credentials that were just refreshed so the timeline can restore its
            // sign-in later.
            timeline.AccessToken = this.globCredentials.AccessToken;
            timeline.SerializedTokenCacheFormat = this.globCredentials.SerializedTokenCacheFormat;
            // The token cache bytes are widened to ints one per element, so a 3-byte cache becomes
            // an int array of length 3; this runs only after a sign-in or refresh, when the cache
            // is expected to be set.
            timeline.SerializedTokenCache = this.globCredentials.SerializedTokenCache.Select(x => (int)x).ToArray();
            timeline.ValidUntilUtc = this.globCredentials.ValidUntilUtc.FormatIso8601();
            // Blocks on the save result, so this runs synchronously inside the async refresh path;
            // the returned timestamp is copied back so the in-memory timeline matches the saved
            // one.
            var result = this.timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = result.Timestamp;
        }
    }
}
