/*
 * Drives a dongle-check screen from reports sent by the shared Device.Instance. Start shows the
 * first instruction, resets progress and asks the device to check the dongle configuration on the
 * next insertion. The device then reports through onOutcome, either with a percentage string or
 * with a resource key containing "CheckDongle". The constructor attaches onOutcome only when no
 * handler is attached yet, and Closed detaches it. The Visibility properties switch between main,
 * serial, no-connection, progress and button areas, and several setters also write through to
 * Device.Instance.
 */
using System;
using System.Linq;
using System.Text;

using LorveTor.Common;
using LorveTor.Wpf.Mvvm;

using SpiroConnect.Devices;

using System.Windows;
using System.Windows.Input;


namespace SpiroConnectPcSoftware.ViewModels.Devices
{
    public class CheckDongleViewModel : ViewModelBase
    {
        private readonly IResourceProvider rp;
        public ICommand SnButCommand { get; protected set; }
        private string dongleSerial = "";
        /// <summary>
        /// Every assignment, including the one in the constructor, stores the value as
        /// Device.Instance.LastSN and turns ButEnabled on.
        /// </summary>
        public string DongleSerial
        {
            get { return dongleSerial; }
            set
            {
                dongleSerial = value;
                Device.Instance.LastSN = dongleSerial;
                butenabled = true;
                NotifyPropertyChanged(() => ButEnabled);
                NotifyPropertyChanged(() => DongleSerial);
            }
        }
        /// <summary>
        /// Writing these public fields directly skips the notification that the matching properties
        /// raise. noConnectvis has no initialiser, so it starts at Visibility.Visible, the enum
        /// default.
        /// </summary>
        public Visibility butvis = Visibility.Collapsed;
        public Visibility mainvis = Visibility.Collapsed;
        public Visibility progvis = Visibility.Collapsed;
        public Visibility noConnectvis;
        public Visibility serialvis = Visibility.Collapsed;
        private int progressPercent;
        private string information;
        private bool noConnectGood;
        private bool noConnectBad;
        private bool butenabled;
        public CheckDongleViewModel(IResourceProvider resProv)
        {
            rp = resProv;
            this.progressPercent = 0;
            this.information = "";
            this.NotifyPropertyChanged("");
            // Attaches only if no handler is attached yet. If another view model already holds the
            // slot, this one receives no outcomes.
            if (Device.Instance.onOutcome == null)
            {
                Device.Instance.onOutcome += onOutcome;
            }
            SnButCommand = new RelayCommand(() =>
            {
                SerialVisCollapse();  
            });
            // Assigned through the property, which also sets LastSN and makes ButEnabled true.
            DongleSerial = "";
        }
      
        public string Information
        {
            get { return information; }
            set
            {
                information = value;
                NotifyPropertyChanged(() => Information);
            }
        }

        public int ProgressPercent
        {
            get { return progressPercent; }
            set
            {
                progressPercent = value;
                NotifyPropertyChanged(() => ProgressPercent);
            }
        }

        /// <summary>
        /// The stored flag value does not matter: any assignment marks the unit as connecting and
        /// swaps the no-connection area for the main one.
        /// </summary>
        public bool NoConnectGood
        {
            get { return noConnectGood; }
            set
            {
                noConnectGood = value; 
                Device.Instance.UnitNotConnecting = false;
                NoConnectVis = Visibility.Collapsed;
                MainVis = Visibility.Visible;
                NotifyPropertyChanged(() => NoConnectGood);
            }
        }

        /// <summary>
        /// Any assignment marks the unit as not connecting and swaps the no-connection area for the
        /// serial entry area.
        /// </summary>
        public bool NoConnectBad
        {
            get { return noConnectBad; }
            set
            {
                noConnectBad = value; 
                Device.Instance.UnitNotConnecting = true;
                NoConnectVis = Visibility.Collapsed;
                SerialVis = Visibility.Visible;
                NotifyPropertyChanged(() => NoConnectBad);
            }
        }

        public bool ButEnabled
        {
            get { return (butenabled);}
        }

        /// <summary>
        /// Called by SnButCommand. It hides the serial area and returns to the main one.
        /// </summary>
        public void SerialVisCollapse()
        {
            SerialVis = Visibility.Collapsed;
            MainVis = Visibility.Visible;
        }

        public Visibility ProgVis
        {
            get
            {
                return progvis;
            }
            set
            {
                progvis = value;
                NotifyPropertyChanged(() => ProgVis);
            }
        }

        public Visibility NoConnectVis
        {
            get
            {
                return noConnectvis;
            }
            set
            {
                noConnectvis = value;
                NotifyPropertyChanged(() => NoConnectVis);
            }
        }

        public Visibility SerialVis
        {
            get
            {
                return serialvis;
            }
            set
            {
                serialvis = value;
                NotifyPropertyChanged(() => SerialVis);
            }
        }

        public Visibility MainVis
        {
            get
            {
                return mainvis;
            }
            set
            {
                mainvis = value;
                NotifyPropertyChanged(() => MainVis);
            }
        }

        public Visibility ButVis
        {
            get
            {
                return butvis;
            }
            set
            {
                butvis = value;
                NotifyPropertyChanged(() => ButVis);
            }
        }

       public void Start()
        {
            // onOutcome clears this instruction when the first report arrives.
            Information = rp.GetString("CheckDongleInstruct1");
            ProgressPercent = 0;
            Device.Instance.checkDongleConfigOnNextInsertion();
        }
      
        private void onOutcome(string outcome)
        {
            // Any report other than exactly "100", text keys included, shows the progress bar.
            if (outcome.CompareTo("100") != 0)
                ProgVis = Visibility.Visible;
            NoConnectVis = Visibility.Collapsed;
            // Drops the start instruction while it is still shown, so later key texts build on an
            // empty message.
            if (Information.Contains(rp.GetString("CheckDongleInstruct1")))
                Information = "";
            // A key is looked up and appended on a new line; for example, "CheckDongle3" adds its
            // localized text beneath earlier messages.
            if (outcome.Contains("CheckDongle"))
                Information += "\n" + rp.GetString(outcome);
            else
            {
                // Any other outcome is read as a percentage, for example "45" sets ProgressPercent
                // to 45. Text that is neither a key nor an integer is ignored, and the progress
                // stays as it was.
                try
                {
                    ProgressPercent = int.Parse(outcome);
                }
                catch
                { };
            }
            
            // Keys 9 to 12 end the check: the progress bar hides, the button shows and progress is
            // set to 100. Matching uses Contains, so any outcome that contains one of these keys
            // counts.
            if ((outcome.Contains("CheckDongle9")) || (outcome.Contains("CheckDongle10")) ||
                (outcome.Contains("CheckDongle11")) || (outcome.Contains("CheckDongle12")) )
            {
                ProgVis = Visibility.Collapsed;
                ButVis = Visibility.Visible;
                ProgressPercent = 100;
            }
        }

        public void Closed()
        {
            // Removing the handler affects only this instance's subscription; if it never
            // attached, the delegate is left unchanged.
            if (Device.Instance.onOutcome != null)
            {
                Device.Instance.onOutcome -= onOutcome;
            }
        }
    }

}
