// Stand-in for the maker's client library: command lists on the stand-in card. Execute runs a list
// at once; its done event, or the error that stopped it, reaches this client's callbacks on a pool
// thread, as a card's events would. Done events wait in a queue for WaitForListDone. The card
// keeps what the last list executed.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace OBNELIN.SPICE3.ClientLib;

public partial class ClientAPI
{
    ListAPI _List;
    public ListAPI List => _List ??= new ListAPI(this);
}

public class ListAPI
{
    readonly ClientAPI _Client;
    readonly List<Action<ClientAPI, int>> _DoneCallbacks = new();
    readonly List<Action<ClientAPI, int, Exception>> _ErrorCallbacks = new();
    readonly BlockingCollection<int> _DoneEvents = new();

    internal ListAPI(ClientAPI client)
    {
        _Client = client;
    }

    /// <summary>A callback already registered is not added again.</summary>
    public void RegisterErrorEventCallback(Action<ClientAPI, int, Exception> callback) => Register(_ErrorCallbacks, callback);

    public void RegisterListDoneCallback(Action<ClientAPI, int> callback) => Register(_DoneCallbacks, callback);

    static void Register<T>(List<T> callbacks, T callback)
    {
        lock (callbacks)
            if (!callbacks.Contains(callback))
                callbacks.Add(callback);
    }

    static T[] Registered<T>(List<T> callbacks)
    {
        lock (callbacks)
            return callbacks.ToArray();
    }

    /// <summary>Loads the commands onto the card under the list id, after the ones it holds when
    /// appending. The card's list memory is never full, so the timeout is not waited for.</summary>
    public void Set(int listID, CommandList commandList, bool append, int timeout)
        => _Client.Call(card =>
        {
            var lists = card.State<Dictionary<int, Action<StandInCard>[]>>();
            lock (lists)
                lists[listID] = (append && lists.TryGetValue(listID, out var held) ? held : new Action<StandInCard>[0])
                    .Concat(commandList.Commands).ToArray();
        });

    public void Execute(int listID)
    {
        var commands = _Client.Call(card =>
        {
            var lists = card.State<Dictionary<int, Action<StandInCard>[]>>();
            lock (lists)
                return lists.TryGetValue(listID, out var held) ? held : throw new InvalidOperationException($"No list {listID} has been set.");
        });
        var card = _Client.ConnectedCard;
        var execution = card.State<ListExecution>();
        var watch = Stopwatch.StartNew();
        int executed = 0;
        Exception error = null;
        Interlocked.Increment(ref execution.Running);
        try
        {
            foreach (var command in commands)
            {
                command(card);
                executed++;
            }
        }
        catch (Exception ex)
        {
            error = ex;
            card.OperatingState = OperatingState.Error;
        }
        finally
        {
            Interlocked.Decrement(ref execution.Running);
        }
        execution.Last = new ListExecutionStats { ListID = listID, ExecutedCommands = executed, ExecutionTime = watch.Elapsed };

        ThreadPool.QueueUserWorkItem(_ =>
        {
            if (error != null)
            {
                foreach (var callback in Registered(_ErrorCallbacks))
                    callback(_Client, listID, error);
                return;
            }
            _DoneEvents.Add(listID);
            foreach (var callback in Registered(_DoneCallbacks))
                callback(_Client, listID);
        });
    }

    /// <summary>Waits for the next done event; listID stays null when the timeout (ms, null for
    /// none) passes first.</summary>
    public void WaitForListDone(out int? listID, int? timeout)
    {
        _ = _Client.ConnectedCard;
        listID = _DoneEvents.TryTake(out var id, timeout ?? Timeout.Infinite) ? id : null;
    }

    /// <summary>Lists run to their end when executed, so none is left running to abort; the laser
    /// output a list switched on ends.</summary>
    public void AbortExecution() => _Client.Call(card => card.State<LaserState>().Switch(LaserStatus.LASER_ON, false));

    public bool IsExecutionInProgress() => _Client.Call(card => card.State<ListExecution>().Running > 0);
    public ListExecutionStats GetLastExecutionStats() => _Client.Call(card => card.State<ListExecution>().Last);

    /// <summary>Drops the done events no one has waited for.</summary>
    public void ClearPendingEvents() => _Client.Call(card => { while (_DoneEvents.TryTake(out _)) { } });
}

/// <summary>How many lists run now, and what the last one did.</summary>
internal class ListExecution
{
    public int Running;
    public ListExecutionStats Last = new();
}
