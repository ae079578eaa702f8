using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    /// <summary>
    /// Interaction logic for AddExchangeCalendarSourceTimelineView.xaml
    /// </summary>
    public partial class AddExchangeCalendarSourceTimelineView : ViewControl
    {
        /// <summary>
        /// Builds the controls declared in the matching XAML file; it must run first.
        /// </summary>
        public AddExchangeCalendarSourceTimelineView()
        {
            InitializeComponent();
        }
    }
}
