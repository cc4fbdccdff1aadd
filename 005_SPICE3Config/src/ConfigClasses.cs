/*
 * Declares the enumerations: an encoder kind stored in one byte, a load-or-save mode, and two
 * bit-flag sets for choosing ports and configuration sections, whose values combine with bitwise
 * OR.
 */
namespace SPICE3Config;

using System;
using System.Windows;
using System.Xml.Serialization;

public enum EncoderType : byte
{
    Main,
    Compensation
}

public enum Mode
{
    Load,
    Save,
}

[Flags]
public enum ConfigPorts
{
    None = 0,
    PortA = 1 << 0,
    PortB = 1 << 1,
    PortC = 1 << 2,
    PortD = 1 << 3,
    PortE = 1 << 4,
    LaserIn = 1 << 5,
    LaserOut = 1 << 6,
    /// <summary>
    /// Equals PortD | PortE (8 + 16 = 24), so both ports are selected together.
    /// </summary>
    PortDE = PortD | PortE,
    /// <summary>
    /// 127 is the OR of all seven port bits, 1 through 64.
    /// </summary>
    All = 127
}

[Flags]
public enum ConfigSections
{
    None = 0,
    Scanner = 0x01,
    Laser = 0x02,
    Process = 0x04,
    MotF = 0x08,
    Ports = 0x10,
    Spi = 0x20,
    QuadratureDecoder = 0x40,
    System = 0x80,
    /// <summary>
    /// 0xFF sets all eight section bits, 0x01 through 0x80.
    /// </summary>
    All = 0xFF
}
