/*
 * Holds the settings of a bitmap marking job as bindable properties and keeps the derived geometry
 * and timing values consistent with one another. For each axis, the pixel count, from, to, size
 * and spacing setters call one another. X spacing, mark speed, LmFrequency and LmWidth also
 * recompute each other. A change cascades through the other setters, and each raises its own
 * PropertyChanged. The cascade stops when a recomputed value equals the stored one, either within
 * Tolerance or exactly. Rise time, fall time and power scale throw ArgumentException for
 * out-of-range input.
 */
using OBNELIN.SPICE3.Utils;
using System;
using System.ComponentModel;
using System.Linq;

namespace BitmapMarker
{
    public class JobSetup : INotifyPropertyChanged
    {
        #region Declaration

        /// <summary>
        /// A setter whose new value lies within this distance of the stored one returns at once,
        /// which is what ends the mutual setter calls once their values agree.
        /// </summary>
        private const double Tolerance = 1e-12;

        public event PropertyChangedEventHandler PropertyChanged;

        private String _FileName;
        private Boolean _InvertImage;
        private Boolean _ProcessBidirectionally;
        private Boolean _ShouldPreprocess;
        private UInt16 _MinPower;
        private UInt16 _MaxPower;
        private Double _RiseTime;
        private Double _FallTime;
        private Point3DInt _Pixel;
        /// <summary>
        /// The default field spans 40000 on each axis, from -20000 to 20000, while spacing starts
        /// at 0 until a pixel count above 1 is set.
        /// </summary>
        private Point2D _From = new Point2D { X = -20000, Y = -20000 };
        private Point2D _To = new Point2D { X = 20000, Y = 20000 };
        private Point2D _Size = new Point2D { X = 40000, Y = 40000 };
        private Point2D _Spacing;
        private Double _MarkSpeed = 2.5;
        private Double _LmFrequency = 10000;
        private Double _LmWidth = 1;
        private Double _PowerScale; // 0.0~100.0%

        #endregion

        #region Property


        public String FileName
        {
            get { return _FileName; }
            set
            {
                if (_FileName == value) return;
                _FileName = value;
                OnPropertyChanged("FileName");
            }
        }

        public Boolean InvertImage
        {
            get { return _InvertImage; }
            set
            {
                if (_InvertImage == value) return;
                _InvertImage = value;
                OnPropertyChanged("InvertImage");
            }
        }

        public Boolean ProcessBidirectionally
        {
            get { return _ProcessBidirectionally; }
            set
            {
                if (_ProcessBidirectionally == value) return;
                _ProcessBidirectionally = value;
                OnPropertyChanged("ProcessBidirectionally");
            }
        }

        public Boolean ShouldPreprocess
        {
            get { return _ShouldPreprocess; }
            set
            {
                if (_ShouldPreprocess == value) return;
                _ShouldPreprocess = value;
                OnPropertyChanged("ShouldPreprocess");
            }
        }

        public UInt16 MinPower
        {
            get { return _MinPower; }
            set
            {
                if (_MinPower == value) return;
                _MinPower = value;
                OnPropertyChanged("MinPower");
            }
        }

        public UInt16 MaxPower
        {
            get { return _MaxPower; }
            set
            {
                if (_MaxPower == value) return;
                _MaxPower = value;
                OnPropertyChanged("MaxPower");
            }
        }

        public Double RiseTime
        {
            get { return _RiseTime; }
            set
            {
                if (_RiseTime == value) return;
                // The equality check runs first, so assigning the current value never throws; a
                // negative value throws before anything is stored.
                if (value < 0.0) throw new ArgumentException(String.Format("Illegal rise time '{0}': it must be 0.0 or greater", value));
                _RiseTime = value;
                OnPropertyChanged("RiseTime");
            }
        }

        public Double FallTime
        {
            get { return _FallTime; }
            set
            {
                if (_FallTime == value) return;
                if (value < 0.0) throw new ArgumentException(String.Format("Illegal fall time '{0}': it must be 0.0 or greater", value));
                _FallTime = value;
                OnPropertyChanged("FallTime");
            }
        }

        public int PixelX
        {
            get { return _Pixel.X; }
            set
            {
                if (_Pixel.X == value) return;
                _Pixel.X = value;
                // Spacing is derived from the current size: a size of 40000 over 401 pixels gives
                // 40000 / 400 = 100. With 0 or 1 pixel, spacing and size become 0 and ToX falls
                // back onto FromX. The SpacingX setter already updates size and ToX, so the next
                // two lines mostly find their values unchanged.
                SpacingX = (_Pixel.X > 1) ? _Size.X / (_Pixel.X - 1) : 0.0;
                SizeX = (_Pixel.X > 1) ? _Spacing.X * (_Pixel.X - 1) : 0.0;
                ToX = _From.X + _Size.X;
                OnPropertyChanged("PixelX");
            }
        }

        public int PixelY
        {
            get { return _Pixel.Y; }
            set
            {
                if (_Pixel.Y == value) return;
                _Pixel.Y = value;
                // Works like PixelX, except that Y spacing has no effect on mark speed or
                // frequency.
                SpacingY = (_Pixel.Y > 1) ? _Size.Y / (_Pixel.Y - 1) : 0.0;
                SizeY = (_Pixel.Y > 1) ? _Spacing.Y * (_Pixel.Y - 1) : 0.0;
                ToY = _From.Y + _Size.Y;
                OnPropertyChanged("PixelY");
            }
        }

        public Double FromX
        {
            get { return _From.X; }
            set
            {
                if (Math.Abs(_From.X - value) <= Tolerance) return;
                _From.X = value;
                // Moving the start keeps the size and shifts the end by the same amount; ToX's
                // setter then finds the size unchanged.
                ToX = _From.X + _Size.X;
                OnPropertyChanged("FromX");
            }
        }

        public Double FromY
        {
            get { return _From.Y; }
            set
            {
                if (Math.Abs(_From.Y - value) <= Tolerance) return;
                _From.Y = value;
                ToY = _From.Y + _Size.Y;
                OnPropertyChanged("FromY");
            }
        }

        public Double ToX
        {
            get { return _To.X; }
            set
            {
                if (Math.Abs(_To.X - value) <= Tolerance) return;
                _To.X = value;
                // The size follows from the new end. An end left of FromX gives a negative size
                // that SizeX clamps to 0, which pulls ToX back: FromX -20000 with ToX -30000 ends
                // with ToX -20000 and SizeX 0.
                SizeX = _To.X - _From.X;
                SpacingX = ((_Pixel.X > 1) ? _Size.X / (_Pixel.X - 1) : 0.0);
                OnPropertyChanged("ToX");
            }
        }

        public Double ToY
        {
            get { return _To.Y; }
            set
            {
                if (Math.Abs(_To.Y - value) <= Tolerance) return;
                _To.Y = value;
                SizeY = _To.Y - _From.Y;
                SpacingY = (_Pixel.Y > 1) ? _Size.Y / (_Pixel.Y - 1) : 0.0;
                OnPropertyChanged("ToY");
            }
        }

        public Double SizeX
        {
            get { return _Size.X; }
            set
            {
                if (Math.Abs(_Size.X - value) <= Tolerance) return;
                // Negative sizes become 0. The end then moves to FromX + size, and spacing is
                // rescaled to the pixel count, e.g. 20000 over 201 pixels gives 100.
                _Size.X = Math.Max(value, 0.0);
                ToX = _From.X + _Size.X;
                SpacingX = (_Pixel.X > 1) ? _Size.X / (_Pixel.X - 1) : 0.0;
                OnPropertyChanged("SizeX");
            }
        }

        public Double SizeY
        {
            get { return _Size.Y; }
            set
            {
                if (Math.Abs(_Size.Y - value) <= Tolerance) return;
                _Size.Y = Math.Max(value, 0.0);
                ToY = _From.Y + _Size.Y;
                SpacingY = (_Pixel.Y > 1) ? _Size.Y / (_Pixel.Y - 1) : 0.0;
                OnPropertyChanged("SizeY");
            }
        }

        public Double SpacingX
        {
            get { return _Spacing.X; }
            set
            {
                if (Math.Abs(_Spacing.X - value) <= Tolerance) return;
                _Spacing.X = Math.Max(value, 0.0);
                // Size is rebuilt as spacing × (pixels − 1), so with fewer than 2 pixels any
                // spacing change sets the size to 0.
                SizeX = (_Pixel.X > 1) ? _Spacing.X * (_Pixel.X - 1) : 0.0;
                ToX = _From.X + _Size.X;
                // Mark speed follows at a fixed frequency: spacing 100 at frequency 10000 gives
                // 100 × 10000 × 1e-6 = 1.0, and the MarkSpeed setter then derives the same
                // frequency and stops.
                MarkSpeed = _Spacing.X * _LmFrequency * 1e-6;
                OnPropertyChanged("SpacingX");
            }
        }

        public Double SpacingY
        {
            get { return _Spacing.Y; }
            set
            {
                if (_Spacing.Y == value) return;
                _Spacing.Y = Math.Max(value, 0.0);
                SizeY = (_Pixel.Y > 1) ? _Spacing.Y * (_Pixel.Y - 1) : 0.0;
                ToY = _From.Y + _Size.Y;
                OnPropertyChanged("SpacingY");
            }
        }

        public Double MarkSpeed
        {
            get { return _MarkSpeed; }
            set
            {
                if (Math.Abs(_MarkSpeed - value) <= Tolerance) return;
                _MarkSpeed = value;
                // With positive X spacing the frequency is derived from the speed: speed 2 over
                // spacing 100 gives 1e6 × 2 / 100 = 20000. With zero spacing only the speed is
                // stored.
                if (_Spacing.X > 0.0) LmFrequency = 1e+6 * _MarkSpeed / _Spacing.X;
                OnPropertyChanged("MarkSpeed");
            }
        }

        public Double LmFrequency
        {
            get { return _LmFrequency; }
            set
            {
                if (Math.Abs(_LmFrequency - value) <= Tolerance) return;
                _LmFrequency = value;
                // Speed follows the new frequency at the current spacing. The pulse width must
                // stay below the period in microseconds: at 2000000 the period is 0.5, so a width
                // of 1 becomes 0.25.
                MarkSpeed = _Spacing.X * _LmFrequency * 1e-6;
                Double periodUs = 1e+6 / _LmFrequency;
                if (_LmWidth >= periodUs) LmWidth = 0.5*periodUs;
                OnPropertyChanged("LmFrequency");
            }
        }

        public Double LmWidth
        {
            get { return _LmWidth; }
            set
            {
                if (Math.Abs(_LmWidth - value) <= Tolerance) return;
                _LmWidth = value;
                Double periodUs = 1e+6 / _LmFrequency;
                // A width that does not fit the period lowers the frequency until the width is
                // half the period: width 60 at 20000 (period 50) sets 0.5e6 / 60 ≈ 8333.3, giving
                // period 120.
                if (_LmWidth >= periodUs) LmFrequency = (0.5e+6 / _LmWidth);
                OnPropertyChanged("LmWidth");
            }
        }

        public Double PowerScale
        {
            get { return _PowerScale; }
            set
            {
                if (_PowerScale == value) return;
                // Values outside 0 to 100 inclusive throw and leave the previous scale in place.
                if (value < 0.0 || value > 100.0) throw new ArgumentException(String.Format("Illegal power scale '{0}': it must be within 0.0 and 100.0", value));
                _PowerScale = value;
                OnPropertyChanged("PowerScale");
            }
        }

        #endregion

        #region Method

        /// <summary>
        /// Callers pass the name explicitly, and CallerMemberName fills it only when omitted.
        /// Handlers run synchronously, so a nested setter's notification is raised before that of
        /// the setter that called it.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(caller));
            }
        }

        #endregion
    }
}
