using LorveTor.Wpf.Mvvm;

namespace SpiroConnectPcSoftware.ViewModels.General
{
    /// <summary>
    /// A View Model representing a busy or wait cursor.
    /// </summary>
    public class BusyViewModel : ViewModelBase
    {
        private string _busyText;
        private bool _isBusy;

        /// <summary>
        /// True if this view model represents busy.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            // The setter is protected so busy state can only follow BusyText. That keeps IsBusy
            // and the text from going out of step.
            protected set
            {
                _isBusy = value;
                NotifyPropertyChanged(() => IsBusy);
            }
        }

        /// <summary>
        /// Text that indicates what this view model represents being busy.
        /// </summary>
        public string BusyText
        {
            get { return _busyText; }
            set
            {
                _busyText = value;
                NotifyPropertyChanged(() => BusyText);
                // Any non-empty text counts as busy, and null or "" clears it. Text has to be
                // shown to show busy.
                IsBusy = !string.IsNullOrEmpty(_busyText);
            }
        }

        /// <summary>
        /// Clears text cause the UI to hide busy indication.
        /// </summary>
        public void ClearBusy()
        {
            // Setting the text to empty also sets IsBusy to false.
            BusyText = string.Empty;
        }
    }
}
