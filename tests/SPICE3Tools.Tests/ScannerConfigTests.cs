/*
 * Tests register reads from a scanner head through the card's scanner communication API on the
 * local machine. Each Read method takes the API, settings naming the axis, head, timeout and
 * tries, and an address of index and subindex, and returns the value decoded for its size. The
 * tests cover the decoded values, refused replies, requests refused before sending, and the
 * retrying of timeouts.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using OBNELIN.MsgPack.Rpc;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using ScannerConfig;
using Xunit;

namespace SPICE3Tools.Tests;

public class ScannerConfigTests
{
    /// <summary>
    /// Names only the X axis; every other setting keeps its default.
    /// </summary>
    static readonly ScannerCommunicationSettings AxisX = new() { Axis = Axis.X };
    /// <summary>
    /// Register read by several tests; as a 16-bit value it holds 312 here.
    /// </summary>
    static readonly Address Firmware = new(0x2204, 0x01);

    static ScannerCommunicationAPI Connected()
    {
        var client = new ClientAPI();
        client.Connect("127.0.0.1", ClientAPI.DefaultPort);
        return client.ScannerCommunication;
    }

    [Fact]
    public void ReadsTheHeadsRegistersBySize()
    {
        var api = Connected();
        Assert.Equal(312, ScannerCommunication.ReadUInt16(api, AxisX, Firmware));
        Assert.Equal(0x20240301u, ScannerCommunication.ReadUInt32(api, AxisX, new Address(0x2204, 0x03)));
        Assert.Equal(2.5f, ScannerCommunication.ReadFloat(api, AxisX, new Address(0x2209, 0x04)));
        Assert.Equal(1200ul, ScannerCommunication.ReadUInt64(api, AxisX, new Address(0x2209, 0x07)));
    }

    [Fact]
    public void ErrorRepliesAndWrongSizeCodesAreRejected()
    {
        var api = Connected();
        var error = Assert.Throws<ScannerCommunicationException>(() => ScannerCommunication.ReadUInt16(api, AxisX, new Address(0x2204, 0x7F)));
        Assert.StartsWith("Unexpected answer from scanner", error.Message);
        // Reading the 16-bit register as 32 bits is refused because the reply's length does not
        // match the requested size.
        var size = Assert.Throws<ScannerCommunicationException>(() => ScannerCommunication.ReadUInt32(api, AxisX, Firmware));
        Assert.Equal("Server responded with wrong length header", size.Message);
    }

    [Fact]
    public void BadRequestsThrowBeforeSending()
    {
        // A client that is not connected fails with InvalidOperationException once anything is sent.
        var api = new ClientAPI().ScannerCommunication;
        // The private ReadBytes takes a byte count; giving the parameter types picks that exact
        // method.
        var readBytes = typeof(ScannerCommunication).GetMethod("ReadBytes", BindingFlags.NonPublic | BindingFlags.Static, null,
            new[] { typeof(ScannerCommunicationAPI), typeof(ScannerCommunicationSettings), typeof(Address), typeof(int) }, null);
        // Reflection wraps whatever the method throws, so the inner exception shows that ReadBytes
        // itself refused the count of 3.
        var count = Assert.Throws<TargetInvocationException>(() => readBytes.Invoke(null, new object[] { api, AxisX, Firmware, 3 }));
        Assert.IsType<ScannerCommunicationException>(count.InnerException);
        // Zero tries is refused with ArgumentException rather than sent.
        Assert.Throws<ArgumentException>(() => ScannerCommunication.ReadUInt16(api, new ScannerCommunicationSettings { NumTries = 0 }, Firmware));
    }

    [Fact]
    public void ATimeoutIsRetriedNumTriesTimesThenRethrown()
    {
        // No scanner on head 9: each try waits out its timeout.
        var settings = new ScannerCommunicationSettings { Head = 9, TimeoutMilliseconds = 500, NumTries = 3 };
        var watch = Stopwatch.StartNew();
        // The timeout comes back wrapped in the RPC library's remote exception.
        var ex = Assert.Throws<RpcRemoteException>(() => ScannerCommunication.ReadUInt16(Connected(), settings, Firmware));
        Assert.IsType<TimeoutException>(ex.InnerException);
        // Three tries of 500 ms take at least 1500 ms, and the upper bound, below a fourth try,
        // shows that no further try was made.
        Assert.InRange(watch.ElapsedMilliseconds, 1500, 1999);
    }
}
