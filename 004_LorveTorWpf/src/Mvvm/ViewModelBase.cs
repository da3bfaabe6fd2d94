using System.ComponentModel;
using LorveTor.Common;

namespace LorveTor.Wpf.Mvvm
{
    /// <summary>
    /// Base class of the view models. Notifications come from <see cref="NotifyableObjectBase"/>;
    /// this class routes the view model's own notifications to <see cref="OnPropertyChanged"/> so
    /// that derived classes can react to them.
    /// </summary>
    public abstract class ViewModelBase : NotifyableObjectBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ViewModelBase"/> class.
        /// </summary>
        protected ViewModelBase()
        {
            PropertyChanged += OnPropertyChanged;
        }

        /// <summary>
        /// Gets a value indicating whether the view model runs inside a designer rather than in the
        /// running program.
        /// </summary>
        public bool IsInDesignMode
        {
            get { return LicenseManager.UsageMode == LicenseUsageMode.Designtime; }
        }

        /// <summary>
        /// Called after each property change notification this view model raises.
        /// </summary>
        /// <param name="sender">The view model.</param>
        /// <param name="e">The name of the changed property.</param>
        protected virtual void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }
    }
}
