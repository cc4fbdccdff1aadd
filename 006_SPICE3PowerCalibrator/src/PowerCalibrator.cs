/*
 * Turns a short list of measured power points into a 1025-entry table of control values between 0
 * and 65535, and saves or loads that table with a text header. CalculateCurve fits an Akima spline
 * from target control value to measured power and samples it at 1025 evenly spaced controls.
 * InvertCurve then turns the sampled curve around, so each index names a power level and holds the
 * control that yields it. Save recalculates, then writes the header and the table clamped to the
 * scale limits. OpenFile restores parameters and measurements from the header, or without one
 * rebuilds measured values from the table. Both point collections are refilled for display on each
 * calculation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

using MathNet.Numerics.Interpolation;

namespace SPICE3PowerCalibrator
{
    class PowerCalibrator
    {
        /// <summary>
        /// Written to the header; OpenFile treats any Version value of 2 or more as a file with dot
        /// decimals.
        /// </summary>
        private const int FILE_VERSION = 3;
        /// <summary>
        /// Table indices 0 to 1024, one per 1/1024 of full power.
        /// </summary>
        public const int SIZE_OUTPUT = 1025;
        /// <summary>
        /// How close a power must come to a multiple of the level step to count as an exact hit in
        /// GenerateDataPoints.
        /// </summary>
        const double TOLERANCE = 1E-12;

        /// <summary>
        /// Maximum control value
        /// </summary>
        const double _maxValue = 32767d * 2 + 1;

        /// <summary>
        /// Nominal power in mW (e.g. 300)
        /// </summary>
        public double NominalPower { get; set; } = 100;
        /// <summary>
        /// 0.0 (e.g. 0.22)
        /// </summary>
        public double PowerScaleMin { get; set; } = 0;
        /// <summary>
        /// 1.0 (e.g. 0.78)
        /// </summary>
        public double PowerScaleMax { get; set; } = 1;
        /// <summary>
        /// OpenFile's fallback path samples the table by this count.
        /// </summary>
        public int SizeInput { get => Measurements.Count; }

        /// <summary>
        /// Filled by CalculateCurve, which Save calls before writing it.
        /// </summary>
        private int[] _valuesOut;

        /// <summary>
        /// Measured values
        /// </summary>
        public IList<Measurement> Measurements { get; set; } = new List<Measurement>();

        /// <summary>
        /// Output table scaled to 0..1024 on both axes: index against control value / 65535 * 1024.
        /// </summary>
        public ObservableCollection<Point> CurveResultPoints { get; } = new ObservableCollection<Point>();
        /// <summary>
        /// Sampled spline, index against measured power, both in the 0..1024 scale.
        /// </summary>
        public ObservableCollection<Point> CurveMeasuredPoints { get; } = new ObservableCollection<Point>();

        /// <summary>
        /// Write the headers according to the new file format
        /// </summary>
        /// <param name="file"></param>
        private void WriteHeader(StreamWriter file)
        {
            // Invariant culture keeps dots as decimal separators to match the invariant parsing in
            // OpenFile; values are joined with '|' in measurement order.
            string measured = string.Join("|", Measurements.Select(x => x.Actual.ToString(CultureInfo.InvariantCulture)).ToArray());
            string target = string.Join("|", Measurements.Select(x => x.Target.ToString(CultureInfo.InvariantCulture)).ToArray());

            file.WriteLine("# The calibration values for the card are stored as int[1025] from 0 to 65535");
            file.WriteLine("# The following parameters are stored for opening the file in the SPICE3PowerCalibrator");
            file.WriteLine("Version = " + FILE_VERSION);
            file.WriteLine("LaserPower = " + NominalPower.ToString(CultureInfo.InvariantCulture));
            file.WriteLine("PowerScaleMin = " + PowerScaleMin.ToString(CultureInfo.InvariantCulture));
            file.WriteLine("PowerScaleMax = " + PowerScaleMax.ToString(CultureInfo.InvariantCulture));
            file.WriteLine("MeasurementPoints = " + target);
            file.WriteLine("MeasuredPower = " + measured);
            file.WriteLine("# PowerArray");
        }

        public void OpenFile(string fileName)
        {
            var powerValues = new List<double>();
            string line;
            int version = 1;
            var realMeasure = new List<double>();
            var measurementPoints = new List<double>();
            // Reset before reading so a file without scale lines does not keep the limits of a
            // previous file.
            PowerScaleMin = 0;
            PowerScaleMax = 1;

            using (StreamReader streamReader = new StreamReader(fileName))
            {

                while ((line = streamReader.ReadLine()) != null)
                {
                    try
                    {
                        // Compatibility with original file created using excel
                        if (version < 2)
                        {
                            // Until a Version line of 2 or more has been read, commas become dots;
                            // while version is still 1 this also applies to the version line
                            // itself.
                            line = line.Replace(',', '.');
                        }
                        // Checked before each line is handled, so reading stops at the first line
                        // after both lists are known; in the written format the table after the
                        // header is then not read and the curve is rebuilt from the measurements.
                        if (measurementPoints.Count > 0 && realMeasure.Count > 0) break;
                        if (line.Length == 0 || line[0] == '#') continue;
                        // Keys are found by case-insensitive substring and the value is the text
                        // after the first '='; a value that does not parse leaves the property
                        // unchanged.
                        if (line.ToLower().Contains("laserpower"))
                        {
                            if (double.TryParse(line.Split('=')[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
                            {
                                NominalPower = result;
                            }
                            continue;
                        }

                        if (line.ToLower().Contains("powerscalemin"))
                        {
                            if (double.TryParse(line.Split('=')[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
                            {
                                PowerScaleMin = result;
                            }
                            continue;
                        }

                        if (line.ToLower().Contains("powerscalemax"))
                        {
                            if (double.TryParse(line.Split('=')[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
                            {
                                PowerScaleMax = result;
                            }
                            continue;
                        }

                        if (line.ToLower().Contains("version"))
                        {
                            // version falls back to 1 when the number does not parse, so comma
                            // conversion continues.
                            if (!int.TryParse(line.Split('=')[1], out version))
                            {
                                version = 1;
                            }
                            continue;
                        }

                        if (line.ToLower().Contains("measurementpoints"))
                        {
                            // double.Parse throws on a bad item, which the catch below turns into
                            // an IOException.
                            measurementPoints = line.Split('=')[1].Split('|')
                                .Select(s => double.Parse(s, CultureInfo.InvariantCulture))
                                .ToList();
                            continue;
                        }

                        if (line.ToLower().Contains("measuredpower"))
                        {
                            realMeasure = line.Split('=')[1].Split('|')
                                .Select(s => double.Parse(s, CultureInfo.InvariantCulture))
                                .ToList();
                            continue;
                        }

                        // Any other non-comment line must be a whole number, one table entry in
                        // file order.
                        powerValues.Add(Convert.ToInt32(line));
                    }
                    catch (Exception e)
                    {
                        throw new IOException($"Error reading calibration file: {fileName}\nThe following error occurred:\n", e);
                    }
                }
            }
            // Targets and measured values are paired by position, with the count taken from
            // MeasuredPower.
            if (realMeasure.Count > 0 && measurementPoints.Count > 0)
            {
                Measurements.Clear();
                for (int i = 0; i < realMeasure.Count; i++)
                {
                    Measurements.Add(new Measurement(measurementPoints[i], realMeasure[i]));
                }
                CalculateCurve();
            }
            else
            {
                // Recreate Measurements from the powerValues
                var recreated = InvertCurve(powerValues.ToArray());
                // Keeps the current targets and overwrites only Actual: measurement i reads table
                // index 1024 * i / (SizeInput - 1) by integer division, e.g. 11 measurements and i
                // = 3 give index 307, then converts control units to mW rounded to two decimals.
                for (int i = 0; i < SizeInput; i++)
                {
                    Measurements[i].Actual = Math.Round(recreated[1024 * i / (SizeInput - 1)] * NominalPower / _maxValue, 2);
                }
                ShowNotice("Data will be recreated and may not be identical with the original data.", "Header not found");
            }
            CalculateCurve();
        }

        // Kept apart from OpenFile, so reading a file loads no WPF assembly until a notice is shown.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void ShowNotice(string text, string caption) => MessageBox.Show(text, caption);

        public void Save(string fileName)
        {
            // Limits in control units kept within 0..65535, e.g. PowerScaleMin 0.22 gives
            // round(14417.7) = 14418 and PowerScaleMax 0.78 gives round(51117.3) = 51117.
            double maxPower = Math.Min(_maxValue, Math.Round(_maxValue * PowerScaleMax));
            double minPower = Math.Max(0, Math.Round(_maxValue * PowerScaleMin));
            // Runs before the StreamWriter is created, so a duplicate-target error leaves an
            // existing file untouched.
            CalculateCurve();
            using (StreamWriter file = new StreamWriter(fileName))
            {
                WriteHeader(file);
                foreach (int value in _valuesOut)
                {
                    file.WriteLine(Math.Min(maxPower, Math.Max(minPower, value)));
                }
            }
        }

        public void CalculateCurve()
        {
            // Rejects repeated targets, since the spline needs distinct x values.
            var _inSet = new HashSet<double>();
            foreach (var measurement in Measurements)
            {
                if (_inSet.Contains(measurement.Target))
                {
                    throw new ArgumentException($"Target values must be unique. Target {measurement.Target} is listed multiple times.");
                }
                _inSet.Add(measurement.Target);
            }
            // Interpolation
            double[] inpValue = new double[Measurements.Count];
            double[] inpNomPower = new double[Measurements.Count];
            for (int i = 0; i < Measurements.Count; i++)
            {
                // Both axes go to control units, e.g. Target 50 with Actual 40 mW at NominalPower
                // 100 gives x = 32767.5 and y = 26214.
                inpValue[i] = Measurements[i].Target / 100 * _maxValue;
                inpNomPower[i] = Measurements[i].Actual / NominalPower * _maxValue;
            }
            // The Sorted variant takes inpValue as already ascending, so Measurements must be
            // ordered by Target.
            var iSplineNom = CubicSpline.InterpolateAkimaSorted(inpValue, inpNomPower);

            // InterpNom(x)
            double[] valueOut = new double[SIZE_OUTPUT];
            double val = 0.0;

            // UO = U / MaxValue * 1024
            CurveMeasuredPoints.Clear();
            for (int i = 0; i < SIZE_OUTPUT; i++)
            {
                // i * 65535 / 1024 spaces 1025 samples from 0 to 65535 inclusive.
                val = i * (_maxValue) / 1024;
                valueOut[i] = iSplineNom.Interpolate(val);
                CurveMeasuredPoints.Add(new Point(i, (valueOut[i] / _maxValue) * 1024));
            }

            CurveResultPoints.Clear();
            _valuesOut = InvertCurve(valueOut);
            for (int i = 0; i < _valuesOut.Length; i++)
            {
                CurveResultPoints.Add(new Point(i, (_valuesOut[i] / _maxValue) * 1024));
            }
            // Clears the edit flags once the curve reflects the current values; IsUpdated is left
            // as it is.
            foreach (var measurement in Measurements)
            {
                measurement.IsEdited = false;
            }
        }

        /// <summary>
        /// Calculate the control values from a given curve
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        int[] InvertCurve(double[] values)
        {
            // set of pointsfor the inverted power curve
            var dataPoints = GenerateDataPoints(values);
            double[] outputY = new double[dataPoints.Count];
            double[] outputX = new double[dataPoints.Count];
            // targetStep: number of target units per value
            // the curve has 1024 values
            const double targetStep = _maxValue / 1024;
            double powerRange = PowerScaleMax - PowerScaleMin;
            double powerOffset = _maxValue * PowerScaleMin;

            for (int i = 0; i < dataPoints.Count; i++)
            {
                // Y is the power level 0..1024 reached at the point, X the control that reaches
                // it: the fractional sample index times the step, compressed into the
                // PowerScaleMin..PowerScaleMax range; with the default 0..1, index 256 gives X =
                // round(16383.75) = 16384.
                outputY[i] = Math.Round(dataPoints[i].Item2 / targetStep); // target
                outputX[i] = Math.Round(powerOffset + (dataPoints[i].Item1 * targetStep * powerRange)); // power
            }
            // Swapping the axes inverts the curve, so interpolating at a level returns a control
            // value.
            LinearSpline invertedCurve = LinearSpline.InterpolateSorted(outputY, outputX);
            int[] valuesOut = new int[SIZE_OUTPUT];
            // The highest level the curve reaches; entries above it repeat the last computed
            // control.
            int maxTarget = (int)outputY.Last();
            int previousVal = 0;

            // Starts at 1, so entry 0 stays 0; negative interpolations are raised to 0 and
            // fractions are truncated by the int cast.
            for (int i = 1; i < SIZE_OUTPUT; i++)
            {
                if (i > maxTarget)
                {
                    valuesOut[i] = previousVal;
                    continue;
                }
                previousVal = (int)Math.Max(0, invertedCurve.Interpolate(i));
                valuesOut[i] = previousVal;
            }

            return valuesOut;
        }

        /// <summary>
        /// Create an XY value list from the curve. Every value of 2^16/2^10 is a target.
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        private List<(double, double)> GenerateDataPoints(double[] values)// reformat to value, target
        {
            const double targetStep = _maxValue / 1024; // that is the distance between 2 pulses
            // Index 0 only starts the first segment and is never tested as a hit itself.
            double lastPower = values[0];
            var dataPoints = new List<(double, double)>();
            for (int i = 1; i < values.Length; i++)
            {
                double actualPower = values[i];
                // A power within TOLERANCE of a multiple of the step, from either side, is
                // recorded at its integer index and rounded to that multiple.
                if (actualPower % targetStep < TOLERANCE || (targetStep - actualPower % targetStep) < TOLERANCE)
                {
                    // We hit a target: actual power = target * targetStep
                    dataPoints.Add((i, Math.Round(actualPower / targetStep) * targetStep));
                }
                //Is the actual value between the bounds interpolate
                else if ((int)(lastPower / targetStep) != (int)(actualPower / targetStep))
                {
                    // Between two samples in different steps the point is the lower edge of the
                    // higher step, placed by linear interpolation: with a step of about 64, powers
                    // 60 then 70 give level 64 at i - 1 + 0.4.
                    double minStep = Math.Max((int)(lastPower / targetStep), (int)(actualPower / targetStep)) * targetStep;
                    double powerInter = (minStep - lastPower) / (actualPower - (lastPower));
                    dataPoints.Add((i - 1 + powerInter, minStep));
                }
                lastPower = actualPower;
            }
            return dataPoints;
        }

        public void ResetData(int? count = null)
        {
            // Without an argument the current count is reused; targets are spread evenly from 0 to
            // 100 % and each Actual is the matching share of NominalPower, e.g. 11 points and i =
            // 3 give 30 % and 30 mW at NominalPower 100.
            count ??= Measurements.Count;
            Measurements.Clear();
            for (int i = 0; i < count; i++)
            {
                var power = 100d / (count.Value - 1d) * i;
                Measurements.Add(new Measurement(Math.Round(power, 2), Math.Round(power * NominalPower / 100, 2)));
            }
        }
    }
}
