/*
 * Holds one bindable ShowStatus flag for a firmware update notice and raises PropertyChanged on
 * each set; the parameterless constructor passes a null resource provider.
 */
using LorveTor.Common;
using LorveTor.Wpf.Mvvm;

namespace SpiroConnectPcSoftware.ViewModels.Updates
{
    public class NotifyFirmwareUpdateViewModel : ViewModelBase
    {
        private readonly IResourceProvider resourceProvider;
        private bool showStatus;

        public NotifyFirmwareUpdateViewModel(IResourceProvider resourceProvider)
        {
            this.resourceProvider = resourceProvider;
        }

        public NotifyFirmwareUpdateViewModel() : this(null)
        {

        }

        public bool ShowStatus
        {
            get => showStatus;
            set
            {
                showStatus = value;
                NotifyPropertyChanged(() => ShowStatus);
            }
        }
    }
}
