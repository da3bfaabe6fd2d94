/*
 * Collects timestamped log lines and passes them on in batches to subscribers of LogLinesAdded.
 * Each Log overload only buffers the message text; the level and exception are ignored. A
 * DispatcherTimer started in the constructor takes a snapshot of the buffer every 100 ms, swaps in
 * a new empty collection and raises the event with the snapshot. Dispose stops the timer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;

using LorveTor.Common.Logging;

using CommonMessageLevel = LorveTor.Common.Logging.MessageLevel;

namespace SpiroConnectPcSoftware.Logging
{
    public class WindowTextBoxLogger : ILogger, IDisposable
    {
        public event EventHandler<IList<string>> LogLinesAdded;

        private DispatcherTimer _timer = new DispatcherTimer();
        private BlockingCollection<string> _logLines = new BlockingCollection<string>();

        public WindowTextBoxLogger()
        {
            _timer.Interval = TimeSpan.FromMilliseconds(100);
            _timer.Tick += Timer_Tick;
            _timer.Start();
        }

        /// <summary>
        /// The event is raised on every tick, even when the snapshot is empty. DispatcherTimer runs
        /// Tick on the dispatcher thread that created the logger, so handlers can update UI
        /// controls directly.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            var logLines = _logLines.ToList();

            _logLines = new BlockingCollection<string>();

            this.RaiseLogLinesAdded(logLines);
        }

        /// <summary>
        /// Clearing is not supported and always throws.
        /// </summary>
        public void Clear() { throw new NotSupportedException(); }

        public void Dispose()
        {
            _timer.Stop();
        }

        /// <summary>
        /// Adds a line to the logfile to be written.
        /// </summary>
        /// <param name="logLine">The line to add.</param>
        private void AddLogLine(string logLine)
        {
            var timeStamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            // A newline is added to each line so subscribers can append the lines without
            // inserting separators.
            _logLines.Add($"{timeStamp} {logLine}{System.Environment.NewLine}");
        }

        public void Log(string message)
        {
            AddLogLine(message);
        }

        public void Log(CommonMessageLevel level, string message)
        {
            AddLogLine(message);
        }

        public void Log(CommonMessageLevel level, string message, Exception exception)
        {
            AddLogLine(message);
        }

        public void RaiseLogLinesAdded(IList<string> logLines)
        {
            LogLinesAdded?.Invoke(this, logLines);
        }
    }
}
