// Stand-in for the maker's library: marks a method that calls the card's API.
using System;

namespace OBNELIN.SPICE3.IO;

[AttributeUsage(AttributeTargets.Method)]
public class SPICE3APICALLAttribute : Attribute
{
}
