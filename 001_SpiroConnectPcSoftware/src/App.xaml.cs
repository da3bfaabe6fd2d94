using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using LorveTor.Wpf;
using LorveTor.Wpf.ExceptionHandling;
using LorveTor.Wpf.Threading;
using Microsoft.Shell;
using Syncfusion.Licensing;

namespace SpiroConnectPcSoftware
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : ISingleInstanceApp
    {

        /// <summary>
        /// Gets the command line arguments when the application starts
        /// </summary>
        public static string[] StartupArguments { get; protected set; }

        /// <summary>
        /// The handler is attached in the constructor, so exceptions raised during start-up are
        /// caught as well.
        /// </summary>
        public App()
            : base()
        {
            // register the run-time exception handling
            Application.Current.DispatcherUnhandledException += OnDispatcherUnhandledException;

            // The converters read the resource provider when the views create them.
            Application.Current.Properties[ApplicationProperty.ResourceProvider] = new SpiroConnect.LocalisedResourceProvider(SpiroConnect.Properties.Resources.ResourceManager);

            // The chart licence must be registered before any chart control is created.
            SyncfusionLicenseProvider.RegisterLicense("<syncfusion-license-key>");
        }

        #region ISingleInstanceApp Members

        /// <summary>
        /// Signals that another instance of the application was attempted to be invoked.
        /// </summary>
        /// <param name="args">The arguments that the other instance of the application used.</param>
        /// <returns>True to have this instance of the application handle the arguments as well; False otherwise.</returns>
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            // This always accepts arguments from a second copy; nothing else is done with them
            // here.
            return true;
        }

        #endregion

        /// <summary>
        /// Any unhandled UI exception ends the application once it has been reported; the event is
        /// never marked handled.
        /// </summary>
        private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs dispatcherUnhandledExceptionEventArgs)
        {
            try
            {
                // Reporting goes through the UI dispatcher. If that fails, the plain message box
                // is used instead.
                DispatcherHelper.UIDispatcher.Invoke(new Action(() =>
                    {
                        var reporter = new DialogBoxExceptionReporter(null);
                        reporter.ReportException("A Problem occurred on application startup",
                        dispatcherUnhandledExceptionEventArgs.Exception);
                    }
                ));
            }
            catch (System.Exception)
            {
                ReportProblem(dispatcherUnhandledExceptionEventArgs.Exception);
            }

            // close the application
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Reports the problem.  Displays a messagebox containing the exception message
        /// Closes the applcation
        /// </summary>
        /// <param name="ex">The exception to report</param>
        public static void ReportProblem(Exception ex)
        {
            string msg = "A Problem has occurred" + Environment.NewLine + Environment.NewLine;

            msg += ex.Message + Environment.NewLine + Environment.NewLine;
            // Only one level of inner exception goes into the message.
            if (ex.InnerException != null)
            {
                msg += ex.InnerException.Message;
            }

            MessageBox.Show(msg, "Error", MessageBoxButton.OK, MessageBoxImage.Error);

            // Reporting here also ends the application.
            Application.Current.Shutdown();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // store the command line arguments
            StartupArguments = e.Args;
        }
    }
}
