/*
 * Parses firmware version text into a System.Version plus feature flags. It also checks those
 * flags against the features a serial requires or cannot support. The constructor derives features
 * from MinVersions, turning a feature on when the version meets one of that feature's minimum
 * versions. Trailing text after the number adds the Nightly flag. Equality and hashing use only
 * VersionText.
 */
using OBNELIN.SPICE3.Mvvm.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FirmwareBatchUpdater.Lib
{
    public class FirmwareVersion : IEquatable<FirmwareVersion> {

        /// <summary>
        /// The largest minimum serves as the whitelist, so any version at or above it passes at
        /// once.
        /// </summary>
        public static bool MeetMinVersion (System.Version version, IEnumerable<System.Version> minVersions)
        => MeetMinVersion(version, minVersions, minVersions.Max());

        /// <summary>
        /// A version at or above the whitelist passes, and one at or below the blacklist fails; a
        /// null blacklist matches nothing, because a Version compares greater than null. Otherwise,
        /// a minimum matches its exact version, or a missing or zero trailing part acts as "any
        /// higher". For example, minimum 1.24.3 against 1.24.5 has Revision -1 and 3 &lt; 5, so it
        /// passes. Against 1.25.0 its Build 3 is above 0, so that entry does not match.
        /// </summary>
        public static bool MeetMinVersion (System.Version version, IEnumerable<System.Version> minVersions, System.Version whitelist, System.Version blacklist = null) {
            if ( version >= whitelist ) { return true; }
            if ( version <= blacklist ) { return false; }
            foreach ( var v in minVersions ) {
                if ( v.Major == version.Major ) {
                    if ( v.Minor == version.Minor ) {
                        if ( v.Build == version.Build ) {
                            if ( v.Revision == version.Revision ) {
                                return true;
                            }
                        } else if ( v.Revision <= 0 && v.Build < version.Build ) {
                            return true;
                        }
                    } else if ( v.Build <= 0 && v.Minor < version.Minor ) {
                        return true;
                    }
                } else if ( v.Minor <= 0 && v.Major < version.Major ) {
                    return true;
                }
            }
            return false;
        }

        private static readonly Regex rgxVersion = new Regex(@"(\d+\.\d+(\.\d+)?(\.\d+)?)(.*)");

        public string VersionText { get; private set; }

        public Version Version { get; private set; }

        public FirmwareFeatures Features { get; private set; }

        public FirmwareVersion (Version version, string versionText = null, FirmwareFeatures features = FirmwareFeatures.None) {
            Version = version;
            VersionText = versionText ?? version.ToString();
            Features = features;

            if ( Version is not null ) {
                foreach ( var kvp in MinVersions ) {
                    var feature = kvp.Key;
                    // FirstOrDefault works as the whitelist because every MinVersions list is
                    // sorted descending, so it holds the largest minimum.
                    if ( MeetMinVersion(Version, kvp.Value, kvp.Value.FirstOrDefault()) ) {
                        Features |= feature;
                    }
                }
            }
        }

        /// <summary>
        /// Each row's last entry is the latest release in that line still lacking the feature.
        /// </summary>
        private static readonly string[][] PrePCIeTimingSP301123Versions = new string[][] {
            new string[]{"0.8.2",},
            new string[]{ "0.13.0", },
            new string[]{ "0.21.0", },
            new string[]{ "1.22.0", },
            new string[]{ "1.23.0", },
            new string[]{ "1.24.0", "1.24.1", "1.24.2", },
            new string[]{ "1.25.0", "1.25.1", "1.25.2", "1.25.3", },
            new string[]{ "1.26.0", "1.26.1", },
            new string[]{ "1.27.0", },
            new string[]{ "1.28.0", "1.28.1", "1.28.2", "1.28.3", "1.28.4", "1.28.5", "1.28.6", },
            new string[]{ "1.29.0", },
            new string[]{ "1.30.0", "1.30.1", "1.30.2", "1.30.3", },
            new string[]{ "1.31.0", "1.31.1", "1.31.2", "1.31.3", },
            new string[]{ "1.32.0", "1.32.1", "1.32.2", },
            new string[]{ "1.33.0", "1.33.1", "1.33.2", "1.33.3", "1.33.4", },
            new string[]{ "1.34.0", "1.34.1", "1.34.2", "1.34.3", "1.34.4", },
            new string[]{ "1.35.0", "1.35.1", "1.35.2", "1.35.3", },
            new string[]{ "1.36.0", "1.36.1", },
            new string[]{ "1.37.0", "1.37.1", },
        };

        /// <summary>
        /// Each row's last version has its build bumped by one, giving the first version with the
        /// feature, and the result is sorted descending. For example, the 1.24 row yields 1.24.3.
        /// Then 1.24.5 qualifies and 1.24.2 matches no entry.
        /// </summary>
        internal static IReadOnlyDictionary<FirmwareFeatures, IEnumerable<System.Version>> MinVersions { get; } = new Dictionary<FirmwareFeatures, IEnumerable<System.Version>> {
            [FirmwareFeatures.PCIeTimingSP301123] = PrePCIeTimingSP301123Versions.Select(vers => new System.Version(vers[vers.Length - 1])).Select(v => new System.Version(v.Major, v.Minor, v.Build + 1)).OrderByDescending(v => v).ToArray(),
        };

        public static bool TryParse (string versionText, out FirmwareVersion firmwareVersion) {
            // Group 1 is the dotted number, group 4 any trailing text, which marks the version as
            // Nightly rather than a release.
            var match = rgxVersion.Match(versionText);

            if ( !match.Success ) {
                firmwareVersion = null;
                return false;
            }

            // Version.TryParse can still fail, for example on a number too large, which leaves
            // Version null. The constructor then skips feature derivation, and VersionText stays
            // the given text.
            System.Version version = match.Success && System.Version.TryParse(match.Groups[1].Value, out var v) ? v : null;
            var type = match.Groups[4].Value;
            firmwareVersion = new FirmwareVersion(version, versionText, string.IsNullOrEmpty(type) ? FirmwareFeatures.None : FirmwareFeatures.Nightly);
            return true;
        }
        public bool HasFeature (FirmwareFeatures feature)
        => Features.HasFlag(feature);
        public IDictionary<FirmwareFeatures, IList<Spice3Serial>> IncompatibleWith (params Spice3Serial[] serials)
        => IncompatibleWith((IEnumerable<Spice3Serial>) serials);
        /// <summary>
        /// For each flag the version has, this collects serials listing that flag as unsupported.
        /// For each flag it lacks, it collects serials requiring it. Only non-empty lists are kept,
        /// ordered by flag, and the serials are enumerated once per flag.
        /// </summary>
        public IDictionary<FirmwareFeatures, IList<Spice3Serial>> IncompatibleWith (IEnumerable<Spice3Serial> serials) {
            var results = new SortedDictionary<FirmwareFeatures, IList<Spice3Serial>>();
            foreach ( var feature in FirmwareFeaturesExtensions.AllFlags ) {
                var list = ( HasFeature(feature)
                    ? serials.Where(s => s.Unsupported.HasFlag(feature))
                    : serials.Where(s => s.Requirements.HasFlag(feature))
                ).ToList();
                if ( list.Count > 0 ) {
                    results.Add(feature, list);
                }
            }
            return results;
        }

        /// <summary>
        /// A combination of <see cref="HasFeature(FirmwareFeatures)"/> with
        /// <see cref="FirmwareFeatures.None"/> returned by <see cref="IncompatibleWith(IEnumerable{Spice3Serial})"/>
        /// </summary>
        public bool IsCompatible (FirmwareFeatures requirements, FirmwareFeatures unsupported)
        => IsCompatible(ref requirements, ref unsupported);
        /// <summary>
        /// Requirements keeps only the needed features the version lacks, and unsupported keeps
        /// only the forbidden features it has. Through ref, the leftovers tell the caller why the
        /// check failed. For example, a PCIe requirement on a version without it stays PCIe, and
        /// the result is false.
        /// </summary>
        public bool IsCompatible (ref FirmwareFeatures requirements, ref FirmwareFeatures unsupported) {
            var features = Features;
            requirements &= ~features;
            unsupported &= features;
            return requirements == FirmwareFeatures.None && unsupported == FirmwareFeatures.None;
        }

        #region Equality
        public override bool Equals (object obj)
        => obj is FirmwareVersion version && Equals(version);
        public bool Equals (FirmwareVersion other)
        => this == other;
        public override int GetHashCode ()
        => VersionText.GetHashCode();
        /// <summary>
        /// Two nulls are equal, and versions with equal text are equal even if built with different
        /// features.
        /// </summary>
        public static bool operator == (FirmwareVersion left, FirmwareVersion right)
        => left?.VersionText == right?.VersionText;
        public static bool operator != (FirmwareVersion left, FirmwareVersion right)
        => left?.VersionText != right?.VersionText;
        #endregion Equality

        public override string ToString () => VersionText;

        #region Type Conversion
        public static implicit operator Version (FirmwareVersion version) => version.Version;
        public static implicit operator FirmwareFeatures (FirmwareVersion version) => version.Features;
        #endregion Type Conversion
    }
}
