using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace NordaVio.Applications.Helpers
{
    /// <summary>
    /// A list whose items can also be found by a key taken from each item (the key selector given to the
    /// constructor), and which tells views of every change like ObservableCollection: CollectionChanged
    /// on add, remove, replace and clear, and PropertyChanged for "Count" and "Item[]".
    /// A key that is not in the list finds null (the default of the item type).
    /// </summary>
    public class ObservableKeyedCollection<TKey, TItem> : KeyedCollection<TKey, TItem>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        private const string C_COUNT = "Count";
        private const string C_INDEXER = "Item[]";

        private readonly Func<TItem, TKey> m_KeySelector;

        public ObservableKeyedCollection(Func<TItem, TKey> keySelector)
        {
            m_KeySelector = keySelector;
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        public new TItem this[TKey key]
        {
            get { return Contains(key) ? base[key] : default(TItem); }
        }

        protected override TKey GetKeyForItem(TItem item)
        {
            return m_KeySelector(item);
        }

        protected override void InsertItem(int index, TItem item)
        {
            base.InsertItem(index, item);
            OnPropertyChanged(C_COUNT);
            OnPropertyChanged(C_INDEXER);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index));
        }

        protected override void RemoveItem(int index)
        {
            TItem item = Items[index];
            base.RemoveItem(index);
            OnPropertyChanged(C_COUNT);
            OnPropertyChanged(C_INDEXER);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index));
        }

        protected override void SetItem(int index, TItem item)
        {
            TItem oldItem = Items[index];
            base.SetItem(index, item);
            OnPropertyChanged(C_INDEXER);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, item, oldItem, index));
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            OnPropertyChanged(C_COUNT);
            OnPropertyChanged(C_INDEXER);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            CollectionChanged?.Invoke(this, e);
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
