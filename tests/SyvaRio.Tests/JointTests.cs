/*
 * Checks CastellatedGenerator's clipping boxes, pin layouts and pin and socket solids for a slice
 * cut at 8 ft. CreateClippers takes model bounds, a slice and a scale, and returns the lower and
 * upper clipping solids along with the pin positions. CreatePinSolid and CreateSocketVoid then
 * build geometry for one PinDef at the cut height. PinOverlapsSolid tests a pin's square footprint
 * against a box given as min and max corners.
 */
using Autodesk.Revit.DB;
using Xunit;
using SyvaRio.Core;
using SyvaRio.Models;

namespace SyvaRio.Tests;

public class JointTests
{
    // At 1:12 a 1 in step is 1 ft wide, 0.5 ft deep, with 0.1 ft clearance.
    private const double Scale = 1 / 12.0;

    /// <summary>
    /// Sets the step and clearance after creation, so every test uses the same joint dimensions
    /// whatever CreateSliceFromHeight sets.
    /// </summary>
    private static SliceDefinition Slice(JointMode mode)
    {
        var slice = SlicePlanner.CreateSliceFromHeight(8, mode);
        slice.StepWidthInches = 1;
        slice.StepDepthInches = 0.5;
        slice.ClearanceInches = 0.1;
        return slice;
    }

    /// <summary>
    /// Starts at the origin and reaches 20 ft high, so with the cut at 8 ft the lower clipper spans
    /// 0..8 and the upper spans 8..20.
    /// </summary>
    private static BoundingBoxXYZ Bounds(double x, double y) => new() { Min = new XYZ(0, 0, 0), Max = new XYZ(x, y, 20) };

    /// <summary>
    /// Writes pins as invariant "x,y" pairs with at most two decimals, so a whole layout compares
    /// as one string.
    /// </summary>
    private static string Layout(List<CastellatedGenerator.PinDef> pins) =>
        string.Join(" ", pins.Select(p => FormattableString.Invariant($"{p.X:0.##},{p.Y:0.##}")));

    /// <summary>
    /// Measures a solid's bounding box from its triangulated face vertices. The expected values are
    /// min X, Y, Z, then max X, Y, Z, each compared to six decimals.
    /// </summary>
    private static void AssertBox(Solid s, params double[] expected)
    {
        var p = s.Faces.SelectMany(f => f.Triangulate().Vertices).ToList();
        var actual = new[] { p.Min(v => v.X), p.Min(v => v.Y), p.Min(v => v.Z), p.Max(v => v.X), p.Max(v => v.Y), p.Max(v => v.Z) };
        for (int i = 0; i < 6; i++) Assert.Equal(expected[i], actual[i], 6);
    }

    [Fact]
    public void PerimeterJointGivesTwoPaddedHalvesAndThreePinsWithLargerSockets()
    {
        var (lower, upper, pins) = CastellatedGenerator.CreateClippers(Bounds(10, 6), Slice(JointMode.Perimeter), Scale);

        // The 10 × 6 footprint is padded by 2 ft on every side, giving −2..12 by −2..8. The
        // volumes are therefore 14 × 10 × 8 below the cut and 14 × 10 × 12 above it.
        AssertBox(lower, -2, -2, 0, 12, 8, 8);
        AssertBox(upper, -2, -2, 8, 12, 8, 20);
        Assert.Equal(14 * 10 * 8, lower.Volume, 6);
        Assert.Equal(14 * 10 * 12, upper.Volume, 6);
        Assert.Equal("0,0 9,0 6,5", Layout(pins));

        var pin = CastellatedGenerator.CreatePinSolid(pins[2], 8);
        // The pin covers one step width from its corner and runs from 0.01 below the cut to one
        // step depth above it, giving 1 × 1 × 0.51.
        AssertBox(pin, 6, 5, 7.99, 7, 6, 8.5);
        Assert.Equal(0.51, pin.Volume, 6);
        var socket = CastellatedGenerator.CreateSocketVoid(pins[2], 8);
        // The socket is widened by the 0.1 clearance on each side and rises 0.01 higher than the
        // pin, giving 1.2 × 1.2 × 0.52.
        AssertBox(socket, 5.9, 4.9, 7.99, 7.1, 6.1, 8.51);
        Assert.Equal(1.2 * 1.2 * 0.52, socket.Volume, 6);
    }

    [Theory]
    [InlineData(JointMode.None, "")]
    [InlineData(JointMode.Grid, "0,0 0,2 2,0 2,2 4,0 4,2")]
    [InlineData(JointMode.Both, "0,0 4,0 3,2 0,2 2,0 2,2 4,2")]
    public void EachJointModeLaysOutItsPins(JointMode mode, string layout)
    {
        // The 5 × 3 bounds pad to 9 × 7, so the clipper volumes are the same in every mode.
        var (lower, upper, pins) = CastellatedGenerator.CreateClippers(Bounds(5, 3), Slice(mode), Scale);

        // Both lists the perimeter pins first, then the grid pins that are not already among them.
        Assert.Equal(layout, Layout(pins));
        Assert.Equal(9 * 7 * 8, lower.Volume, 6);
        Assert.Equal(9 * 7 * 12, upper.Volume, 6);
    }

    [Fact]
    public void APinOverlapsABoxOnlyWhenTheirFootprintsShareArea()
    {
        // The footprint spans 2..3 in X and 2..3 in Y.
        var pin = new CastellatedGenerator.PinDef { X = 2, Y = 2, Width = 1 };

        Assert.True(CastellatedGenerator.PinOverlapsSolid(pin, 0, 0, 2.5, 2.5));
        Assert.True(CastellatedGenerator.PinOverlapsSolid(pin, 2.2, 2.2, 2.8, 2.8));
        // Boxes that only touch the footprint along an edge, at X = 3, X = 2, Y = 3 or Y = 2, do
        // not count as overlapping.
        Assert.False(CastellatedGenerator.PinOverlapsSolid(pin, 3, 0, 5, 5));
        Assert.False(CastellatedGenerator.PinOverlapsSolid(pin, 0, 0, 2, 5));
        Assert.False(CastellatedGenerator.PinOverlapsSolid(pin, 0, 3, 5, 5));
        Assert.False(CastellatedGenerator.PinOverlapsSolid(pin, 0, 0, 5, 2));
    }
}
