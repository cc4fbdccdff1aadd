// Stand-in for the maker's library: a failed exchange with a scan head.
using System;

namespace OBNELIN.SPICE3;

public class ScannerCommunicationException : Exception
{
    public ScannerCommunicationException(string message)
        : base(message) { }
}
