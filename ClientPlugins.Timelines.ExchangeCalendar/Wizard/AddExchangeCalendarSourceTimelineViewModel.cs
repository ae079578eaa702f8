/*
 * Runs one wizard page that signs in to Office 365, loads the account's calendars for the user to
 * tick, and writes the ticked calendars, title, update interval, color and token cache into a new
 * or edited Exchange calendar timeline. When the view loads, it copies values from any edited
 * timeline, restores that timeline's stored credentials and starts TestConnection, which runs the
 * authentication refresh and then GetCalendars. Each bindable property raises a change
 * notification only when its value actually changes. Moving on calls StorePages on a worker task,
 * which hands the check and ConfigureTimeline to the UI thread. TestConnection and OnCancel share
 * cTokenSource, so a running check can be cancelled.
 */
using System;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Office365Calendar;
using System.Globalization;
using System.Collections.Concurrent;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        /// <summary>
        /// Bound to TestConnection; the page turns the button on and off by setting CanExecute, not
        /// through a predicate.
        /// </summary>
        public DelegateCommand TestConnectionCommand { get; set; }
        /// <summary>
        /// Seconds held as text. StorePages swaps a blank or non-integer value for "300" before
        /// ConfigureTimeline parses it.
        /// </summary>
        public string UpdateInterval
        {
            get => updateInterval;
            set
            {
                if (updateInterval == value)
                {
                    return;
                }
                updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        /// <summary>
        /// Becomes the timeline's DisplayName. A blank title falls back to the translated timeline
        /// type name.
        /// </summary>
        public string Title
        {
            get => title;
            set
            {
                if (title == value)
                {
                    return;
                }
                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        /// <summary>
        /// Shows the error panel. It is set after a failed check, and by StorePages when saving
        /// fails for a reason other than no ticked calendar.
        /// </summary>
        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value)
                {
                    return;
                }
                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        /// <summary>
        /// True only after both the refresh and the calendar fetch finish. Any exception in
        /// TestConnection or ConfigureTimeline sets it back to false.
        /// </summary>
        public bool IsAuthSuccess
        {
            get => isAuthSuccess;
            set
            {
                if (isAuthSuccess == value)
                {
                    return;
                }
                isAuthSuccess = value;
                OnPropertyChanged(nameof(IsAuthSuccess));
            }
        }

        /// <summary>
        /// The last caught exception. Each new check clears it first.
        /// </summary>
        public Exception Error
        {
            get => error;
            set
            {
                if (error == value)
                {
                    return;
                }
                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        public bool NoCalendarsSelectedMessageVisible
        {
            get => noCalendarsSelectedMessageVisible;
            set
            {
                if (noCalendarsSelectedMessageVisible == value)
                {
                    return;
                }
                noCalendarsSelectedMessageVisible = value;
                OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get => connectionErrorHelpTopic;
            set
            {
                if (connectionErrorHelpTopic == value)
                {
                    return;
                }
                connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        public bool CalendarListVisible
        {
            get => calendarListVisible;
            set
            {
                if (calendarListVisible == value)
                {
                    return;
                }
                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        /// <summary>
        /// GetCalendars replaces the whole array, so the reference check here always notifies on a
        /// new list. Ticking single items does not pass through this setter.
        /// </summary>
        public Office365CalendarViewModelItem[] CalendarList
        {
            get => calendarList;
            set
            {
                if (calendarList == value)
                {
                    return;
                }
                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        /// <summary>
        /// Sets the defaults for a new timeline: the translated name, a 300-second interval and
        /// both help topics. Authentication starts as not succeeded.
        /// </summary>
        public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalenderService)
        {
            this.timelineFactory = timelineFactory;
            this.credentials = credentials;
            this.authentication = authentication;
            this.office365CalenderService = office365CalenderService;

            Name = Translation.Current["Windows_Sync_Name"];
            Title = Translation.Current["Windows_Sync_Name"];
            UpdateInterval = "300";

            HelpTopic = WebTopics.HelpAddExchangeTimeline;

            IsAuthSuccess = false;

            // Enabled from the start. OnViewLoaded turns it off just before its own automatic
            // check.
            TestConnectionCommand = new DelegateCommand(TestConnection)
            {
                CanExecute = true
            };

            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override  void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // Only an edited timeline supplies a title, credentials and an interval. A new one
            // keeps the constructor defaults.
            if (State.EditedTimeline is not null)
            {
                // The cast assumes any edited timeline is an ExchangeCalendarTimeline. Any other
                // type throws an InvalidCastException here.
                var calendarTimeline = (ExchangeCalendarTimeline) State.EditedTimeline;
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["TimelineTypeDisplay_ExchangeCalendar"] : State.EditedTimeline.DisplayName;
                // Stored credentials are copied to the shared credentials only when the timeline
                // has an access token, so the refresh that follows can use them.
                if (calendarTimeline.AccessToken is not null)
                {
                    credentials.SetGlobalCredentialsFromTimelineOptions(calendarTimeline);
                }

                // Converts the TimeSpan back to invariant seconds text. For example, five minutes
                // gives "300", while 300.5 seconds gives "300.5", which StorePages later replaces
                // with "300".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);
            }

            // Nothing here clears this flag, so every later check started from the button also
            // passes false to the refresh.
            isRunningFromView = true;

            // The button is disabled before the automatic check starts, so a check that fails at
            // once still enables it again. Only a failed check does so, through ConfigurePanels.
            TestConnectionCommand.CanExecute = false;

            TestConnection();
        }

        /// <summary>
        /// The method is async void, so every exception must be caught inside it. The awaits use
        /// ConfigureAwait(false), so the lines after them may run on a pool thread. That is why the
        /// catch sends ConfigurePanels through the dispatcher.
        /// </summary>
        private async void TestConnection()
        {
            try
            {
                Error = null;
                ConnectionStatusVisible = false;
                NoCalendarsSelectedMessageVisible = false;

                // Each check gets its own token source. OnCancel reads it while the check runs.
                cTokenSource = new CancellationTokenSource();
                IsRefreshing = true;
                ShowCancelButton = true;

                // use silent token refresh if not triggered from a view
                await authentication.RefreshTokenSilentlyAsync(!isRunningFromView, cTokenSource.Token).ConfigureAwait(false);
                await GetCalendars().ConfigureAwait(false);
                // Reached only when the refresh and the calendar load both completed without
                // throwing.
                IsAuthSuccess = true;
            }
            catch (Exception ex)
            {
                Error = ex;
                ConnectionStatusVisible = true;
                CalendarListVisible = false;
                ApplicationLog.WriteError(ex);
                IsAuthSuccess = false;
                Application.Current.Dispatcher.Invoke(ConfigurePanels);
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Once this is cleared, an OnCancel that comes after the check has ended does
                // nothing.
                cTokenSource = null;
            }
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // StorePages runs on a thread-pool task and blocks it while its body runs on the UI
            // thread.
            return Task.Run(StorePages);
        }

        private async Task GetCalendars()
        {
            // When adding a new timeline, EditedTimeline is null, and so is this cast, so no
            // calendar gets pre-ticked.
            var calendar = (ExchangeCalendarTimeline) State.EditedTimeline;
            CalendarList = await office365CalenderService.GetCalendarViewModelItems();
            if (calendar is not null && calendar.SelectedCalendars is not null)
            {
                // Re-ticks each loaded calendar whose Id is in the edited timeline's saved
                // selection. Saved Ids the service no longer returns are simply ignored.
                CalendarList.Each(c => {
                    if (calendar.SelectedCalendars.Contains(c.Id))
                    {
                        c.IsChecked = true;
                    }
                });
            }
            CalendarListVisible = true;
        }

        private int GetTimelineColor()
        {
            // An edited timeline keeps its own color. A new one gets the fixed RGB value 94, 133,
            // 162.
            return State.EditedTimeline is not null ? ((ExchangeCalendarTimeline)State.EditedTimeline).Color : ColorHelper.RgbValuesToColor(94, 133, 162);
        }

        /// <summary>
        /// Returns true once the timeline is added or updated. It returns false when no calendar is
        /// ticked, or when any exception is stored in Error.
        /// </summary>
        private bool ConfigureTimeline()
        {
            try
            {
                // A new timeline comes from the factory when nothing is being edited. Otherwise
                // the edited instance itself is changed in place.
                var timeline = (State.EditedTimeline is null ? (ExchangeCalendarTimeline)timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.SourceTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName) : (ExchangeCalendarTimeline)State.EditedTimeline);
                timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;

                timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["TimelineTypeDisplay_ExchangeCalendar"] : Title;
                // The interval is read as whole seconds. For example, "300" gives a five-minute
                // TimeSpan, as does a blank value.
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 300 : int.Parse(UpdateInterval));
                timeline.Color = GetTimelineColor();

                // Token data is copied only when a serialized token cache exists. The two property
                // entries named below are then removed from the timeline.
                if (credentials.SerializedTokenCache != null)
                {
                    timeline.Properties.TryRemove("accountInfoSerializedFormat", out _);
                    timeline.Properties.TryRemove("accountInfoSerializedCredentialsFormat", out _);
                    timeline.AccessToken = credentials.AccessToken;
                    timeline.ValidUntilUtc = credentials.ValidUntilUtc.FormatIso8601();
                    timeline.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;
                    // Each element of the token cache is cast to int and stored as an int array.
                    timeline.SerializedTokenCache = credentials.SerializedTokenCache.Select(d => (int)d).ToArray();
                }
                timeline.SourceAddress = "";

                // If calendars were never loaded, CalendarList is null and Where throws
                // ArgumentNullException. The catch below handles it, and the method returns false.
                var selectedCalendars = CalendarList.Where(d => d.IsChecked).ToArray();

                if (!selectedCalendars.Any())
                {
                    // Shows a message box and sets the inline flag, which StorePages uses to keep
                    // the error panel hidden.
                    ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current[TranslationKeys.SelectCalendarMessageTitle], Translation.Current[TranslationKeys.SelectCalendarMessage], MessageButtons.Ok);
                    NoCalendarsSelectedMessageVisible = true;
                    return false;
                }

                NoCalendarsSelectedMessageVisible = false;
                timeline.SelectedCalendars = selectedCalendars.Select(d => d.Id).ToArray();

                // The same object is added for a new timeline, or passed to UpdateTimeline when
                // editing.
                if (State.EditedTimeline is null)
                {
                    State.AddTimeline(timeline);
                }
                else
                {
                    State.UpdateTimeline(timeline);
                }

                return true;
            }
            catch (Exception ex)
            {
                IsAuthSuccess = false;
                Error = ex;
            }
            return false;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        /// <summary>
        /// This page ends the wizard, so GetNextPage returns null.
        /// </summary>
        public override bool IsLastPage => true;

        /// <summary>
        /// Acts only while a check is running: it cancels and disposes the token source, then asks
        /// to close the page with Cancel. With no check running, it does nothing.
        /// </summary>
        protected override void OnCancel()
        {
            var tokenSource = cTokenSource;
            if (tokenSource is not null)
            {
                tokenSource.Cancel();
                tokenSource.Dispose();
                base.OnCloseRequested(MessageButtons.Cancel);
            }
        }

        /// <summary>
        /// Called on the UI thread from TestConnection's failure path, and only there. It
        /// re-enables the test button.
        /// </summary>
        private bool ConfigurePanels()
        {
            TestConnectionCommand.CanExecute = true;
            return true;
        }

        private bool StorePages()
        {
            // The whole body runs on the UI thread, and its bool is returned through Invoke.
            return Application.Current.Dispatcher.Invoke(() =>
            {
                // A blank or non-integer interval falls back to "300" before saving, so the
                // int.Parse in ConfigureTimeline gets a value that has already been checked.
                if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out int _))
                {
                    UpdateInterval = "300";
                }

                if (ConfigureTimeline())
                {
                    return true;
                }
                // The error panel is shown only when ConfigureTimeline failed with an exception,
                // not when it failed because no calendar was ticked.
                ConnectionStatusVisible = !NoCalendarsSelectedMessageVisible;
                return false;
            });
        }

        private readonly ITimelineFactory timelineFactory;
        private readonly Office365Authentication authentication;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalenderService;
        /// <summary>
        /// Set once the view has loaded, and used to choose the refresh mode in TestConnection.
        /// </summary>
        private bool isRunningFromView;
        private string updateInterval;
        private string title;
        private bool connectionStatusVisible;
        private bool isAuthSuccess;
        private Exception error;
        private bool noCalendarsSelectedMessageVisible;
        private string connectionErrorHelpTopic;
        private bool calendarListVisible;
        private Office365CalendarViewModelItem[] calendarList;
        /// <summary>
        /// Holds a value only while a check runs. TestConnection creates and clears it, and
        /// OnCancel cancels it.
        /// </summary>
        CancellationTokenSource cTokenSource;
    }
}
