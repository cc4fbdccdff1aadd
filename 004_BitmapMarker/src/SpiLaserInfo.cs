/*
 * Exposes a laser's status word and on/off states as bindable properties for the UI. The pilot,
 * armed and alarm properties are computed from the status bits on each read. They therefore reach
 * bindings only through the notification raised when LaserStatus is assigned. The monitor,
 * emission and laser flags are separate fields, and each notifies only when its value actually
 * changes.
 */
using OBNELIN.SPICE3;
using System;
using System.ComponentModel;

namespace BitmapMarker
{
    public class SpiLaserInfo : INotifyPropertyChanged
    {
        #region Declaration

        public event PropertyChangedEventHandler PropertyChanged;

        private LaserStatus _LaserStatus;

        private bool _IsMonitorActive = false;
        private bool _IsEmissionOn = false;
        private bool _IsLaserOn = false;

        #endregion

        #region Property

        public LaserStatus LaserStatus
        {
            get { return _LaserStatus; }
            // Stamps LastUpdated with local time in general date format on every assignment, even
            // of the same value. An empty name tells bindings that the status, the flags read from
            // it and LastUpdated have all changed.
            set
            {
                _LaserStatus = value;
                LastUpdated = DateTime.Now.ToString("G");
                OnPropertyChanged(String.Empty);
            }
        }

        public bool IsPilotOn
        {
            // True when the PILOT_ON bit is present, whatever other bits are also set; the armed
            // and alarm properties test their bits the same way.
            get { return ((_LaserStatus & LaserStatus.PILOT_ON) != 0); }
        }

        public bool IsLaserArmed
        {
            get { return ((_LaserStatus & LaserStatus.LASER_ARMED) != 0); }
        }

        public bool HasAlarm
        {
            get { return ((_LaserStatus & LaserStatus.ALARM) != 0); }
        }

        public bool IsMonitorActive
        {
            get { return _IsMonitorActive; }
            set
            {
                if (_IsMonitorActive == value) return;
                _IsMonitorActive = value;
                OnPropertyChanged("IsMonitorActive");
            }
        }

        public bool IsEmissionOn
        {
            get { return _IsEmissionOn; }
            set
            {
                if (_IsEmissionOn == value) return;
                _IsEmissionOn = value;
                OnPropertyChanged("IsEmissionOn");
            }
        }

        public bool IsLaserOn
        {
            get { return _IsLaserOn; }
            set
            {
                if (_IsLaserOn == value) return;
                _IsLaserOn = value;
                OnPropertyChanged("IsLaserOn");
            }
        }

        public bool IsInterlockOn
        {
            get { return false; }
        }

        /// <summary>
        /// Null until LaserStatus is first assigned, and only that setter writes it.
        /// </summary>
        public String LastUpdated { get; private set; }


        #endregion

        #region Method

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(caller));
            }
        }

        public override string ToString()
        {
            // Returns the status and the time of its last assignment on a single line.
            return String.Format("LaserStatus: {0}, Updated: {1}", LaserStatus, LastUpdated);
        }

        #endregion
    }
}
