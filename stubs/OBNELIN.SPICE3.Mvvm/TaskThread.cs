// Replaces the maker's MVVM helper library (not available here): runs blocking work on a
// dedicated background thread of its own priority and name. Past the timeout the task is
// cancelled (awaiting throws TaskCanceledException) and the thread is left to end by itself.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace OBNELIN.SPICE3.Mvvm;

public static class TaskThread
{
    public static Task<TResult> Run<TResult>(Func<TResult> func, TimeSpan? timeout = null,
        ThreadPriority priority = ThreadPriority.Normal, string name = null)
    {
        var result = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        new Thread(() =>
        {
            try { result.TrySetResult(func()); }
            catch (Exception ex) { result.TrySetException(ex); }
        }) { IsBackground = true, Priority = priority, Name = name }.Start();
        if (timeout != null)
            Task.Delay(timeout.Value).ContinueWith(_ => result.TrySetCanceled());
        return result.Task;
    }

    public static Task Run(Action action, TimeSpan? timeout = null,
        ThreadPriority priority = ThreadPriority.Normal, string name = null)
        => Run<object>(() => { action(); return null; }, timeout, priority, name);
}
