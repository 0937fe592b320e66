/*
 * ObservableCollection with bulk loading. Items go straight into the inner list, which raises no
 * per-item events, and one Count, indexer and Reset notification follows the whole batch.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace MivaZo.Helpers
{
    public class SmartCollection<T> : ObservableCollection<T>
    {
        public SmartCollection()
            : base()
        {
        }

        public SmartCollection(IEnumerable<T> collection)
            : base(collection)
        {
        }

        public SmartCollection(List<T> list)
            : base(list)
        {
        }

        public void AddRange(IEnumerable<T> range)
        {
            foreach (var item in range)
            {
                this.Items.Add(item);
            }
            this.OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            // Reset tells bound views to reload everything; it is raised even when the range was
            // empty.
            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void Reset(IEnumerable<T> range)
        {
            // Clearing the inner list raises nothing, so the clear and the refill together produce
            // one notification set.
            this.Items.Clear();
            this.AddRange(range);
        }
    }
}
