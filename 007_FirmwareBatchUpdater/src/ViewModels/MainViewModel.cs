/*
 * View model for a window that finds SP-ICE-3 cards, loads a firmware archive and uploads it to
 * the selected cards. Discovery uses either UDP broadcast or pings over a serial range, keeps one
 * CardViewModel per parsed serial in Cards, and then starts login on the cards it found. Setting
 * FirmwarePath checks the version parsed from the file name for feature compatibility and then
 * reads the file on a worker thread. RefreshProperties listens to this object, to both serial
 * fields and to every card, and keeps both commands' enabled state and IsUploadingFirmware
 * current. Disposables gathers the card disposal and each unsubscription, and Dispose runs them.
 */
using FirmwareBatchUpdater.Lib;
using OBNELIN.SPICE3.Mvvm;
using OBNELIN.SPICE3.Mvvm.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using OBNELIN.SPICE3.ClientLib;

namespace FirmwareBatchUpdater.ViewModels
{
    public class MainViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Group 1 captures the text between the prefix and the .tar.bz2 extension, so
        /// "update-spice3-2.0.1.tar.bz2" yields "2.0.1". The pattern is not anchored, so it can
        /// also match inside a longer file name.
        /// </summary>
        static readonly Regex rgxFirmwareVersionFromFileName = new Regex(@"update-spice3-(.+)?\.tar\.bz2");

        string _FirmwarePath;
        bool _IsOpeningFirmware;
        HtmlUploadFile _FirmwareFile;
        bool _IsUploadingFirmware;
        FirmwareVersion _FirmwareVersion;
        bool _IsCustomLoginEnabled;
        string _Message;
        bool _IsDiscoverByPing;

        /// <summary>
        /// Cleanup actions are pushed here as handlers and cards are created, and Dispose runs
        /// them.
        /// </summary>
        protected readonly Disposables Disposables = new Disposables();

        public ObservableOrderedDictionary<Spice3Serial, CardViewModel> Cards { get; } = new ObservableOrderedDictionary<Spice3Serial, CardViewModel>();

        /// <summary>
        /// Creates view models for found cards, discovering through UDP broadcast ping
        /// </summary>
        public MainViewModel()
        {
            int dValueMin = 1;
            int dValueMax = 100;

            // Both range fields refuse values below 1, start at 1 and 100, and display as five
            // zero-padded digits; no upper bound is set here.
            DiscoverFromSerial = new DecimalText { MinValue = dValueMin, Value = dValueMin, ValueFormat = "00000" };
            DiscoverToSerial = new DecimalText { MinValue = dValueMin, Value = dValueMax, ValueFormat = "00000" };

            // On dispose, cards are taken out of Cards and disposed one at a time until none are
            // left.
            Disposables.Push(() => { while (Cards.TryDequeue(out var _, out var c)) { c.Dispose(); } });

            DiscoverCommand = new ToggleCommand(DiscoverAsync, nameof(DiscoverCommand));
            // UpdateCommand starts disabled and stays so until IsUpdateValid sees a loaded file
            // and at least one selected card.
            UpdateCommand = new ToggleCommand(UpdateAsync, nameof(UpdateCommand)) { IsEnabled = false };

            // The view model subscribes to its own PropertyChanged, so changes to IsDiscoverByPing
            // or FirmwareFile reach RefreshProperties the same way as notifications from the child
            // objects.
            PropertyChanged += RefreshProperties;
            Disposables.Push(() => { PropertyChanged -= RefreshProperties; });

            DiscoverFromSerial.PropertyChanged += RefreshProperties;
            Disposables.Push(() => { DiscoverFromSerial.PropertyChanged -= RefreshProperties; });
            DiscoverToSerial.PropertyChanged += RefreshProperties;
            Disposables.Push(() => { DiscoverToSerial.PropertyChanged -= RefreshProperties; });

            // initially, discover on the local machine and on the network
            DiscoverCommand.TryExecute();
        }

        /// <summary>
        /// Branches on the property name only and ignores the sender. A Value change from either
        /// serial field re-checks discovery, a card's selection or a new firmware file re-checks
        /// update, and any card's IsUploading change recomputes the aggregate flag.
        /// </summary>
        void RefreshProperties(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IsDiscoverByPing):
                case nameof(DecimalText.Value):
                    DiscoverCommand.IsEnabled = IsDiscoverValid(out var _, out var _, out var _);
                    break;
                case nameof(CardViewModel.IsSelectedForUpdate):
                case nameof(FirmwareFile):
                    UpdateCommand.IsEnabled = IsUpdateValid(out var _, out var _);
                    break;
                case nameof(CardViewModel.IsUploading):
                    IsUploadingFirmware = Cards.Any(kvp => kvp.Value.IsUploading);
                    break;
            }
        }

        public string FirmwarePath {
            get => _FirmwarePath;
            set {
                // The opening flag is raised first so that IsFirmwareValid stays false while the
                // old file is dropped and the new one loads. Every exit path clears it, including
                // the one at the end of the background task.
                IsOpeningFirmware = true;
                Set(ref _FirmwarePath, value);
                // Assigning null here disposes the previously loaded file through the FirmwareFile
                // setter.
                FirmwareFile = null;
                FirmwareVersion = null;

                if (string.IsNullOrEmpty(value))
                {
                    IsOpeningFirmware = false;
                    return;
                }

                string filename = Path.GetFileName(value);

                // Both feature values are passed by ref to IsCompatible. After an incompatible
                // result, their union is what gets listed to the user.
                FirmwareFeatures requiredFeatures = FirmwareFeatures.PCIeTimingSP301123;
                FirmwareFeatures providedFeatures = FirmwareFeatures.None;

                FirmwareVersion firmwareVersion = null;
                // The dialog appears only when the name matches, the version parses and
                // IsCompatible returns false. A name that doesn't match or doesn't parse falls
                // through and is still loaded, with firmwareVersion left null.
                if (rgxFirmwareVersionFromFileName.Match(filename) is var m && m.Success
                    && FirmwareVersion.TryParse(m.Groups[1].Value, out firmwareVersion)
                    && !firmwareVersion.IsCompatible(ref requiredFeatures, ref providedFeatures))
                {
                    var sb = new StringBuilder();
                    sb.AppendLine($"Cannot use firmware {firmwareVersion} due to incompatibilities:");
                    sb.AppendLine();
                    foreach (var f in (requiredFeatures | providedFeatures).EnumerateFlags())
                    {
                        // Falls back to the enum name when a flag has no Description. A flag with
                        // no explanation adds only the bracketed label.
                        sb.Append($"[{f.Description() ?? f.ToString()}] ");
                        sb.AppendLine(f.Explanation());
                        sb.AppendLine();
                    }
                    MessageBox.Show(sb.ToString(), $"Incompatible firmware {firmwareVersion}", MessageBoxButton.OK, MessageBoxImage.Hand);

                    Message = $"Cannot use incompatible firmware \"{filename}\"";
                    // The backing field is reset directly rather than through this setter, so the
                    // path returns to null without running these checks again.
                    Set(ref _FirmwarePath, null);
                    IsOpeningFirmware = false;
                    return;
                }

                // The file is read on a thread-pool thread, so the setter returns before loading
                // ends. The properties assigned inside change from that thread.
                Task.Run(() => 
                {
                    Message = $"Opening \"{filename}\"...";

                    if (HtmlUploadFile.TryOpenFile(value, out var file))
                    {
                        FirmwareFile = file;
                        FirmwareVersion = firmwareVersion;
                        // A file whose name gave no version is still loaded; only the message
                        // differs.
                        Message = firmwareVersion == null
                            ? $"Unknown firmware version: \"{filename}\""
                            : $"Successfully read \"{filename}\" into memory";
                    }
                    else
                    {
                        Message = $"Failed to open \"{filename}\"";
                    }
                    
                    IsOpeningFirmware = false;
                });
            }
        }

        /// <summary>
        /// Returns null when no version is known or there is no incompatibility, and false after
        /// the warning has been shown. It never returns true, so a caller cancels only on false.
        /// </summary>
        public static bool? WarnIncompatibleFirmware(IEnumerable<CardViewModel> cards, FirmwareVersion firmwareVersion)
        {
            if (firmwareVersion == null)
                return null;

            // The result maps each incompatible feature to the card serials it affects.
            var incompatibilities = firmwareVersion.IncompatibleWith(
                cards.Select(c => c.Serial).ToList());
            if (incompatibilities.Count == 0)
                return null;

            // affectedCards is the union of the serials across all features, with duplicates
            // removed and sorted by serial text.
            List<Spice3Serial> affectedCards =
                incompatibilities
                    .SelectMany(kvp => kvp.Value)
                    .Distinct()
                    .OrderBy(s => s.Text)
                    .ToList();
            var sb = new StringBuilder();
            sb.AppendLine($"Update cannot proceed with the following card(s) as firmware {firmwareVersion} is incompatible:");
            sb.AppendLine();
            sb.AppendLine(string.Join(", ", affectedCards));
            sb.AppendLine();
            sb.AppendLine("Details about the incompatibilities:");
            sb.AppendLine();
            foreach (var kvp in incompatibilities)
            {
                if (kvp.Value == null || !kvp.Value.Any())
                    continue;
                sb.Append($"[{kvp.Key.Description()??kvp.Key.ToString()}] ");
                sb.AppendLine(kvp.Key.Explanation());
                sb.AppendLine();
                // A feature's own card list is printed only when it differs from the overall list.
                // The comparison depends on order, so the same cards in a different order are
                // printed too. For example, if cards A and B are affected overall and feature X
                // affects only B, X's section gets "(Affected card(s): B)".
                if (!affectedCards.SequenceEqual(kvp.Value))
                {
                    sb.Append("(Affected card(s): ");
                    sb.Append(string.Join(", ", kvp.Value));
                    sb.AppendLine(")");
                    sb.AppendLine();
                }
            }
            MessageBox.Show(sb.ToString(), $"Incompatible firmware {firmwareVersion}", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            return false;
        }

        // whether firmware file opening is in progress
        public bool IsOpeningFirmware {
            get => _IsOpeningFirmware;
            private set {
                // IsFirmwareValid is derived from this flag, so its change is raised whenever the
                // flag actually changes.
                if (Set(ref _IsOpeningFirmware, value))
                    OnPropertyChanged(nameof(IsFirmwareValid));
            }
        }

        // whether has firmware file and not opening new firmware
        public bool IsFirmwareValid => FirmwareFile != null && !IsOpeningFirmware;

        public HtmlUploadFile FirmwareFile {
            get => _FirmwareFile;
            set {
                // The new file is swapped in and the previous one is returned. The previous one is
                // disposed unless it is null or equal to the new value, so assigning the same file
                // again keeps it open.
                var oldValue = Exchange(ref _FirmwareFile, value);
                OnPropertyChanged(nameof(IsFirmwareValid));
                if (oldValue != null && !oldValue.Equals(value))
                    oldValue.Dispose();
            }
        }

        public bool IsUploadingFirmware {
            get => _IsUploadingFirmware;
            private set => Set(ref _IsUploadingFirmware, value);
        }

        public FirmwareVersion FirmwareVersion {
            get => _FirmwareVersion;
            private set => Set(ref _FirmwareVersion, value);
        }

        public bool IsCustomLoginEnabled {
            get => _IsCustomLoginEnabled;
            set {
                if (Set(ref _IsCustomLoginEnabled, value))
                    InvokeAsync(() => ScaleWindowWidth(value));
            }
        }

        /// <summary>
        /// Resizes the window so that the grid content keeps the ratio between the 937 and 777
        /// layouts. With custom login, the grid width minus the button column counts as the 777
        /// layout and is scaled up to 937 plus margins; without it, the opposite is done. Example
        /// with no cards, custom login switched on and a grid 777 wide: the ratio is 1, so the
        /// width becomes 937 + 80 plus the width outside the grid.
        /// </summary>
        void ScaleWindowWidth(bool hasCustomLogin)
        {
            const double
                WIDTH_FRAME_CUSTOM = 937d,
                WIDTH_CONTENT_CUSTOM = 777d,
                WIDTH_COLUMN_BUTTON = 23d;
            
            // The button column is counted only when there are cards to list.
            double widthColumnButton = Cards.IsEmpty ? 0 : WIDTH_COLUMN_BUTTON;
            double widthNonContent = widthColumnButton + 80d; // 80d content margins
            double totalWidth = Main.Window.Width;
            double width = Main.Window.DataGridCards.RenderSize.Width;
            // otherWidth is the part of the window outside the grid, and it is kept unchanged.
            double otherWidth = totalWidth - width;
            if (hasCustomLogin)
            {
                double widthContentCustom = width - widthColumnButton;
                double ratio = widthContentCustom / WIDTH_CONTENT_CUSTOM;
                double widthFrameCustom = WIDTH_FRAME_CUSTOM * ratio;
                Main.Window.Width = widthFrameCustom + widthNonContent + otherWidth;
            }
            else
            {
                double widthContentDefault = width - widthNonContent;
                double ratio = widthContentDefault / WIDTH_FRAME_CUSTOM;
                double widthContentCustom = WIDTH_CONTENT_CUSTOM * ratio;
                Main.Window.Width = widthContentCustom + widthColumnButton + otherWidth;
            }
        }

        public ToggleCommand DiscoverCommand { get; }

        public ToggleCommand UpdateCommand { get; }
        
        public string Message {
            get => _Message;
            set => Set(ref _Message, value);
        }

        public bool IsDiscoverByPing {
            get => _IsDiscoverByPing;
            set => Set(ref _IsDiscoverByPing, value);
        }

        public DecimalText DiscoverFromSerial { get; }

        public DecimalText DiscoverToSerial { get; }

        /// <summary>
        /// Broadcast discovery needs no range, so it is valid whenever ping is off. Ping discovery
        /// needs both bounds positive and to not below from; a null value counts as 0 and fails.
        /// Example: from 5 and to 3 with ping on returns false.
        /// </summary>
        bool IsDiscoverValid(out bool byPing, out int from, out int to)
        {
            byPing = IsDiscoverByPing;
            // decimal.ToInt32 truncates toward zero and throws OverflowException outside the Int32
            // range.
            from = decimal.ToInt32(DiscoverFromSerial.Value ?? 0);
            to = decimal.ToInt32(DiscoverToSerial.Value ?? 0);

            if (!byPing)
                return true;

            if (from <= 0)
                return false;
            if (to <= 0)
                return false;
            if (to < from)
                return false;

            return true;
        }

        async Task DiscoverAsync()
        {
            // Never goes on inside Main's static constructor, which starts it, so new cards find
            // Main.ViewModel set.
            await Task.Yield();

            // The inputs are checked again when the command runs. When they are invalid, the
            // command is disabled instead of reporting an error.
            if (!IsDiscoverValid(out var byPing, out int from, out int to))
            {
                DiscoverCommand.IsEnabled = false;
                return;
            }

            Message = byPing
                ? $"Discovering internal SP-ICE-3 control cards, with serial number between {from} and {to}..."
                : "Discovering SP-ICE-3 control cards on the local machine and on the network...";

            // discover connected cards
            var updatedCards = new HashSet<CardViewModel>();
            var unknown = new List<CardInfo>();
            // Ping discovery gets 10 seconds and broadcast discovery 30; the catch below reports a
            // TaskCanceledException as a timeout.
            var timeout = TimeSpan.FromSeconds(byPing ? 10 : 30);
            try
            {
                // discover using UDP broadcast or by ping
                var response = await TaskThread.Run(() =>
                    byPing
                    ? ClientAPI.DiscoverByPinging(from, to)
                    : ClientAPI.Discover(),
                    timeout,
                    System.Threading.ThreadPriority.BelowNormal,
                    nameof(DiscoverAsync)).ConfigureAwait(false);

                // ConfigureAwait(false) lets the rest of this method continue off the UI thread.
                foreach (var ci in response)
                {
                    if (Spice3Serial.TryParse(ci.SerialNumber, out var serial))
                    {
                        // A CardViewModel is created and subscribed only for a serial not yet in
                        // Cards. A known serial keeps its view model and only receives new info,
                        // so repeated discoveries add no duplicate rows.
                        var cvm = Cards.GetOrAdd(serial, _ => {
                            var c = new CardViewModel();
                            c.PropertyChanged += RefreshProperties;
                            Disposables.Push(() => { c.PropertyChanged -= RefreshProperties; });
                            return c;
                        });
                        cvm.UpdateCardInfo(ci);
                        // updatedCards holds only the cards that answered in this run, so cards
                        // from earlier runs that stayed silent are not logged into again.
                        updatedCards.Add(cvm);
                    }
                    else
                    {
                        // Cards whose serial doesn't parse are not added to Cards; they are only
                        // reported.
                        unknown.Add(ci);
                    }
                }
                if (unknown.Count > 0)
                {
                    Message = "Unrecognised cards: " + string.Join(", ", unknown.Select(ci => ci.SerialNumber));
                }
            }
            catch (TaskCanceledException)
            {
                // Both failure paths return before the login step.
                Message = $"Discovery timed out.";
                return;
            }
            catch(Exception ex)
            {
                Message = $"Exception during discovery: {ex.Message}";
                return;
            }

            // Logins are started and not awaited; cards in the middle of an upload are skipped.
            foreach (var card in updatedCards.Where(c => !c.IsUploading))
                card.TryLoginAsync();

            // "Ready" would hide the report of unrecognised cards.
            if (unknown.Count == 0)
                Message = "Ready";
        }

        bool IsUpdateValid(out HtmlUploadFile file, out CardViewModel[] cards)
        {
            file = FirmwareFile;
            // The selection is read before the checks, so the out values are filled even when the
            // method returns false.
            cards = Cards.Values.Where(c => c.IsSelectedForUpdate).ToArray();

            if (file == null)
                return false;

            if (cards.Length == 0)
                return false;

            return true;
        }

        async Task UpdateAsync()
        {
            // The whole flow runs on a TaskThread worker, so the confirmation and warning dialogs
            // are shown from that thread.
            await TaskThread.Run(() =>
            {
                if (!IsUpdateValid(out HtmlUploadFile file, out CardViewModel[] cards))
                {
                    UpdateCommand.IsEnabled = false;
                    return;
                }

                if (MessageBox.Show(
                    "Update the following card(s):\n\n" +
                    string.Join("\n", cards.Select(c => c.Serial)) +
                    $"\n\nwith \"{file.FileName}\"?",
                        "Confirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question)
                    == MessageBoxResult.Cancel)
                {
                    Message = "Update cancelled";
                    return;
                }

                // Only an explicit false cancels. A null result, meaning no known version or no
                // incompatibility, lets the update proceed.
                if (false == WarnIncompatibleFirmware(cards, FirmwareVersion))
                {
                    Message = "Update cancelled";
                    return;
                }

                Message = "Uploading firmware. Do NOT close the updater app!";
                // All uploads run in parallel and are not awaited; the command returns once they
                // start, and the final message is set when every upload task completes: it names
                // the cards whose upload threw or did not end with the card updating.
                var uploads = cards.Select(c => c.WebSession.FirmwareUpdateProgress.UploadFirmwareAsync(file)).ToArray();
                Task.WhenAll(uploads)
                    .ContinueWith(t => {
                            // A card counts as failed when its upload task faulted or was
                            // cancelled, or when it finished with a status other than Updating or
                            // Finishing. The index i pairs each card with its upload because both
                            // arrays share the same order.
                            var failed = cards.Where((c, i) => uploads[i].Status != TaskStatus.RanToCompletion
                                || (uploads[i].Result != FirmwareUpdateProgress.UpdateStatus.Updating
                                    && uploads[i].Result != FirmwareUpdateProgress.UpdateStatus.Finishing)).ToArray();
                            if (failed.Length == 0)
                                Message = $"Finished uploading \"{file.FileName}\" to {string.Join(", ", cards.Select(c => c.Serial))}. Update started on the card(s).";
                            else
                                Message = $"Failed to upload \"{file.FileName}\" to {string.Join(", ", failed.Select(c => c.Serial))}.";
                    }
                );
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// exits application
        /// </summary>
        public void Dispose()
        {
            // Runs every pushed cleanup, including card disposal and unsubscription, and then ends
            // the process with exit code 0.
            Disposables.Dispose();
            Environment.Exit(0);
        }
    }
}
