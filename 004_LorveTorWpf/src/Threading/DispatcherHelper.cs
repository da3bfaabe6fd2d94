using System;
using System.Windows.Threading;

namespace LorveTor.Wpf.Threading
{
    /// <summary>
    /// Holds the dispatcher of the UI thread so that code running on other threads can hand work
    /// to it.
    /// </summary>
    public static class DispatcherHelper
    {
        /// <summary>
        /// Gets the dispatcher of the UI thread; set by <see cref="Initialize"/>.
        /// </summary>
        public static UIThreadDispatcher UIDispatcher { get; private set; }

        /// <summary>
        /// Takes the dispatcher of the calling thread as the UI dispatcher. Must be called on the UI
        /// thread before any other member is used.
        /// </summary>
        public static void Initialize()
        {
            UIDispatcher = new UIThreadDispatcher(Dispatcher.CurrentDispatcher);
        }

        /// <summary>
        /// Runs the action at once when called on the UI thread, otherwise queues it on the UI
        /// thread and returns without waiting.
        /// </summary>
        /// <param name="action">The action.</param>
        public static void CheckBeginInvokeOnUI(Action action)
        {
            if (UIDispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                UIDispatcher.BeginInvoke(action);
            }
        }

        /// <summary>
        /// Runs the action at once when called on the UI thread, otherwise runs it on the UI thread
        /// and waits until it has finished.
        /// </summary>
        /// <param name="action">The action.</param>
        public static void CheckInvokeOnUI(Action action)
        {
            UIDispatcher.Invoke(action);
        }
    }
}
