/*
 * Builds small models, runs them through GeometryExtractor.ProcessVisibleElements and checks where
 * each solid and tracked element lands. Scene creates a document whose active view is a View3D and
 * places elements with a category and geometry. Capture then returns the filled ExportResults
 * together with that run's ProcessingStats. The tests cover the per-category lists, labels on
 * tracked elements, section-box trimming, routing of family instances, nested instances, skipped
 * and failing elements, and the mapping from saved quality to detail level.
 */
using Xunit;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using SyvaRio.Core;
using SyvaRio.Models;
using static Autodesk.Revit.DB.BuiltInCategory;

namespace SyvaRio.Tests;

/// <summary>Small models in a 3D view, captured the way ExportCommand does.</summary>
internal static class Scene
{
    /// <summary>
    /// Capture casts doc.ActiveView to View3D, so every scene has to start here or set such a view
    /// itself.
    /// </summary>
    public static Document New()
    {
        var doc = new Document("Tower.rvt");
        doc.ActiveView = doc.Add(new View3D());
        return doc;
    }

    /// <summary>
    /// A null category leaves the element uncategorised. The element is returned from doc.Add so a
    /// test can hide it or read its Id.
    /// </summary>
    public static T Put<T>(Document doc, T e, BuiltInCategory? cat, params GeometryObject[] geo) where T : Element
    {
        e.Category = cat is { } c ? TestModel.Cat(c) : null;
        e.Geometry = TestModel.Geometry(geo);
        return doc.Add(e);
    }

    /// <summary>
    /// The family name and the symbol name are what tracked elements report as FamilyName and
    /// TypeName.
    /// </summary>
    public static FamilyInstance Family(Document doc, BuiltInCategory? cat, string family, string type, params GeometryObject[] geo) =>
        Put(doc, new FamilyInstance { Symbol = new FamilySymbol { Name = type, Family = new Family { Name = family } } }, cat, geo);

    public static ElementId Material(Document doc, string name) => doc.Add(new Material { Name = name }).Id;

    /// <summary>
    /// The quality text goes through ParseQuality and then ToViewDetailLevel, so the default
    /// Standard captures at Medium detail, as the quality theory checks.
    /// </summary>
    public static (ExportResults, ProcessingStats) Capture(Document doc, string quality = "Standard")
    {
        var results = new ExportResults();
        var stats = new ProcessingStats();
        GeometryExtractor.ProcessVisibleElements(doc, (View3D)doc.ActiveView!, results, stats,
            QualityExtensions.ParseQuality(quality).ToViewDetailLevel());
        return (results, stats);
    }

    /// <summary>A 100 x 40 ft house: three walls, floor, door, window, tree, stairs, a direct shape, a hidden wall.</summary>
    public static Document House()
    {
        var doc = New();
        var glass = Material(doc, "Glass");
        var wood = Material(doc, "Wood");
        var generic = new WallType { Name = "Generic 8in" };
        // Walls hold 1000 + 1000 + 380 cubic feet (the brick wall is 1 × 38 × 10), which is the
        // 2380 the capture test expects.
        Put(doc, new Wall { WallType = generic }, OST_Walls, TestModel.Box(0, 0, 0, 100, 1, 10));
        Put(doc, new Wall { WallType = generic }, OST_Walls, TestModel.Box(0, 39, 0, 100, 40, 10));
        Put(doc, new Wall { WallType = new WallType { Name = "Brick" } }, OST_Walls, TestModel.Box(0, 1, 0, 1, 39, 10));
        Put(doc, new Floor { Type = new ElementType { Name = "Slab" } }, OST_Floors, TestModel.Box(0, 0, -1, 100, 40, 0));
        // The glass box is 3 × 1 × 7 = 21 and the wood box 0.5 × 1 × 7.5 = 3.75, one box per
        // material.
        Family(doc, OST_Doors, "Single Glass Door", "36x84",
            TestModel.Box(10, 0, 0, 13, 1, 7, glass), TestModel.Box(9.5, 0, 0, 10, 1, 7.5, wood));
        // The window geometry sits in a GeometryInstance moved to (20, -0.5, 4), so its glass
        // reaches y -0.5, which is the house's minimum y.
        Family(doc, OST_Windows, "Casement", "24x36", new GeometryInstance(TestModel.Geometry(
            TestModel.Box(0, 0, 0, 2, 0.5, 3, glass), TestModel.Box(0, 0, 3, 2, 0.5, 3.5, wood)),
            Transform.CreateTranslation(new XYZ(20, -0.5, 4))));
        // Four points and four index triples form a closed tetrahedron mesh, which is tracked but
        // gives no solid.
        Family(doc, OST_Planting, "Oak", "30ft", new Mesh(
            new[] { new XYZ(60, 10, 0), new XYZ(62, 10, 0), new XYZ(61, 12, 0), new XYZ(61, 11, 6) },
            new[] { 0, 2, 1, 0, 1, 3, 1, 2, 3, 2, 0, 3 }));
        Put(doc, new Stairs(), OST_Stairs, TestModel.Box(30, 10, 0, 34, 14, 10));
        // The direct shape reaches x 102 and z 12, the house's maximum bounds.
        Put(doc, new DirectShape(), OST_Site, TestModel.Box(101, 0, 0, 102, 1, 12));
        // Once hidden, this wall is not captured and is not counted in WallCount either.
        var hidden = Put(doc, new Wall { WallType = generic }, OST_Walls, TestModel.Box(200, 0, 0, 201, 1, 10));
        doc.ActiveView!.HideElements(new[] { hidden.Id });
        return doc;
    }
}

public class CaptureTests
{
    /// <summary>
    /// Joins the AutoCategory of each tracked element of one family in capture order, so every
    /// assertion on it also pins that order.
    /// </summary>
    private static string Cats(ExportResults r, string family) =>
        string.Join(",", r.TrackedElements.Where(t => t.FamilyName == family).Select(t => t.AutoCategory));

    [Fact]
    public void CapturesHouseIntoListsTrackedElementsAndStats()
    {
        var (r, s) = Scene.Capture(Scene.House());

        Assert.Equal(3, r.Walls.Count);
        Assert.Equal(2380, r.Walls.Sum(x => x.Volume), 6);
        Assert.Equal(4000, Assert.Single(r.Floors).Volume, 6);
        Assert.Equal(21, Assert.Single(r.Door_Glass).Volume, 6);
        Assert.Equal(3.75, Assert.Single(r.Doors).Volume, 6);
        Assert.Equal(3, Assert.Single(r.Windows_Glass).Volume, 6);
        Assert.Equal(0.5, Assert.Single(r.Windows_Frames).Volume, 6);
        Assert.Single(r.Stairs);
        Assert.Single(r.Other);
        Assert.Empty(r.Plantings);
        // Ten solids: three walls plus one each in Floors, Door_Glass, Doors, Windows_Glass,
        // Windows_Frames, Stairs and Other. The tree adds none.
        Assert.Equal(10, r.GetTotalSolidCount());
        // This matches the eight lists above that hold solids; Plantings stays empty.
        Assert.Equal(8, r.GetCategoryCount());

        Assert.Equal("Walls: Generic 8in,Walls: Generic 8in,Walls: Brick", Cats(r, "Wall"));
        Assert.Equal("Door_Glass,Doors", Cats(r, "Single Glass Door"));
        Assert.Equal("Windows_Glass,Windows_Frames", Cats(r, "Casement"));
        Assert.Equal("Stairs", Cats(r, "Stairs"));
        Assert.Equal("Other", Cats(r, "DirectShape"));
        // Eleven entries: one for each of the ten solids, plus the tree, which has no solid.
        Assert.Equal(11, r.TrackedElements.Count);
        var floor = r.TrackedElements.Single(t => t.FamilyName == "Floor");
        Assert.Equal(("Floors", "Slab"), (floor.AutoCategory, floor.TypeName));
        var door = r.TrackedElements.Where(t => t.FamilyName == "Single Glass Door").ToList();
        // The door's glass part carries the material name and its wood part carries none.
        Assert.Equal(new[] { "Glass", null }, door.Select(t => t.MaterialLabel));
        Assert.All(door, t => Assert.Equal("36x84", t.TypeName));
        var tree = r.TrackedElements.Single(t => t.FamilyName == "Oak");
        // The tree keeps its geometry as one raw mesh of four triangles and no solids, which is
        // why r.Plantings is empty.
        Assert.Equal(("Plantings", "30ft", 0, 4), (tree.AutoCategory, tree.TypeName, tree.Solids.Count, tree.RawMeshes.Single().NumTriangles));

        // The hidden wall is not counted, so walls show 3 of 3. GetTotalProcessed gives 5: the
        // three walls, the floor and the stairs.
        Assert.Equal((3, 3, 1, 1, 1, 1), (s.WallCount, s.WallsProcessed, s.FloorCount, s.FloorsProcessed, s.StairCount, s.StairsProcessed));
        Assert.Equal(5, s.GetTotalProcessed());
        Assert.Empty(s.Errors);
        Assert.False(s.SectionBoxFilterActive);
    }

    [Fact]
    public void SectionBoxTrimsCrossingSolidsAndDropsOutsideOnes()
    {
        var doc = Scene.New();
        var wall = Scene.Put(doc, new Wall(), OST_Walls, TestModel.Box(5, 0, 0, 15, 1, 10));
        Scene.Put(doc, new Floor(), OST_Floors, TestModel.Box(20, 0, 0, 30, 10, 1));
        Scene.Put(doc, new Stairs(), OST_Stairs, TestModel.Box(3, 3, 0, 4, 4, 1));
        var view = (View3D)doc.ActiveView!;
        // Local box 0..10 moved +2 in X: the region is x 2..12.
        view.SetSectionBox(new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(10, 10, 10), Transform = Transform.CreateTranslation(new XYZ(2, 0, 0)) });

        var (r, s) = Scene.Capture(doc);

        // The wall spans x 5 to 15 and keeps x 5 to 12: 7 × 1 × 10 = 70.
        Assert.Equal(70, Assert.Single(r.Walls).Volume, 6);
        // The floor at x 20 to 30 lies wholly outside the region and is dropped.
        Assert.Empty(r.Floors);
        // The stairs lie wholly inside and keep their full 1 cubic foot.
        Assert.Equal(1, Assert.Single(r.Stairs).Volume, 6);
        Assert.True(s.SectionBoxFilterActive);
        Assert.Equal((2, 1), (s.ElementsClippedBySectionBox, s.ElementsFilteredBySectionBox));
        // The dropped floor is still counted but not processed, and it leaves no tracked element.
        Assert.Equal((1, 0), (s.FloorCount, s.FloorsProcessed));
        Assert.DoesNotContain(r.TrackedElements, t => t.AutoCategory == "Floors");
        Assert.Equal(70, r.TrackedElements.Single(t => t.ElementId == wall.Id.Value).Solids.Single().Volume, 6);

        // A box of no height builds no clipper: nothing is trimmed.
        view.SetSectionBox(new BoundingBoxXYZ { Min = new XYZ(0, 0, 5), Max = new XYZ(10, 10, 5) });
        var (flat, fs) = Scene.Capture(doc);
        // Untrimmed, the wall is back to 10 × 1 × 10 = 100 cubic feet.
        Assert.Equal(100, Assert.Single(flat.Walls).Volume, 6);
        Assert.Single(flat.Floors);
        Assert.False(fs.SectionBoxFilterActive);
    }

    /// <summary>
    /// Each row gives one material along with the names. Window Trim and Muntin Bars stay frames
    /// despite Glass, Glazing and Clear Float count as glass, and glass on a furniture family
    /// changes nothing. Only the mullion row expects a tracked category that differs from its list.
    /// </summary>
    [Theory]
    [InlineData(OST_Doors, "Oven Trim", "A", "Glass", "Appliances", "Appliances")]
    [InlineData(OST_Windows, "Window Trim", "A", "Glass", "Windows_Frames", "Windows_Frames")]
    [InlineData(OST_Windows, "Casement", "Muntin Bars", "Glass", "Windows_Frames", "Windows_Frames")]
    [InlineData(OST_Doors, "Storefront Entry", "A", "Glazing", "Windows_Glass", "Windows_Glass")]
    [InlineData(OST_CurtainWallPanels, "System Panel", "A", "Clear Float", "Windows_Glass", "Windows_Glass")]
    [InlineData(OST_CurtainWallPanels, "System Panel", "A", "Aluminum", "Windows_Frames", "Windows_Frames")]
    [InlineData(OST_Doors, "Panel Door", "A", "Oak", "Doors", "Doors")]
    [InlineData(OST_Furniture, "Glass Table", "A", "Glass", "Furniture", "Furniture")]
    [InlineData(OST_CurtainWallMullions, "Mullion", "A", "Steel", "CurtainWalls", "Other")]
    public void RoutesFamilyInstanceByNamesCategoryAndMaterial(BuiltInCategory cat, string family, string type, string material, string tracked, string list)
    {
        var doc = Scene.New();
        var solid = TestModel.Box(0, 0, 0, 1, 1, 1);
        solid.Faces[^1].MaterialElementId = Scene.Material(doc, material); // the first face with a material decides
        Scene.Family(doc, cat, family, type, solid);

        var (r, _) = Scene.Capture(doc);

        Assert.Equal(tracked, Assert.Single(r.TrackedElements).AutoCategory);
        Assert.Single(r.GetCategoryDictionary()[list]);
        Assert.Equal(1, r.GetTotalSolidCount());
    }

    [Fact]
    public void FamilyInstanceKeepsTopLevelAndNestedSolids()
    {
        var doc = Scene.New();
        // The chair is nested two GeometryInstances deep, moved (5, 0, 0) and then (0, 5, 0). Its
        // volume of 1 × 1 × 2 = 2 follows the table's 4 × 4 × 3 = 48 in Furniture.
        var chair = new GeometryInstance(TestModel.Geometry(TestModel.Box(0, 0, 0, 1, 1, 2)), Transform.CreateTranslation(new XYZ(5, 0, 0)));
        Scene.Family(doc, OST_Furniture, "Table Set", "A", TestModel.Box(0, 0, 0, 4, 4, 3),
            new GeometryInstance(TestModel.Geometry(chair), Transform.CreateTranslation(new XYZ(0, 5, 0))));

        var (r, _) = Scene.Capture(doc);

        Assert.Equal(new[] { 48.0, 2.0 }, r.Furniture.Select(x => Math.Round(x.Volume, 6)));
        // Both solids stay on the one tracked family instance.
        Assert.Equal(2, Assert.Single(r.TrackedElements).Solids.Count);
    }

    [Fact]
    public void CurtainSystemSplitsByMaterialAndOtherElementsByCategory()
    {
        var doc = Scene.New();
        var glass = Scene.Material(doc, "Glass");
        // The curtain system has no category yet is still captured, unlike the uncategorised
        // Element skipped in the next test. Its glass box is 4 × 0.1 × 8 = 3.2, and the second
        // box, 0.5 × 0.5 × 8 = 2, has no material and goes to frames labelled Frame.
        var cs = Scene.Put(doc, new CurtainSystem(), null, new GeometryInstance(TestModel.Geometry(
            TestModel.Box(0, 0, 0, 4, 0.1, 8, glass), TestModel.Box(4, 0, 0, 4.5, 0.5, 8)), Transform.Identity));
        Scene.Put(doc, new Element(), OST_StructuralColumns, TestModel.Box(0, 0, 0, 1, 1, 9));

        var (r, _) = Scene.Capture(doc);

        Assert.Equal(3.2, Assert.Single(r.Windows_Glass).Volume, 6);
        Assert.Equal(2, Assert.Single(r.Windows_Frames).Volume, 6);
        Assert.Equal(9, Assert.Single(r.Columns).Volume, 6);
        // Both tracked entries carry the curtain system's id, glass first, and both come before
        // the column.
        Assert.Equal(new[] { ("Windows_Glass", "Glass", cs.Id.Value), ("Windows_Frames", "Frame", cs.Id.Value) },
            r.TrackedElements.Take(2).Select(t => (t.AutoCategory, t.MaterialLabel, t.ElementId)));
        Assert.Equal("Columns", r.TrackedElements[2].AutoCategory);
    }

    [Fact]
    public void SkipsEmptyAndUncategorisedElementsAndLogsFailuresWithoutStopping()
    {
        var doc = Scene.New();
        // A 0.01 ft cube is counted as a wall but yields no solid, so WallsProcessed stays 0.
        Scene.Put(doc, new Wall(), OST_Walls, TestModel.Box(0, 0, 0, 0.01, 0.01, 0.01));
        // Neither this uncategorised element nor the uncategorised family instance below reaches
        // the results.
        Scene.Put(doc, new Element(), null, TestModel.Box(0, 0, 0, 1, 1, 1));
        Scene.Family(doc, null, "Loose", "A", TestModel.Box(0, 0, 0, 1, 1, 1));
        // A null face makes this floor fail. The error is logged as "Floor <id>: ..." and capture
        // goes on to the roof after it.
        var broken = Scene.Put(doc, new Floor(), OST_Floors, new Solid(new Face[] { null! }));
        Scene.Put(doc, new RoofBase(), OST_Roofs, TestModel.Box(0, 0, 0, 2, 2, 1));

        var (r, s) = Scene.Capture(doc);

        // The roof is 2 × 2 × 1 = 4 and is the only element that reaches the results.
        Assert.Equal(4, Assert.Single(r.Roofs).Volume, 6);
        Assert.Equal("Roofs", Assert.Single(r.TrackedElements).AutoCategory);
        Assert.Equal(1, r.GetTotalSolidCount());
        Assert.Equal((1, 0, 1, 0, 1, 1), (s.WallCount, s.WallsProcessed, s.FloorCount, s.FloorsProcessed, s.RoofCount, s.RoofsProcessed));
        Assert.StartsWith($"Floor {broken.Id}: ", Assert.Single(s.Errors));
    }

    /// <summary>
    /// Names must match exactly: "High Detail" with a space and null both fall back to Standard.
    /// </summary>
    [Theory]
    [InlineData("Draft", Quality.Draft, ViewDetailLevel.Coarse)]
    [InlineData("Standard", Quality.Standard, ViewDetailLevel.Medium)]
    [InlineData("HighDetail", Quality.HighDetail, ViewDetailLevel.Fine)]
    [InlineData("High Detail", Quality.Standard, ViewDetailLevel.Medium)]
    [InlineData(null, Quality.Standard, ViewDetailLevel.Medium)]
    public void SavedQualityParsesAndMapsToDetailLevel(string? saved, Quality quality, ViewDetailLevel level)
    {
        var q = QualityExtensions.ParseQuality(saved);
        Assert.Equal((quality, level), (q, q.ToViewDetailLevel()));
        // The ToString of any parsed quality parses back to the same value.
        Assert.Equal(q, QualityExtensions.ParseQuality(q.ToString()));
    }
}
