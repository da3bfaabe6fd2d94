using System.Collections.Generic;
using System.Windows;
using LorveTor.Common.Logging;
using LorveTor.Common.Patterns;

namespace SpiroConnectPcSoftware.Logging
{
    public partial class LogWindow
    {
        /// <summary>
        /// Starts true so the view follows new lines until the user scrolls away from the bottom.
        /// </summary>
        private bool AutoScroll = true;

        public LogWindow()
        {
            this.InitializeComponent();

            // Lines are shown only when the registered logger is a WindowTextBoxLogger; any other
            // logger leaves the box empty.
            if(Singleton<ILogger>.Instance is WindowTextBoxLogger logger)
            {
                logger.LogLinesAdded += Logger_LogLinesAdded;
            }
        }

        /// <summary>
        /// Adds logs to the textbox.
        /// </summary>
        private void Logger_LogLinesAdded(object sender, IList<string> logLines)
        {
            foreach(var logLine in logLines)
            {
                LogTextBox.AppendText(logLine);
            }
        }

        /// <summary>
        /// Clears the log box.
        /// </summary>
        private void Button_Clear_Clicked(object sender, RoutedEventArgs e)
        {
            LogTextBox.Clear();
        }

        /// <summary>
        /// Copy the content of the textbox to the clipboard.
        /// </summary>
        private void Button_Copy_Clicked(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(LogTextBox.Text);
        }

        /// <summary>
        /// Scrolls the window to the bottom when a line is vertically added.
        /// </summary>
        private void ScrollViewer_ScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
        {
            // A zero extent change means the user scrolled, so record whether they left the view
            // at the bottom.
            if(e.ExtentHeightChange == 0)
            {
                if(ScrollViewer.VerticalOffset == ScrollViewer.ScrollableHeight)
                {
                    AutoScroll = true;
                }
                else
                {
                    AutoScroll = false;
                }
            }

            // Content grew; follow it only if the view was at the bottom before the growth.
            if(AutoScroll && e.ExtentHeightChange != 0)
            {
                ScrollViewer.ScrollToVerticalOffset(ScrollViewer.ExtentHeight);
            }
        }
    }
}
