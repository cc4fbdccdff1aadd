/*
 * Parses serial text made of digits, optionally prefixed by "sp" in any case, into a number and
 * derives the firmware features it requires. Compatibility with a version is delegated to
 * FirmwareVersion.IsCompatible. Equality uses the text as given, so "SP301123" and "sp301123" are
 * different serials.
 */
using OBNELIN.SPICE3.Mvvm.Extensions;
using System;
using System.Text.RegularExpressions;

namespace FirmwareBatchUpdater.Lib
{
    public class Spice3Serial : IEquatable<Spice3Serial> {
        private static readonly Regex rgxSerial = new Regex(@"^(sp)?(\d+)$", RegexOptions.IgnoreCase);
        public string Text { get; private set; }
        public int Number { get; private set; }
        public FirmwareFeatures Requirements { get; private set; }
        public FirmwareFeatures Unsupported { get; private set; }

        public static bool TryParse (string serialText, out Spice3Serial serial) {
            var match = rgxSerial.Match(serialText);

            // A digit run beyond int range fails int.TryParse, so it is rejected like text that
            // does not match.
            if ( !match.Success || !int.TryParse(match.Groups[2].Value, out var number) ) {
                serial = null;
                return false;
            }

            serial = new Spice3Serial() {
                Text = serialText,
                Number = number,
            };

            // Serials from 301123 up require the PCIe timing feature. Unsupported is never set
            // here, so it stays None.
            if ( serial.Number >= 301123 ) {
                serial.Requirements |= FirmwareFeatures.PCIeTimingSP301123;
            }

            return true;
        }
        public bool IsCompatible (FirmwareVersion version)
        => version.IsCompatible(Requirements, Unsupported);

        #region Equality
        public bool Equals (Spice3Serial other)
        => this == other;
        public override bool Equals (object obj)
        => obj is Spice3Serial serial && Equals(serial);
        public override int GetHashCode ()
        => Text.GetHashCode();
        public static bool operator == (Spice3Serial left, Spice3Serial right)
        => left?.Text == right?.Text;
        public static bool operator != (Spice3Serial left, Spice3Serial right)
        => left?.Text != right?.Text;
        #endregion Equality

        public override string ToString () => Text;
    }
}
