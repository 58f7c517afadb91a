/*
 * Checks model bounds and the scale options built from them, using scenes captured through Scene
 * from the capture tests. CalculateModelBounds reads the captured results.
 * ScaleCalculator.BuildScaleOptions turns a box in feet into named scales, each with print sizes
 * in millimetres and a fit flag for the print bed. The bed can be given as three sizes or left to
 * its default.
 */
using Xunit;
using Autodesk.Revit.DB;
using SyvaRio.Core;
using static Autodesk.Revit.DB.BuiltInCategory;

namespace SyvaRio.Tests;

public class BoundsAndScaleTests
{
    /// <summary>
    /// Rounds each coordinate to six places before comparing, so floating-point noise from
    /// transforms cannot fail the match.
    /// </summary>
    private static void Near(double x, double y, double z, XYZ p) => Assert.Equal((x, y, z), (Math.Round(p.X, 6), Math.Round(p.Y, 6), Math.Round(p.Z, 6)));

    [Fact]
    public void CapturedHouseGivesBoundsInFeetAndEachScalesPrintSize()
    {
        var (results, _) = Scene.Capture(Scene.House());

        var b = BoundsCalculator.CalculateModelBounds(results)!;
        // The hidden wall at x 200 and the tree mesh take no part; the moved window reaches y -0.5.
        Near(0, -0.5, -1, b.Min);
        Near(102, 40, 12, b.Max);

        var scales = ScaleCalculator.BuildScaleOptions(b);
        Assert.Equal(19, scales.Count);
        Assert.Equal("3/16\" = 1'-0\"", scales[0].Name);
        Assert.Equal("1\" = 400'-0\"", scales[^1].Name);
        // The first two scales are too large for the default bed while 1" = 10'-0" (259 mm wide)
        // fits, so the default bed width lies between 259 and 324 mm.
        Assert.Equal(new[] { false, false }, scales.Take(2).Select(s => s.FitsOnBed));
        Assert.All(scales.Skip(2), s => Assert.True(s.FitsOnBed));
        // At 1/8 inch per foot the factor is 1/96: the 102 × 40.5 × 13 ft extent times 304.8 mm/ft
        // over 96 gives 323.85 × 128.5875 × 41.275 mm.
        var eighth = scales[1];
        Assert.Equal(1.0 / 96, eighth.Factor);
        Assert.Equal((323.85, 128.5875, 41.275), (Math.Round(eighth.PrintWidthMm, 6), Math.Round(eighth.PrintDepthMm, 6), Math.Round(eighth.PrintHeightMm, 6)));
        Assert.Equal("1/8\" = 1'-0\"  ·  324×129×41mm  ·  ✗ Too large", eighth.DisplayText);
        // Display text rounds the millimetres to whole numbers: at 1/120 the sizes 259.08, 102.87
        // and 33.02 become 259×103×33.
        Assert.Equal("1\" = 10'-0\"  ·  259×103×33mm  ·  ✓ Fits", scales[2].DisplayText);
    }

    [Fact]
    public void BoundsReachTheFarEdgeOfEveryFace()
    {
        // A hip roof 2 ft square and 5.1 ft high: each slope starts at a corner with the apex second, so the
        // apex lies at the far end of every slope's UV range.
        XYZ a = new(0, 0, 0), b = new(2, 0, 0), c = new(2, 2, 0), d = new(0, 2, 0), top = new(1, 1, 5.1);
        var results = new SyvaRio.Models.ExportResults();
        results.Roofs.Add(new Solid(new[] { new Face(new[] { a, d, c, b }), new Face(new[] { b, top, a }),
            new Face(new[] { c, top, b }), new Face(new[] { d, top, c }), new Face(new[] { a, top, d }) }));

        Near(2, 2, 5.1, BoundsCalculator.CalculateModelBounds(results)!.Max);
    }

    /// <summary>
    /// At 1/8 inch per foot, 100 ft prints at 100 × 304.8 / 96 = 317.5 mm. The first row shows the
    /// bed limit is inclusive, and 100.1 ft (about 317.8 mm) on any one axis fails.
    /// </summary>
    [Theory]
    [InlineData(100, 10, 10, true)]    // 317.5 mm wide on a bed of exactly 317.5
    [InlineData(100.1, 10, 10, false)] // too wide
    [InlineData(10, 100.1, 10, false)] // too deep
    [InlineData(10, 10, 100.1, false)] // too tall
    public void FitNeedsAllThreeAxesWithinTheBed(double w, double d, double h, bool fits)
    {
        // The box starts at 5 ft on every axis, so these results hold only if the fit uses the
        // extent and not the far corner.
        var box = new BoundingBoxXYZ { Min = new XYZ(5, 5, 5), Max = new XYZ(5 + w, 5 + d, 5 + h) };
        // Index 1 is the 1/8" = 1'-0" scale, as in the first test.
        var eighth = ScaleCalculator.BuildScaleOptions(box, 317.5, 317.5, 317.5)[1];
        Assert.Equal(fits, eighth.FitsOnBed);
    }

    [Fact]
    public void ModelWithNothingCapturedHasNoBounds()
    {
        // None of these elements yields a captured solid. The 0.01 ft wall is counted but not
        // processed, the planting is a bare mesh, and the floor is hidden, so there is nothing to
        // bound and null is expected.
        var doc = Scene.New();
        Scene.Put(doc, new Wall(), OST_Walls, TestModel.Box(0, 0, 0, 0.01, 0.01, 0.01));
        Scene.Family(doc, OST_Planting, "Shrub", "A", new Mesh(
            new[] { new XYZ(0, 0, 0), new XYZ(1, 0, 0), new XYZ(0, 1, 0) }, new[] { 0, 1, 2 }));
        var hidden = Scene.Put(doc, new Floor(), OST_Floors, TestModel.Box(0, 0, 0, 10, 10, 1));
        doc.ActiveView!.HideElements(new[] { hidden.Id });

        var (results, _) = Scene.Capture(doc);

        Assert.Null(BoundsCalculator.CalculateModelBounds(results));
    }
}
