/*
 * Generic event delegate taking a sender and typed event arguments.
 */
namespace LorveTor.Wpf.Mvvm
{
    public delegate void EventHandler<TEventArgs>(object sender, TEventArgs e);
}
