using System.Windows;
using ManicTime;
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public partial class AddOutlookCalendarSourceTimelineView
    {
        public AddOutlookCalendarSourceTimelineView()
        {
            // The setup view named by the source type.
            InitializeComponent();
        }
    }
}
