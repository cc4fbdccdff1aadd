// Replaces the maker's MVVM helper library (not available here): a value holder that tells
// subscribers of each change, synchronously on the setting thread, and can be awaited for the
// next change (or its disposal).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace OBNELIN.SPICE3.Mvvm;

public class ObservableAsyncValue<T> : IDisposable
{
    readonly object Lock = new object();
    T _Current;
    TaskCompletionSource<T> _NextChange = NewChange();
    event Action<T> Changed;

    public ObservableAsyncValue(T initial = default) => _Current = initial;

    public bool IsDisposed { get; private set; }

    public T Current
    {
        get => _Current;
        set => TrySet(value);
    }

    /// <summary>False when the value is unchanged or the holder is disposed.</summary>
    public bool TrySet(T value) => Change(value, out _);

    /// <summary>Stores the value and returns the previous one.</summary>
    public T Exchange(T value)
    {
        Change(value, out var previous);
        return previous;
    }

    bool Change(T value, out T previous)
    {
        TaskCompletionSource<T> change;
        lock (Lock)
        {
            previous = _Current;
            if (IsDisposed || EqualityComparer<T>.Default.Equals(previous, value))
                return false;
            _Current = value;
            change = _NextChange;
            _NextChange = NewChange();
        }
        change.TrySetResult(value);
        Changed?.Invoke(value);
        return true;
    }

    public IDisposable Subscribe(Action<T> onChanged)
    {
        Changed += onChanged;
        return new ActionDisposable(() => Changed -= onChanged);
    }

    public TaskAwaiter<T> GetAwaiter()
    {
        lock (Lock)
            return _NextChange.Task.GetAwaiter();
    }

    public void Dispose()
    {
        lock (Lock)
            IsDisposed = true;
        Changed = null;
        _NextChange.TrySetResult(_Current);
    }

    static TaskCompletionSource<T> NewChange() => new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
}

public class ObservableAsyncEnum<TEnum> : ObservableAsyncValue<TEnum> where TEnum : struct, Enum
{
    public ObservableAsyncEnum(TEnum initial) : base(initial) { }
}
