using System;
using System.Windows.Threading;

namespace LorveTor.Wpf.Threading
{
    /// <summary>
    /// The calls the program makes on the dispatcher of the UI thread. Each forwards to the
    /// <see cref="Dispatcher"/> overload taking a priority, with the priority the WPF overload
    /// without one uses; those are the overloads Mono's WindowsBase implements, so code on the UI
    /// thread also runs there.
    /// </summary>
    public class UIThreadDispatcher
    {
        /// <summary>
        /// The dispatcher of the UI thread.
        /// </summary>
        private readonly Dispatcher dispatcher;

        /// <summary>
        /// Initializes a new instance of the <see cref="UIThreadDispatcher"/> class.
        /// </summary>
        /// <param name="dispatcher">The dispatcher of the UI thread.</param>
        public UIThreadDispatcher(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        /// <summary>
        /// Determines whether the calling thread is the UI thread.
        /// </summary>
        public bool CheckAccess()
        {
            return dispatcher.CheckAccess();
        }

        /// <summary>
        /// Runs the action on the UI thread and waits until it has finished; on the UI thread it
        /// runs at once, as Dispatcher.Invoke does at Send priority.
        /// </summary>
        /// <param name="action">The action.</param>
        public void Invoke(Action action)
        {
            if (dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.Invoke(DispatcherPriority.Send, action);
            }
        }

        /// <summary>
        /// Queues the delegate, which takes no arguments, on the UI thread at Normal priority and
        /// returns without waiting.
        /// </summary>
        /// <param name="method">The delegate.</param>
        public DispatcherOperation BeginInvoke(Delegate method)
        {
            return dispatcher.BeginInvoke(DispatcherPriority.Normal, method);
        }
    }
}
