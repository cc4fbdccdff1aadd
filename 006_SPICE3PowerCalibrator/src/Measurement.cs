/*
 * Holds one calibration pair, a target percentage and a measured power, and flags when either
 * value changes.
 */
using System.Windows;

namespace SPICE3PowerCalibrator
{
    public class Measurement
    {
        private double _Target;
        private double _Actual;

        /// <summary>
        /// Target in % (max 100% is the nominal power to scale)
        /// </summary>
        public double Target
        {
            get { return _Target; }
            set
            {
                // Both flags latch: once a changing assignment sets them true, assigning an equal
                // value later does not clear them here.
                IsEdited = IsEdited || _Target != value;
                IsUpdated = IsUpdated || _Target != value;
                _Target = value;
            }
        }

        /// <summary>
        /// Measurement in mw
        /// </summary>
        public double Actual
        {
            get { return _Actual; }
            set
            {
                IsEdited = IsEdited || _Actual != value;
                IsUpdated = IsUpdated || _Actual != value;
                _Actual = value;
            }
        }

        public bool IsEdited { get; set; }

        /// <summary>
        /// After construction only a setter that changes a value can raise this, and nothing in
        /// this class lowers it again.
        /// </summary>
        public bool IsUpdated { get; private set; }

        public Measurement(double target, double actual)
        {
            Target = target;
            Actual = actual;
            // The setters above may already have raised the flags, so each constructor sets them
            // afterwards: a new object counts as edited but not updated.
            IsEdited = true;
            IsUpdated = false;
        }

        public Measurement(double target)
        {
            Target = Actual = target;
            IsEdited = true;
            IsUpdated = false;
        }

        public Measurement(Measurement measurement)
        {
            Target = measurement.Target;
            Actual = measurement.Actual;
            IsEdited = true;
            IsUpdated = false;
        }

        public override string ToString()
        {
            // Formats with the current culture, unlike the invariant-culture file header.
            return $"{Target} {Actual}";
        }
    }
}
