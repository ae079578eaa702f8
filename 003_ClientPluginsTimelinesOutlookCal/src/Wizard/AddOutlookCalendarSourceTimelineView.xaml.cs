using System.Windows;
using ManicTime;
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public partial class AddOutlookCalendarSourceTimelineView
    {
        public AddOutlookCalendarSourceTimelineView()
        {
            // The view has no content of its own; it only serves as the setup view named by the
            // source type.
            InitializeComponent();
        }
    }
}
