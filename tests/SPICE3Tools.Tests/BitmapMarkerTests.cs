/*
 * Checks that the job setup keeps its linked fields consistent: setting one field recomputes the
 * others, raises change notifications, and refuses or clamps values out of range. Each test builds
 * a fresh job, so it starts from the default values.
 */
using System;
using System.Collections.Generic;
using BitmapMarker;
using Xunit;

namespace SPICE3Tools.Tests;

public class BitmapMarkerTests
{
    [Fact]
    public void EditingOneFieldUpdatesTheLinkedOnes()
    {
        var job = new JobSetup();
        var changed = new List<string>();
        // Records property names in the order the notifications arrive, so the assertion below
        // checks their order as well as which ones fired.
        job.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

        job.PixelX = 401;                      // size 40000 over 400 steps
        Assert.Equal(100, job.SpacingX);
        Assert.Equal(1.0, job.MarkSpeed, 9);   // 100 * 10000 Hz * 1e-6
        // The recomputed fields notify before the field that was set.
        Assert.Equal(new[] { "MarkSpeed", "SpacingX", "PixelX" }, changed);

        job.LmWidth = 200;                     // fills the 100 us period: frequency drops
        Assert.Equal(2500, job.LmFrequency, 9);
        Assert.Equal(0.25, job.MarkSpeed, 9);
        job.LmFrequency = 10000;               // period 100 us again: width halves it
        Assert.Equal(50, job.LmWidth, 9);
    }

    [Fact]
    public void NegativeTimesAndPowerScaleOutOfRangeAreRefused()
    {
        var job = new JobSetup();
        Assert.Contains("'-1'", Assert.Throws<ArgumentException>(() => job.RiseTime = -1).Message);
        Assert.Throws<ArgumentException>(() => job.FallTime = -1);
        Assert.Throws<ArgumentException>(() => job.PowerScale = -1);
        Assert.Throws<ArgumentException>(() => job.PowerScale = 101);
        job.PowerScale = 100;
        Assert.Equal(100, job.PowerScale);
    }

    [Fact]
    public void ToBelowFromAndASinglePixelCollapseTheField()
    {
        var job = new JobSetup();
        // A ToX under the field's start is not kept: the size drops to zero and ToX ends at
        // -20000.
        job.ToX = -25000;
        Assert.Equal(0, job.SizeX);
        Assert.Equal(-20000, job.ToX);

        job.PixelY = 401;
        Assert.Equal(100, job.SpacingY);
        // One pixel leaves no steps between pixels, so spacing and size both fall to zero and the
        // field ends where it starts.
        job.PixelY = 1;
        Assert.Equal(0, job.SpacingY);
        Assert.Equal(0, job.SizeY);
        Assert.Equal(job.FromY, job.ToY);
    }
}
