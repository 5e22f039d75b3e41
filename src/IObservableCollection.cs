using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Portables.Collections
{
    /// <summary>
    /// A collection that can be read as a generic collection and as a non-generic list, and that
    /// raises CollectionChanged and PropertyChanged on every change.
    /// </summary>
    public interface IObservableCollection<TItem> : ICollection<TItem>, IList, INotifyCollectionChanged, INotifyPropertyChanged
    {
    }
}
