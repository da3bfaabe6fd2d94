/*
 * Runs the application shell: it shows a startup screen, then swaps module view models in and out
 * of a full-screen slot and a part-screen slot as modules ask for it. Startup events build the
 * status bar and main menu and wire the menu's requests to the handlers below. Opening a part
 * screen empties the full-screen slot, so the module it replaced is kept in the history field and
 * brought back when the part screen closes. Database changes, tool windows and shutdown first
 * close the part screen and only go on if it agrees. The window title is rebuilt to fit the window
 * width.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Best;
using LorveTor.Common.ExceptionHandling;
using LorveTor.Common.Files;
using LorveTor.Common.Logging;
using LorveTor.Common.Xml;
using LorveTor.Wpf.Mvvm;
using SpiroConnect.Common.DataAccess;
using SpiroConnect.Common.Settings;
using SpiroConnect.Devices;
using SpiroConnectPcSoftware.ViewModels.General;
using SpiroConnectPcSoftware.ViewModels.Modules;
using SpiroConnect.Common;
using SpiroConnectPcSoftware.SoftwareLink;
using System.Reflection;
using LorveTor.Common.Patterns;
using LorveTor.Wpf.Threading;
using SpiroConnectPcSoftware.ViewModels.MergeTool;
using SpiroConnectPcSoftware.ViewModels.TabletTools;
using SpiroConnectPcSoftware.Views.MergeTool;
using SpiroConnectPcSoftware.Views.Tablet;

namespace SpiroConnectPcSoftware.ViewModels
{
	/// <summary>
	/// App Module View Module manages the top level of the application, the navigation graph and the navigation history.
	/// Top level view models respond to navigation change commands from this class.
	/// </summary>
	public class AppModuleManagerViewModel : ViewModelBase
	{
        /// <summary>
        /// Application name and version text from the assembly. It is fixed at construction and is
        /// the start of every title.
        /// </summary>
        private readonly string appAndVersionName;
        private readonly IExceptionReporter exceptionReporter;
        private readonly LorveTor.Common.IResourceProvider resourceProvider;

        private IAppModuleViewModel fullScreenViewModel;
        private MainMenuViewModel mainMenuViewModel;
        private IAppModuleViewModel partScreenViewModel;
        /// <summary>
        /// Holds the full-screen module that was showing before the last assignment to
        /// FullScreenViewModel, so closing a view can return to it.
        /// </summary>
        private IAppModuleViewModel previousFullScreenViewModel;
        private StartupViewModel startupViewModel;
        private ShutdownViewModel shutdownViewModel;
        /// <summary>
        /// Set only by OnStartupComplete. Until then StartShutdown returns at once, because the
        /// menu, status bar and settings do not exist yet.
        /// </summary>
        private bool startupComplete;
        private StatusBarViewModel statusBarViewModel;
        private SpiroConnectSettings spiroConnectSettings;
        /// <summary>
        /// Not null only while the tablet tools dialog is open. ShowTabletTools uses this to refuse
        /// a second window, and the disconnect handler uses it to close the open one.
        /// </summary>
        private TabletToolsWindow tabletToolsWindow;
        private MergeToolWindow mergeToolWindow;

        public SpiroConnect.Common.DataAccess.IDatabaseFactory DatabaseFactory { get; set; }

        public AppModuleManagerViewModel(SpiroConnect.Common.DataAccess.IDatabaseFactory databaseFactory, IExceptionReporter exceptionReporter, LorveTor.Common.IResourceProvider resourceProvider)
		{
            DatabaseFactory = databaseFactory;
            this.exceptionReporter = exceptionReporter;
            this.resourceProvider = resourceProvider;
            var assemblyProperties = new AssemblyProperties(Assembly.GetAssembly(typeof(AppModuleManagerViewModel)));
            appAndVersionName = assemblyProperties.ApplicationName + " v" + assemblyProperties.LorvetorVersionString;

            startupViewModel = new StartupViewModel(databaseFactory, this.exceptionReporter, this.resourceProvider);
            // The handlers are attached before BeginStartup runs, so events raised while startup
            // is running still reach this class.
            startupViewModel.StartupComplete += OnStartupComplete;
            startupViewModel.DatabaseLoadComplete += OnDatabaseComplete;
            // The startup screen goes into the full-screen slot before startup begins, so it is
            // visible while loading happens.
            FullScreenViewModel = startupViewModel;
            startupViewModel.BeginStartup();

            // Assumes a part-screen module is open. When it closes, OnPartScreenViewClosed puts
            // the previous full-screen module back.
            ShowHomeViewCommand = new RelayCommand(() => PartScreenViewModel.AttemptClose());
        }

        public ICommand ShowHomeViewCommand { get; protected set; }

        /// <summary>
        /// Builds "name vX [ - [link mode]] [ - database path]". While the text is wider than the
        /// window, it drops folders from the middle of the path, one per pass.
        /// </summary>
        public string Title
        {
            get
            {
                var prefix = appAndVersionName;
                string suffix = "";
                // Reads the static StatusBarViewModel.Instance rather than the property, so the
                // title still works before OnStartupComplete creates the status bar.
                if (StatusBarViewModel.Instance != null && StatusBarViewModel.Instance.IsInSoftwareLinkMode)
                {
                    prefix = prefix + " - [" + resourceProvider.GetString("SoftwareLinkMode") + "]";
                }

                if (DatabaseFactory != null && DatabaseFactory.DatabaseFilePath != null)
                {
                    suffix = DatabaseFactory.DatabaseFilePath;
                }

                var completeTitle = prefix;

                // Each pass measures the current text. Either it fits, or the path cannot be
                // shortened further, or one more folder is removed and the loop runs again.
                while (true)
                {
                    // The width of the first application window is used as the space available for
                    // the caption. A 50 pixel high bitmap gives a Graphics object that can measure
                    // text.
                    int width = (int)System.Math.Floor(System.Windows.Application.Current.Windows[0].RestoreBounds.Width);
                    System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(width, 50);
                    System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap);

                    completeTitle =  prefix;

                    if (!string.IsNullOrEmpty(suffix))
                    {
                        completeTitle = completeTitle + " - " + suffix;
                    }

                    // Measured with the system caption font, to estimate how wide the title bar
                    // text will be.
                    var titleSize = g.MeasureString(completeTitle.Trim(), System.Drawing.SystemFonts.CaptionFont);
                    g.Dispose();
                    bitmap.Dispose();
                    if (titleSize.Width <= width)
                    {
                        break;
                    }

                    // Removes the ellipsis added on the previous pass, so the path can be split
                    // into its real folders again.
                    suffix = suffix.Replace(@"...\", "");
                    var splitSuffix = suffix.Split('\\');

                    // With only a root and a file name there is no middle folder left to remove.
                    // The last measured text is returned even if it is too wide.
                    if (splitSuffix.Length <= 2)
                    {
                        // Too small to split, just give up
                        break;
                    }

                    // Keeps the first segment, puts an ellipsis in place of the second, and keeps
                    // the rest. For example, C:\Data\Clinic\db.sdf becomes C:\...\Clinic\db.sdf,
                    // and on the next pass C:\...\db.sdf.
                    for (int i = 0; i < splitSuffix.Length; i++)
                    {
                        if (i == 0)
                        {
                            suffix = splitSuffix[0];
                        }
                        else if (i == 1)
                        {
                            suffix = suffix + @"\...";
                        }
                        else
                        {
                            suffix = suffix + @"\" + splitSuffix[i];
                        }
                    }
                }

                // Trim removes stray spaces at either end of the text.
                return completeTitle.Trim();
            }
        }

        /// <summary>
        /// The minimum width drops to 1000 only when the primary screen is narrower than 1150
        /// pixels. Otherwise it stays at 1150.
        /// </summary>
        public int MinimumWindowWidth
        {
            get
            {
                if (System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width < 1150)
                {
                    return 1000;
                }

                return 1150;
            }
        }

        /// <summary>
        /// The title depends on the window width, so any resize has to ask the view to read it
        /// again.
        /// </summary>
        public void SizeChanged()
        {
            NotifyPropertyChanged(() => Title);
        }

        /// <summary>
        ///     This method matches the function change NormalValueSetType in StatusBarViewModel in this class hierarchy
        ///     SpirometryOptionsViewModel will use this method to inform the UI of the change so that the predicts etc
        ///     are updated
        /// </summary>
        /// <param name="valset">The NormalValueSetType to change to</param>
        public void ChangeNormalValueSet(NormalValueSetType valset)
        {
            StatusBarViewModel.NormalValueSet = valset;
        }

        /// <summary>
        ///     Method to close the patient selection part screen in the touchscreen mode when the patient is selected from one
        ///     of the dropdowns
        /// </summary>
        public void PartScreenClose()
        {
            // Assumes a part screen is showing. Its ViewClosed event then restores the full-screen
            // module.
            PartScreenViewModel.AttemptClose();
        }

		/// <summary>
		/// Full screen current module.
		/// </summary>
		public IAppModuleViewModel FullScreenViewModel
        {
			get { return fullScreenViewModel; }
            set {
                // The outgoing module is saved first, including when the new value is null. This
                // is how the history used by the close handlers is kept.
                previousFullScreenViewModel = fullScreenViewModel;
                fullScreenViewModel = value;

                if (fullScreenViewModel != null)
                {
                    // Removing each handler before adding it keeps exactly one subscription when
                    // the same module is assigned more than once.
                    fullScreenViewModel.ShowFullScreenView -= OnShowFullScreenView;
                    fullScreenViewModel.ShowFullScreenView += OnShowFullScreenView;

                    fullScreenViewModel.ShowPartScreenView -= OnShowPartScreenView;
                    fullScreenViewModel.ShowPartScreenView += OnShowPartScreenView;

                    fullScreenViewModel.ViewClosed -= FullScreenViewModelOnViewClosed;
                    fullScreenViewModel.ViewClosed += FullScreenViewModelOnViewClosed;
                }

                NotifyPropertyChanged(() => FullScreenViewModel);
                }
		}

        public IAppModuleViewModel PartScreenViewModel
        {
            get { return partScreenViewModel; }
            set {
                // Part screens use their own close handler. It clears this slot and restores the
                // saved full-screen module.
                partScreenViewModel = value;
                if (partScreenViewModel != null)
                {
                    partScreenViewModel.ShowFullScreenView -= OnShowFullScreenView;
                    partScreenViewModel.ShowFullScreenView += OnShowFullScreenView;

                    partScreenViewModel.ShowPartScreenView -= OnShowPartScreenView;
                    partScreenViewModel.ShowPartScreenView += OnShowPartScreenView;

                    partScreenViewModel.ViewClosed -= OnPartScreenViewClosed;
                    partScreenViewModel.ViewClosed += OnPartScreenViewClosed;
                }

                NotifyPropertyChanged(() => PartScreenViewModel);
                // Visibility is derived from this slot, so both properties are announced together.
                NotifyPropertyChanged(() => PartScreenViewModelVisibility);
            }
        }

        public Visibility PartScreenViewModelVisibility
        {
            get
            {
                return (PartScreenViewModel != null ? Visibility.Visible : Visibility.Collapsed);
            }
        }

        public Visibility StatusBarVisibility
        {
            get
            {
                return (StatusBarViewModel != null ? Visibility.Visible : Visibility.Collapsed);
            }
        }

        public StatusBarViewModel StatusBarViewModel
        {
            get { return statusBarViewModel; }
            set
            {
                statusBarViewModel = value;
                NotifyPropertyChanged(() => StatusBarViewModel);
                NotifyPropertyChanged(() => StatusBarVisibility);
            }
        }

        public Visibility MainMenuVisibility
        {
            get
            {
                return (MainMenuViewModel != null ? Visibility.Visible : Visibility.Collapsed);
            }
        }

        public MainMenuViewModel MainMenuViewModel
        {
            get { return mainMenuViewModel; }
            set
            {
                mainMenuViewModel = value;
                NotifyPropertyChanged(() => MainMenuViewModel);
                NotifyPropertyChanged(() => MainMenuVisibility);
            }
        }

        /// <summary>
        /// The title shows the database path, so it is recalculated once a database has loaded.
        /// </summary>
        private void OnDatabaseComplete(object sender, EventArgs e)
        {
            NotifyPropertyChanged(() => Title);
        }

        private void OnStartupComplete(object sender, SpiroConnectSettings spiroConnectSettings)
        {
            // From this point StartShutdown goes through the shutdown screen.
            startupComplete = true;

            this.spiroConnectSettings = spiroConnectSettings;

            // Initialise the device
            new SpiroConnect.Devices.Device(spiroConnectSettings.GeneralSettings, Singleton<ILogger>.Instance);
            // The device is constructed for its effect. From here on this class reaches it only
            // through Device.Instance.
            SpiroConnect.Devices.Device.Instance.TabletConnected += InstanceOnTabletConnected;

            // Date format and units all come from the display settings that startup loaded.
            var patientFormatter = new PatientFormatter(new LorveTor.Common.DateFormatting.DateTimeFormatter(spiroConnectSettings.DisplaySettings.DateFormat, spiroConnectSettings.DisplaySettings.DateSeparator), spiroConnectSettings.DisplaySettings.HeightUnits,
                                                         spiroConnectSettings.DisplaySettings.WeightUnits, resourceProvider);

            // The status bar starts with the normal value set stored in the spirometry settings.
            StatusBarViewModel = new StatusBarViewModel(patientFormatter, resourceProvider)
            { NormalValueSet = spiroConnectSettings.SpirometrySettings.NormalValueSet };

            // A change of software link mode on the status bar changes the title prefix.
            StatusBarViewModel.PropertyChanged += StatusBarViewModelOnPropertyChanged;

            // The menu gets this object so that it can call back into it, for example
            // ChangeNormalValueSet.
            MainMenuViewModel = new MainMenuViewModel(resourceProvider, exceptionReporter, spiroConnectSettings, this);

            MainMenuViewModel.ShowTabletToolsWindowRequested += ShowTabletToolsRequested;
            MainMenuViewModel.ShowMergeToolWindowRequested += ShowMergeToolRequested;
            MainMenuViewModel.ShowExportToXlsWindowRequested += ShowExportToXlsRequested;
            MainMenuViewModel.ShowImportModuleRequested += ShowImportModuleRequested;
            MainMenuViewModel.ShowExportModuleRequested += ShowExportModuleRequested;

            // A patient passed in by a linked program at startup puts the menu into software link
            // mode.
            if (startupViewModel.SoftwareLinkedPatient != null)
            {
                MainMenuViewModel.IsInSoftwareLinkMode = true;
            }

            MainMenuViewModel.NewDatabaseRequested += OnNewDatabaseRequested;
            MainMenuViewModel.OpenDatabaseRequested += OnOpenDatabaseRequested;
            MainMenuViewModel.AnonymiseDatabaseRequested += OnAnonymiseDatabaseRequested;
            MainMenuViewModel.ExitRequested += OnExitRequested;
            MainMenuViewModel.OpenSettings += OnOpenSettings;

            // The title is refreshed now that the status bar exists and link mode may be set.
            NotifyPropertyChanged(() => Title);

            // If the serial dongle is not found, the user gets a warning but startup still
            // finishes.
            if (!SpiroConnect.Devices.Device.Instance.FTDIexists)
            {
                Singleton<ILogger>.Instance.Log("Dongle not detected on startup");
                // The localized text uses {0} for a line break.
                var message = string.Format(resourceProvider.GetString("DongleNotDetectedWarning"),
                    Environment.NewLine);
                var title = resourceProvider.GetString("Warning");
                MessageBox.Show(message,title,MessageBoxButton.OK,MessageBoxImage.Exclamation);
            }

            // Force the forced best criteria
            if (spiroConnectSettings.SpirometrySettings.ForcedBestCriteria != ForcedBestCriteria.Fev1AndFvc)
            {
                spiroConnectSettings.SpirometrySettings.ForcedBestCriteria = ForcedBestCriteria.Fev1AndFvc;
                // The settings file is written only when the stored value was different, so on
                // later starts this does nothing.
                new SpiroConnectSettingsXmlFileStorage(SpiroConnectSettings.GetFilePath()).Save(spiroConnectSettings);
            }
        }

        private void ShowExportToXlsRequested(object sender, EventArgs e)
        {
            // Export to spreadsheet is handled by the home module's singleton instance.
            HomeViewModel.Instance.OpenExportExamsToXlsxWindow();
        }

        private void InstanceOnTabletConnected(object sender, bool b)
        {
            // True means a tablet was connected. The tools window is then opened on the UI
            // dispatcher, because WPF windows must be created on that thread.
            if (b)
            {
                DispatcherHelper.UIDispatcher.BeginInvoke(new Action(ShowTabletTools));
            }
            else
            {
                // On disconnect, a tools window that is open is told to close. If none is open,
                // nothing happens.
                if (tabletToolsWindow != null)
                {
                    tabletToolsWindow.CloseOnTabletDisconnect();
                }
            }
        }

        private void ShowTabletToolsRequested(object sender, EventArgs e)
        {
            ShowTabletTools();
        }

        private void ShowTabletTools()
        {
            // Only one tools window at a time. A connect event while the dialog is open is
            // ignored.
            if (tabletToolsWindow == null)
            {
                var tabletToolsViewModel =
                new TabletToolsViewModel(SpiroConnect.Devices.Device.Instance, spiroConnectSettings, resourceProvider, DatabaseFactory);
                        
                tabletToolsWindow = new TabletToolsWindow(tabletToolsViewModel)
                { WindowStartupLocation = WindowStartupLocation.CenterOwner, WindowState = WindowState.Normal, WindowStyle = WindowStyle.SingleBorderWindow };
                // ShowDialog blocks until the user closes the window. The lines after it run only
                // then, clearing the field and disposing the view model.
                tabletToolsWindow.ShowDialog();
                tabletToolsWindow = null;
                tabletToolsViewModel.Dispose();
            }
        }

        private void ShowImportModuleRequested(object sender, EventArgs eventArgs)
        {
            // Runs only when the open part screen, if any, agrees to close.
            if (CloseView())
            {
                var dateFormatter = new LorveTor.Common.DateFormatting.DateTimeFormatter(spiroConnectSettings.DisplaySettings.DateFormat, spiroConnectSettings.DisplaySettings.DateSeparator);
                // Import validation uses centimetres and kilograms whatever the display units are,
                // and does not require a patient number.
                var validator = new SpiroConnect.Common.Validation.PatientValidator(dateFormatter, new SpiroConnect.Common.Validation.LoggedPatientValidationNotifier(resourceProvider),
                    LorveTor.Common.Units.HeightUnit.Cm, LorveTor.Common.Units.WeightUnit.Kg) { IsPatientNumberRequired = false };
                // The source listens to the device's tablet events until the module closes.
                var importSource = new SpiroConnectPcSoftware.DataImport.Tablet.TabletBulkDataImportSource(SpiroConnect.Devices.Device.Instance);
                // Patients go through the patient importer and the exam service into repositories
                // of the current database. The exam service starts with an empty list.
                var importEngine = new SpiroConnect.Common.DataImport.ImportEngine(importSource,
                    new SpiroConnect.Common.SoftwareLink.SoftwareLinkPatientImporter(DatabaseFactory.CreatePatientRepository(), validator, false),
                    new SpiroConnect.Common.DataServices.ExamService(DatabaseFactory.CreateExaminationRepository(), DatabaseFactory.CreateForcedTestRepository(),
                        DatabaseFactory.CreateRelaxedTestRepository(), new System.Collections.Generic.List<IExamination>()));
                var importModule = new DataImportModuleViewModel(importEngine, resourceProvider, spiroConnectSettings);
                // The import source is disposed when the module closes, which ends its link to the
                // device.
                importModule.ViewClosed += (s, a) => importSource.Dispose();
                // Sent through the same handler modules use, so the current full-screen module is
                // saved to be restored later.
                OnShowPartScreenView(this, importModule);
            }
        }

        private void ShowExportModuleRequested(object sender, EventArgs eventArgs)
        {
            if (CloseView())
            {
                // The export module is opened with no initial argument.
                OnShowPartScreenView(this, new PatientExportModuleViewModel(null, resourceProvider, spiroConnectSettings));
            }
        }
       
        private void ShowMergeToolRequested(object sender, EventArgs e)
        {
            ShowMergeTool();
        }

        private void ShowMergeTool()
        {
            // Same single-window, blocking dialog pattern as the tablet tools.
            if (mergeToolWindow == null)
            {
                var mergeToolViewModel = new MergeToolViewModel(SpiroConnect.Devices.Device.Instance, spiroConnectSettings, resourceProvider, DatabaseFactory);
                
                mergeToolWindow = new MergeToolWindow(mergeToolViewModel) { WindowStartupLocation = WindowStartupLocation.CenterOwner, WindowState = WindowState.Normal, WindowStyle = WindowStyle.SingleBorderWindow };
                mergeToolWindow.ShowDialog();
                mergeToolWindow = null;
                mergeToolViewModel.Dispose();
            }
        }

        private void StatusBarViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Only the link mode flag affects the title. Other status bar changes are ignored
            // here.
            if (propertyChangedEventArgs.PropertyName == "IsInSoftwareLinkMode")
            {
                NotifyPropertyChanged(() => Title);
            }
        }

        private void OnOpenSettings(object sender, EventArgs eventArgs)
        {
            ViewModels.Settings.SettingsViewModel.OpenSettingsWindow(resourceProvider, exceptionReporter);
        }

        private void OnShowFullScreenView(object sender, IAppModuleViewModel appModuleViewModel)
        {
            // The part screen is cleared first, so a full-screen request also closes any part
            // screen.
            PartScreenViewModel = null;
            FullScreenViewModel = appModuleViewModel;
        }

        private void OnShowPartScreenView(object sender, IAppModuleViewModel appModuleViewModel)
        {
            // If a part screen opens while another part screen is up, the full-screen slot is
            // already null. The saved module is then left alone and is still the one restored.
            PartScreenViewModel = appModuleViewModel;
            // Setting null moves the current full-screen module into previousFullScreenViewModel.
            // For example, Home goes to the history, then closing the part screen restores Home.
            if (FullScreenViewModel != null)
            {
                FullScreenViewModel = null;
            }
        }

        private void FullScreenViewModelOnViewClosed(object sender, EventArgs eventArgs)
        {
            // If there is no saved module, the closed view stays in place.
            if (previousFullScreenViewModel != null)
            {
                FullScreenViewModel = previousFullScreenViewModel;
            }
        }

        private void OnPartScreenViewClosed(object sender, EventArgs e)
        {
            // The saved module is restored even if it is null.
            PartScreenViewModel = null;
            FullScreenViewModel = previousFullScreenViewModel;
        }

        private void OnNewDatabaseRequested(object sender, EventArgs e)
        {
            if (CloseView())
            {
                var databaseFilePath = startupViewModel.CreateNewDatabasePrompt();
                // An empty path leaves the current database in place.
                if (databaseFilePath != string.Empty)
                {
                    ChangeDatabase(databaseFilePath, true);
                }
            }
        }

        private void OnOpenDatabaseRequested(object sender, EventArgs eventArgs)
        {
            if (CloseView())
            {
                var startupDatabaseFilePath = startupViewModel.SelectExistingDatabasePrompt();
                // An empty path leaves the current database in place.
                if (startupDatabaseFilePath != string.Empty)
                {
                    ChangeDatabase(startupDatabaseFilePath);
                }
            }
        }
        
        private void OnAnonymiseDatabaseRequested(object sender, EventArgs eventArgs)
        {
            if (CloseView())
            {
                // Anonymises the current database through its version manager, once the part
                // screen has closed.
                var databaseVersionManager = DatabaseFactory.CreateDatabaseVersionManager();
                databaseVersionManager.AnonymiseDatabase();
            }
        }

        /// <summary>
        /// Returns to the startup screen with no current patient and the menu hidden, then loads or
        /// creates the database there. The menu comes back when loading finishes.
        /// </summary>
        private void ChangeDatabase(string databaseFilePath, bool createNewDatabase = false)
        {
            FullScreenViewModel = startupViewModel;
            statusBarViewModel.CurrentPatient = null;
            MainMenuViewModel.IsVisible = false;
            // Removing before adding keeps a single handler across repeated database changes.
            startupViewModel.DatabaseLoadComplete -= StartupViewModelOnDatabaseLoadComplete;
            startupViewModel.DatabaseLoadComplete += StartupViewModelOnDatabaseLoadComplete;
            startupViewModel.BeginDatabaseChange(databaseFilePath, createNewDatabase);
        }

        private void StartupViewModelOnDatabaseLoadComplete(object sender, EventArgs eventArgs)
        {
            MainMenuViewModel.IsVisible = true;
        }

        /// <summary>
        /// Returns true when no part screen is open or when it agreed to close. Every action that
        /// replaces the screen checks this first.
        /// </summary>
        private bool CloseView()
        {
            if (partScreenViewModel != null)
            {
                if (!partScreenViewModel.AttemptClose())
                    return false;
            }

            return true;
        }

        private void OnExitRequested(object sender, EventArgs eventArgs)
        {
            Application.Current.MainWindow.Close();
        }

        /// <summary>
        /// Returns false if the part screen refuses to close. Otherwise it shows the shutdown
        /// screen, hides the menu and status bar, and returns what the shutdown view model's
        /// StartShutdown returns.
        /// </summary>
        public bool StartShutdown()
        {
            if (!startupComplete)
            {
                return true;
            }

            if (!CloseView())
            {
                return false;
            }

            // The shutdown view model is created once and reused if shutdown is tried again after
            // a failure.
            if (shutdownViewModel == null)
            {
                SoftwareLinkShutdownProcessor softwareLinkProcessor = null;

                // A shutdown processor for the linked program exists only when the command line
                // supplied a software link.
                if (Startup.CommandLineProcessor.SoftwareLink != null)
                {
                    softwareLinkProcessor = new SoftwareLinkShutdownProcessor(Startup.CommandLineProcessor.SoftwareLink,
                        HomeViewModel.Instance.SpiroConnectSettings, resourceProvider);
                }

                // Takes the current patient and the new and updated exams from the status bar and
                // home singletons.
                shutdownViewModel = new ShutdownViewModel(StatusBarViewModel.Instance.CurrentPatient,
                                                          HomeViewModel.Instance.NewAndUpdatedExams,
                                                          softwareLinkProcessor, exceptionReporter, resourceProvider);
                shutdownViewModel.ShutdownComplete += ShutdownViewModelOnShutdownComplete;
            }

            FullScreenViewModel = shutdownViewModel;
            mainMenuViewModel.IsVisible = false;
            statusBarViewModel.IsVisible = false;

            return shutdownViewModel.StartShutdown();
        }

        private void ShutdownViewModelOnShutdownComplete(object sender, bool shutdownSuccessful)
        {
            // On success the main window closes. On failure the home module is shown again with
            // the menu and status bar, so the user can carry on.
            if (shutdownSuccessful)
            {
                Application.Current.MainWindow.Close();
            }
            else
            {
                FullScreenViewModel = HomeViewModel.Instance;
                mainMenuViewModel.IsVisible = true;
                statusBarViewModel.IsVisible = true;
            }
        }
    }
}
