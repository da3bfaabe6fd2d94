using System;
using System.Windows;
using System.Windows.Input;
using LorveTor.Business;
using SpiroConnectPcSoftware.Logging;
using SpiroConnectPcSoftware.ViewModels;
using LorveTor.Wpf.ExceptionHandling;
using SpiroConnect;
using SpiroConnect.DataAccess.SqLite;
using SpiroConnect.Devices;

namespace SpiroConnectPcSoftware
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Gets the instance of the main application window
        /// </summary>
        public static MainWindow Instance { get; protected set; }

        /// <summary>
        /// Gets or sets the currently active patient
        /// </summary>
        public static IPatient CurrentPatient = null;

        // Contains the main/home view vm
        private static AppModuleManagerViewModel _mainVm;

        // Used to display logger events
        private LogWindow _loggerWindow;

        /// <summary>
        /// Initialises a new instance of the MainWindow class
        /// </summary>
        /// <remarks>
        /// Sets the DataContext of the MainWindow to the AppModuleManagerViewModel
        /// </remarks>
        public MainWindow()
        {
            // Instance is set before InitializeComponent, so code reached while the window builds
            // can already find it.
            Instance = this;
            InitializeComponent();

            var reporter = new DialogBoxExceptionReporter(null);

            var localisedResourceProvider = new LocalisedResourceProvider(SpiroConnect.Properties.Resources.ResourceManager);

            // _mainVm is static, so ChangeNormalValueSet works only after a MainWindow has been
            // constructed.
            _mainVm = new AppModuleManagerViewModel(new SqLiteDatabaseFactory("", localisedResourceProvider), reporter, localisedResourceProvider);
            DataContext = _mainVm;

            // The log window is created here but not shown. Closing it clears the field so that
            // F12 builds a fresh one.
            if (_loggerWindow == null)
            {
                _loggerWindow = new LogWindow();
                _loggerWindow.Closed += (s, a) =>
                {
                    _loggerWindow = null;
                };
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            
            // Alt+F10 arrives as Key.System, with the real key in SystemKey. The service window
            // opens only after a correct password.
            if (e.Key == Key.System && e.SystemKey == Key.F10)
            {
                var psw = new PasswordWindow();
                var result = psw.ShowDialog();
                if (result == true)
                {
                    var servicewindow = new ServiceWindow(_mainVm.DatabaseFactory);
                    servicewindow.ShowDialog();
                }
            }
            // A closed window cannot be shown again, so F12 recreates the log window when needed.
            if (e.Key == Key.F12)
            {
                if (_loggerWindow == null)
                {
                    _loggerWindow = new LogWindow();
                    _loggerWindow.Closed += (s, a) =>
                    {
                        _loggerWindow = null;
                    };
                }
                _loggerWindow.Show();
            }
        }

        /// <summary>
        /// Executes on the window closed event
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            // The log window closes together with the main window so it does not keep the
            // application running.
            if (_loggerWindow != null)
                _loggerWindow.Close();
            // The device is stopped only if one exists.
            if (Device.Instance != null)
            {
                Device.Instance.kill();
            }
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            
            // Closing is cancelled while the view model refuses to shut down.
            if (!_mainVm.StartShutdown())
            {
                e.Cancel = true;
            }
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            _mainVm.SizeChanged();
        }

        /// <summary>
        /// Change the normal value set
        /// </summary>
        /// <param name="valueSet">The normal value set to use</param>
        public static void ChangeNormalValueSet(NormalValueSetType valueSet)
        {
            // This throws if no MainWindow has been created yet, because _mainVm would still be
            // null.
            _mainVm.ChangeNormalValueSet(valueSet);
        }
    }
}
