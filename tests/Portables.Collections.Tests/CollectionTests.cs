/*
 * Tests the keyed collection's order, key lookup, sorted placement, refused changes and event
 * order, plus one comparer wrapper. Most tests attach a Mirror and finally compare it with the
 * collection, so a wrong reported index or a missing event makes them differ.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Xunit;

namespace Portables.Collections.Tests
{
    /// <summary>
    /// A record, so equality is by value: a copy with equal fields counts as the same item, and a
    /// copy with one field changed does not.
    /// </summary>
    public record Item(int Id, string Name, int Score);

    public static class Mirror
    {
        /// <summary>
        /// Applies each CollectionChanged event to a copy of the list, as a bound listener would.
        /// </summary>
        public static List<object> Of(INotifyCollectionChanged list)
        {
            var copy = ((IEnumerable)list).Cast<object>().ToList();
            list.CollectionChanged += (sender, e) =>
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        // Only the first item of each event is applied, so the mirror treats every
                        // event as carrying one item.
                        copy.Insert(e.NewStartingIndex, e.NewItems[0]);
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        // Checking the item at the reported index fails the test at once on a
                        // wrong OldStartingIndex.
                        Assert.Equal(e.OldItems[0], copy[e.OldStartingIndex]);
                        copy.RemoveAt(e.OldStartingIndex);
                        break;
                    case NotifyCollectionChangedAction.Replace:
                        // Replace is read at NewStartingIndex and must find the old item there, so
                        // an update reported at the wrong position fails here.
                        Assert.Equal(e.OldItems[0], copy[e.NewStartingIndex]);
                        copy[e.NewStartingIndex] = e.NewItems[0];
                        break;
                    case NotifyCollectionChangedAction.Reset:
                        copy.Clear();
                        copy.AddRange(((IEnumerable)sender).Cast<object>());
                        break;
                }
            };
            return copy;
        }
    }

    public class CollectionTests
    {
        /// <summary>
        /// Gives the items ids 1, 2, 3 in argument order and keeps them ordered by Score; Sorted(1,
        /// 5, 9) holds ids 1, 2 and 3 with those scores.
        /// </summary>
        private static ObservableKeyedCollection<int, Item> Sorted(params int[] scores)
        {
            var collection = new ObservableKeyedCollection<int, Item>(i => i.Id, null, new DelegatedComparer<Item>((a, b) => a.Score.CompareTo(b.Score)));
            for (int i = 0; i < scores.Length; i++)
            {
                collection.Add(new Item(i + 1, "n" + i, scores[i]));
            }
            return collection;
        }

        [Fact]
        public void K1_KeyedListInInsertionOrder()
        {
            // With no comparer the collection keeps insertion order, so the ids read 3, 2.
            var collection = new ObservableKeyedCollection<int, Item>(i => i.Id);
            var b = new Item(2, "b", 0);
            collection.Add(new Item(3, "c", 0));
            collection.Add(b);
            // Unsorted, a duplicate key throws ArgumentException; K2 expects
            // InvalidOperationException for the same case on a sorted collection.
            Assert.Throws<ArgumentException>(() => collection.Add(new Item(2, "x", 0)));

            Assert.Equal(2, collection.Count);
            Assert.Equal(new[] { 3, 2 }, collection.Select(i => i.Id));
            Assert.True(collection.TryGetValue(2, out var found) && found == b);
            // Contains compares by record value, so b with another name is not found, although its
            // key is present.
            Assert.True(collection.ContainsKey(3) && collection.Contains(b) && !collection.Contains(b with { Name = "x" }));
            Assert.Equal(1, collection.IndexOf(b));
            var array = new Item[3];
            collection.CopyTo(array, 1);
            Assert.Same(b, array[2]);
        }

        [Fact]
        public void K2_SortedAddsAtSortedPosition()
        {
            var collection = Sorted(5);
            var mirror = Mirror.Of(collection);
            collection.Add(new Item(2, "", 9));
            collection.Add(new Item(3, "", 1));

            Assert.Equal(new[] { 1, 5, 9 }, collection.Select(i => i.Score));
            Assert.Equal(collection.Cast<object>(), mirror);
            // A sorted collection refuses positional Insert and the duplicate id 2, and neither
            // failure changes the count.
            Assert.Throws<InvalidOperationException>(() => collection.Insert(0, new Item(4, "", 0)));
            Assert.Throws<InvalidOperationException>(() => collection.Add(new Item(2, "", 3)));
            Assert.Equal(3, collection.Count);
        }

        [Fact]
        public void K3_InsertAtPosition()
        {
            var collection = new ObservableKeyedCollection<int, Item>(i => i.Id);
            collection.Add(new Item(1, "a", 0));
            var mirror = Mirror.Of(collection);
            collection.Insert(0, new Item(2, "b", 0));

            Assert.Equal(new[] { 2, 1 }, collection.Select(i => i.Id));
            Assert.Equal(collection.Cast<object>(), mirror);
            Assert.Throws<InvalidOperationException>(() => collection.Insert(0, new Item(1, "x", 0)));
            Assert.Equal(2, collection.Count);
        }

        [Fact]
        public void K4_AddOrUpdateReplacesInSortOrderOrRefuses()
        {
            var collection = Sorted(1, 5, 9);
            var mirror = Mirror.Of(collection);
            var events = new List<NotifyCollectionChangedEventArgs>();
            collection.CollectionChanged += (s, e) => events.Add(e);

            // Id 2 moves from score 5 to 6, still between 1 and 9, so the update is one Replace at
            // index 1.
            collection.AddOrUpdate(new Item(2, "", 6));
            Assert.Equal(NotifyCollectionChangedAction.Replace, Assert.Single(events).Action);
            Assert.Equal(1, events[0].NewStartingIndex);

            // Score 0 or 10 would move id 2 past a neighbour, and id 1 at 7 would pass id 2 at 6,
            // so each update is refused rather than moved.
            Assert.Throws<InvalidOperationException>(() => collection.AddOrUpdate(new Item(2, "", 0)));
            Assert.Throws<InvalidOperationException>(() => collection.AddOrUpdate(new Item(2, "", 10)));
            Assert.Throws<InvalidOperationException>(() => collection.AddOrUpdate(new Item(1, "", 7)));
            collection.AddOrUpdate(new Item(4, "", 3));

            Assert.Equal(new[] { 1, 3, 6, 9 }, collection.Select(i => i.Score));
            Assert.Equal(collection.Cast<object>(), mirror);
            Assert.Equal(6, collection.Single(i => i.Id == 2).Score);
        }

        [Fact]
        public void K5_RemoveTakesItemOutOfListAndLookup()
        {
            var collection = new ObservableKeyedCollection<int, Item>(i => i.Id);
            var a = new Item(1, "m", 0);
            collection.Add(a);
            collection.Add(new Item(2, "z", 0));
            collection.Add(new Item(4, "c", 0));
            var mirror = Mirror.Of(collection);

            // Key 4 exists but this item differs from the stored one, so nothing is removed. The
            // missing key 7 also returns false, and the mirror's count shows that no event was
            // raised.
            Assert.False(collection.Remove(new Item(4, "other", 0)));
            Assert.False(collection.RemoveKey(7));
            Assert.Equal(3, mirror.Count);
            // An equal copy of a is enough to remove it, and its key leaves the lookup too.
            Assert.True(collection.Remove(a with { }));
            Assert.True(collection.RemoveKey(4));

            Assert.False(collection.ContainsKey(1) || collection.ContainsKey(4));
            Assert.Equal(new[] { 2 }, collection.Select(i => i.Id));
            Assert.Equal(collection.Cast<object>(), mirror);
        }

        [Fact]
        public void K6_ClearEmptiesBothStoresWithReset()
        {
            var collection = Sorted(1, 2);
            NotifyCollectionChangedAction? action = null;
            collection.CollectionChanged += (s, e) => action = e.Action;
            collection.Clear();

            Assert.Equal(NotifyCollectionChangedAction.Reset, action);
            Assert.Empty(collection);
            Assert.False(collection.ContainsKey(1));
            // Adding key 1 again does not throw, which shows that Clear emptied the key lookup as
            // well as the list.
            collection.Add(new Item(1, "", 0));
        }

        [Fact]
        public void K7_CollectionChangedThenCountButNotForReplace()
        {
            var collection = new ObservableKeyedCollection<int, Item>(i => i.Id);
            var log = new List<string>();
            NotifyCollectionChangedEventHandler changed = (s, e) => log.Add(e.Action.ToString());
            collection.CollectionChanged += changed;
            collection.PropertyChanged += (s, e) => log.Add(e.PropertyName);

            collection.Add(new Item(1, "a", 0));
            collection.AddOrUpdate(new Item(1, "b", 0));
            // Once this handler is removed, RemoveKey logs only Count. Replace logs no Count, and
            // each Count entry follows its CollectionChanged entry.
            collection.CollectionChanged -= changed;
            collection.RemoveKey(1);

            Assert.Equal(new[] { "Add", "Count", "Replace", "Count" }, log);
        }

        [Fact]
        public void K8_NonGenericListKeepsLookupAndEventsInStep()
        {
            var collection = new ObservableKeyedCollection<int, Item>(i => i.Id);
            IList list = collection;
            // The mirror follows a view, so changes made through IList must also reach the view as
            // events.
            var view = new ObservableView<Item>(collection, (a, b) => string.CompareOrdinal(a.Name, b.Name));
            var mirror = Mirror.Of(view);
            var a1 = new Item(1, "m", 0);

            Assert.Equal(0, list.Add(a1));
            Assert.Equal(1, list.Add(new Item(2, "z", 0)));
            list.Insert(0, new Item(3, "c", 0));
            // After the Insert the order is c, m, z, so key 2 at index 2 is replaced by "a". Key 1
            // sits at index 1, so assigning it at index 0 is refused.
            list[2] = new Item(2, "a", 0);
            Assert.Throws<ArgumentNullException>(() => list[0] = null);
            Assert.Throws<InvalidOperationException>(() => list[0] = new Item(1, "x", 0));
            Assert.True(list.Contains(a1) && list.IndexOf(a1) == 1 && list.SyncRoot != null);
            var array = new object[3];
            list.CopyTo(array, 0);
            Assert.Equal("a", ((Item)array[2]).Name);

            list.Remove(a1);
            list.RemoveAt(0);

            Assert.False(collection.ContainsKey(1) || collection.ContainsKey(3));
            Assert.Equal(new[] { "a" }, collection.Select(i => i.Name));
            Assert.Equal(collection.Cast<object>(), mirror);
            collection.Add(a1);
        }

        [Fact]
        public void D1_DelegatedComparerSortsAndSearches()
        {
            // The list is sorted with the reversed comparer, so BinarySearch needs the same
            // comparer; it finds 2 at index 1 of 3, 2, 1.
            var comparer = new DelegatedComparer<int>((a, b) => b.CompareTo(a));
            var list = new List<int> { 1, 3, 2 };
            list.Sort(comparer);

            Assert.Equal(new[] { 3, 2, 1 }, list);
            Assert.Equal(1, list.BinarySearch(2, comparer));
        }
    }
}
