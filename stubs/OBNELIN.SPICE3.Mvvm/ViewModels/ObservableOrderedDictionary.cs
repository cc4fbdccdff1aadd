// Replaces the maker's MVVM helper library (not available here): a thread-safe dictionary in
// insertion order. Its Values can be bound: they change, and tell of it, on the dispatcher of
// the thread that created the dictionary (at once where it has none), so a view always sees
// them consistent with the events it got.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Windows.Threading;

namespace OBNELIN.SPICE3.Mvvm.ViewModels;

public class ObservableOrderedDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
{
    readonly List<KeyValuePair<TKey, TValue>> Items = new List<KeyValuePair<TKey, TValue>>();

    public ValueCollection Values { get; } = new ValueCollection();

    public bool IsEmpty
    {
        get { lock (Items) return Items.Count == 0; }
    }

    /// <summary>The factory runs only when the key is added.</summary>
    public TValue GetOrAdd(TKey key, Func<TKey, TValue> factory)
    {
        lock (Items)
        {
            int i = Items.FindIndex(kvp => EqualityComparer<TKey>.Default.Equals(kvp.Key, key));
            if (i >= 0)
                return Items[i].Value;
            var value = factory(key);
            Items.Add(new KeyValuePair<TKey, TValue>(key, value));
            Values.Change(NotifyCollectionChangedAction.Add, value, Items.Count - 1);
            return value;
        }
    }

    /// <summary>Removes the oldest entry.</summary>
    public bool TryDequeue(out TKey key, out TValue value)
    {
        lock (Items)
        {
            key = default;
            value = default;
            if (Items.Count == 0)
                return false;
            key = Items[0].Key;
            value = Items[0].Value;
            Items.RemoveAt(0);
            Values.Change(NotifyCollectionChangedAction.Remove, value, 0);
            return true;
        }
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
        lock (Items)
            return Items.ToList().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public class ValueCollection : IEnumerable<TValue>, INotifyCollectionChanged
    {
        readonly List<TValue> Shown = new List<TValue>();
        readonly Dispatcher _Dispatcher = Dispatcher.FromThread(Thread.CurrentThread);

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        internal void Change(NotifyCollectionChangedAction action, TValue value, int index) => _Dispatcher.Post(() =>
        {
            lock (Shown)
            {
                if (action == NotifyCollectionChangedAction.Add)
                    Shown.Insert(index, value);
                else
                    Shown.RemoveAt(index);
            }
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(action, value, index));
        });

        public IEnumerator<TValue> GetEnumerator()
        {
            lock (Shown)
                return Shown.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
