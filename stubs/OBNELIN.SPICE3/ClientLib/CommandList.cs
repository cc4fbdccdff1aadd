// Stand-in for the maker's client library: a list of commands to load onto the card with
// List.Set. Each command is recorded as what it does to the stand-in card when the list runs.
using System;
using System.Collections.Generic;

namespace OBNELIN.SPICE3.ClientLib;

public class CommandList
{
    internal readonly List<Action<StandInCard>> Commands = new();
}
