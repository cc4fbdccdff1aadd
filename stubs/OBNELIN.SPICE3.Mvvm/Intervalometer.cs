// Replaces the maker's MVVM helper library (not available here): calls AsyncFunc every Interval
// until disposed, never two calls at once. Skip keeps the cadence and skips a tick that falls
// in a running call; Drop waits for the call and then a whole Interval. A failing call does not
// end the schedule.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace OBNELIN.SPICE3.Mvvm;

public class Intervalometer : IDisposable
{
    public enum Strategy { Skip, Drop }

    CancellationTokenSource _Cancellation;

    public Intervalometer() { }

    public Intervalometer(Func<CancellationToken, Task> asyncFunc) => AsyncFunc = asyncFunc;

    public Func<CancellationToken, Task> AsyncFunc { get; set; }

    /// <summary>Read before each wait, so a change applies to the next one.</summary>
    public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(1);

    public Strategy OverlapStrategy { get; set; }

    /// <summary>Stops the schedule running and starts anew, with a call at once if <paramref name="runNow"/>.</summary>
    public void Restart(bool runNow)
    {
        var cancellation = new CancellationTokenSource();
        Interlocked.Exchange(ref _Cancellation, cancellation)?.Cancel();
        _ = RunAsync(runNow, cancellation.Token);
    }

    async Task RunAsync(bool runNow, CancellationToken cancellationToken)
    {
        Task call = Task.CompletedTask;
        try
        {
            if (!runNow)
                await Task.Delay(Interval, cancellationToken).ConfigureAwait(false);
            while (!cancellationToken.IsCancellationRequested)
            {
                if (call.IsCompleted)
                    call = CallAsync(cancellationToken);
                if (OverlapStrategy == Strategy.Drop)
                    await call.ConfigureAwait(false);
                await Task.Delay(Interval, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    async Task CallAsync(CancellationToken cancellationToken)
    {
        try
        {
            await AsyncFunc(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception) { }
    }

    /// <summary>Only cancels, so it may be called from within a call.</summary>
    public void Dispose() => Interlocked.Exchange(ref _Cancellation, null)?.Cancel();
}
