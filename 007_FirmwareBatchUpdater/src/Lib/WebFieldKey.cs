/*
 * Names the values read from the device status page, matching WebFields' property names.
 */
using OBNELIN.SPICE3.Mvvm;

namespace FirmwareBatchUpdater.Lib
{
    public enum WebFieldKey
    {
        Spice3Firmware,
        Spice3FirmwareName,
        Spice3FirmwareVersion,
        Spice3FirmwareTimestamp,
        FpgaDriver,
        FpgaImage,
    }
}
