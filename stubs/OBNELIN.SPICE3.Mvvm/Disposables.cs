// Replaces the maker's MVVM helper library (not available here): a stack of disposables and
// actions, undone in reverse order, with a token cancelled when that starts.
using System;
using System.Collections.Generic;
using System.Threading;

namespace OBNELIN.SPICE3.Mvvm;

public class Disposables : IDisposable
{
    readonly List<IDisposable> Items = new List<IDisposable>();
    readonly CancellationTokenSource Cancellation = new CancellationTokenSource();

    public CancellationToken Token => Cancellation.Token;

    public void Push(Action undo) => Push(new ActionDisposable(undo));

    /// <summary>Pushed after Dispose, the item is disposed at once.</summary>
    public void Push(IDisposable item)
    {
        lock (Items)
        {
            if (!Cancellation.IsCancellationRequested)
            {
                Items.Add(item);
                return;
            }
        }
        item.Dispose();
    }

    /// <summary>Disposes a pushed item early and takes it off the stack; false if it is not on it.</summary>
    public bool TryDispose(IDisposable item)
    {
        lock (Items)
        {
            int i = Items.LastIndexOf(item);
            if (i < 0)
                return false;
            Items.RemoveAt(i);
        }
        item.Dispose();
        return true;
    }

    /// <summary>Items are taken off one at a time, so an item may dispose this again meanwhile.</summary>
    public void Dispose()
    {
        Cancellation.Cancel();
        for (;;)
        {
            IDisposable item;
            lock (Items)
            {
                if (Items.Count == 0)
                    return;
                item = Items[Items.Count - 1];
                Items.RemoveAt(Items.Count - 1);
            }
            item.Dispose();
        }
    }
}
