/*
 * Keeps items in a list that fixes their order and in a dictionary that maps each key, computed
 * from the item by the key factory, to that item. Every change goes through methods that update
 * both stores before raising CollectionChanged. When a sort comparer is given, Add places items by
 * binary search, Insert is refused, and a replacement must sort between its neighbours. After each
 * change except Replace, a PropertyChanged for Count follows. Handlers start as no-op delegates
 * and are combined without locks, so raising them needs no null check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace Portables.Collections
{
    public class ObservableKeyedCollection<TKey, TItem> : IObservableCollection<TItem>
    {
        /// <summary>
        /// Holds the items in order; its contents must match the values of _itemsLookup, and under
        /// a sort comparer the list stays sorted by that comparer.
        /// </summary>
        protected readonly List<TItem> _items;
        /// <summary>
        /// Maps each item's key to that item; a key appears at most once, which is why Add, Insert
        /// and SetItem reject duplicates.
        /// </summary>
        protected readonly Dictionary<TKey, TItem> _itemsLookup;
        protected readonly IEqualityComparer<TKey> _keyComparer;
        protected readonly Func<TItem, TKey> _keyFactory;
        protected readonly IComparer<TItem> _sortComparer;
        protected readonly object _syncRoot;
        /// <summary>
        /// Both handler fields begin as the shared no-op handlers, so OnCollectionChanged and
        /// OnPropertyChanged can invoke them without a null check; subscribers are combined onto
        /// them.
        /// </summary>
        private NotifyCollectionChangedEventHandler m_CollectionChanged;
        private PropertyChangedEventHandler m_PropertyChanged;


        public ObservableKeyedCollection(Func<TItem, TKey> keyFactory, IEqualityComparer<TKey> keyComparer = null, IComparer<TItem> sortComparer = null)
        {
            _items = new List<TItem>();
            _syncRoot = new object();
            m_CollectionChanged = sCollectionChanged_DefaultHandler;
            m_PropertyChanged = sPropertyChanged_DefaultHandler;
            if (keyFactory == null)
            {
                throw new ArgumentNullException("keyFactory");
            }

            _keyFactory = keyFactory;
            _keyComparer = keyComparer ?? EqualityComparer<TKey>.Default;
            // The raw argument is passed, not _keyComparer; a null comparer makes Dictionary use
            // the default equality comparer, so the dictionary and _keyComparer agree.
            _itemsLookup = new Dictionary<TKey, TItem>(keyComparer);
            // Null keeps insertion order; non-null switches Add to sorted insertion and forbids
            // Insert.
            _sortComparer = sortComparer;
        }

        #region Implementation of ICollection<TItem>

        public bool IsReadOnly
        {
            get { return false; }
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public IEqualityComparer<TKey> KeyComparer
        {
            get { return _keyComparer; }
        }

        public Func<TItem, TKey> KeyFactory
        {
            get { return _keyFactory; }
        }

        public IComparer<TItem> SortComparer
        {
            get { return _sortComparer; }
        }


        #endregion


        /// <summary>
        /// Adds the item to the collection. If the item currently exists, it is replaced.
        /// </summary>
        public void AddOrUpdate(TItem item)
        {
            // The key decides between replace and add. For an existing key, the stored item's
            // position is found by item equality and SetItem swaps the new item in. Under a sort
            // comparer, SetItem throws if the new item sorts outside its neighbours.
            var key = _keyFactory(item);
            TItem oldItem;
            if (_itemsLookup.TryGetValue(key, out oldItem))
            {
                SetItem(_items.IndexOf(oldItem), item);
            }
            else
            {
                Add(item);
            }
        }

        #region INotifyCollectionChanged and INotifyPropertyChanged
        /// <summary>
        /// Subscribing without a lock: read the current delegate, build a combined one, and publish
        /// it only if no other thread changed the field in the meantime; otherwise retry with the
        /// value CompareExchange returned.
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
            // Same retry loop as add, using Delegate.Remove; removing a handler that was never
            // added leaves the delegate unchanged.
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
        /// Shared no-op handler kept at the base of every invocation list, so the field never
        /// becomes null, even after all subscribers leave.
        /// </summary>
        private static readonly NotifyCollectionChangedEventHandler sCollectionChanged_DefaultHandler = new NotifyCollectionChangedEventHandler((sender, args) => { });


        /// <summary>
        /// Uses the same compare-and-swap retry as CollectionChanged.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler handler = m_PropertyChanged;
                PropertyChangedEventHandler desired;
                do
                {
                    desired = handler;
                    PropertyChangedEventHandler updated = (PropertyChangedEventHandler)Delegate.Combine(desired, value);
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
                    PropertyChangedEventHandler updated = (PropertyChangedEventHandler)Delegate.Remove(desired, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref m_PropertyChanged, updated, desired);
                }
                while (handler != desired);
            }
        }


        private static readonly PropertyChangedEventHandler sPropertyChanged_DefaultHandler = new PropertyChangedEventHandler((sender, args) => { });
        #endregion


        #region Implementation of IEnumerable

        /// <summary>
        /// Enumerates the live list, so changing the collection during enumeration makes the List
        /// enumerator throw.
        /// </summary>
        public IEnumerator<TItem> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        #endregion

        #region ICollection<T> logic

        /// <summary>
        /// Unsorted adds append to the end. The dictionary add runs first, so a duplicate key
        /// throws ArgumentException before the list changes, and no event is raised. The event
        /// index is the new last position.
        /// </summary>
        public void Add(TItem item)
        {
            if (_sortComparer == null)
            {
                var key = _keyFactory(item);
                _itemsLookup.Add(key, item);
                _items.Add(item);
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, _items.Count - 1));
            }
            else
            {
                InsertSorted(item);
            }
        }

        /// <summary>
        /// Empties both stores and raises a single Reset that carries no removed items, followed by
        /// the Count notification.
        /// </summary>
        public void Clear()
        {
            _items.Clear();
            _itemsLookup.Clear();
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Checks item equality over the list, not key presence; ContainsKey is the lookup by key.
        /// </summary>
        public bool Contains(TItem item)
        {
            return _items.Contains(item);
        }

        public bool ContainsKey(TKey key)
        {
            return _itemsLookup.ContainsKey(key);
        }

        public void CopyTo(TItem[] array, int arrayIndex)
        {
            _items.CopyTo(array, arrayIndex);
        }

        public int IndexOf(TItem item)
        {
            return _items.IndexOf(item);
        }

        /// <summary>
        /// The duplicate check comes before the list insert, so a rejected item leaves both stores
        /// unchanged. An out-of-range index throws from List.Insert before the dictionary is
        /// touched, so nothing changes in that case either.
        /// </summary>
        public void Insert(int index, TItem item)
        {
            if (_sortComparer != null)
            {
                throw new InvalidOperationException("Insert not permitted while SortComparer is not null.");
            }

            var newKey = _keyFactory(item);
            if (_itemsLookup.ContainsKey(newKey))
            {
                throw new InvalidOperationException("Duplicate key");
            }

            _items.Insert(index, item);
            _itemsLookup.Add(newKey, item);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index));
        }

        public bool Remove(TItem item)
        {
            // Found by item equality, as Contains does; the key is taken from the stored item.
            var removeIndex = _items.IndexOf(item);
            return removeIndex >= 0 && RemoveKey(_keyFactory(_items[removeIndex]));
        }

        /// <summary>
        /// The index is read before removal so the Remove event reports where the item was.
        /// List.Remove drops the first equal item, which is the one IndexOf found.
        /// </summary>
        public bool RemoveKey(TKey key)
        {
            TItem item;
            if (_itemsLookup.TryGetValue(key, out item))
            {
                var removeIndex = _items.IndexOf(item);
                _items.Remove(item);
                _itemsLookup.Remove(key);
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, removeIndex));

                return true;
            }

            return false;
        }

        public bool TryGetValue(TKey key, out TItem value)
        {
            return _itemsLookup.TryGetValue(key, out value);
        }
        #endregion


        /// <summary>
        /// Keeps _items sorted by _sortComparer. BinarySearch returns either a found index or the
        /// bitwise complement of the insertion point, and Math.Abs(x) - 1 recovers that point.
        /// Example: in [1, 3, 5], adding 4 gives -3, so the item goes to index 2. An item that
        /// compares equal to one already present is inserted at the index the search found.
        /// </summary>
        protected void InsertSorted(TItem item)
        {
            var newKey = _keyFactory(item);
            if (_itemsLookup.ContainsKey(newKey))
            {
                throw new InvalidOperationException("Duplicate key");
            }
            else
            {
                var insertAt = _items.BinarySearch(item, _sortComparer);
                if (insertAt < 0)
                {
                    insertAt = (Math.Abs(insertAt) - 1);
                }

                _items.Insert(insertAt, item);
                _itemsLookup.Add(newKey, item);
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, insertAt));
            }
        }

        /// <summary>
        /// Replaces the item at index while keeping both stores consistent. All checks run before
        /// any change, so a throw leaves the collection untouched. Only the upper bound is checked
        /// here; a negative index throws from the list indexer.
        /// </summary>
        protected void SetItem(int index, TItem value)
        {
            if (Object.Equals(value, null))
            {
                throw new ArgumentNullException("value");
            }

            if (index >= _items.Count)
            {
                throw new IndexOutOfRangeException();
            }

            var oldValue = _items[index];

            var oldKey = _keyFactory(oldValue);
            var newKey = _keyFactory(value);


            // A key that stays the same is allowed; a changed key must not already belong to
            // another item.
            if (!_keyComparer.Equals(oldKey, newKey) && _itemsLookup.ContainsKey(newKey))
            {
                throw new InvalidOperationException("Duplicate key");
            }

            // The new item must sort between its neighbours at index - 1 and index + 1.
            if (_sortComparer != null && ((index > 0 && _sortComparer.Compare(_items[index - 1], value) > 0) || (index < _items.Count - 1 && _sortComparer.Compare(value, _items[index + 1]) > 0)))
            {
                // Example: in [1, 3, 5], replacing index 1 with 4 passes both checks (1 <= 4 and 4
                // <= 5); replacing it with 6 fails because 6 sorts after 5.
                throw new InvalidOperationException("Unable to insert element at specified index because SortComparer is not null and the new item belongs at a different sort position.");
            }

            // The old key is removed before the new one is added, so replacing an item with one of
            // the same key does not collide in the dictionary.
            _itemsLookup.Remove(oldKey);
            _itemsLookup.Add(newKey, value);
            _items[index] = value;
            // Replace carries both items and the index; OnCollectionChanged sends no Count
            // notification for it because the size is unchanged.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, value, oldValue, index));
        }


        /// <summary>
        /// Virtual so subclasses can extend notification; Count is announced for every action
        /// except Replace, the only one that keeps the size.
        /// </summary>
        protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            m_CollectionChanged(this, args);
            if (args.Action != NotifyCollectionChangedAction.Replace)
            {
                OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            }
        }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            m_PropertyChanged(this, args);
        }


        #region Explicit Interface Impl.

        #region IList
        object IList.this[int index]
        {
            get { return _items[index]; }
            // The cast throws InvalidCastException for a value that is not a TItem; writes follow
            // SetItem's rules.
            set { SetItem(index, (TItem)value); }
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
            get { return _syncRoot; }
        }

        /// <summary>
        /// Returns the position found by item equality after the add, which under a sort comparer
        /// is the sorted position rather than the end.
        /// </summary>
        int IList.Add(object value)
        {
            Add((TItem)value);
            return IndexOf((TItem)value);
        }

        void IList.Clear()
        {
            Clear();
        }

        bool IList.Contains(object value)
        {
            return _items.Contains((TItem)value);
        }

        void ICollection.CopyTo(Array array, int index)
        {
            // Boxes the items into an object array first, so Array.CopyTo can write into an array
            // of any compatible element type.
            _items.Cast<object>().ToArray().CopyTo(array, index);
        }

        int IList.IndexOf(object value)
        {
            return _items.IndexOf((TItem)value);
        }

        void IList.Insert(int index, object value)
        {
            Insert(index, (TItem)value);
        }

        void IList.Remove(object value)
        {
            Remove((TItem)value);
        }

        /// <summary>
        /// Maps the position to the stored item's key and removes by key, raising the same Remove
        /// event as RemoveKey.
        /// </summary>
        void IList.RemoveAt(int index)
        {
            RemoveKey(_keyFactory(_items[index]));
        }
        #endregion

        #endregion

    }
}
