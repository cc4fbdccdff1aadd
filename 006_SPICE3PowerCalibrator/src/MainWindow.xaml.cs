/*
 * Hosts an editor for a list of target/actual power measurements and hands data, file reading and
 * writing and curve calculation to one PowerCalibrator instance. Property setters and command
 * handlers change the calibrator first and then call UpdateGrid. UpdateGrid refreshes the data
 * grid, recalculates the curve, raises change notifications for the curve point lists and redraws
 * the grid lines and axis labels of both graphs. Application settings keep the last saved
 * measurements: the constructor reads them once and Save writes them back next to the file.
 * PointCollectionConverter turns the bound point lists into point collections that shapes can use.
 */
using Microsoft.Win32;
using SPICE3PowerCalibrator.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Application = System.Windows.Application;
using Path = System.IO.Path;
using Point = System.Windows.Point;

namespace SPICE3PowerCalibrator
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        
        /// <summary>
        /// Reads straight through to the calibrator's list, so every edit in this window changes
        /// the calibrator's data itself.
        /// </summary>
        public IList<Measurement> Measurements { get { return _powerCalibrator.Measurements; } }

        /// <summary>
        /// Holds a fixed diagonal from (0,0) to (1024,1024), built once in the constructor; it
        /// spans the same 1024-unit extent that DrawGrid uses.
        /// </summary>
        public ObservableCollection<Point> Identity {get;}
        public ObservableCollection<Point> CurveResultPoints { get { return _powerCalibrator.CurveResultPoints; } }
        public ObservableCollection<Point> CurveMeasuredPoints { get { return _powerCalibrator.CurveMeasuredPoints; } }

        private string _fileName;
        /// <summary>
        /// Setting this also rewrites the window title, so the title follows every open, save or
        /// reset.
        /// </summary>
        private string FileName
        {
            get { return _fileName; }
            set { _fileName = value; UpdateTitle(); }
        }

        private bool _isDirty;
        /// <summary>
        /// Shows as a trailing asterisk in the title; only Save and OpenFile clear it.
        /// </summary>
        private bool IsDirty
        {
            get => _isDirty;
            set { _isDirty = value; UpdateTitle(); }
        }

        /// <summary>
        /// Set only by Save; OnClosing writes it to disk only when at least one save happened in
        /// this session.
        /// </summary>
        private string _lastSavePath;

        private readonly PowerCalibrator _powerCalibrator = new PowerCalibrator();

        /// <summary>
        /// The setter runs ChangePower before it notifies, because ChangePower needs the old
        /// NominalPower to work out its scaling ratio.
        /// </summary>
        public double NominalPower
        {
            get { return _powerCalibrator.NominalPower; }
            set
            {
                if (value == _powerCalibrator.NominalPower) return;
                ChangePower(value);
                NotifyPropertyChanged();
                UpdateGrid();
            }
        }

        /// <summary>
        /// Changing either scale bound redraws the graphs; PowerScaleMax also feeds the row count
        /// in GetLinesY.
        /// </summary>
        public double PowerScaleMin
        {
            get { return _powerCalibrator.PowerScaleMin; }
            set
            {
                if (_powerCalibrator.PowerScaleMin == value) return;
                _powerCalibrator.PowerScaleMin = value;
                NotifyPropertyChanged();
                UpdateGrid();
            }
        }

        public double PowerScaleMax
        {
            get { return _powerCalibrator.PowerScaleMax; }
            set
            {
                if (_powerCalibrator.PowerScaleMax == value) return;
                _powerCalibrator.PowerScaleMax = value;
                NotifyPropertyChanged();
                UpdateGrid();
            }
        }

        /// <summary>
        /// The change goes through ChangeSize with a prompt. If the user cancels, the data stays as
        /// it was, but the notification still makes bindings read back the unchanged size.
        /// </summary>
        public int SizeInput
        {
            get { return _powerCalibrator.SizeInput; }
            set
            {
                if (value == _powerCalibrator.SizeInput) return;
                ChangeSize(value, true);
                NotifyPropertyChanged();
                UpdateGrid();
            }
        }

        /// <summary>
        /// Loads the stored size, power, scale bounds and measurements from settings, then assigns
        /// DataContext and draws for the first time.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            System.Windows.Media.TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

            // Runs without a prompt, so the calibrator gets data sized from settings before any
            // stored measurements replace it.
            ChangeSize(Settings.Default.Size, false);
            _powerCalibrator.NominalPower = Settings.Default.Power;
            _powerCalibrator.PowerScaleMin = Settings.Default.PowerScaleMin;
            _powerCalibrator.PowerScaleMax = Settings.Default.PowerScaleMax;

            var identity = new ObservableCollection<Point>();
            foreach (var point in Enumerable.Range(0, 1025).Select(i => new Point(i, i)))
            {
                identity.Add(point);
            }
            Identity = identity;
            // Stored measurements are two '|'-joined strings, one for actual and one for target
            // values, in the format Save writes.
            if (Settings.Default.Actual != "" && Settings.Default.Target != "")
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                // When the running assembly's file version has major part 1 and minor part 0 or 1,
                // commas in the stored values become dots before invariant-culture parsing.
                var updateCulture = versionInfo.FileMajorPart == 1 && versionInfo.FileMinorPart <= 1;
                var actual = Settings.Default.Actual.Split('|').Select(s => double.Parse(updateCulture ? s.Replace(',', '.') : s, CultureInfo.InvariantCulture)).ToArray();
                var target = Settings.Default.Target.Split('|').Select(s => double.Parse(updateCulture ? s.Replace(',', '.') : s, CultureInfo.InvariantCulture)).ToArray();
                // The stored pair replaces the calibrator's data only when both lists hold values
                // and have the same length; otherwise the data built by ChangeSize stays.
                if (actual.Length > 0 && actual.Length == target.Length)
                {
                    Measurements.Clear();
                    for (int i = 0; i < actual.Length; i++)
                    {
                        Measurements.Add(new Measurement(target[i], actual[i]));
                    }
                }
            }

            UpdateTitle();
            // Must come before UpdateGrid, which returns at once while DataContext is null.
            DataContext = this;

            UpdateGrid();
        }

        /// <summary>
        /// When something was saved in this session, it sets the process exit code to 2 and writes
        /// the last saved path to a text file under the local application data folder, creating the
        /// folder first if needed.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!string.IsNullOrEmpty(_lastSavePath))
            {
                Environment.ExitCode = 2;
                string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"OBNELIN\SPICE3PowerCalibrator");
                string filePath = folderPath + @"\LastSavedFile.txt";

                if (!Directory.Exists(folderPath)) Directory.CreateDirectory(folderPath);

                File.WriteAllText(filePath, _lastSavePath);
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// Builds the title as the product name, then the file name without its folder or "&lt;no
        /// file&gt;", then "*" when there are unsaved changes.
        /// </summary>
        private void UpdateTitle()
        {
            Title = $"{System.Windows.Forms.Application.ProductName} - {(string.IsNullOrEmpty(_fileName) ? "<no file>" : Path.GetFileName(_fileName))}{(IsDirty ? "*" : "")}";
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this with no
        /// argument.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        private void Open_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            OpenFolder(null);
        }

        /// <summary>
        /// After confirmation it clears the calibrator's data and forgets the file name, so a later
        /// Save goes through the Save As dialog.
        /// </summary>
        private void New_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (MessageBox.Show("Reset all data.\nContinue?", "WARNING", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel) return;

            _powerCalibrator.ResetData();
            FileName = null;
            UpdateGrid();
        }

        /// <summary>
        /// Shows an open dialog, starting in the given folder when it is not null, and does nothing
        /// if the user cancels.
        /// </summary>
        public void OpenFolder(string path)
        {
            var dialog = new OpenFileDialog()
            {
                Title = "Save Power Calibration File",
                Filter = "Power Calibration Files|*.pcl|All Files|*.*",
                DefaultExt = ".pcl",
            };

            if (path != null) dialog.InitialDirectory = path;

            var result = dialog.ShowDialog();

            if (!result.GetValueOrDefault()) return;

            OpenFile(dialog.FileName);
        }

        /// <summary>
        /// Order matters: the title updates, the calibrator loads, the dirty flag clears, and then
        /// the four settings are announced. They change inside the calibrator without passing
        /// through this window's setters, which would prompt or reset.
        /// </summary>
        public void OpenFile(string fileName)
        {
            FileName = fileName;
            _powerCalibrator.OpenFile(fileName);
            IsDirty = false;
            NotifyPropertyChanged(nameof(NominalPower));
            NotifyPropertyChanged(nameof(SizeInput));
            NotifyPropertyChanged(nameof(PowerScaleMin));
            NotifyPropertyChanged(nameof(PowerScaleMax));
            UpdateGrid();
        }

        /// <summary>
        /// Falls back to the Save As dialog when no file name is known yet.
        /// </summary>
        private void Save_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(FileName))
            {
                Save(FileName);
            }
            else
            {
                SaveAs_Executed(sender, e);
            }
        }

        private void SaveAs_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var dialog = new SaveFileDialog()
            {
                Title = "Save Power Calibration File",
                Filter = "Power Calibration Files|*.pcl|All Files|*.*",
                DefaultExt = ".pcl",
                FileName = Path.GetFileName(FileName),
            };

            var result = dialog.ShowDialog();

            if (!result.GetValueOrDefault()) return;

            Save(dialog.FileName);
        }

        private void Exit_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Looks only in the current working directory and opens every PDF whose path contains
        /// "APP", so several matches open several files.
        /// </summary>
        private void Documentation_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            bool found = false;
            foreach(var file in System.IO.Directory.GetFiles(".", "*.pdf"))
            {
                if (!file.Contains("APP")) continue;
                System.Diagnostics.Process.Start(file);
                found = true;
            }
            if (!found) MessageBox.Show("Documentation not found.", "Documentation");
        }

        private void About_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var about = new AboutDialog();
            about.Show();
        }

        /// <summary>
        /// Rebuilds the grid lines and axis arrows of one graph. The horizontal rows use the same
        /// spacing as the vertical columns, so values above the target range get extra rows.
        /// </summary>
        private void DrawGrid(object parent)
        {
            var grid = parent as Grid;

            {
                // Removes all but the last two children. New lines are always inserted at index 0,
                // so earlier drawings sit in front and the two trailing children survive each
                // redraw.
                var n = grid.Children.Count;
                for (int i = 0; i < n - 2; i++)
                {
                    grid.Children.RemoveAt(0);
                }
            }

            var strokeThin = new SolidColorBrush() { Color = Colors.Gray };
            strokeThin.Freeze();
            var strokeThick = new SolidColorBrush() { Color = Colors.Black };
            strokeThick.Freeze();

            {
                var nx = _powerCalibrator.SizeInput;
                // Example: with SizeInput 11 and GetLinesY returning 14, rows are 102.4 units
                // apart and the vertical lines reach 1331.2.
                var ny = GetLinesY(nx);

                for (var i = 0; i < ny; i++)
                {
                    var line = new Line
                    {
                        X1 = i == 0 ? -10 : 0,
                        Y1 = 1024d / (nx - 1) * i,
                        Y2 = 1024d / (nx - 1) * i,
                        X2 = 1024d,
                        StrokeThickness = 3,
                        Stroke = i == 0 ? strokeThick : strokeThin,
                    };
                    grid.Children.Insert(0, line);
                }

                var top = 1024d * (ny - 1) / (nx - 1);

                for (var i = 0; i < nx; i++)
                {
                    var line = new Line
                    {
                        X1 = 1024d / (nx - 1) * i,
                        X2 = 1024d / (nx - 1) * i,
                        Y1 = i == 0 ? -15 : 0,
                        Y2 = top,
                        StrokeThickness = 2,
                        Stroke = i == 0 ? strokeThick : strokeThin,
                    };
                    grid.Children.Insert(0, line);
                }
            }
            // Each pass adds one stroke of the x-axis arrowhead at (1024,0) and one stroke of the
            // y-axis arrowhead at the top of the vertical lines; the two passes mirror the
            // strokes.
            for (var i = 0; i < 2; i++) {
                var arrow = new Line
                {
                    X1 = 1024,
                    Y1 = 0,
                    X2 = 1024 - 15,
                    Y2 = 10 * (i == 0 ? 1 : -1),
                    Stroke = strokeThick,
                    StrokeThickness = 2,
                };
                grid.Children.Insert(0, arrow);
                var arrow2 = new Line
                {
                    X1 = 0,
                    Y1 = 1024d * (GetLinesY(_powerCalibrator.SizeInput) - 1) / (_powerCalibrator.SizeInput - 1),
                    X2 = 5 * (i == 0 ? 1 : -1),
                    Y2 = 1024d * (GetLinesY(_powerCalibrator.SizeInput) - 1) / (_powerCalibrator.SizeInput - 1) - 20,
                    Stroke = strokeThick,
                    StrokeThickness = 2,
                };
                grid.Children.Insert(0, arrow2);
            }
        }

        /// <summary>
        /// Returns how many horizontal lines the graph needs: SizeInput, unless the largest actual
        /// value is above the largest target scaled by NominalPower/100. Example: size 11,
        /// actualMax 120, targetMax 100, PowerScaleMax 1 gives ceil(11·1.2·1)=14. The result is
        /// never below size.
        /// </summary>
        private int GetLinesY(int size)
        {
            // Max throws on an empty list, so callers reach this only when measurements exist.
            var actualMax = Measurements.Max(x => x.Actual);
            var targetMax = Measurements.Max(x => x.Target) * _powerCalibrator.NominalPower / 100;
            var nyy = size;
            if (actualMax > targetMax)
            {
                nyy = (int)Math.Max(size, Math.Ceiling(nyy * actualMax / targetMax * PowerScaleMax));
            }

            return nyy;
        }

        /// <summary>
        /// Writes percentage labels from 0 to 100 under the graph into the first Canvas beside the
        /// viewbox. Example: 5 columns give 0, 25, 50, 75, 100.
        /// </summary>
        private void DrawLabelsX(object parent)
        {
            var nx = _powerCalibrator.SizeInput;
            // More than 11 columns would crowd the labels, so ReduceSize picks a smaller count.
            if (nx > 11) nx = ReduceSize(nx);

            var viewbox = parent as Viewbox;
            var grid = viewbox.Parent as Grid;

            Canvas canvas = new Canvas();
            foreach (var item in grid.Children)
            {
                if (item.GetType() == typeof(Canvas))
                {
                    canvas = item as Canvas;
                    break;
                }
            }

            // Labels are spread over the viewbox's rendered width minus 25, and the last one is
            // moved 8 units left to stay inside.
            var x = viewbox.ActualWidth - 25;

            canvas.Children.Clear();

            var brush = new SolidColorBrush() { Color = Colors.Black };
            brush.Freeze();

            for (var i = 0; i < nx; i++)
            {
                var textBlock = new TextBlock()
                {
                    Text = Math.Round((100d / (nx - 1)) * i).ToString(),
                    Foreground = brush,
                };

                var widthStep = i * x / (nx - 1) - (i == nx - 1 ? 8 : 0);
                Canvas.SetLeft(textBlock, widthStep);

                canvas.Children.Add(textBlock);
            }
        }

        /// <summary>
        /// Writes the value labels up the side of a graph into the second Canvas beside the
        /// viewbox.
        /// </summary>
        private void DrawLabelsY(Viewbox viewbox, bool absolute)
        {
            if (Measurements.Count == 0)
            {
                return;
            }

            var grid = viewbox.Parent as Grid;

            Canvas canvas = new Canvas();
            int j = 0;
            foreach (var item in grid.Children)
            {
                if (item.GetType() == typeof(Canvas))
                {
                    j++;
                    if (j == 2)
                    {
                        canvas = item as Canvas;
                        break;
                    }
                }
            }

            var y = viewbox.Height - 10;

            canvas.Children.Clear();

            var brush = new SolidColorBrush() { Color = Colors.Black };
            brush.Freeze();

            // Calculate the maximum value
            var nyy = GetLinesY(_powerCalibrator.SizeInput);
            var fullScale = _powerCalibrator.NominalPower;
            var decimals = 0;
            var extraText = "";
            if (!absolute)
            {
                // For the result graph the full-scale value depends on the selected unit index;
                // index 1 keeps NominalPower, and index 3 shows one decimal place.
                switch (cbUnit.SelectedIndex)
                {
                    case 0:
                        fullScale = 65535;
                        break;
                    case 1:
                        break;
                    case 2:
                        fullScale = 100;
                        break;
                    case 3:
                        fullScale = 10;
                        decimals = 1;
                        extraText = "0.0";
                        break;
                    default:
                        fullScale = 10;
                        break;
                }
            }
            // Scales full scale by the extra rows from GetLinesY, so label i equals
            // fullScale·i/(SizeInput−1). Example: fullScale 100, size 11, 14 rows give 10, 20, …
            // 130.
            var maxValue = fullScale * (nyy - 1) / (_powerCalibrator.SizeInput - 1);

            // Starts at 1, so the origin gets no label.
            for (var i = 1; i < nyy; i++)
            {


                var textBlock = new TextBlock()
                {
                    Text = Math.Round(maxValue / (nyy - 1d) * i, decimals).ToString(extraText),
                    Foreground = brush,
                };

                // Places each label at an equal share of the viewbox height minus 10, measured
                // from the bottom.
                Canvas.SetBottom(textBlock, (i) * y / (nyy - 1));
                Canvas.SetRight(textBlock, 0);

                canvas.Children.Add(textBlock);
            }
        }

        /// <summary>
        /// If the user agrees, every actual value is multiplied by new/old power. Example: old 50,
        /// new 100, actual 30 becomes 60. Otherwise every measurement is only flagged as edited.
        /// </summary>
        private void ChangePower(double newPower)
        {
            if (MessageBox.Show("Scale the measured values?", "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                foreach (var item in Measurements)
                {
                    item.Actual *= newPower / _powerCalibrator.NominalPower;
                }
            }
            else
            {
                foreach (var item in Measurements)
                {
                    item.IsEdited = true;
                }
            }
            _powerCalibrator.NominalPower = newPower;
        }

        /// <summary>
        /// With doConfirm set, the user can cancel; otherwise the data is reset to the new size
        /// without asking.
        /// </summary>
        private void ChangeSize(int newSize, bool doConfirm)
        {
            if (doConfirm && MessageBox.Show("Changing the number of measurement points will discard your data.\nContinue?", "WARNING", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
            {
                return;
            }
            _powerCalibrator.ResetData(newSize);
        }

        private void btUpdate_Click(object sender, RoutedEventArgs e)
        {
            UpdateGrid();
        }

        /// <summary>
        /// Returns early while DataContext is still unset or there are no measurements, since the
        /// drawing code needs both.
        /// </summary>
        private void UpdateGrid(bool calculateCurve = true)
        {
            if (DataContext == null || Measurements.Count == 0)
            {
                return;
            }

            // Setting ItemsSource to null and back makes the grid show the list again, including
            // changes made outside the grid.
            gdMesurements.ItemsSource = null;
            gdMesurements.ItemsSource = Measurements;

            if (calculateCurve) _powerCalibrator.CalculateCurve();

            // Each notification makes the bound PointCollectionConverter build a new
            // PointCollection from the current points.
            NotifyPropertyChanged(nameof(CurveMeasuredPoints));
            NotifyPropertyChanged(nameof(CurveResultPoints));

            DrawGrid(gdGraphMesured);
            DrawGrid(gdGraphResult);

            // The measured graph always uses absolute labels; only the result graph follows the
            // unit selector.
            DrawLabelsY(vbGraphMesured, true);
            DrawLabelsY(vbGraphResult, false);

            DrawLabelsX(vbGraphMesured);
            DrawLabelsX(vbGraphResult);
        }

        /// <summary>
        /// Saves the current data to application settings as well as to the file, so the next start
        /// reloads it through the constructor's parsing.
        /// </summary>
        private void Save(string fileName)
        {
            FileName = fileName;

            var target = new double[Measurements.Count];
            var actual = new double[Measurements.Count];
            for (int i = 0; i < Measurements.Count; i++)
            {
                target[i] = Measurements[i].Target;
                actual[i] = Measurements[i].Actual;
            }

            Settings.Default.Size = _powerCalibrator.SizeInput;
            Settings.Default.Power = _powerCalibrator.NominalPower;
            Settings.Default.PowerScaleMin = _powerCalibrator.PowerScaleMin;
            Settings.Default.PowerScaleMax = _powerCalibrator.PowerScaleMax;
            // Values are written in invariant culture and joined with '|', the format the
            // constructor splits and parses.
            Settings.Default.Actual = string.Join("|", actual.Select(i => i.ToString(CultureInfo.InvariantCulture)).ToArray());
            Settings.Default.Target = string.Join("|", target.Select(i => i.ToString(CultureInfo.InvariantCulture)).ToArray());
            Settings.Default.Save();

            _powerCalibrator.Save(fileName);

            IsDirty = false;
            // OnClosing writes this path out when the window closes.
            _lastSavePath = fileName;
        }

        /// <summary>
        /// Once the window is dirty it stays dirty; otherwise any measurement flagged as edited
        /// marks it. Every cell change also recalculates and redraws.
        /// </summary>
        private void gdMesurements_CurrentCellChanged(object sender, EventArgs e)
        {
            IsDirty = IsDirty || Measurements.Any(x => x.IsEdited);
            UpdateGrid();
        }

        private void vbGraph_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only the X labels depend on the viewbox's rendered width, so only they are redrawn
            // on resize.
            DrawLabelsX(sender);
        }

        /// <summary>
        /// Picks a label count for the X axis from the prime factors of number+1, preferring 11,
        /// then 7, then 5. Example: 21 gives 22 = 2·11, so 11 labels; 13 gives 14 = 2·7, so 7; 15
        /// gives 16 = 2⁴, so 2³ = 8; 16 gives 17, which matches none of these, so 5.
        /// </summary>
        private int ReduceSize(int number)
        {
            var size = 0;
            var prime = GetPrimes(number + 1);
            if (prime.Contains(11))
                size = 11;
            else if(prime.Contains(7))
                size = 7;
            else if(prime.Contains(5))
                size = 5;
            else if(prime.Contains(3))
                size = 3 + (prime.Contains(2) ? 2 : 0);
            else if(prime.Contains(2))
                size = (int) Math.Pow(2, Math.Min(prime.FindAll(item => item == 2).Count, 3));
            else size = 5;


            // Factors by trial division, restarting at 1 after each factor, so the factors come
            // out in ascending order. Decimal division makes the check for a whole quotient exact.
            List<int> GetPrimes(decimal n)
            {
                var results = new List<int>();
                while (n > 1)
                {
                    var primeNumber = 1;
                    while (true)
                    {
                        if (IsPrime(primeNumber) && n / primeNumber == Math.Round(n / primeNumber))
                        {
                            n /= primeNumber;
                            results.Add(primeNumber);
                            break;
                        }
                        primeNumber++;
                    }
                }
                return results;
            }

            // Tests divisors from 2 up to the square root; values 1 and below are not prime, so
            // the search above effectively starts at 2.
            bool IsPrime(int n)
            {
                if (n <= 1) return false;

                for (int i = 2; i <= Math.Sqrt(n); i++)
                {
                    if (n % i == 0) return false;
                }

                return true;
            }
            return size;
        }

        private void AddPointBefore_Executed(object sender, RoutedEventArgs e)
        {
            AddPoint(gdMesurements.SelectedIndex);
        }

        private void AddPointAfter_Executed(object sender, RoutedEventArgs e)
        {
            AddPoint(gdMesurements.SelectedIndex + 1);
        }

        /// <summary>
        /// Clamps the index into 0…Count, so a selection of −1 inserts at the front.
        /// </summary>
        private void AddPoint(int index)
        {
            index = Math.Max(0, Math.Min(Measurements.Count, index));

            if (index == 0)
            {
                // At the front, a zero point is inserted.
                Measurements.Insert(index, new Measurement(0, 0));
            }
            else if (index == Measurements.Count)
            {
                // At the end, a new point is built from the last measurement.
                Measurements.Add(new Measurement(Measurements.Last()));
            }
            else
            {
                // Between two points, the new one is their average. Example: neighbours with
                // targets 20 and 40 and actuals 18 and 38 give target 30 and actual 28.
                Measurements.Insert(index, new Measurement((Measurements[index].Target + Measurements[index - 1].Target) / 2,(Measurements[index].Actual + Measurements[index - 1].Actual) / 2));
            }

            gdMesurements.SelectedIndex = index;

            // Lets bindings read SizeInput again after the list has changed.
            NotifyPropertyChanged(nameof(SizeInput));

            UpdateGrid();
        }

        /// <summary>
        /// Does nothing when no valid row is selected.
        /// </summary>
        private void DeletePoint_Executed(object sender, RoutedEventArgs e)
        {
            var index = gdMesurements.SelectedIndex;
            if (index < 0 || index >= Measurements.Count) return;

            Measurements.RemoveAt(index);

            NotifyPropertyChanged(nameof(SizeInput));

            // Flagging the first remaining point as edited makes the IsEdited check in
            // gdMesurements_CurrentCellChanged mark the window dirty.
            if (Measurements.Count > 0) Measurements[0].IsEdited = true;

            UpdateGrid();
        }

        /// <summary>
        /// Only the result graph's Y labels depend on the unit, so nothing else is redrawn.
        /// </summary>
        private void OnUnitChanged(object sender, SelectionChangedEventArgs e)
        {
            DrawLabelsY(vbGraphResult, false);
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Enter clears the focused element in the sender's focus scope, so the element
                // being edited loses focus.
                FocusManager.SetFocusedElement(FocusManager.GetFocusScope(sender as UIElement), null);
            }
        }
    }

    /// <summary>
    /// One-way converter: it copies an ObservableCollection&lt;Point&gt; into a new PointCollection
    /// when the target asks for one, and returns null in every other case.
    /// </summary>
    public class PointCollectionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value.GetType() == typeof(ObservableCollection<Point>) && targetType == typeof(PointCollection))
            {
                var points = new PointCollection();
                foreach (Point point in value as ObservableCollection<Point>)
                {
                    points.Add(point);
                }
                return points;
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }

    /// <summary>
    /// Routed commands for the window's menu and toolbar actions; the static constructor gives
    /// keyboard shortcuts to New, Open, Save, Save As and Exit only.
    /// </summary>
    class MainWindowCommands
    {
        public static RoutedCommand NewFC = new RoutedCommand();
        public static RoutedCommand OpenFC = new RoutedCommand();
        public static RoutedCommand SaveFC = new RoutedCommand();
        public static RoutedCommand SaveAsFC = new RoutedCommand();
        public static RoutedCommand Exit = new RoutedCommand();
        public static RoutedCommand Documentation = new RoutedCommand();
        public static RoutedCommand About = new RoutedCommand();
        public static RoutedCommand AddPointBefore = new RoutedCommand();
        public static RoutedCommand AddPointAfter = new RoutedCommand();
        public static RoutedCommand DeletePoint = new RoutedCommand();
        static MainWindowCommands()
        {
            NewFC.InputGestures.Add(new KeyGesture(Key.N, ModifierKeys.Control));
            OpenFC.InputGestures.Add(new KeyGesture(Key.O, ModifierKeys.Control));
            SaveFC.InputGestures.Add(new KeyGesture(Key.S, ModifierKeys.Control));
            SaveAsFC.InputGestures.Add(new KeyGesture(Key.S, ModifierKeys.Control | ModifierKeys.Shift));
            Exit.InputGestures.Add(new KeyGesture(Key.F4, ModifierKeys.Alt));
        }
    }
}
