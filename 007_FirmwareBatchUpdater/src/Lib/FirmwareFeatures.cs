/*
 * Flag set of optional firmware capabilities; values combine bitwise, and Description attributes
 * give display text.
 */
using OBNELIN.SPICE3.Mvvm;
using System;
using System.ComponentModel;

namespace FirmwareBatchUpdater.Lib
{
    [Flags]
    public enum FirmwareFeatures
    {
        None = 0,
        [Description("Nightly")]
        Nightly = 0b1,
        [Description("SP301123+ PCIe Timing")]
        PCIeTimingSP301123 = 0b10,
    }
}
