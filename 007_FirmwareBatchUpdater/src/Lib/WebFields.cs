/*
 * Reads firmware and FPGA version strings from a device's HTML status page and exposes them as
 * change-notifying properties. ParseStatusHtml loads the page with HtmlAgilityPack and walks every
 * table cell. When a cell's trimmed text equals a known key, it passes that cell to the matching
 * ParseFuncs entry, which reads the row's second cell into a property. The firmware entry also
 * uses regular expressions to split its value into name, version and timestamp, and flags names
 * shaped like release versions. Every call ends by stamping HtmlParsedTimestamp.
 */
using HtmlAgilityPack;
using OBNELIN.SPICE3.Mvvm;
using OBNELIN.SPICE3.Mvvm.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace FirmwareBatchUpdater.Lib
{
    public class WebFields : ViewModelBase
    {
        #region Status.html Parsing

        #region Constants

        /// <summary>
        /// Parsing functions for HTML table key values.
        /// </summary>
        static readonly Dictionary<string, Func<HtmlNode, WebFields, bool>> ParseFuncs =
            new Dictionary<string, Func<HtmlNode, WebFields, bool>>(StringComparer.OrdinalIgnoreCase)
        {
            ["SP-ICE-3 firmware version"] = (td, fields) => {
                // Expected columns are: Key, Value
                if (TryGetRow(td.ParentNode, 2, out HtmlNode[] row)) {
                    // Only the firmware value is trimmed. The FPGA handlers below store InnerText
                    // as is, surrounding whitespace included.
                    string value = row[1].InnerText.Trim();
                    fields.Spice3Firmware = value;

                    // For a value like NAME="1.4.2" VERSION="abc" TIMESTAMP="t", this gives name
                    // 1.4.2, version abc and timestamp t. Each part is set only when its pattern
                    // is found, so a missing part keeps its earlier value.
                    if (_RegexSpice3FirmwareName.TryMatch(value, out Match fwName)) {
                        fields.Spice3FirmwareName = fwName.Groups[1].ToString();
                        // Recomputed only when a name was found. A name such as 1.4.2 counts as a
                        // release, while 1.4.2-rc or 1.4 does not.
                        fields.IsReleaseVersion = _RegexIsReleaseVersion
                            .TryMatch(fields.Spice3FirmwareName, out _);
                    }
                    if (_RegexSpice3FirmwareVersion.TryMatch(value, out Match fwVersion))
                        fields.Spice3FirmwareVersion = fwVersion.Groups[1].ToString();
                    if (_RegexSpice3FirmwareTimestamp.TryMatch(value, out Match fwTimestamp))
                        fields.Spice3FirmwareTimestamp = fwTimestamp.Groups[1].ToString();

                    // Returning true tells ParseStatusHtml the key is handled. Returning false
                    // keeps the key, so a later cell with the same text can try again.
                    return true;
                }
                return false;
            },
            ["FPGA driver version"] = (td, fields) => {
                // Expected columns are: Key, Value
                if (TryGetRow(td.ParentNode, 2, out HtmlNode[] row)) {
                    fields.FpgaDriver = row[1].InnerText;
                    return true;
                }
                return false;
            },
            ["FPGA image version"] = (td, fields) => {
                // Expected columns are: Key, Value
                if (TryGetRow(td.ParentNode, 2, out HtmlNode[] row)) {
                    fields.FpgaImage = row[1].InnerText;
                    return true;
                }
                return false;
            },
        };

        #region Regular Expressions

        /// <summary>
        /// The capture groups are lazy, so each stops at the first closing quote rather than the
        /// last one on the line.
        /// </summary>
        static readonly Regex _RegexSpice3FirmwareName = new Regex("NAME=\"(.*?)\"");
        static readonly Regex _RegexSpice3FirmwareVersion = new Regex("VERSION=\"(.*?)\"");
        static readonly Regex _RegexSpice3FirmwareTimestamp = new Regex("TIMESTAMP=\"(.*?)\"");
        /// <summary>
        /// Anchored at both ends: the whole string must be exactly three dot-separated runs of
        /// digits.
        /// </summary>
        static readonly Regex _RegexIsReleaseVersion = new Regex("^\\d+\\.\\d+\\.\\d+$");

        #endregion
        #endregion
        #endregion
        #region Instance

        #region Notifying Properties

        private DateTimeOffset? _HtmlParsedTimestamp;
        /// <summary>
        /// Timestamp at which the HTML status page was last parsed.
        /// </summary>
        public DateTimeOffset? HtmlParsedTimestamp {
            get => _HtmlParsedTimestamp;
            // Also raises a change for IsHtmlParsed, because that property is computed from this
            // one and cannot notify by itself.
            private set {
                Set(ref _HtmlParsedTimestamp, value);
                OnPropertyChanged(nameof(IsHtmlParsed));
            }
        }
        /// <summary>
        /// Determines whether the HTML status page has been parsed.
        /// </summary>
        public bool IsHtmlParsed => HtmlParsedTimestamp != null;

        private string _Spice3Firmware;
        public string Spice3Firmware {
            get => _Spice3Firmware;
            private set => Set(ref _Spice3Firmware, value);
        }

        private string _Spice3FirmwareName;
        public string Spice3FirmwareName {
            get => _Spice3FirmwareName;
            private set => Set(ref _Spice3FirmwareName, value);
        }

        private string _Spice3FirmwareVersion;
        public string Spice3FirmwareVersion {
            get => _Spice3FirmwareVersion;
            private set => Set(ref _Spice3FirmwareVersion, value);
        }

        private string _Spice3FirmwareTimestamp;
        public string Spice3FirmwareTimestamp {
            get => _Spice3FirmwareTimestamp;
            private set => Set(ref _Spice3FirmwareTimestamp, value);
        }

        /// <summary>
        /// Stays false until a firmware name has been matched.
        /// </summary>
        private bool _IsReleaseVersion = false;
        public bool IsReleaseVersion {
            get => _IsReleaseVersion;
            private set => Set(ref _IsReleaseVersion, value);
        }

        private string _FpgaDriver;
        public string FpgaDriver {
            get => _FpgaDriver;
            private set => Set(ref _FpgaDriver, value);
        }

        private string _FpgaImage;
        public string FpgaImage {
            get => _FpgaImage;
            private set => Set(ref _FpgaImage, value);
        }

        #endregion
        #region Methods

        /// <summary>
        /// Parses values from given status HTML stream.
        /// </summary>
        public WebFields ParseStatusHtml(Stream htmlStream)
        {
            // A null or zero-length stream skips parsing, but the timestamp below is still set.
            if (htmlStream != null && htmlStream.Length > 0) {
                // Any exception while loading or walking the document is absorbed, and properties
                // already set keep their values.
                try {
                    var doc = new HtmlDocument();
                    doc.Load(htmlStream);

                    // A copy made for each call, so removing handled keys never changes the static
                    // ParseFuncs.
                    var funcs = new Dictionary<string, Func<HtmlNode, WebFields, bool>>(
                        ParseFuncs, StringComparer.OrdinalIgnoreCase);

                    // Cells are visited in document order. For each key, the first matching cell
                    // whose handler returns true wins.
                    foreach (var td in doc.DocumentNode.SelectNodes("//td")) {
                        if (funcs.TryGetValue(td.InnerText.Trim(), out var func) &&
                            func(td, this))
                        {
                            funcs.Remove(key: td.InnerText.Trim());
                            // Stops walking once all three keys are handled.
                            if (funcs.Count == 0)
                                break;
                        }
                    }
                }
                catch (Exception) { }
            }
            // Set on every call, including skipped or failed parses, so IsHtmlParsed only means
            // that a parse was attempted.
            HtmlParsedTimestamp = DateTimeOffset.Now;

            // Returns the same instance so callers can chain the call, as LoginAsync does.
            return this;
        }

        /// <summary>
        /// Collects the direct td children of the row in order, so cells nested deeper are not
        /// counted. Reports whether at least minColumns were found.
        /// </summary>
        static bool TryGetRow(HtmlNode tr, int minColumns, out HtmlNode[] row)
        {
            row = ( from n in tr.ChildNodes
                    where n.Name == "td"
                    select n ).ToArray();

            return row.Length >= minColumns;
        }

        #endregion
        #endregion
    }
}
