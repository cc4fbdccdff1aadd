// Replaces the maker's MVVM helper library (not available here): the base of the notifying view
// models. Notifications are raised on the calling thread; InvokeAsync queues work on the
// dispatcher of the thread that created the view model, or runs it at once where there is none.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Threading;

namespace OBNELIN.SPICE3.Mvvm;

public abstract class ViewModelBase : INotifyPropertyChanged
{
    readonly Dispatcher _Dispatcher = Dispatcher.FromThread(Thread.CurrentThread);

    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>Stores the value and notifies; false when it was equal already.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>Atomically stores the value, notifies on a change and returns the old value.</summary>
    protected T Exchange<T>(ref T field, T value, [CallerMemberName] string propertyName = null) where T : class
    {
        var old = Interlocked.Exchange(ref field, value);
        if (!Equals(old, value))
            OnPropertyChanged(propertyName);
        return old;
    }

    protected int Exchange(ref int field, int value, [CallerMemberName] string propertyName = null)
    {
        var old = Interlocked.Exchange(ref field, value);
        if (old != value)
            OnPropertyChanged(propertyName);
        return old;
    }

    protected void InvokeAsync(Action action) => _Dispatcher.Post(action);
}

public static class NotifyPropertyChangedExtensions
{
    /// <summary>
    /// Calls <paramref name="onChanged"/> with the property's value whenever the source raises
    /// its name, and at once if <paramref name="invokeNow"/>; disposing the result unsubscribes.
    /// </summary>
    public static IDisposable Subscribe<TSource, TValue>(this TSource source, Expression<Func<TSource, TValue>> property,
        Action<TValue> onChanged, bool invokeNow) where TSource : INotifyPropertyChanged
    {
        var name = ((MemberExpression)property.Body).Member.Name;
        var get = property.Compile();
        PropertyChangedEventHandler handler = (_, e) => { if (e.PropertyName == name) onChanged(get(source)); };
        source.PropertyChanged += handler;
        if (invokeNow)
            onChanged(get(source));
        return new ActionDisposable(() => source.PropertyChanged -= handler);
    }
}

/// <summary>Runs its action once, on the first Dispose.</summary>
sealed class ActionDisposable : IDisposable
{
    Action _Action;

    public ActionDisposable(Action action) => _Action = action;

    public void Dispose() => Interlocked.Exchange(ref _Action, null)?.Invoke();
}

static class DispatcherExtensions
{
    /// <summary>Queues the action on the dispatcher, in order; without one it runs at once.</summary>
    public static void Post(this Dispatcher dispatcher, Action action)
    {
        if (dispatcher == null)
            action();
        else
            dispatcher.InvokeAsync(action);
    }
}
