/*
 * Tests that a filtered, sorted view follows its source through adds, removes, replaces, clears,
 * and filter and sort changes, and that it can be read and shrunk through IList. xUnit creates a
 * new instance for each test, so every test starts from the constructor's four items. Each Names
 * call checks that the mirror built from the view's events still equals the view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Xunit;

namespace Portables.Collections.Tests
{
    public class ViewTests
    {
        private readonly ObservableKeyedCollection<int, Item> _source = new ObservableKeyedCollection<int, Item>(i => i.Id);
        private readonly ObservableView<Item> _view;
        private readonly List<object> _mirror;
        private readonly List<NotifyCollectionChangedEventArgs> _events = new List<NotifyCollectionChangedEventArgs>();

        /// <summary>
        /// Source (1, m, 1), (2, z, 1), (3, a, 0), (4, c, 2); the view, by Name with Score > 0,
        /// reads c, m, z.
        /// </summary>
        public ViewTests()
        {
            _source.Add(new Item(1, "m", 1));
            _source.Add(new Item(2, "z", 1));
            _source.Add(new Item(3, "a", 0));
            _source.Add(new Item(4, "c", 2));
            _view = new ObservableView<Item>(_source, (a, b) => string.CompareOrdinal(a.Name, b.Name), i => i.Score > 0);
            _mirror = Mirror.Of(_view);
            // Attached after construction, so _events holds only the events each test causes.
            _view.CollectionChanged += (s, e) => _events.Add(e);
        }

        private string[] Names()
        {
            Assert.Equal(_view.Cast<object>(), _mirror);
            return _view.Cast<Item>().Select(i => i.Name).ToArray();
        }

        [Fact]
        public void V1_BuildsFilteredSortedViewAndRefusesNulls()
        {
            Assert.Equal(new[] { "c", "m", "z" }, Names());
            var byScore = new ObservableView<Item>(_source, new DelegatedComparer<Item>((a, b) => b.Score.CompareTo(a.Score)));
            // With descending score and no filter, id 4 (score 2) comes first and id 3 (score 0)
            // last; ids 1 and 2, both scored 1, are expected in source order.
            Assert.Equal(new[] { 4, 1, 2, 3 }, byScore.Cast<Item>().Select(i => i.Id));
            Assert.Throws<ArgumentNullException>(() => new ObservableView<Item>(null, new DelegatedComparer<Item>((a, b) => 0)));
            Assert.Throws<ArgumentNullException>(() => new ObservableView<Item>(_source, (IComparer<Item>)null));
        }

        [Fact]
        public void V2_FollowsAdds()
        {
            // Score 0 fails the filter, so no view event is raised; n then lands at index 2,
            // between m and z.
            _source.Add(new Item(5, "b", 0));
            Assert.Empty(_events);
            _source.Add(new Item(6, "n", 1));

            Assert.Equal(2, Assert.Single(_events).NewStartingIndex);
            Assert.Equal(new[] { "c", "m", "n", "z" }, Names());
        }

        [Fact]
        public void V3_FollowsRemovesOfItemsInTheView()
        {
            // Id 3 is outside the view, so removing it raises nothing; m is removed from index 1.
            _source.RemoveKey(3);
            Assert.Empty(_events);
            _source.RemoveKey(1);

            Assert.Equal(1, Assert.Single(_events).OldStartingIndex);
            Assert.Equal(new[] { "c", "z" }, Names());
        }

        [Fact]
        public void V4_FollowsReplacesInFilterAndSortOrder()
        {
            // Renaming m to n keeps its place between c and z, which gives one Replace. Renaming
            // to zz and then to a moves it to the end and then the front.
            _source.AddOrUpdate(new Item(1, "n", 1));
            Assert.Equal(NotifyCollectionChangedAction.Replace, Assert.Single(_events).Action);
            _source.AddOrUpdate(new Item(1, "zz", 1));
            Assert.Equal(new[] { "c", "z", "zz" }, Names());
            _source.AddOrUpdate(new Item(1, "a", 1));
            Assert.Equal(new[] { "a", "c", "z" }, Names());

            // A score above 0 brings b in, and a score of 0 takes z out.
            _source.AddOrUpdate(new Item(3, "b", 5));
            _source.AddOrUpdate(new Item(2, "z", 0));

            Assert.Equal(new[] { "a", "b", "c" }, Names());
        }

        [Fact]
        public void V5_FollowsClear()
        {
            _source.Clear();

            Assert.Equal(NotifyCollectionChangedAction.Reset, Assert.Single(_events).Action);
            Assert.Empty(Names());
        }

        [Fact]
        public void V6_FilterOrSortChangeRebuildsWithOneReset()
        {
            // Each setting raises one Reset. Dropping the filter lets a in, and sorting by
            // descending id gives c, a, z, m.
            _view.Filter = null;
            Assert.Equal(new[] { "a", "c", "m", "z" }, Names());
            _view.Sort = new DelegatedComparer<Item>((a, b) => b.Id.CompareTo(a.Id));

            Assert.Equal(new[] { "c", "a", "z", "m" }, Names());
            Assert.Equal(2, _events.Count(e => e.Action == NotifyCollectionChangedAction.Reset));
            Assert.Throws<ArgumentNullException>(() => _view.Sort = null);
        }

        [Fact]
        public void V7_ReadsAsNonGenericList()
        {
            IList list = _view;
            var counts = 0;
            _view.PropertyChanged += (s, e) => counts += e.PropertyName == "Count" ? 1 : 0;
            var c = (Item)list[0];

            Assert.True(list.Count == 3 && list.Contains(c) && list.IndexOf(c) == 0);
            var array = new object[4];
            list.CopyTo(array, 1);
            Assert.Same(c, array[1]);
            // Writes and inserts through the view throw NotSupportedException.
            Assert.Throws<NotSupportedException>(() => list[0] = c);
            Assert.Throws<NotSupportedException>(() => list.Add(c));
            Assert.Throws<NotSupportedException>(() => list.Insert(0, c));

            list.Clear();
            Assert.Equal(new[] { "c", "m", "z" }, Names());
            Assert.Equal(1, counts);
            // Removing c by value and then m at index 0 takes keys 4 and 1 out of the source, with
            // one Count change each.
            list.Remove(c);
            list.RemoveAt(0);
            Assert.Equal(new[] { "z" }, Names());
            Assert.False(_source.ContainsKey(4) || _source.ContainsKey(1));
            Assert.Equal(3, counts);
        }
    }
}
