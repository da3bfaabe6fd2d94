using LorveTor.Common.Async;
using LorveTor.Wpf.Mvvm;
using LorveTor.Wpf.Threading;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace SpiroConnectPcSoftware.ViewModels.General
{
    /// <summary>
    /// A collection view model that uses async operations to populate its collection and add, edit or remove items. 
    /// This is used for collections that could potentially get very large and performing these database operations can cause 
    /// the UI to lock up if the operations are performed on the UI thread.
    /// </summary>
    public abstract class AsyncCollectionViewModelBase<T> : CollectionViewModelBase<T> where T : class
    {
        /// <summary>
        /// Kept for subclasses only. The base CanExecuteDoubleClickItemCommand getter reads
        /// HasSelectedItem and never this field, so setting it has no effect unless an override
        /// returns it.
        /// </summary>
        protected bool _CanExecuteDoubleClickItemCommand;
        protected bool _CanExecuteViewTrendCommand;

        /// <summary>
        /// All three Allow flags start true. The commands below do not read them, so turning one
        /// off does not disable the matching command.
        /// </summary>
        protected AsyncCollectionViewModelBase(ObservableCollection<T> collection)
            : base(collection)
        {
		    BusyVm = new BusyViewModel();
            AllowAdd = true;
            AllowEdit = true;
            AllowRemove = true;

            // Add is always enabled. The view handles the event and is expected to call
            // BeginAddNewItem with the finished item.
            AddNewItemCommand = new RelayCommand
                (() => { if (AddNewItemRequested != null) AddNewItemRequested(this, new EventArgs()); },
                () => true);

            // Removal starts straight away on a background thread and asks for no confirmation. It
            // is enabled only while an item is selected.
            RemoveSelectedItemCommand = new RelayCommand
                (BeginRemoveSelectedItem, 
                () => HasSelectedItem);

            // Edit only raises an event. The handler is expected to call BeginEditSelectedItem
            // once the user has made changes.
            EditSelectedItemCommand = new RelayCommand
                (() => { if (EditSelectedItemRequested != null) EditSelectedItemRequested(this, new EventArgs()); }, 
                () => HasSelectedItem);

            DoubleClickItemCommand = new RelayCommand
                (() => { if (ItemDoubleClicked != null) ItemDoubleClicked(this, new EventArgs()); },
                () => CanExecuteDoubleClickItemCommand);

            // The view-trend rule is in CanExecuteViewTrendCommand and needs at least one item in
            // the collection, selected or not.
            ViewTrendCommand = new RelayCommand
                (() => { if (ViewTrendClicked != null) ViewTrendClicked(this, new EventArgs()); },
                () => CanExecuteViewTrendCommand);
          }

        /// <summary>
        /// Passes a null collection to the base. What that means depends on
        /// CollectionViewModelBase.
        /// </summary>
        protected AsyncCollectionViewModelBase() : this(null)
        {            
        }

        public BusyViewModel BusyVm
        {
            get;
            set;
        }

        /// <summary>
        /// Event fired when the Add new item command is activated
        /// </summary>
        public event EventHandler AddNewItemRequested;

        /// <summary>
        /// Event fired when the Edit selected item command is activated
        /// </summary>
        public event EventHandler EditSelectedItemRequested;

        public ICommand AddNewItemCommand { get; protected set; }

        public ICommand RemoveSelectedItemCommand { get; protected set; }

        public ICommand EditSelectedItemCommand { get; protected set; }

        public ICommand DoubleClickItemCommand { get; protected set; }

        public ICommand ViewTrendCommand { get; protected set; }
        
        /// <summary>
        /// The setter stores into _CanExecuteDoubleClickItemCommand, but this getter ignores that
        /// field. Override both together if the flag should count.
        /// </summary>
        protected virtual bool CanExecuteDoubleClickItemCommand
        {
            get { return HasSelectedItem; }
            set { _CanExecuteDoubleClickItemCommand = value; }
        }
        protected virtual bool CanExecuteViewTrendCommand
        {
            get { return this.Collection.Count >= 1; }
        }

        /// <summary>
        /// Event fired when the double click command is activated
        /// </summary> 
        public event EventHandler ItemDoubleClicked;

        /// <summary>
        /// Event fired when the view trend command is activated
        /// </summary> 
        public event EventHandler ViewTrendClicked;

        /// <summary>
        /// Populates the collection from the database asynchronously using a background thread.
        /// </summary>
        public virtual void BeginPopulatingCollection()
        {
            // Nothing here sets BusyVm.BusyText. Callers who want the busy indicator set it before
            // calling; the completion handler clears it.
            AsyncActionRunner.CreateAndStart(this.PerformPopulate, PopulatedCompleted);
        }

        /// <summary>
        /// Performs populating the collection. This will get called on a background thread.
        /// </summary>
        protected virtual void PerformPopulate()
        {
        }
        
        /// <summary>
        /// Called when the populate collection operation completes.
        /// </summary>
        protected virtual void PopulatedCompleted(object sender, AsyncCompletedEventArgs asyncCompletedEventArgs)
        {
            // Runs whether the load succeeded or failed, so the indicator cannot stay stuck. It
            // then raises "Model" so bindings re-read the loaded data.
            this.BusyVm.ClearBusy();
            this.NotifyPropertyChanged("Model");
        }

        /// <summary>
        /// Adds a new item to the database asynchronously by using a background thread.
        /// </summary>
        public virtual void BeginAddNewItem(T item)
        {
            // The item is captured by the lambda. PerformAddItem is expected to set LastAddedItem,
            // which the completion handler reports.
            AsyncActionRunner.CreateAndStart(() => PerformAddItem(item), AddItemCompleted);
        }

        /// <summary>
        /// Called when the add item operation completes.
        /// </summary>
        private void AddItemCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                if (e.Error == null)
                {
                    // The event fires only when the background work threw nothing. A failed add
                    // still clears the busy indicator.
                    RaiseItemAdded(LastAddedItem);
                }
            }
            finally
            {
                this.BusyVm.ClearBusy();
            }
        }

        /// <summary>
        /// Updates the selected item in the database asynchronously by using a background thread.
        /// </summary>
        public virtual void BeginEditSelectedItem(T item)
        {
            AsyncActionRunner.CreateAndStart(() => PerformEditItem(item), EditItemCompleted);
        }
        
        /// <summary>
        /// Called when the edit item operation completes.
        /// </summary>
        protected virtual void EditItemCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                if (e.Error == null)
                {
                    // Uses LastModifiedItem instead of the item that was passed in, so
                    // PerformEditItem must set it before returning.
                    RaiseItemModified(LastModifiedItem);
                }
            }
            finally
            {
                this.BusyVm.ClearBusy();
            }
        }

        /// <summary>
        /// Removes the selected item from the database asynchronously by using a background thread.
        /// </summary>
        public virtual void BeginRemoveSelectedItem()
        {
            // Selected is read on the calling UI thread when the lambda runs. If it is null, null
            // is passed on to PerformRemoveItem.
            AsyncActionRunner.CreateAndStart(() => PerformRemoveItem(base.Selected), RemoveItemCompleted);
        }

        /// <summary>
        /// Performs removing the current item. This will get called on a background thread.
        /// </summary>
        protected override void PerformRemoveItem(T item)
        {
            // Remove the item on the UI thread
            DispatcherHelper.UIDispatcher.BeginInvoke(new Action(() => this.Collection.Remove(item)));
            // The collection removal is queued on the UI dispatcher while the base removal carries
            // on at once on this thread. The item can therefore still be in the list when the
            // database removal finishes.
            base.PerformRemoveItem(item);    
        }

        /// <summary>
        /// Called when the remove item operation completes.
        /// </summary>
        private void RemoveItemCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                if (e.Error == null)
                {                    
                    // Raised only on success. On failure the item may already be gone from the UI
                    // collection through the queued BeginInvoke.
                    RaiseItemRemoved(LastRemovedItem);
                }
            }
            finally
            {
                this.BusyVm.ClearBusy();
            }
        }

        public bool AllowAdd
        {
            get;
            set;
        }

        public bool AllowEdit
        {
            get;
            set;
        }

        public bool AllowRemove
        {
            get;
            set;
        }
    }
}
