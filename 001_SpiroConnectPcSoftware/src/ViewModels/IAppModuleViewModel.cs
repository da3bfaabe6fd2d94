/*
 * Declares a generic handler delegate that takes any argument type, and a view-model contract
 * whose display events pass the module itself.
 */
using System;

namespace SpiroConnectPcSoftware.ViewModels
{
    public delegate void EventHandler<TEventArgs>(object sender, TEventArgs e);

    public interface IAppModuleViewModel
    {
        bool AttemptClose();

        event EventHandler<IAppModuleViewModel> ShowFullScreenView;
        event EventHandler<IAppModuleViewModel> ShowPartScreenView;

        event EventHandler ViewClosed;
    }
}
