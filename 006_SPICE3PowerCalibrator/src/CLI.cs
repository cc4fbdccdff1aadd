/*
 * Builds a coefficient file from command-line arguments. The parsed options configure a
 * PowerCalibrator, its measurement list is filled from the actual values and the optional target
 * values, and the result is saved to the given path. Main returns the exit code, which is 0 only
 * when the save completes.
 */
using CommandLine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace SPICE3PowerCalibrator
{
    class CLI
    {
        public int Main(string[] args)
        {
            // The code stays 1 in three cases: parsing fails, because the WithParsed callback
            // never runs; the sizes do not match; or an exception is thrown.
            int status = 1; // default = not success
            try
            {
                Parser.Default.ParseArguments<CLIOptions>(args)
                    .WithParsed<CLIOptions>(opt =>
                    {
                        // Creata a new coefficient file
                        var calibrator = new PowerCalibrator();
                        calibrator.PowerScaleMin = opt.ScaleMin;
                        calibrator.PowerScaleMax = opt.ScaleMax;
                        calibrator.NominalPower = opt.NominalPower;
                        var actual = opt.Actual.ToArray();
                        // The list is sized by ResetData(actual.Length), and then only the Actual
                        // of each entry is assigned. For example, --actual 10;20;30 gives three
                        // entries with Actual 10, 20 and 30.
                        if (opt.Target == null || opt.Target.Count() == 0)
                        {
                            // Target is 1:1, thus only Actual must be in args
                            calibrator.ResetData(actual.Length);
                            for (var n = 0; n < actual.Length; n++)
                            {
                                calibrator.Measurements[n].Actual = actual[n];
                            }
                        }
                        else
                        {
                            // Both Actual and Target is in args
                            var target = opt.Target.ToArray();
                            // Pairs are matched by index, so unequal counts are rejected before
                            // the list is touched. The return only leaves the lambda, and Main
                            // then returns 1.
                            if (actual.Length != target.Length)
                            {
                                Console.WriteLine("Size of actual and target must match.");
                                status = 1;
                                return;
                            }
                            // Clearing first leaves the calibrator holding only the given pairs,
                            // in argument order.
                            calibrator.Measurements.Clear();
                            for (var n = 0; n < actual.Length; n++)
                            {
                                calibrator.Measurements.Add(new Measurement(target[n], actual[n]));
                            }
                        }
                        calibrator.Save(opt.Path);
                        status = 0; // = success
                    });
            }
            catch(Exception e)
            {
                // Any exception from parsing, building or saving is printed in full and becomes
                // exit code 1.
                Console.WriteLine(e.ToString());
                status = 1;
            }
            return status;
        }
    }

    class CLIOptions
    {
        [Option("path", Required = true, HelpText = "Path of generated file")]
        public string Path { get; set; }

        [Option("actual", Required = true, Separator =';', HelpText = "Actual power values separated by semicolon. Decimal separator is dot.")]
        public IEnumerable<double> Actual { get; set; }

        [Option("target", Required = false, Separator = ';', HelpText = "Target values separated by semicolon. Decimal separator is dot.")]
        public IEnumerable<double> Target { get; set; }

        [Option("power", Required = false, Default = 100, HelpText = "Nominal power [W]")]
        public double NominalPower { get; set; }

        [Option("scalemin", Required = false, Default = 0, HelpText = "Power scale min [0-1]")]
        public double ScaleMin { get; set; }

        [Option("scalemax", Required = false, Default = 1, HelpText = "Power scale max [0-1]")]
        public double ScaleMax { get; set; }
    }
}
