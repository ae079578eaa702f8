/*
 * Wizard page for choosing Outlook calendar folders and settings for a calendar timeline. It
 * either creates a new timeline or edits the one in State.EditedTimeline. On load it lists every
 * calendar folder and restores the edited timeline's choices. When the user tries to finish,
 * CanMoveToNextPage runs validation on the UI dispatcher. That step builds the timeline from the
 * checked folders, test-imports today's events, and adds or updates the timeline in the shared
 * wizard state. Any failure is stored in Error and shows the connection status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.TimeProviders;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory timelineFactory;
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GlobalAppSettings globalAppSettings;
    /// <summary>
    /// Seconds kept as text for binding; MoveNext parses it into a TimeSpan.
    /// </summary>
    private string updateInterval;
    private string title;
    /// <summary>
    /// Stays null until OnViewLoaded lists the folders.
    /// </summary>
    private List<OutlookCalendarModelItem> outlookCalendars;
    private bool connectionStatusVisible;
    private Exception error;

    public string UpdateInterval
    {
        get => updateInterval;
        set
        {
            if (updateInterval == value)
                return;

            updateInterval = value;
            OnPropertyChanged(nameof(UpdateInterval));
        }
    }

    public string Title
    {
        get => title;
        set
        {
            if (title == value)
                return;

            title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    public List<OutlookCalendarModelItem> OutlookCalendars
    {
        get => outlookCalendars;
        set
        {
            if (outlookCalendars == value)
                return;

            outlookCalendars = value;
            OnPropertyChanged(nameof(OutlookCalendars));
        }
    }

    public bool ConnectionStatusVisible
    {
        get => connectionStatusVisible;
        set
        {
            if (connectionStatusVisible == value)
                return;

            connectionStatusVisible = value;
            OnPropertyChanged(nameof(ConnectionStatusVisible));
        }
    }

    public Exception Error
    {
        get => error;
        set
        {
            if (error == value)
                return;

            error = value;
            OnPropertyChanged(nameof(Error));
        }
    }

    /// <summary>
    /// Computed from OutlookCalendars, so OnViewLoaded raises its change notification by hand once
    /// the list and checks are in place.
    /// </summary>
    public bool MultipleCalendars => OutlookCalendars != null && OutlookCalendars.Count > 1;

    private bool useCategories;

    public bool UseCategories
    {
        get => useCategories;
        set
        {
            if (useCategories == value)
                return;

            useCategories = value;
            OnPropertyChanged(nameof(UseCategories));
        }
    }

    public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
    {
        this.timelineFactory = timelineFactory;
        this.timelineEntityFactory = timelineEntityFactory;
        this.globalAppSettings = globalAppSettings;

        Name = Translation.Current["outlook_calendar_timeline_title"];
        Title = Translation.Current["outlook_calendar_timeline_title"];

        // ValidateAndMoveNext resets an empty or non-numeric interval to this same 120 before
        // saving.
        UpdateInterval = "120";

        HelpTopic = WebTopics.HelpAddOutlookTimeline;

        UseCategories = true;
    }

    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);

        try
        {
            // If enumerating folders throws, the error is shown and the wizard is cancelled; the
            // return stops the code below from touching a null list.
            var outlookCalendarFolders = OutlookCalendarImporter.GetAllCalendarFolders();

            OutlookCalendars = outlookCalendarFolders.Select(outlookCalendarFolder => new OutlookCalendarModelItem
            {
                OutlookCalendarFolder = outlookCalendarFolder
            }).ToList();
        }
        catch (Exception e)
        {
            ViewHelper.ShowError(WindowHost, e);
            OnCloseRequested(MessageButtons.Cancel);
            return;
        }

        // A lone folder is preselected so the page can be finished without any clicks.
        if (OutlookCalendars.Count == 1)
            OutlookCalendars[0].IsChecked = true;

        // The casts below require the edited timeline to be an OutlookCalendarTimeline; folders
        // are matched to it by folder Id.
        if (State.EditedTimeline != null)
        {
            OutlookCalendars.Where(
                x => ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(y => y.OutlookCalendarId == x.OutlookCalendarFolder.Id)).Each(oc => oc.IsChecked = true);

            Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                ? Translation.Current["timeline_default_name"]
                : State.EditedTimeline.DisplayName;

            // For example, an interval of two minutes becomes "120".
            UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();

            UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
        }

        OnPropertyChanged(nameof(MultipleCalendars));
    }

    public override Task<bool> CanMoveToNextPage()
    {
        // Task.Run hands back a Task, while MoveNextOnDispatcher marshals the actual work to the
        // UI thread because it reads and sets bound properties.
        return Task.Run(MoveNextOnDispatcher);
    }

    /// <summary>
    /// Keeps the color already stored for a calendar on the edited timeline; calendars that are new
    /// or newly checked get a fixed default built from RGB 251, 242, 116.
    /// </summary>
    private int GetColor(string outlookCalendarId)
    {
        if (State.EditedTimeline != null)
        {
            // SingleOrDefault throws if one Id appears twice; MoveNext's catch turns that into
            // Error.
            var outlookCalendar = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.SingleOrDefault(d => d.OutlookCalendarId == outlookCalendarId);
            if (outlookCalendar != null)
                return outlookCalendar.Color;
        }

        return ColorHelper.RgbValuesToColor(251, 242, 116);
    }

    private bool MoveNext()
    {
        try
        {
            var checkedOutlookCalendars = OutlookCalendars.Where(o => o.IsChecked).Select(o => new OutlookCalendar
            {
                Name = o.OutlookCalendarFolder.Name,
                OutlookCalendarId = o.OutlookCalendarFolder.Id,
                Color = GetColor(o.OutlookCalendarFolder.Id)
            }).ToList();

            // With nothing checked this returns false without setting Error, though
            // ValidateAndMoveNext still shows the connection status.
            if (checkedOutlookCalendars.Count() == 0)
                return false;

            OutlookCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                timeline = (OutlookCalendarTimeline)timelineFactory.Create(OutlookCalendarPlugin.SourceTypeName, OutlookCalendarPlugin.TimelineTypeName);

                timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
            }
            else
                timeline = (OutlookCalendarTimeline)State.EditedTimeline;

            timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["timeline_default_name"] : Title;
            // For example, "120" gives 2 minutes; the 60-second fallback covers an empty string.
            timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 60 : int.Parse(UpdateInterval));

            timeline.SourceAddress = "";

            timeline.OutlookCalendars = checkedOutlookCalendars;

            timeline.UseCategories = UseCategories;

            // Imports events from midnight today to midnight tomorrow, applying the configured
            // day-start shift. The result isn't used here, but a thrown exception makes the page
            // fail before the timeline is added to State.
            OutlookCalendarImporter.GetEvents(checkedOutlookCalendars, UseCategories,
                () => timelineEntityFactory.Create<Group>(timeline),
                () => timelineEntityFactory.Create<Activity>(timeline),
                Clock.Now().Date,
                Clock.Now().AddDays(1).Date,
                globalAppSettings.GetSnapshot(null, false).GetDayStartShift());

            // New timelines are added and edited ones updated, so the same object is never
            // registered twice.
            if (State.EditedTimeline == null)
                State.AddTimeline(timeline);
            else
                State.UpdateTimeline(timeline);
        }
        catch (Exception e)
        {
            // Stored for the view to display; the timeline isn't added to State because the
            // exception skipped that step.
            Error = e;

            return false;
        }


        return true;
    }

    public override WizardModel<TimelineEditorWizardState> GetNextPage()
    {
        // No further page exists; together with IsLastPage this makes passing validation finish
        // the wizard.
        return null;
    }

    public override bool IsLastPage => true;

    private bool MoveNextOnDispatcher()
    {
        // Invoke blocks the pool thread until the UI thread has run the validation, so the Task's
        // result is its outcome.
        return Application.Current.Dispatcher.Invoke(ValidateAndMoveNext);
    }

    private bool ValidateAndMoveNext()
    {
        // Normalizes the interval first so that int.Parse in MoveNext cannot fail on user text.
        if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
            UpdateInterval = "120";

        if (MoveNext())
            return true;

        // Shown on any failed attempt, whether caused by an exception or by no calendar being
        // checked.
        ConnectionStatusVisible = true;

        return false;
    }
}
