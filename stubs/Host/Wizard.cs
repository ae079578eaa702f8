// Stand-in for the host program's add-timeline wizard: the page model, its state and commands.
// Messages and errors go to the log, as no window is shown.
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Client.Main.Views
{
    public enum MessageButtons
    {
        Ok,
        Cancel,
    }

    public static class ViewHelper
    {
        public static void ShowMessage(object owner, string title, string message, MessageButtons buttons) =>
            Console.Error.WriteLine($"{title}: {message}");

        public static void ShowError(object owner, Exception exception) => Console.Error.WriteLine("ERROR " + exception?.Message);
    }

    /// <summary>The views of the wizard pages (WPF).</summary>
    public class ViewControl : UserControl
    {
    }

    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        private bool _isRefreshing;
        private bool _showCancelButton;

        public event PropertyChangedEventHandler PropertyChanged;

        public event Action<MessageButtons> CloseRequested;

        public string Name { get; set; }

        public string HelpTopic { get; set; }

        public TState State { get; set; }

        /// <summary>The window that shows the page.</summary>
        public object WindowHost { get; set; }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            set { _isRefreshing = value; OnPropertyChanged(nameof(IsRefreshing)); }
        }

        public bool ShowCancelButton
        {
            get => _showCancelButton;
            set { _showCancelButton = value; OnPropertyChanged(nameof(ShowCancelButton)); }
        }

        public abstract bool IsLastPage { get; }

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract Task<bool> CanMoveToNextPage();

        public abstract WizardModel<TState> GetNextPage();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons result) => CloseRequested?.Invoke(result);

        protected void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public class TimelineEditorWizardState
    {
        /// <summary>The timeline being edited; null when one is added.</summary>
        public Timeline EditedTimeline { get; set; }

        /// <summary>The client stores the added timeline; the stand-in keeps nothing.</summary>
        public void AddTimeline(Timeline timeline)
        {
        }

        public void UpdateTimeline(Timeline timeline)
        {
        }
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand(Action execute) : ICommand
    {
        private bool _canExecute;

        public event EventHandler CanExecuteChanged;

        public bool CanExecute
        {
            get => _canExecute;
            set { _canExecute = value; CanExecuteChanged?.Invoke(this, EventArgs.Empty); }
        }

        bool ICommand.CanExecute(object parameter) => _canExecute;

        public void Execute(object parameter) => execute();
    }
}
