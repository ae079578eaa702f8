/*
 * Runs a one-page wizard that connects a Google Calendar timeline. For a new timeline, the user
 * signs in through AuthorizeCommand, which gets a credential under a freshly generated key and
 * then loads the calendar list. For an existing timeline, the list is loaded when the view loads,
 * using the timeline's own key, and its saved selection is ticked. When the wizard tries to
 * finish, CanMoveToNextPage runs CreateOrEditTimeline on the UI dispatcher, which writes the
 * title, interval and checked calendar ids into the timeline and adds or updates it in the shared
 * wizard state. Failures from signing in, loading or validation go to Error, and Cancel only acts
 * while a sign-in is pending.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// Serves as both the first and last page: GetNextPage returns null and IsLastPage is true.
    /// </summary>
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly GoogleCalendarService _googleCalendarService;
        /// <summary>
        /// Generated once per view model and passed to GetCredentialsAsync and GetCalendarList; a
        /// new timeline saves it as TimelineKey, so when that timeline is later edited, its
        /// calendars are fetched with this same key.
        /// </summary>
        private readonly string _credentialsKey = Guid.NewGuid().ToString();
        /// <summary>
        /// Null until a sign-in returns a credential, and reset to null when sign-in throws;
        /// together with EditedTimeline it decides ConnectionSuccessful and whether a new timeline
        /// may be created.
        /// </summary>
        private UserCredential _userCredential;
        /// <summary>
        /// Non-null only while OnAuthorizeCommand is waiting for credentials; OnCancel uses that to
        /// tell whether a sign-in is pending.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        public DelegateCommand AuthorizeCommand { get; private set; }

        private string _title;
        public string Title
        {
            get => _title;
            set
            {
                if (_title == value)
                    return;
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        private bool _connectionStatusVisible;
        public bool ConnectionStatusVisible
        {
            get => _connectionStatusVisible;
            set
            {
                if (_connectionStatusVisible == value)
                    return;
                _connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
                // ConnectionSuccessful is computed, so its binding is told to re-read it whenever
                // the status area is shown or hidden.
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }
        
        private Exception _error;
        /// <summary>
        /// Set through this property, each change is sent to ViewHelper.ShowError;
        /// OnAuthorizeCommand clears the backing field directly, so the reset does not pass through
        /// that call.
        /// </summary>
        public Exception Error
        {
            get => _error;
            set
            {
                if (_error == value)
                    return;
                _error = value;
                
                ViewHelper.ShowError(WindowHost, _error);
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }
        
        private GoogleCalendarListItem[] _calendarList;
        public GoogleCalendarListItem[] CalendarList
        {
            get => _calendarList;
            set
            {
                if (_calendarList == value)
                    return;
                _calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }
        
        private bool _calendarListVisible;
        public bool CalendarListVisible
        {
            get => _calendarListVisible;
            set
            {
                if (_calendarListVisible == value)
                    return;
                _calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }
        
        private string _connectionErrorHelpTopic;
        public string ConnectionErrorHelpTopic
        {
            get => _connectionErrorHelpTopic;
            set
            {
                if (_connectionErrorHelpTopic == value)
                    return;
                _connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }
        
        /// <summary>
        /// True when editing an existing timeline or after a credential was obtained, provided no
        /// error is recorded. Example: new timeline, sign-in succeeded, calendar loading threw, so
        /// this is false.
        /// </summary>
        public bool ConnectionSuccessful => (State.EditedTimeline != null || _userCredential != null) && Error == null;
        
        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            _timelineFactory = timelineFactory;
            _googleCalendarService = googleCalendarService;
            // Both start as the localized default; OnViewLoaded replaces Title with the timeline's
            // name when editing.
            Name = Translation.Current["GoogleCalendarConnection"];
            Title = Translation.Current["GoogleCalendarConnection"];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;
            AuthorizeCommand = new DelegateCommand(OnAuthorizeCommand);
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        /// <summary>
        /// async void because it overrides a lifecycle hook; a failure to load the calendars lands
        /// in Error, as it does after signing in.
        /// </summary>
        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            bool isNewTimeline = State.EditedTimeline == null;
            
            if (!isNewTimeline)
            {
                // Title.
                Title = string.IsNullOrEmpty(State.EditedTimeline?.DisplayName) ? Translation.Current["GoogleCalendarConnection"] : State.EditedTimeline.DisplayName;
                
                try
                {
                    // An existing timeline needs no sign-in, so its calendars load at once; a new
                    // one waits for AuthorizeCommand.
                    await LoadCalendars();
                }
                catch (Exception e)
                {
                    Error = e;
                }
            }
            // Signing in is offered only for a new timeline; an edited one keeps the key it was
            // created with.
            AuthorizeCommand.CanExecute = isNewTimeline;
        }

        private async void OnAuthorizeCommand()
        {
            try
            {
                // The busy indicator and cancel button stay up until the finally block, including
                // when the attempt is cancelled or fails.
                IsRefreshing = true;
                ShowCancelButton = true;
                
                _cancellationTokenSource = new CancellationTokenSource();
                // An earlier failure no longer counts once the user signs in again.
                _error = null;
                await RequestCredentials(_cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                /* No-op */
            }
            catch (Exception e)
            {
                _userCredential = null;
                Error = e;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Cleared so that a Cancel after the sign-in has ended does nothing.
                _cancellationTokenSource = null;
            }
            
            try
            {
                // Runs whatever the sign-in outcome was; a failure here lands in Error like a
                // sign-in failure.
                await LoadCalendars();
            }
            catch (Exception e)
            {
                Error = e;
            }
            // _userCredential changes without notification, so ConnectionSuccessful is raised
            // explicitly before the status is shown.
            OnPropertyChanged(nameof(ConnectionSuccessful));
            ConnectionStatusVisible = true;
        }

        private async Task LoadCalendars()
        {
            // Null for a new timeline, which selects the key generated in this view model.
            var editedTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
            if (editedTimeline == null)
            {
                CalendarList = await _googleCalendarService.GetCalendarList(_credentialsKey);
            }
            else
            {
                CalendarList = await _googleCalendarService.GetCalendarList(editedTimeline.TimelineKey);
                
                if (editedTimeline.CalendarsToShow != null)
                {
                    // Ticks exactly the saved calendars: with a saved selection of "a" and a list
                    // of "a" and "b", "a" is checked and "b" unchecked. Without a saved selection,
                    // the items keep the state the service gave them.
                    CalendarList.Each(x => x.IsChecked = editedTimeline.CalendarsToShow.Contains(x.Id));
                }
            }
            CalendarListVisible = true;
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // CreateOrEditTimeline sets bound properties and wizard state, so it is invoked on the
            // application dispatcher; the pool task holds the blocking Invoke while the caller
            // awaits.
            return await Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(() => CreateOrEditTimeline()));
        }
        
        private async Task<bool> RequestCredentials(CancellationToken cancellationToken)
        {
            _userCredential = await _googleCalendarService.GetCredentialsAsync(_credentialsKey, cancellationToken);
            // OnAuthorizeCommand ignores this result and reads _userCredential instead.
            return _userCredential != null;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

        public override bool IsLastPage => true;

        private bool CreateOrEditTimeline()
        {
            // Hidden before validation and shown again only when the calendar selection fails.
            ConnectionStatusVisible = false;
            // Returning false keeps the wizard on this page until the user has signed in.
            if (State.EditedTimeline == null && _userCredential == null)
            {
                // Wait for connection verification
                return false;
            }

            GoogleCalendarTimeline googleCalendarTimeline;
            if (State.EditedTimeline == null)
            {
                // A new timeline gets the plugin's source type, an empty address and the
                // credential key as TimelineKey.
                googleCalendarTimeline = (GoogleCalendarTimeline)_timelineFactory.Create(GoogleCalendarPlugin.SourceTypeName, "");
                googleCalendarTimeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
                googleCalendarTimeline.SourceAddress = "";
                googleCalendarTimeline.TimelineKey = _credentialsKey;
            }
            else
            {
                googleCalendarTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
            }
            // An empty title falls back to the localized default name.
            googleCalendarTimeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["GoogleCalendarConnection"];

            googleCalendarTimeline.UpdateInterval = TimeSpan.FromMinutes(5);

            // CalendarList is null if the calendars were never loaded; then nothing is selected.
            var calendarList = CalendarList?.Where(x => x.IsChecked).ToArray() ?? [];
            // Example: three calendars loaded and none checked, so an error is shown and the page
            // stays open.
            if (!calendarList.Any())
            {
                Error = new ArgumentException("Should select at least on calendar.");
                ConnectionStatusVisible = true;
                return false;
            }
            
            googleCalendarTimeline.CalendarsToShow = calendarList.Select(x => x.Id).ToArray();

            // The same timeline object is either added as new or updated in place.
            if (State.EditedTimeline == null)
            {
                State.AddTimeline(googleCalendarTimeline);
            }
            else
            {
                State.UpdateTimeline(googleCalendarTimeline);
            }
            return true;
        }
        
        protected override void OnCancel()
        {
            // While no sign-in is pending, cancelling does nothing here; otherwise the token
            // passed to GetCredentialsAsync is cancelled and closing is requested with Cancel.
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }
    }
}
