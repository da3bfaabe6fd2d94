using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using LorveTor.Common.Logging;
using LorveTor.Common.Patterns;
using LorveTor.Wpf.Threading;
using LorveTor.WindowsForms.ExceptionHandling;
using Microsoft.Shell;
using SpiroConnect.Common.Settings;
using SpiroConnectPcSoftware.General;
using SpiroConnectPcSoftware.Logging;

namespace SpiroConnectPcSoftware
{
    /// <summary>
    /// This contains the main/startup functionality of the application
    /// </summary>
    public class Startup
    {
        /// <summary>
        /// Gets the command line processor for the application
        /// </summary>
        /// <remarks>
        /// Set within the Main method
        /// </remarks>
        public static CommandLineArgumentProcessor CommandLineProcessor { get; protected set; }

        /// <summary>
        /// Holds a friendly name for a unique Mutex that is used for inter-process synchronization.
        /// </summary>
        const string Unique = "SpiroConnectDataManager";

        /// <summary>
        /// This is the entry-point for the application.
        /// </summary>
        [STAThread()]
        public static void Main(string[] args)
        {
            // initialise the singleton logger instance with our implementation
            Singleton<ILogger>.Initialise(new WindowLoggerFactory());

            // register the main/application thread accessor
            DispatcherHelper.Initialize();

            // retrieve and setup the current language of the application
            RetrieveAndSetupLanguage();

            // Create and process the command line
            CommandLineProcessor = new CommandLineArgumentProcessor();

            // A bad command line ends start-up before the single-instance check, so that copy
            // reports its own error.
            try
            {
                CommandLineProcessor.Process(args);
            }
            catch (Exception eX)
            {
                MessageBox.Show(eX.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The mutex name is the key shared by every copy, so changing it lets two copies run
            // side by side.
            if (!SingleInstance<App>.InitializeAsFirstInstance(Unique))
            {
                // this instance already exists
                MessageBox.Show(SpiroConnect.Properties.Resources.InstanceRunning,
                    SpiroConnect.Properties.Resources.Warning, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // App is created only after the instance check, so a second copy never builds any
            // window.
            var app = new App();
            app.InitializeComponent();
            // Run blocks until the application shuts down; cleanup follows afterwards.
            app.Run();

            // allow single instance code to perform cleanup operations
            SingleInstance<App>.Cleanup();
        }

        /// <summary>
        /// This runs before any window exists, so resources load in the chosen language. A stored
        /// culture wins. Failures are reported but never stop start-up.
        /// </summary>
        private static void RetrieveAndSetupLanguage()
        {
            // The reporter is created outside the try so the catch can use it.
            var messageboxReporter = new MessageBoxExceptionReporter(null);
            try
            {
                var uiCulture = SpiroConnectSettings.ReadUiCultureFromRegistry();
                if (!string.IsNullOrEmpty(uiCulture))
                {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(uiCulture);
                    return;
                }

                // A supported system language is only stored for later starts, and this run keeps
                // the system culture. Unlisted languages are never stored, so the check repeats on
                // every start.
                var isoCode = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                switch (isoCode)
                {
                    case "en":
                    case "fr":
                    case "nl":
                    case "sr":
                    case "pl":
                    case "ru":
                        // write the current UICulture to the registry
                        SpiroConnectSettings.WriteUiCultureToRegistry(isoCode);
                        break;
                }
            }
            catch (Exception exception)
            {
                messageboxReporter.ReportException("A problem occurred whilst getting uiCulture", exception);
            }
        }
    }
}
