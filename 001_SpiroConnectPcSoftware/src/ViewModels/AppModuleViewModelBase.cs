/*
 * Base class for modules that live in the shell's full-screen or part-screen slot. Modules call
 * the notify methods to ask the shell to show another module. AttemptClose asks the overridable
 * RequestCloseView first and raises ViewClosed only if that allows it, which lets the shell
 * restore the previous view.
 */
using System;
using LorveTor.Wpf.Mvvm;

namespace SpiroConnectPcSoftware.ViewModels
{
    public class AppModuleViewModelBase : ViewModelBase, IAppModuleViewModel
    {
        public string Title { get; set; }
        public event EventHandler<IAppModuleViewModel> ShowFullScreenView;
        public event EventHandler<IAppModuleViewModel> ShowPartScreenView;
        public event EventHandler ViewClosed;

        protected void NotifyChangeFullScreen(IAppModuleViewModel viewModel)
        {
            if (ShowFullScreenView != null)
            {
                ShowFullScreenView(this, viewModel);
            }
        }

        protected void NotifyChangePartScreen(IAppModuleViewModel viewModel)
        {
            if (ShowPartScreenView != null)
            {
                ShowPartScreenView(this, viewModel);
            }
        }

        /// <summary>
        /// Returns false without raising any event when the module refuses to close. Callers such
        /// as the shell stop what they were doing in that case.
        /// </summary>
        public bool AttemptClose()
        {
            if (RequestCloseView())
            {
                CloseView();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Override to veto closing, for example while there are unsaved changes. The default
        /// always allows it.
        /// </summary>
        public virtual bool RequestCloseView()
        {
            return true;
        }

        /// <summary>
        /// Overrides that skip the base call do not raise ViewClosed, so the shell never restores
        /// the previous view.
        /// </summary>
        public virtual void CloseView()
        {
            if (ViewClosed != null)
            {
                ViewClosed(this, new EventArgs());
            }
        }
    }
}
