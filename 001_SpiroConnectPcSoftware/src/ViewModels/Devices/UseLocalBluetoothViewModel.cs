/*
 * Drives a screen that starts a local Bluetooth connection and reuses the dongle-check layout and
 * its outcome handling. The command asks Device.Instance to start local Bluetooth, and the device
 * then reports percentage strings or CheckDongle resource keys through onOutcome. onOutcome is
 * attached in the constructor only when no other handler holds the slot, and is detached in
 * Closed. Information starts with a fixed English instruction, and the button area is visible from
 * the start.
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
    public class UseLocalBluetoothViewModel : ViewModelBase
    {
        private readonly IResourceProvider rp;
        public ICommand SnButCommand { get; protected set; }
        private string dongleSerial = "";
        /// <summary>
        /// Each assignment, the constructor's included, writes LastSN on Device.Instance and turns
        /// ButEnabled on.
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
        private string snButText = "SCAN";
        public string SnButText { get { return snButText; } set { snButText = value; NotifyPropertyChanged(() => SnButText); } }
        /// <summary>
        /// butvis, noConnectvis and serialvis have no initialiser, so they start at
        /// Visibility.Visible, the enum default. Writing any of these fields directly skips the
        /// property notification.
        /// </summary>
        public Visibility butvis;
        public Visibility mainvis = Visibility.Collapsed;
        public Visibility progvis = Visibility.Collapsed;
        public Visibility noConnectvis;
        public Visibility serialvis;
        private int progressPercent;
        private string information;
        private bool noConnectGood;
        private bool noConnectBad;
        private bool butenabled;
        public UseLocalBluetoothViewModel (IResourceProvider resProv)
        {
            rp = resProv;
            this.progressPercent = 0;
            this.Information = "Starting with the unit OFF, press and hold the power button until a purple LED is displayed, then click SCAN";
            this.SnButText = "SCAN";
            this.NotifyPropertyChanged("");
            // Attaches only if no handler is present yet. When another view model already holds
            // the slot, this instance gets no outcomes.
            if (Device.Instance.onOutcome == null)
            {
                Device.Instance.onOutcome += onOutcome;
            }
            // Unlike the dongle screen, the button does not switch areas. It only starts local
            // Bluetooth, and results come back through onOutcome.
            SnButCommand = new RelayCommand(() =>
            {
                Device.Instance.StartLocalBluetooth();
            });
            this.ButVis = Visibility.Visible;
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
        /// The stored value is not used for the effect: any assignment marks the unit as connecting
        /// and shows the main area in place of the no-connection one.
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
        /// Any assignment marks the unit as not connecting and shows the serial area in place of
        /// the no-connection one.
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

        /// <summary>
        /// Resets the text and progress without contacting the device. Scanning starts only from
        /// SnButCommand.
        /// </summary>
        public void Start()
        {
            Information = "Starting with the unit OFF, press and hold the power button until a purple LED is displayed";
            ProgressPercent = 0;
        }

        private void onOutcome(string outcome)
        {
            // Every report except exactly "100", including text keys, makes the progress bar
            // visible.
            if (outcome.CompareTo("100") != 0)
                ProgVis = Visibility.Visible;
            NoConnectVis = Visibility.Collapsed;
            // Clears Information only when it contains the CheckDongleInstruct1 resource text.
            if (Information.Contains(rp.GetString("CheckDongleInstruct1")))
                Information = "";
            // Keys append their localized text on a new line. Other outcomes are parsed as a
            // percentage, for example "60" sets ProgressPercent to 60, and text that is not a
            // number is silently ignored.
            if (outcome.Contains("CheckDongle"))
                Information += "\n" + rp.GetString(outcome);
            else
            {
                try
                {
                    ProgressPercent = int.Parse(outcome);
                }
                catch
                { };
            }
            
            // Any outcome containing keys 9 to 12 ends the process: the progress bar hides, the
            // button shows and progress is set to 100.
            if ((outcome.Contains("CheckDongle9")) || (outcome.Contains("CheckDongle10")) ||
                (outcome.Contains("CheckDongle11")) || (outcome.Contains("CheckDongle12")))
            {
                ProgVis = Visibility.Collapsed;
                ButVis = Visibility.Visible;
                ProgressPercent = 100; 
            }
        }

        public void Closed()
        {
            // Removes only this instance's handler; if it was never attached, the delegate stays
            // as it was.
            if (Device.Instance.onOutcome != null)
            {
                Device.Instance.onOutcome -= onOutcome;
            }
        }
    }
}
