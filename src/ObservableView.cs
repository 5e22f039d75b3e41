/*
 * Keeps a filtered, sorted copy of an observable source collection and updates it by listening to
 * the source's CollectionChanged events. The constructor and the Filter and Sort setters rebuild
 * the copy from scratch through GetFilteredSortedSource. Add, Remove and Replace events from the
 * source are applied one item at a time: items are inserted by binary search with the current
 * sorter, and matching events are raised with positions in the view. Source positions are ignored
 * because view positions differ. Removals requested through IList are forwarded to the source and
 * return as its Remove event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace Portables.Collections
{
	/// <summary>
	/// Provides an observable view over the source collection that is updated whenever the source collection (or its members) change.
	/// </summary>
	public class ObservableView<TItem> : IList, INotifyCollectionChanged, INotifyPropertyChanged
    {
        /// <summary>
        /// The view's contents: only items the filter accepts, kept in the sorter's order;
        /// positions in raised events refer to this list.
        /// </summary>
        private readonly List<TItem> _items;
	    private readonly IObservableCollection<TItem> _source;
	    private IComparer<TItem> _sorter;
	    /// <summary>
	    /// Not null after construction: a null filter is replaced by one that accepts everything.
	    /// </summary>
	    private Predicate<TItem> _filter;

        private NotifyCollectionChangedEventHandler m_CollectionChanged;
        private PropertyChangedEventHandler m_PropertyChanged;

        /// <summary>
        /// Wraps the comparison delegate in a DelegatedComparer so both constructors share one
        /// path.
        /// </summary>
        public ObservableView(IObservableCollection<TItem> source, Func<TItem, TItem, int> sorter, Predicate<TItem> filter = null) : this (source, new DelegatedComparer<TItem>(sorter), filter)
        {
        }

		public ObservableView(IObservableCollection<TItem> source, IComparer<TItem> sorter, Predicate<TItem> filter = null)
		{
			_items = new List<TItem>();
            m_CollectionChanged = sCollectionChanged_DefaultHandler;
            m_PropertyChanged = sPropertyChanged_DefaultHandler;
            if (source == null)
		    {
		        throw new ArgumentNullException("source");
		    }
            if (sorter == null)
            {
                throw new ArgumentNullException("sorter");
            }
		    _source = source;
		    _sorter = sorter;
		    _filter = filter ?? (x => true);
		    // The list is filled before subscribing, so the first source event handled already
		    // finds the initial contents.
		    _items.AddRange(GetFilteredSortedSource());

            // Through this handler, the source holds a reference to the view for as long as the
            // subscription lasts.
            source.CollectionChanged += OnSourceCollectionChanged;
		}

	    public Predicate<TItem> Filter
	    {
	        get { return _filter; }
	        // Setting a filter rebuilds the whole view and raises a single Reset instead of
	        // individual adds and removes; null means accept everything.
	        set
	        {
	            _filter = value ?? (x => true);
	            Reset();
	        }
	    }

	    public IComparer<TItem> Sort
	    {
	        get { return _sorter; }
	        // A null sorter is rejected because Add and Replace call it directly; changing the
	        // sorter rebuilds the view with one Reset.
	        set
	        {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
	            _sorter = value;
                Reset();
	        }
	    }

	    public IObservableCollection<TItem> Source
	    {
	        get { return _source; }
	    }


	    /// <summary>
	    /// Returns a lazy sequence that filters before ordering, so the sorter only compares
	    /// accepted items; callers materialise it with AddRange. OrderBy is stable, so items the
	    /// sorter treats as equal keep their source order here, unlike items placed later by binary
	    /// search.
	    /// </summary>
	    protected IEnumerable<TItem> GetFilteredSortedSource()
	    {
	        if (_sorter == null && _filter == null)
	        {
	            return _source;
	        }

	        if (_sorter == null)
	        {
	            return _source.Where(s => _filter(s));
	        }

	        if (_filter == null)
	        {
	            return _source.OrderBy(s => s, _sorter);
	        }

	        return _source.Where(s => _filter(s)).OrderBy(s => s, _sorter);
	    }

        /// <summary>
        /// Move is ignored because a move in the source does not change the view's order, which
        /// comes from the sorter; Reset re-reads the whole source.
        /// </summary>
        protected void OnSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    Add(e.NewItems, e.NewStartingIndex);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    Remove(e.OldItems, e.OldStartingIndex);
                    break;
                case NotifyCollectionChangedAction.Replace:
                    Replace(e.NewItems, e.OldItems);
                    break;
                case NotifyCollectionChangedAction.Move:
                    // skip
                    break;
                case NotifyCollectionChangedAction.Reset:
                    Reset();
                    break;
            }
        }

        /// <summary>
        /// Applies a source Add: the source index is ignored, OfType skips entries that are not
        /// TItem, and each accepted item gets its own Add event at its sorted position.
        /// </summary>
        protected void Add(System.Collections.IList added, int startingIndex)
        {
            foreach (var item in added.OfType<TItem>())
            {
                if (_filter(item))
                {
                    var insertedAt = Add(item);
                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, insertedAt));
                }
            }
        }

        /// <summary>
        /// BinarySearch returns the complement of the insertion point when the item is absent.
        /// Example: searching [2, 6] for 4 returns -2, and Math.Abs(-2) - 1 = 1. This method raises
        /// no event; its callers do.
        /// </summary>
        protected int Add(TItem item)
        {
            var insertAt = _items.BinarySearch(item, _sorter);
            if (insertAt < 0)
            {
                insertAt = (Math.Abs(insertAt) - 1);
            }
            _items.Insert(insertAt, item);
            return insertAt;
        }

        /// <summary>
        /// Each removed item is found by equality and the first match is taken out; the source
        /// index is ignored because it does not match view positions.
        /// </summary>
        protected void Remove(System.Collections.IList removed, int startingIndex)
        {
            foreach (var item in removed.OfType<TItem>())
            {
                // Items the filter excluded are not in the view and raise nothing.
                var indexOfItem = _items.IndexOf(item);
                if (indexOfItem >= 0)
                {
                    _items.RemoveAt(indexOfItem);
                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, indexOfItem));
                }
            }
        }

	    /// <summary>
	    /// Pairs new and old items by their position in the two lists; if the counts differ,
	    /// nothing is applied and nothing is raised.
	    /// </summary>
	    protected void Replace(IList newItems, IList oldItems)
	    {
	        if (newItems.Count == oldItems.Count)
	        {
	            for (int i = 0; i < newItems.Count; i++)
	            {
	                var newItem = (TItem) newItems[i];
	                var oldItem = (TItem) oldItems[i];
	                var indexOfOldItem = _items.IndexOf(oldItem);
	                // The replacement is written into the old item's slot only where it sorts between
	                // the neighbours there; elsewhere the old item is removed and the new one added.
	                var shouldReplace = _filter(newItem);
	                
	                // Example: in view [2, 4, 6], replacing 4 with 5 passes both neighbour checks
	                // and becomes a Replace at index 1. Replacing 4 with 7 fails 7 <= 6, so 4 is
	                // removed at index 1 and 7 is added at index 2 of [2, 6].
	                if ((indexOfOldItem >= 0) && (shouldReplace)
	                    && (indexOfOldItem == 0 || _sorter.Compare(_items[indexOfOldItem - 1], newItem) <= 0)
	                    && (indexOfOldItem == _items.Count - 1 || _sorter.Compare(newItem, _items[indexOfOldItem + 1]) <= 0))
	                {
	                    _items[indexOfOldItem] = newItem;
	                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, newItem, oldItem, indexOfOldItem));
	                    continue;
	                }
	                // Reached when the old item is absent, the new item is filtered out, or the
	                // new item no longer fits the slot. An old item still in the view is removed
	                // first, so the later Add index reflects the shortened list.
	                if(indexOfOldItem >= 0)
	                {
	                    _items.RemoveAt(indexOfOldItem);
                        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, oldItem, indexOfOldItem));
	                }
                    // A new item that passes the filter is added even if its predecessor was never
                    // in the view, which is how an edit can make an item appear.
                    if (shouldReplace)
                    {
                        var insertedAt = Add(newItem);
                        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, newItem, insertedAt));
                    }
	            }
	        }
	    }

	    /// <summary>
	    /// Discards the current contents and re-reads the source with the current filter and
	    /// sorter, announcing the change with one Reset and a Count notification.
	    /// </summary>
	    protected void Reset()
	    {
            _items.Clear();
            _items.AddRange(GetFilteredSortedSource());
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
	    }

        /// <summary>
        /// Replace keeps the count, so only the other actions raise PropertyChanged for Count; the
        /// no-op default handlers let both calls run without a null check when nobody has
        /// subscribed.
        /// </summary>
        protected void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            m_CollectionChanged(this, args);
            if (args.Action != NotifyCollectionChangedAction.Replace)
            {
                m_PropertyChanged(this, new PropertyChangedEventArgs("Count"));   
            }
        }


        #region INotifyCollectionChanged
        /// <summary>
        /// Subscription uses a compare-and-swap retry loop, so concurrent add and remove calls do
        /// not overwrite each other's handler changes.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged
        {
            add
            {
                NotifyCollectionChangedEventHandler eventHandler = m_CollectionChanged;
                NotifyCollectionChangedEventHandler currentHandler;
                do
                {
                    currentHandler = eventHandler;
                    var newHandler = (NotifyCollectionChangedEventHandler)Delegate.Combine(currentHandler, value);
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref m_CollectionChanged, newHandler, currentHandler);
                }
                while (eventHandler != currentHandler);
            }
            remove
            {
                NotifyCollectionChangedEventHandler eventHandler = m_CollectionChanged;
                NotifyCollectionChangedEventHandler currentHandler;
                do
                {
                    currentHandler = eventHandler;
                    var newHandler = (NotifyCollectionChangedEventHandler)Delegate.Remove(currentHandler, value);
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref m_CollectionChanged, newHandler, currentHandler);
                }
                while (eventHandler != currentHandler);
            }
        }
        /// <summary>
        /// Shared no-op base of the invocation list, which keeps m_CollectionChanged non-null.
        /// </summary>
        private static readonly NotifyCollectionChangedEventHandler sCollectionChanged_DefaultHandler = new NotifyCollectionChangedEventHandler((sender, args) => { });


        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler handler = m_PropertyChanged;
                PropertyChangedEventHandler desired;
                do
                {
                    desired = handler;
                    PropertyChangedEventHandler updated = (PropertyChangedEventHandler) Delegate.Combine(desired, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref m_PropertyChanged, updated, desired);
                } 
                while (handler != desired);
            }
            remove
            {
                PropertyChangedEventHandler handler = m_PropertyChanged;
                PropertyChangedEventHandler desired;
                do
                {
                    desired = handler;
                    PropertyChangedEventHandler updated = (PropertyChangedEventHandler) Delegate.Remove(desired, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref m_PropertyChanged, updated, desired);
                } 
                while (handler != desired);
            }
        }
        private static readonly PropertyChangedEventHandler sPropertyChanged_DefaultHandler = new PropertyChangedEventHandler((sender, args) => { });
        #endregion


        #region IList

        object IList.this[int index]
        {
            get { return _items[index]; }
            // The view's contents are derived from the source, so direct writes are refused; Add
            // and Insert below throw for the same reason.
            set { throw new NotSupportedException(); }
        }

        int ICollection.Count
        {
            get { return _items.Count; }
        }

        bool IList.IsFixedSize
        {
            get { return false; }
        }
        bool IList.IsReadOnly
        {
            get { return false; }
        }

        bool ICollection.IsSynchronized
        {
            get { return false; }
        }

        object ICollection.SyncRoot
        {
            get { return null; }
        }

        int IList.Add(object value)
        {
            throw new NotSupportedException();
        }

        void IList.Clear()
        {
            // Does not empty the view: Clear rebuilds it from the source, so the accepted items
            // come back.
            Reset();
        }

        bool IList.Contains(object value)
        {
            return _items.Contains((TItem)value);
        }

        /// <summary>
        /// Boxes the items into an object array so Array.CopyTo accepts any compatible target
        /// array.
        /// </summary>
        void ICollection.CopyTo(Array array, int index)
        {
            _items.Cast<object>().ToArray().CopyTo(array, index);
        }

        int IList.IndexOf(object value)
        {
            return _items.IndexOf((TItem) value);
        }

        void IList.Insert(int index, object value)
        {
            throw new NotSupportedException();
        }

        void IList.Remove(object value)
        {
            // Removes go to the source, whose Remove event takes the item out of the view.
            if (_items.Contains((TItem) value))
            {
                _source.Remove((TItem) value);
            }
        }

        /// <summary>
        /// Maps the view position to its item and removes that item from the source; the view
        /// shrinks only when the source raises its Remove event.
        /// </summary>
        void IList.RemoveAt(int index)
        {
            _source.Remove(_items[index]);
        }
        #endregion

        #region IEnumerable
        IEnumerator IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        } 
        #endregion
    }
}
