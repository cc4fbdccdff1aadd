// Stand-in for the maker's library: a card whose API version differs from the client's.
using System;

namespace OBNELIN.SPICE3;

public class VersionMismatchException : Exception
{
    public VersionMismatchException(string message, Exception innerException)
        : base(message, innerException) { }
}
