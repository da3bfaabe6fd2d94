using System;
using System.Collections.ObjectModel;

namespace LorveTor.Wpf.Mvvm
{
    /// <summary>
    /// A view model over a collection of items with one selected item. Derived classes do the
    /// add, edit and remove work in the Perform methods and report it with the Raise methods.
    /// </summary>
    /// <typeparam name="T">The type of the items.</typeparam>
    public class CollectionViewModelBase<T> : ViewModelBase
    {
        /// <summary>
        /// The selected item.
        /// </summary>
        private T selected;

        /// <summary>
        /// Initializes a new instance of the <see cref="CollectionViewModelBase{T}"/> class with an
        /// empty collection.
        /// </summary>
        public CollectionViewModelBase()
            : this(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CollectionViewModelBase{T}"/> class.
        /// </summary>
        /// <param name="collection">The items; null gives an empty collection.</param>
        protected CollectionViewModelBase(ObservableCollection<T> collection)
        {
            Collection = collection ?? new ObservableCollection<T>();
        }

        /// <summary>
        /// Raised after an item was added.
        /// </summary>
        public event EventHandler<T> ItemAdded;

        /// <summary>
        /// Raised after an item was modified.
        /// </summary>
        public event EventHandler<T> ItemModified;

        /// <summary>
        /// Raised after an item was removed.
        /// </summary>
        public event EventHandler<T> ItemRemoved;

        /// <summary>
        /// Gets the items.
        /// </summary>
        public ObservableCollection<T> Collection { get; private set; }

        /// <summary>
        /// Gets or sets the selected item.
        /// </summary>
        public T Selected
        {
            get { return selected; }
            set
            {
                selected = value;
                NotifyPropertyChanged("Selected");
                NotifyPropertyChanged("HasSelectedItem");
            }
        }

        /// <summary>
        /// Gets a value indicating whether an item is selected.
        /// </summary>
        public virtual bool HasSelectedItem
        {
            get { return Selected != null; }
        }

        /// <summary>
        /// Gets or sets the item the last add was made with.
        /// </summary>
        protected T LastAddedItem { get; set; }

        /// <summary>
        /// Gets or sets the item the last edit was made with.
        /// </summary>
        protected T LastModifiedItem { get; set; }

        /// <summary>
        /// Gets or sets the item the last removal was made with.
        /// </summary>
        protected T LastRemovedItem { get; set; }

        /// <summary>
        /// Adds an item; the base records it as the last added item.
        /// </summary>
        /// <param name="item">The item.</param>
        protected virtual void PerformAddItem(T item)
        {
            LastAddedItem = item;
        }

        /// <summary>
        /// Edits an item; the base records it as the last modified item.
        /// </summary>
        /// <param name="item">The item.</param>
        protected virtual void PerformEditItem(T item)
        {
            LastModifiedItem = item;
        }

        /// <summary>
        /// Removes an item; the base only records it as the last removed item and leaves the
        /// collection alone, since it may be called on a background thread.
        /// </summary>
        /// <param name="item">The item.</param>
        protected virtual void PerformRemoveItem(T item)
        {
            LastRemovedItem = item;
        }

        /// <summary>
        /// Raises <see cref="ItemAdded"/>.
        /// </summary>
        /// <param name="item">The item.</param>
        protected void RaiseItemAdded(T item)
        {
            EventHandler<T> handler = ItemAdded;
            if (handler != null)
            {
                handler(this, item);
            }
        }

        /// <summary>
        /// Raises <see cref="ItemModified"/>.
        /// </summary>
        /// <param name="item">The item.</param>
        protected void RaiseItemModified(T item)
        {
            EventHandler<T> handler = ItemModified;
            if (handler != null)
            {
                handler(this, item);
            }
        }

        /// <summary>
        /// Raises <see cref="ItemRemoved"/>.
        /// </summary>
        /// <param name="item">The item.</param>
        protected void RaiseItemRemoved(T item)
        {
            EventHandler<T> handler = ItemRemoved;
            if (handler != null)
            {
                handler(this, item);
            }
        }
    }
}
