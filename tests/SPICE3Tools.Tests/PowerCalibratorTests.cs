/*
 * Tests the calibrator through its command line and through saving and opening its file. Each test
 * writes to its own temporary file, which Dispose deletes. The "Console" collection keeps the test
 * that redirects Console.Out from running alongside others that do.
 */
using System;
using System.IO;
using System.Linq;
using SPICE3PowerCalibrator;
using Xunit;

namespace SPICE3Tools.Tests;

[Collection("Console")]
public class PowerCalibratorTests : IDisposable
{
    readonly string path = Path.GetTempFileName();

    public void Dispose() => File.Delete(path);

    /// <summary>
    /// Returns the text after "key = " on the one line that starts with it; Single fails the test
    /// if the key is missing or repeated.
    /// </summary>
    static string Line(string[] lines, string key) => lines.Single(l => l.StartsWith(key + " = ")).Substring(key.Length + 3);

    [Fact]
    public void CliWritesCalibrationFileWithEvenOrGivenTargets()
    {
        // Without --target, the targets are spread evenly: five points give 0, 25, 50, 75 and 100.
        Assert.Equal(0, new CLI().Main(new[] { "--path", path, "--actual", "0;20;45;70;100", "--power", "200" }));
        var lines = File.ReadAllLines(path);
        // Nine lines besides the SIZE_OUTPUT power values.
        Assert.Equal(9 + PowerCalibrator.SIZE_OUTPUT, lines.Length);
        Assert.Equal("200", Line(lines, "LaserPower"));
        Assert.Equal("0|25|50|75|100", Line(lines, "MeasurementPoints"));
        Assert.Equal("0|20|45|70|100", Line(lines, "MeasuredPower"));

        Assert.Equal(0, new CLI().Main(new[] { "--path", path, "--actual", "0;20;45;70;100", "--target", "0;10;40;80;100" }));
        Assert.Equal("0|10|40|80|100", Line(File.ReadAllLines(path), "MeasurementPoints"));
    }

    [Fact]
    public void CliRejectsActualAndTargetOfDifferentSize()
    {
        // Deleting the file first lets the test check that a refused run leaves no file behind.
        File.Delete(path);
        var output = new StringWriter();
        var old = Console.Out;
        Console.SetOut(output);
        try { Assert.Equal(1, new CLI().Main(new[] { "--path", path, "--actual", "0;50;100", "--target", "0;100" })); }
        finally { Console.SetOut(old); }
        Assert.Equal("Size of actual and target must match.", output.ToString().Trim());
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void SavedFileOpensWithSameMeasurementsAndClampedValues()
    {
        var saved = new PowerCalibrator { NominalPower = 300, PowerScaleMin = 0.22, PowerScaleMax = 0.78 };
        saved.ResetData(6);
        saved.Measurements[2].Actual = 100;
        saved.Save(path);
        // Takes every line after the "# PowerArray" header as one integer output value.
        var values = File.ReadAllLines(path).SkipWhile(l => l != "# PowerArray").Skip(1).Select(int.Parse).ToArray();
        Assert.Equal(PowerCalibrator.SIZE_OUTPUT, values.Length);
        // The power scale bounds clamp the output: the first value sits at the lower end, and none
        // lies outside 14418 to 51117.
        Assert.Equal(14418, values[0]);
        Assert.All(values, v => Assert.InRange(v, 14418, 51117));

        var opened = new PowerCalibrator();
        opened.OpenFile(path);
        // Nominal power and both scale bounds survive the round trip through the file.
        Assert.Equal((300d, 0.22, 0.78), (opened.NominalPower, opened.PowerScaleMin, opened.PowerScaleMax));
        Assert.Equal(saved.Measurements.Select(m => m.ToString()), opened.Measurements.Select(m => m.ToString()));
    }

    [Fact]
    public void DuplicateTargetsThrow()
    {
        var calibrator = new PowerCalibrator();
        calibrator.ResetData(5);
        // With five points the default targets are 0, 25, 50, 75 and 100, so setting the second to
        // 50 duplicates the third, and Save refuses it.
        calibrator.Measurements[1].Target = 50;
        Assert.Throws<ArgumentException>(() => calibrator.Save(path));
    }
}
