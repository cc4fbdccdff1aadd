// Stand-in for the scan heads on the SP-ICE-3 card, devices that are not here. The heads and axes
// that have a scanner are those of the card's scanner configuration. The register protocol
// (read request 0x40, index lo, index hi, subindex) is answered from the registers below; the
// enhanced protocol reads the serial number and interpolation times and sets or stores the latter.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace OBNELIN.SPICE3.ClientLib;

internal class StandInScanHead
{
    /// <summary>The registers a head holds, by index and subindex; a value's length is its register's size.</summary>
    static readonly Dictionary<(int Index, int SubIndex), byte[]> Registers = new()
    {
        [(0x2204, 0x01)] = BitConverter.GetBytes((ushort)312),      // firmware
        [(0x2204, 0x02)] = BitConverter.GetBytes((ushort)1),        // tuning
        [(0x2204, 0x03)] = BitConverter.GetBytes(0x20240301u),      // FPGA
        [(0x2204, 0x04)] = BitConverter.GetBytes(2u),               // axis configuration
        [(0x2205, 0x03)] = BitConverter.GetBytes((short)-2000),     // tilt min
        [(0x2205, 0x04)] = BitConverter.GetBytes((short)2000),      // tilt max
        [(0x2800, 0x01)] = BitConverter.GetBytes(0x00010005u),      // galvo firmware
        [(0x2800, 0x20)] = BitConverter.GetBytes(0x00000012u),      // galvo offset Y
        [(0x2800, 0x21)] = BitConverter.GetBytes(0x00000021u),      // galvo offset X
        [(0x2209, 0x01)] = BitConverter.GetBytes(1u),               // lifetime record version
        [(0x2209, 0x02)] = BitConverter.GetBytes(57u),              // power-up count
        [(0x2209, 0x03)] = BitConverter.GetBytes(3u),               // boot manager state changes
        [(0x2209, 0x04)] = BitConverter.GetBytes(2.5f),             // RMS current max, A
        [(0x2209, 0x05)] = BitConverter.GetBytes(0ul),              // RMS current over limit, 10 µs counts
        [(0x2209, 0x06)] = BitConverter.GetBytes(850f),             // AGC current max, mA
        [(0x2209, 0x07)] = BitConverter.GetBytes(1200ul),           // peak current over limit 0 to 3
        [(0x2209, 0x08)] = BitConverter.GetBytes(0ul),
        [(0x2209, 0x09)] = BitConverter.GetBytes(0ul),
        [(0x2209, 0x0A)] = BitConverter.GetBytes(0ul),
        [(0x2209, 0x0B)] = BitConverter.GetBytes(41.5f),            // galvo temperature max, °C
        [(0x2209, 0x0C)] = BitConverter.GetBytes(38f),              // board temperature max, °C
        [(0x2209, 0x0D)] = BitConverter.GetBytes(0ul),              // SRL over limit
    };

    readonly uint[] _SerialNumbers = { 20240042, 20240043 };

    /// <summary>Interpolation time of each head's axes: the one in use and the stored default.</summary>
    readonly Dictionary<(int Head, int Axis), (int Active, int Default)> _InterpTimes = new();

    /// <summary>False, once the timeout has passed, when the head or one of the axes has no scanner.</summary>
    public static bool HasScanner(StandInCard card, int head, Axes axes, int timeoutMs)
    {
        var format = card.State<Setting<ScannerConfig>>().Active.HeadFormat;
        if (head >= 0 && head < ScannerConfig.GetHeadCount(format) && (ScannerConfig.GetAxes(format) & axes) == axes)
            return true;
        Thread.Sleep(timeoutMs);
        return false;
    }

    /// <summary>Reads answer with the read reply code of the register's size and the value; a write
    /// or an unknown register with an error header and its error code.</summary>
    public static byte[] Transceive(byte[] request)
    {
        var header = request.Take(4).ToArray();
        if (request[0] != 0x40)
            return Reply(0x80, header, BitConverter.GetBytes(2u));                  // unsupported command
        if (Registers.TryGetValue((request[1] | request[2] << 8, request[3]), out var value))
            return Reply(value.Length switch { 1 => 0x4F, 2 => 0x4B, 4 => 0x43, _ => 0x42 }, header, value);
        bool knownIndex = Registers.Keys.Any(r => r.Index == (request[1] | request[2] << 8));
        return Reply(0x80, header, BitConverter.GetBytes(knownIndex ? 6u : 9u));    // unknown subindex or index
    }

    static byte[] Reply(byte code, byte[] header, byte[] data)
        => new[] { code }.Concat(header.Skip(1)).Concat(data).ToArray();

    /// <summary>The axes a command list goes to, lowest first: command n goes to the n-th of them.</summary>
    static int[] AxesOf(Axes axes) => Enumerable.Range(0, 32).Where(n => ((int)axes & 1 << n) != 0).ToArray();

    (int Active, int Default) InterpTime(int head, int axis)
        => _InterpTimes.TryGetValue((head, axis), out var time) ? time : (10, 10);

    /// <summary>A word carries its data in bits 4 to 19: the serial number's high and low halves,
    /// or the active (bits 12 to 19) and default (bits 4 to 11) interpolation times.</summary>
    public uint[] TransceiveEnhanced(int head, Axes axes, uint[] commands)
    {
        var axis = AxesOf(axes);
        lock (_InterpTimes)
            return commands.Select((command, i) => command switch
            {
                0x51F0 => _SerialNumbers[head] >> 16 << 4,
                0x51E0 => (_SerialNumbers[head] & 0xFFFF) << 4,
                0x5900 => (uint)(InterpTime(head, axis[i]).Active << 12 | InterpTime(head, axis[i]).Default << 4),
                _ => throw new ScannerCommunicationException($"Unknown command 0x{command:X}."),
            }).ToArray();
    }

    /// <summary>The word 0x9xxx, sent in bits 4 to 19, sets the active time to its bits 1 to 7;
    /// 0xA000 stores the active time as the default.</summary>
    public void TransmitEnhanced(int head, Axes axes, uint[] commands)
    {
        var axis = AxesOf(axes);
        lock (_InterpTimes)
            for (int i = 0; i < commands.Length; i++)
            {
                var time = InterpTime(head, axis[i]);
                if (commands[i] >> 16 == 0x9)
                    _InterpTimes[(head, axis[i])] = ((int)(commands[i] >> 4) & 0xFE, time.Default);
                else if (commands[i] == 0xA000)
                    _InterpTimes[(head, axis[i])] = (time.Active, time.Active);
                else
                    throw new ScannerCommunicationException($"Unknown command 0x{commands[i]:X}.");
            }
    }
}
