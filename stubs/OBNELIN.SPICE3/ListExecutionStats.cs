// Stand-in for the maker's library: what the card reports of the last list it executed.
using System;

namespace OBNELIN.SPICE3;

public class ListExecutionStats
{
    public int ListID { get; set; }
    public int ExecutedCommands { get; set; }
    public TimeSpan ExecutionTime { get; set; }

    public override string ToString() => $"List {ListID}: {ExecutedCommands} commands in {ExecutionTime.TotalMilliseconds} ms";
}
