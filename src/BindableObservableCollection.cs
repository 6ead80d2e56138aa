/*
 * ObservableCollection that can add or remove several items in one call; each item is added or
 * removed in turn, so the usual change events are raised for every one.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Wellano.Common.Data
{
    public class BindableObservableCollection<T> : ObservableCollection<T>
    {
        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                Add(item);
            }
        }

        public void RemoveRange(IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                Remove(item);
            }
        }
    }
}
