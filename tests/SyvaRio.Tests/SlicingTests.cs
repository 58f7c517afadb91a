/*
 * Checks how models are cut into height bands. SlicePlanner builds cut definitions from levels or
 * heights. ModelSlicer.SliceModel splits category groups of solids into SlicedPieces, and
 * AssignBeds sizes each piece and places it on a print bed. MeshSlicer turns a solid into a
 * triangle soup and cuts a closed slab between two heights. Where a Boolean cut fails, the pieces
 * fall back to mesh soups and count the failures. The helpers measure Z extents and enclosed
 * volume to check these results.
 */
using Autodesk.Revit.DB;
using Xunit;
using SyvaRio.Core;
using SyvaRio.Export;
using SyvaRio.Models;

namespace SyvaRio.Tests;

public class SlicingTests
{
    /// <summary>
    /// Reads the Z extent from the vertices of every triangulated face.
    /// </summary>
    private static (double Min, double Max) ZRange(Solid s)
    {
        var z = s.Faces.SelectMany(f => f.Triangulate().Vertices).Select(p => p.Z).ToList();
        return (z.Min(), z.Max());
    }

    private static (double Min, double Max) ZRange(MeshSlicer.TriangleSoup s) => (s.Vertices.Min(v => v.z), s.Vertices.Max(v => v.z));

    /// <summary>
    /// Sums the signed tetrahedron volumes a·(b×c)/6 from the origin, which gives the enclosed
    /// volume of a closed mesh. The positive values expected below depend on outward-facing
    /// winding.
    /// </summary>
    private static double Volume(MeshSlicer.TriangleSoup s) => s.Triangles.Sum(t =>
    {
        var (a, b, c) = (s.Vertices[t.a], s.Vertices[t.b], s.Vertices[t.c]);
        return a.x * (b.y * c.z - b.z * c.y) - a.y * (b.x * c.z - b.z * c.x) + a.z * (b.x * c.y - b.y * c.x);
    }) / 6;

    [Fact]
    public void WallCutFourFeetAboveTheLowestLevelGivesTwoFloors()
    {
        var doc = ThreeMFWriterTests.Doc(
            new Level { Name = "Level 2", Elevation = 10 },
            new Level { Name = "Level 1", Elevation = 0 },
            new Wall { Category = TestModel.Cat(BuiltInCategory.OST_Walls), WallType = new WallType { Name = "Generic" },
                Geometry = TestModel.Geometry(TestModel.Box(0, 0, 0, 10, 1, 10)) });
        var (_, manager, bounds) = ThreeMFWriterTests.Capture(doc);

        var levels = SlicePlanner.GetLevels(doc);
        Assert.Equal(new[] { ("Level 1", 0.0), ("Level 2", 10.0) }, levels);
        var cut = SlicePlanner.CreateSliceFromLevel(levels[0].Name, levels[0].Elevation);
        // A cut made from a level lies 4 ft above that level and is named after it.
        Assert.Equal((4.0, "Level 1 + 4'-0\"", "Level 1"), (cut.CutElevationFeet, cut.Name, cut.SourceLevelName));

        var pieces = ModelSlicer.SliceModel(manager.GetExportDictionary(), new() { cut }, bounds, 1 / 96.0);
        // The scale is 1/96 and the bed is 256 mm in each direction.
        ModelSlicer.AssignBeds(pieces, bounds, 1 / 96.0, 256, 256, 256);

        Assert.Equal(new[] { "Ground Floor", "Floor 2" }, pieces.Select(p => p.Name));
        var lower = Assert.Single(pieces[0].CategorySolids["Walls: Generic"]);
        var upper = Assert.Single(pieces[1].CategorySolids["Walls: Generic"]);
        // The 10 × 1 × 10 wall holds 100 ft³, which splits at Z = 4 into 40 and 60.
        Assert.Equal(40, lower.Volume, 6);
        Assert.Equal(60, upper.Volume, 6);
        Assert.Equal((0.0, 4.0), ZRange(lower));
        Assert.Equal((4.0, 10.0), ZRange(upper));
        Assert.Equal((0.0, 4.0, 4.0, 10.0), (pieces[0].BottomElevationFeet, pieces[0].TopElevationFeet, pieces[1].BottomElevationFeet, pieces[1].TopElevationFeet));
        Assert.Equal(new[] { 0, 0 }, pieces.Select(p => p.BedIndex));
        // The upper piece is 6 ft tall: 6 × 304.8 / 96 = 19.05 mm.
        Assert.Equal(6 * 304.8 / 96, pieces[1].PrintHeightMm, 6);
    }

    [Fact]
    public void HeightCutsAreSortedAndASolidInsideOneBandStaysWhole()
    {
        var slab = TestModel.Box(0, 0, 0, 10, 10, 3);
        var wall = TestModel.Box(0, 0, 0, 10, 1, 10);
        var groups = new Dictionary<string, List<Solid>> { ["Floors"] = new() { slab }, ["Walls"] = new() { wall } };
        var bounds = new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(10, 10, 10) };
        // The cuts are given out of order, at 7 and then 3.
        var cuts = new List<SliceDefinition> { SlicePlanner.CreateSliceFromHeight(7), SlicePlanner.CreateSliceFromHeight(3) };
        // A height cut carries no offset and no source level.
        Assert.Equal((7.0, 0.0, (string?)null), (cuts[0].CutElevationFeet, cuts[0].OffsetFeet, cuts[0].SourceLevelName));

        var pieces = ModelSlicer.SliceModel(groups, cuts, bounds, 1);

        Assert.Equal(new[] { "Ground Floor", "Floor 2", "Floor 3" }, pieces.Select(p => p.Name));
        // The slab lies wholly within the 0..3 band, so the same object is kept uncut and appears
        // in no other piece.
        Assert.Same(slab, Assert.Single(pieces[0].CategorySolids["Floors"]));
        Assert.All(pieces.Skip(1), p => Assert.False(p.CategorySolids.ContainsKey("Floors")));
        // The wall splits into bands of 3, 4 and 3 ft, giving volumes of 30, 40 and 30.
        Assert.Equal(new[] { 30.0, 40, 30 }, pieces.Select(p => Math.Round(Assert.Single(p.CategorySolids["Walls"]).Volume, 6)));
        Assert.All(pieces, p => Assert.Equal(0, p.BooleanFailures));

        // With no cuts, the single piece holds the caller's dictionary itself.
        var whole = Assert.Single(ModelSlicer.SliceModel(groups, new(), bounds, 1));
        Assert.Same(groups, whole.CategorySolids);
        // CreateBox returns null for zero height or for a reversed X range.
        Assert.Null(CastellatedGenerator.CreateBox(0, 0, 5, 10, 10, 5));
        Assert.Null(CastellatedGenerator.CreateBox(10, 0, 0, 0, 10, 5));
    }

    [Fact]
    public void StairsWhoseBooleanCutFailsFallBackToMeshSoupsWhileWallsStayUncut()
    {
        // Bounds far from the solids: the clipping box misses them, so every Boolean cut comes back empty.
        var wall = TestModel.Box(0, 0, 0, 4, 1, 10);
        var groups = new Dictionary<string, List<Solid>>
        {
            ["Stairs"] = new() { TestModel.Box(0, 0, 0, 4, 4, 10) },
            ["Walls"] = new() { wall },
        };
        var bounds = new BoundingBoxXYZ { Min = new XYZ(100, 100, 0), Max = new XYZ(110, 110, 10) };

        var pieces = ModelSlicer.SliceModel(groups, new() { SlicePlanner.CreateSliceFromHeight(4) }, bounds, 1);

        Assert.All(pieces, p =>
        {
            // Each piece counts two failed cuts and one recovery. Only the stairs are recovered,
            // as a mesh soup, while the wall stays the same object.
            Assert.Equal((2, 1), (p.BooleanFailures, p.BooleanFailuresRecovered));
            Assert.Same(wall, Assert.Single(p.CategorySolids["Walls"]));
            Assert.False(p.CategorySolids.ContainsKey("Stairs"));
        });
        var low = Assert.Single(pieces[0].CategoryMeshes["Stairs"]);
        var high = Assert.Single(pieces[1].CategoryMeshes["Stairs"]);
        Assert.Equal((0.0, 4.0), ZRange(low));
        Assert.Equal((4.0, 10.0), ZRange(high));
        // The 4 × 4 stairs give 16 × 4 = 64 below the cut and 16 × 6 = 96 above it.
        Assert.Equal(64, Volume(low), 6);
        Assert.Equal(96, Volume(high), 6);
    }

    [Fact]
    public void SliceByZRangeGivesAClosedSlabCappedAtBothCuts()
    {
        var mesh = MeshSlicer.TriangulateSolidToMesh(TestModel.Box(0, 0, 0, 2, 3, 10));

        // Cuts the 2 × 3 × 10 box between Z = 2 and Z = 5.
        var slab = MeshSlicer.SliceByZRange(mesh, 2, 5);

        Assert.Equal((2.0, 5.0), ZRange(slab));
        // 2 × 3 × 3 = 18.
        Assert.Equal(18, Volume(slab), 6);
        var edges = slab.Triangles.SelectMany(t => new[] { (t.a, t.b), (t.b, t.c), (t.c, t.a) }).ToList();
        var set = edges.ToHashSet();
        // Every directed edge appears once and its reverse also appears, so the slab is closed and
        // consistently wound.
        Assert.Equal(edges.Count, set.Count);
        Assert.All(edges, e => Assert.Contains((e.Item2, e.Item1), set));
        foreach (var z in new[] { 2.0, 5.0 })
        {
            double area = slab.Triangles.Select(t => (A: slab.Vertices[t.a], B: slab.Vertices[t.b], C: slab.Vertices[t.c]))
                .Where(t => t.A.z == z && t.B.z == z && t.C.z == z)
                .Sum(t => Math.Abs((t.B.x - t.A.x) * (t.C.y - t.A.y) - (t.B.y - t.A.y) * (t.C.x - t.A.x)) / 2);
            // The flat triangles at each cut plane form a cap of 2 × 3 = 6.
            Assert.Equal(6, area, 6);
        }

        // An empty range and a range above the mesh both return null.
        Assert.Null(MeshSlicer.SliceByZRange(mesh, 5, 5));
        Assert.Null(MeshSlicer.SliceByZRange(mesh, 20, 30));
    }

    [Fact]
    public void AssignBedsPacksPiecesSideBySideAndGivesATooTallPieceABedOfItsOwn()
    {
        // At this scale one foot prints as one millimetre: each piece is 120 mm wide.
        var bounds = new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(120, 50, 320) };
        // The pieces are 10, 290, 10 and 10 ft tall.
        var pieces = new[] { (0, 10), (10, 300), (300, 310), (310, 320) }
            .Select(z => new SlicedPiece { BottomElevationFeet = z.Item1, TopElevationFeet = z.Item2 }).ToList();

        // At a scale of 1/304.8, each foot prints as 1 mm on a 300 × 300 bed with 256 mm of
        // height.
        ModelSlicer.AssignBeds(pieces, bounds, 1 / 304.8, 300, 300, 256);

        Assert.Equal(new[] { true, false, true, true }, pieces.Select(p => p.FitsOnBed));
        Assert.Equal(new[] { 0, 1, 1, 2 }, pieces.Select(p => p.BedIndex));
        // The model is 120 ft wide, which prints as 120 mm.
        Assert.Equal(120, pieces[0].PrintWidthMm, 6);
        // The second piece prints 290 mm tall, more than the 256 mm bed height, so it is the one
        // marked as not fitting.
        Assert.Equal(290, pieces[1].PrintHeightMm, 6);
    }
}
