/*
 * Tracks a device's firmware update as a percent value with a status. A repeating timer polls the
 * parent session for an update percent and combines each reading with the current Value to pick a
 * status. The poll interval comes from the estimated total duration and the granularity, and it is
 * recomputed when either changes. When no new percent arrives during an update, Value is advanced
 * by the granularity as an estimate. UploadFirmwareAsync starts the post, sets Uploading, and
 * waits on Status until polling moves it on. Dispose tears down the timer and Status.
 */
using OBNELIN.SPICE3.Mvvm;
using OBNELIN.SPICE3.Mvvm.Extensions;
using OBNELIN.SPICE3.Mvvm.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace FirmwareBatchUpdater.Lib
{
    public class FirmwareUpdateProgress : Progress, IDisposable {
        private WebSession Parent { get; }

        private Intervalometer GetUpdate { get; }

        private TimeSpan _EstimatedTotalDuration;
        public TimeSpan EstimatedTotalDuration {
            get => _EstimatedTotalDuration;
            set {
                if ( Set(ref _EstimatedTotalDuration, value) ) {
                    RefreshGetUpdateInterval();
                }
            }
        }
        private double _Granularity;
        public double Granularity {
            get => _Granularity;
            set {
                if ( Set(ref _Granularity, value) ) {
                    RefreshGetUpdateInterval();
                }
            }
        }
        private double? _ReceivedPercent;
        public double? ReceivedPercent {
            get => _ReceivedPercent;
            set => Set(ref _ReceivedPercent, value);
        }
        private string _FirmwareFileName;
        public string FirmwareFileName {
            get => _FirmwareFileName;
            private set => Set(ref _FirmwareFileName, value);
        }

        public enum UpdateStatus {
            [Description("")]
            Unknown = 0,
            Idle,
            [Description("Last update failed")]
            LastUpdateFailed,
            Uploading,
            Updating,
            Finishing,
        }
        protected readonly Disposables Disposables = new Disposables();
        public ObservableAsyncEnum<UpdateStatus> Status { get; } = new ObservableAsyncEnum<UpdateStatus>(UpdateStatus.Unknown);
        private bool _IsUpdating;
        public bool IsUpdating { get => _IsUpdating; set => Set(ref _IsUpdating, value); }
        private bool _IsLastUpdateFailed;
        public bool IsLastUpdateFailed { get => _IsLastUpdateFailed; set => Set(ref _IsLastUpdateFailed, value); }

        internal FirmwareUpdateProgress (WebSession parent) {
            Parent = parent;

            ValueFormat = "##0";
            Unit = "%";

            // The backing fields are set directly because GetUpdate does not exist yet. Going
            // through the properties would call RefreshGetUpdateInterval and dereference a null
            // GetUpdate.
            _EstimatedTotalDuration = TimeSpan.FromMinutes(30);
            _Granularity = .5;

            // Disposed last, which ends any wait on it.
            Disposables.Push(Status);
            // Each status change rederives Message, IsUpdating and IsLastUpdateFailed, so those
            // three are never set anywhere else.
            Disposables.Push(Status.Subscribe(status => {
                Message = status.GetDescription() ?? status.ToString();
                IsUpdating = status == UpdateStatus.Uploading || status == UpdateStatus.Updating || status == UpdateStatus.Finishing;
                IsLastUpdateFailed = status == UpdateStatus.LastUpdateFailed;
            }));
            Disposables.Push(GetUpdate = new Intervalometer() {
                AsyncFunc = GetUpdateTxtAsync,
                OverlapStrategy = Intervalometer.Strategy.Skip,
            });
            RefreshGetUpdateInterval();
            GetUpdate.Restart(true);
        }

        private TimeSpan RefreshGetUpdateInterval () {
            // The interval is the time Value needs to rise by Granularity percent, namely duration
            // ticks × Granularity / 100. For example, 30 minutes with 0.5 gives 1800 s × 0.005 = 9
            // s per poll.
            var interval = TimeSpan.FromTicks((long) ( EstimatedTotalDuration.Ticks * Granularity * .01 ));
            GetUpdate.Interval = interval;
            return interval;
        }

        private async Task GetUpdateTxtAsync (System.Threading.CancellationToken cancellationToken) {
            var percent = await Parent.GetUpdatePercentAsync().ConfigureAwait(false);
            // A null reading maps to Unknown, a negative one to failed, one below 97 to Updating,
            // and 97 or more to Finishing.
            var status = percent switch {
                null => UpdateStatus.Unknown,
                double n when n < 0 => UpdateStatus.LastUpdateFailed,
                double n when n < 97 => UpdateStatus.Updating,
                _ => UpdateStatus.Finishing,
            };
            // Unknown during an update stays Updating, so one missed reading does not end the
            // update. Finishing with a null Value means no update started here, which gives Idle.
            // Finishing or failed with Value below 1 means the upload is still running, so it maps
            // to Uploading. For example, Value 0 after UploadFirmwareAsync plus a stale reading of
            // 100 gives Uploading.
            if ( status == UpdateStatus.Unknown ) {
                if ( IsUpdating ) {
                    status = UpdateStatus.Updating;
                }
            } else if ( status == UpdateStatus.Finishing ) {
                if ( Value == null ) {
                    status = UpdateStatus.Idle;
                } else if ( Value < 1 ) {
                    status = UpdateStatus.Uploading;
                }
            } else if ( status == UpdateStatus.LastUpdateFailed ) {
                if ( Value < 1 ) {
                    status = UpdateStatus.Uploading;
                }
            }

            if ( status == UpdateStatus.Uploading || status == UpdateStatus.Updating || status == UpdateStatus.Finishing ) {
                // Value takes the reading only when it changed since the last poll and is not 5;
                // otherwise it is estimated. For example, readings 40 then 40 move Value from 40
                // to 40.5 on the second poll.
                if ( percent.HasValue && percent != ReceivedPercent && percent != 5 ) {
                    Value = percent;
                } else {
                    AdvanceEstimatedValue(ref status);
                }
            }
            // This is stored after the comparison above, so the next poll compares against this
            // reading.
            ReceivedPercent = percent;

            Status.TrySet(status);
        }

        private void AdvanceEstimatedValue (ref UpdateStatus status) {
            var value = Value;
            // Estimation only runs from 1 up to below 100, so a null Value or an upload value
            // below 1 stays put. For example, 99.5 becomes 100, and the next unchanged poll resets
            // Value and the file name and turns the caller's status into Idle through the ref
            // parameter.
            if ( value >= 1 && value < 100 ) {
                Value = value + Granularity;
                return;
            }
            if ( value >= 100 ) {
                Value = null;
                FirmwareFileName = null;
                status = UpdateStatus.Idle;
            }
        }

        public async Task<UpdateStatus> UploadFirmwareAsync (HtmlUploadFile firmware) {
            FirmwareFileName = firmware.FileName;

            // Value 0 keeps polls reporting Uploading, as traced above, until the device sends a
            // real percent or Status is disposed.
            Value = 0;
            if ( Status.TrySet(UpdateStatus.Uploading) ) {
                using ( var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(5)) ) {
                    try {
                        // The post is not awaited. The loop ends when polling moves Status off
                        // Uploading or Status is disposed, and the five-minute token bounds the
                        // post.
                        firmware.PostAsync(Parent.Http, Parent.MakeUrl("secure", "update"), "upload", cts.Token);
                        while ( !Status.IsDisposed && Status.Current == UpdateStatus.Uploading ) {
                            await Status;
                        }
                    } finally {
                        // Reaching here still Uploading marks the attempt failed; on disposal
                        // the disposed Status keeps Uploading, still not an update started.
                        cts.Cancel();
                        if ( Status.Current == UpdateStatus.Uploading ) {
                            Status.TrySet(UpdateStatus.LastUpdateFailed);
                        }
                    }
                }
            }

            return Status.Current;
        }

        public void Dispose ()
        => Disposables.Dispose();
    }
}
