/*
 * Wraps one calendar folder with a checked flag for the wizard's selection list. Each setter
 * raises PropertyChanged only when the new value differs from the stored one.
 */
using System.ComponentModel;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Plugins;
using ManicTime;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        private bool _isChecked;
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                // Skipping equal values keeps bindings from seeing change events for assignments
                // that alter nothing.
                if (_isChecked == value)
                    return;

                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        private OutlookCalendarFolder _outlookCalendarFolder;
        public OutlookCalendarFolder OutlookCalendarFolder
        {
            get { return _outlookCalendarFolder; }
            set
            {
                // Compares with == on the folder type, so an equal folder leaves the property
                // unchanged and raises no event.
                if (_outlookCalendarFolder == value)
                    return;

                _outlookCalendarFolder = value;
                OnPropertyChanged(nameof(OutlookCalendarFolder));
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The empty default delegate lets OnPropertyChanged invoke the event without a null check
        /// when nothing has subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
