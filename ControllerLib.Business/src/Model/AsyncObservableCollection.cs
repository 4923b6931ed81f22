using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace ControllerLib.Business.Model
{
    /// <summary>
    /// Collection shown by the views: LockRefresh guards changes from several threads, and a range is
    /// added with one refresh.
    /// </summary>
    public class AsyncObservableCollection<T> : ObservableCollection<T>
    {
        public object LockRefresh { get; } = new object();

        public void AddRange(IEnumerable<T> items)
        {
            AddRangeNoRefresh(items);
            ResetRefresh();
        }

        public void AddRangeNoRefresh(IEnumerable<T> items)
        {
            foreach (T item in items) Items.Add(item);
        }

        public void ResetRefresh()
        {
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
