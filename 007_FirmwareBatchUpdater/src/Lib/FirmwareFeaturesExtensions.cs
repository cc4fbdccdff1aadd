/*
 * Extension helpers for the FirmwareFeatures flags enum: a list of every defined flag except None,
 * a lookup of each flag's Description attribute text, a lookup of longer explanatory text, and a
 * way to split a combined value into its single flags. Both lookups are built once, when the class
 * is first used, and return null for a flag they have no text for.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace FirmwareBatchUpdater.Lib
{
    public static class FirmwareFeaturesExtensions
    {
        /// <summary>
        /// Enum.GetValues returns the members ordered by underlying value, so EnumerateFlags yields
        /// flags in that order.
        /// </summary>
        public static IReadOnlyList<FirmwareFeatures> AllFlags { get; } = Enum.GetValues(typeof(FirmwareFeatures))
            .Cast<FirmwareFeatures>()
            .Where(f => FirmwareFeatures.None != f)
            .ToArray();

        /// <summary>
        /// A flag without a Description attribute still gets an entry, mapped to null through the
        /// ?. access.
        /// </summary>
        static readonly IReadOnlyDictionary<FirmwareFeatures, string> Descriptions
            = AllFlags.ToDictionary(f => f, f =>
                typeof(FirmwareFeatures).GetField(f.ToString())
                    .GetCustomAttributes(typeof(DescriptionAttribute), false)
                .FirstOrDefault() as DescriptionAttribute)
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value?.Description);

        public static string Description(this FirmwareFeatures feature)
            => Descriptions.TryGetValue(feature, out var value) ? value : null;

        static readonly IReadOnlyDictionary<FirmwareFeatures, string> Explanations 
            = new Dictionary<FirmwareFeatures, string> {
                [FirmwareFeatures.PCIeTimingSP301123] = "When downgrading the firmware to an earlier API version, please use a compatible firmware revision (available for download from www.obnelin.com): "
                    + "1.38 onwards, 1.37.2, 1.36.2, 1.35.4, 1.34.5 or their later revisions. For 1.33 or earlier, please contact OBNELIN GmbH."
            };

        public static string Explanation(this FirmwareFeatures feature)
            => Explanations.TryGetValue(feature, out var value) ? value : null;

        /// <summary>
        /// A member of AllFlags that spans several bits is yielded only when all of its bits are
        /// set, because HasFlag tests every bit of its argument.
        /// </summary>
        public static IEnumerable<FirmwareFeatures> EnumerateFlags(this FirmwareFeatures flags)
        {
            foreach (var f in AllFlags)
            if (flags.HasFlag(f))
                yield return f;
        }
    }
}
