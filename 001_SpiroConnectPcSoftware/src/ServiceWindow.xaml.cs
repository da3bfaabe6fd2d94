using System.Diagnostics;
using System.IO;
using System.Windows;
using SpiroConnect.Common.DataAccess;
using SpiroConnect.Common.Settings;

namespace SpiroConnectPcSoftware
{
    /// <summary>
    /// Interaction logic for ServiceWindow.xaml
    /// </summary>
    public partial class ServiceWindow : Window
    {
        // Provides the location of the database file
        private readonly IDatabaseFactory databaseFactory;

        /// <summary>
        /// Initialises a new instance of the ServiceWindow class
        /// </summary>
        /// <param name="databaseFactory">The factory of the application database</param>
        public ServiceWindow(IDatabaseFactory databaseFactory)
        {
            // The factory is used only to find the database folder.
            this.databaseFactory = databaseFactory;
            InitializeComponent();
        }

        /// <summary>
        /// Clicking again once the file is gone raises no error, because File.Delete ignores a
        /// missing file.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // delete the settings file
            File.Delete(SpiroConnectSettings.GetFilePath());
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            // open the settings folder
            Process.Start(SpiroConnectSettings.GetFolderPath());
        }

        /// <summary>
        /// Passing a folder to Process.Start opens it in the shell's file browser. Only the
        /// directory part of the database path is used.
        /// </summary>
        private void button3_Click(object sender, RoutedEventArgs e)
        {
            // open the database folder
            Process.Start(Path.GetDirectoryName(databaseFactory.DatabaseFilePath));
        }
    }
}
