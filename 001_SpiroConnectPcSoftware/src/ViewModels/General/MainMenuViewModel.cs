/*
 * Backs the main menu with a set of commands built once in the constructor. Some commands only
 * raise an event, such as exit, new or open database, settings, anonymise, tablet tools, merge,
 * export to XLS and import or export modules, so that whoever subscribes does the work. Others
 * build a view model themselves and show it in a dialog owned by the application's main window.
 * IsInSoftwareLinkMode turns off File New and File Open, and the shared appModuleViewModel decides
 * whether the XLS export is allowed. Failures when opening the operator manual or the calibration
 * history go to the exception reporter instead of being thrown.
 */
using LorveTor.Common;
using LorveTor.Common.ExceptionHandling;
using LorveTor.Common.Files;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Wpf.Mvvm;
using System;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SpiroConnectPcSoftware.ViewModels.Devices;
using SpiroConnect.Common.Settings;
using SpiroConnectPcSoftware.ViewModels.Updates;
using SpiroConnectPcSoftware.Views;
using SpiroConnectPcSoftware.Views.Devices;
using SpiroConnectPcSoftware.Views.Updates;
using SpiroConnect.Devices;
using SpiroConnectPcSoftware.ViewModels.Modules;

namespace SpiroConnectPcSoftware.ViewModels.General
{
    /// <summary>
    /// ViewModel class representing the menu
    /// </summary>
    public class MainMenuViewModel : ViewModelBase
    {
        /// <summary>
        /// Event fired when the open settings command is activated
        /// </summary>
        public event EventHandler OpenSettings;

        /// <summary>
        /// Each event is raised with this instance as sender and empty EventArgs, and nothing
        /// happens when no handler is attached.
        /// </summary>
        public event EventHandler NewDatabaseRequested;
        public event EventHandler OpenDatabaseRequested;
        public event EventHandler AnonymiseDatabaseRequested;
        public event EventHandler ExitRequested;
        public event EventHandler ShowTabletToolsWindowRequested;
        public event EventHandler ShowMergeToolWindowRequested;
        public event EventHandler ShowExportToXlsWindowRequested;
        public event EventHandler ShowImportModuleRequested;
        public event EventHandler ShowExportModuleRequested;

        /// <summary>
        /// The resource provider and exception reporter are passed on to the dialog view models;
        /// appModuleViewModel is read only by the XLS export predicate.
        /// </summary>
        private readonly IResourceProvider resourceProvider;
        private readonly IExceptionReporter exceptionReporter;
        private readonly SpiroConnectSettings settings;
        private readonly AppModuleManagerViewModel appModuleViewModel;

        private bool isVisible;
        /// <summary>
        /// While true, the predicates of FileNewCommand and FileOpenCommand return false.
        /// </summary>
        private bool isInSoftwareLinkMode;
        
        public ICommand FileExitCommand { get; protected set; }

        public ICommand FileNewCommand { get; protected set; }

        public ICommand FileOpenCommand { get; protected set; }

        public ICommand ToolsSettingsCommand { get; protected set; }

        public ICommand ToolsSpirometerCommand { get; protected set; }

        public ICommand ToolsCalibrationHistoryCommand { get; protected set; }

        public ICommand ToolsShowImportDataModuleCommand { get; protected set; }

        public ICommand ToolsShowExportDataModuleCommand { get; protected set; }

        public ICommand ToolsShowTabletToolsWindowCommand { get; protected set; }

        public ICommand ToolsMobileAppCommand { get; protected set; }

        public ICommand AnonymiseDataBaseCommand { get; protected set; }

        public ICommand ToolsShowMergeToolWindowCommand { get; protected set; }

        public ICommand ToolsShowExportXlslWindowCommand { get; protected set; }

        public ICommand HelpIndexCommand { get; protected set; }

        public ICommand HelpAboutCommand { get; protected set; }

        public ICommand HelpCheckForUpdatesCommand { get; protected set; }

        public ICommand HelpCheckForFirmwareUpdatesCommand { get; protected set; }

        public ICommand HelpDatabaseInfoCommand { get; protected set; }

        public ICommand HelpOpenOperatorManualCommand { get; protected set; }

        public ICommand HelpTroubleConnectingCommand { get; protected set; }

        public ICommand HelpCheckDongleCommand { get; protected set; }

        public ICommand HelpUseLocalBluetoothCommand { get; protected set; }

        /// <summary>
        /// The commands are built before IsVisible is set, so every command property is already
        /// assigned when the constructor returns.
        /// </summary>
        public MainMenuViewModel( IResourceProvider resourceProvider, IExceptionReporter  exceptionReporter, SpiroConnectSettings settings, AppModuleManagerViewModel appModuleViewModel)
        {        
            this.resourceProvider = resourceProvider;
            this.exceptionReporter = exceptionReporter;
            this.settings = settings;
            this.appModuleViewModel = appModuleViewModel;

            SetupCommands();
            // Set through the property rather than the field, so the change notification is raised
            // and the menu starts visible.
            IsVisible = true;
        }

        public bool IsVisible 
        {
            get { return isVisible; }
            set
            {
                isVisible = value;
                NotifyPropertyChanged(() => IsVisible);
            }
        }

        /// <summary>
        /// The setter only raises the notification; the File New and File Open predicates read this
        /// value each time they are evaluated.
        /// </summary>
        public bool IsInSoftwareLinkMode
        {
            get { return isInSoftwareLinkMode; }
            set
            {
                isInSoftwareLinkMode = value;
                NotifyPropertyChanged(() => IsInSoftwareLinkMode);
            }
        }
        
        /// <summary>
        /// Each command pairs an action with a predicate; most predicates always return true, so
        /// those commands are never disabled.
        /// </summary>
        private void SetupCommands()
        {
            FileExitCommand =
                new RelayCommand(() => { if (ExitRequested != null) ExitRequested(this, new EventArgs()); },
                                    () => true);

            // On a plain bool, "!= true" is the same as the negation, so this command is enabled
            // exactly when not in software link mode.
            FileNewCommand = new RelayCommand
                (() => {if (NewDatabaseRequested != null) NewDatabaseRequested(this, new EventArgs());},
                () => IsInSoftwareLinkMode != true);

            FileOpenCommand = new RelayCommand
                (() => { if (OpenDatabaseRequested != null) OpenDatabaseRequested(this, new EventArgs()); },
                () => IsInSoftwareLinkMode != true );

            ToolsSettingsCommand =
                new RelayCommand(() => { if (OpenSettings != null) OpenSettings(this, new EventArgs()); },
                () => true);

            // The lambda awaits the task, and ShowCalibrationHistoryAsync catches its own
            // exceptions, so errors from loading or showing the history end up at the exception
            // reporter.
            ToolsCalibrationHistoryCommand =
                new RelayCommand(async () => await ShowCalibrationHistoryAsync(),
                                 () => true);
            ToolsMobileAppCommand = new RelayCommand
                (ShowMobileAppInfoCommand,
                () => true);

            // This is the only command built without a can-execute predicate.
            AnonymiseDataBaseCommand = new RelayCommand
               (() => { if (AnonymiseDatabaseRequested != null) AnonymiseDatabaseRequested(this, new EventArgs()); });

            // The spirometer details dialog shows the Device.Instance singleton through a new
            // DeviceInfoViewModel each time the command runs.
            ToolsSpirometerCommand =
                new RelayCommand(() =>
                                    {
                                        DeviceInfoViewModel deviceVm = new DeviceInfoViewModel(resourceProvider);
                                        deviceVm.SetDevice(Device.Instance);
                                        new PopupWindow
                                            {
                                                DataContext = deviceVm,
                                                Title = resourceProvider.GetString("SpirometerDetails"),
                                                Owner = Application.Current.MainWindow
                                            }.ShowDialog();
                                    },
                                 () => true);

            ToolsShowImportDataModuleCommand = new RelayCommand
                (ShowImportDataModule,
                () => true);

            ToolsShowExportDataModuleCommand = new RelayCommand
                (ShowExportDataModule,
                () => true);
            
            ToolsShowTabletToolsWindowCommand = new RelayCommand
                (ShowTabletToolsWindow,
                () => true);

            ToolsShowMergeToolWindowCommand = new RelayCommand
                (ShowMergeToolWindow,
                () => true);

            // Enabled only when no part screen is shown or the shown one is exactly a
            // HomeViewModel; because GetType is compared for equality, an instance of a subclass
            // of HomeViewModel would disable it.
            ToolsShowExportXlslWindowCommand = new RelayCommand
                (ShowExportToXlsWindow,
                () => appModuleViewModel.PartScreenViewModel == null || appModuleViewModel.PartScreenViewModel.GetType() == typeof(HomeViewModel));

            HelpIndexCommand = new RelayCommand(()=>{},
                () => true);

            HelpAboutCommand = new RelayCommand(() =>
                                                    {
                                                        // The version string is read from the assembly that
                                                        // contains AppModuleManagerViewModel and is passed
                                                        // to the about box.
                                                        AssemblyProperties ap =  new AssemblyProperties(Assembly.GetAssembly(typeof(AppModuleManagerViewModel)));
                                                        SpiroConnect.AboutBox1 about = new SpiroConnect.AboutBox1(ap.LorvetorVersionString);
                                                        about.ShowDialog();
                                                    },
                () => true);

            HelpDatabaseInfoCommand = new RelayCommand
                (()=>{},
                () => true);

            // The update check and firmware check dialogs each get a fresh view model per call, so
            // no state is kept between checks.
            HelpCheckForUpdatesCommand = new RelayCommand
                (ManualCheckForUpdates,
                () => true);

             HelpCheckForFirmwareUpdatesCommand = new RelayCommand(ManualCheckForFirmwareUpdates, () => true);

             HelpOpenOperatorManualCommand = new RelayCommand(OpenOperatorManual, () => true);

             HelpTroubleConnectingCommand = new RelayCommand(HelpWithConnection, () => true);

             HelpCheckDongleCommand = new RelayCommand(HelpWithDongle, () => true);

             HelpUseLocalBluetoothCommand = new RelayCommand(HelpWithLocalBluetooth, () => true);
        }

        /// <summary>
        /// Each of these helpers only raises its event, leaving the window handling to the
        /// subscriber.
        /// </summary>
        private void ShowTabletToolsWindow()
        {
            if (ShowTabletToolsWindowRequested != null) 
                ShowTabletToolsWindowRequested(this, new EventArgs());
        }

        private void ShowMergeToolWindow()
        {
            if (ShowMergeToolWindowRequested != null)
                ShowMergeToolWindowRequested(this, new EventArgs());
        }

        private void ShowExportToXlsWindow()
        {
            if (ShowExportToXlsWindowRequested != null)
                ShowExportToXlsWindowRequested(this, new EventArgs());
        }

        private void ShowExportDataModule()
        {
            if (ShowExportModuleRequested != null)
                ShowExportModuleRequested(this, new EventArgs());
        }

        private void ShowImportDataModule()
        {
            if (ShowImportModuleRequested != null)
                ShowImportModuleRequested(this, new EventArgs());
        }

        /// <summary>
        /// Opens the "Operators Manual" folder under the application base directory in the shell,
        /// not a single document.
        /// </summary>
        private void OpenOperatorManual()
        {
             // Declared outside the try so the catch can put the attempted path into the error
             // message.
             string path = null;
             try
             {
                 path = System.AppDomain.CurrentDomain.BaseDirectory + "Operators Manual\\";

                 // Opening the whole "\Operators Manual" folder allows the operator to open other folders in the future (ie Technical and Marketing docs.)
                 Process.Start(path); 
             }
             catch (Exception ex)
             {
                 // The localised message is used as a format string with the path as its argument.
                 exceptionReporter.ReportException(string.Format(resourceProvider.GetString("OpenOperatorManualFailure"),path ), ex);
             }
        }

        /// <summary>
        /// The view model is initialised asynchronously before the window is created, so the dialog
        /// opens with its data already loaded; an exception from construction, initialisation or
        /// the dialog is reported with the calibration history failure text.
        /// </summary>
        private async Task ShowCalibrationHistoryAsync()
        {
            try
            {
                CalibrationHistoryViewModel calibHistoryVm = new CalibrationHistoryViewModel(settings, resourceProvider, exceptionReporter);
                await calibHistoryVm.InitialiseAsync();
                new PopupWindow
                    {
                        DataContext = calibHistoryVm, 
                        Title = resourceProvider.GetString("MenuCalibrationHistory"), 
                        Owner = Application.Current.MainWindow
                    }.ShowDialog();
            }
            catch (Exception ex)
            {
                exceptionReporter.ReportException(resourceProvider.GetString("CalibHistoryExportFailure"), ex);
            }
        }

        

        /// <summary>
        /// Reuses HelpConnectingViewModel for the mobile app information and only swaps in
        /// different help text.
        /// </summary>
        private void ShowMobileAppInfoCommand()
        {
            HelpConnectingViewModel vm = new HelpConnectingViewModel(resourceProvider);
            PopupWindow dialog = new PopupWindow()
            {
                DataContext = vm,
                Title = resourceProvider.GetString("MenuMobileApp"),
                Owner = Application.Current.MainWindow
            };
            // HelpString is set after the view model becomes the DataContext but before
            // ShowDialog, so the text is in place when the dialog appears.
            vm.HelpString = resourceProvider.GetString("MobileAppInfo");

            dialog.ShowDialog();
        }

        private void ManualCheckForUpdates()
        {
             // ShowStatus is set to true on the view model for this manual check.
             ManualCheckForUpdatesWindow dlg = new
                ManualCheckForUpdatesWindow
                                { DataContext = new CheckForUpdatesViewModel(resourceProvider, exceptionReporter)
                                { ShowStatus = true }, Owner = Application.Current.MainWindow};

            dlg.ShowDialog();
        }

        private void ManualCheckForFirmwareUpdates()
        {
            ManualCheckForFirmwareUpdatesWindow dlg = new
                ManualCheckForFirmwareUpdatesWindow
                { DataContext = new CheckForFirmwareUpdatesViewModel(resourceProvider, exceptionReporter), Owner = Application.Current.MainWindow };

            dlg.ShowDialog();
        }

        /// <summary>
        /// Uses the same HelpConnectingViewModel as the mobile app dialog, but leaves its
        /// HelpString unset.
        /// </summary>
        private void HelpWithConnection()
        {
            PopupWindow dialog = new PopupWindow
            {
                DataContext = new HelpConnectingViewModel(resourceProvider),
                Title = resourceProvider.GetString("ConnectionTroubleshooter"),
                Owner = Application.Current.MainWindow
            };

            dialog.ShowDialog(); 
        }

        private void HelpWithDongle()
        {
            // Unlike most of the help dialogs, this uses its own CheckDongleView window and gets
            // no title here.
            CheckDongleView checkDongleView = new CheckDongleView
            {
                DataContext = new CheckDongleViewModel(resourceProvider),
                Owner = Application.Current.MainWindow
            };
            checkDongleView.ShowDialog();
        }

        /// <summary>
        /// The title is a fixed English string rather than a resource lookup.
        /// </summary>
        private void HelpWithLocalBluetooth()
        {
            UseLocalBluetoothViewModel useLocalBluetoothViewModel = new UseLocalBluetoothViewModel(resourceProvider);
            PopupWindow dialog = new PopupWindow
            {
                DataContext = useLocalBluetoothViewModel,
                Title = "Local Bluetooth",
                Owner = Application.Current.MainWindow
            };
            // Start runs before the dialog opens, and because ShowDialog blocks until the dialog
            // closes, Closed runs only after the user dismisses it; Closed is not in a finally
            // block, so it is skipped if ShowDialog throws.
            useLocalBluetoothViewModel.Start();
            dialog.ShowDialog();
            useLocalBluetoothViewModel.Closed();
        }
    }
}
