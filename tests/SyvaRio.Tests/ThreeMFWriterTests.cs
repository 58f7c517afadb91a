/*
 * Writes 3MF packages with ThreeMFWriter.Export into a temporary folder per test and reads them
 * back through the zip entries and their XML. Read collects the entry names, the model text, the
 * base materials, each object's vertices and triangles, and the per-object extruder settings. The
 * tests cover captured models, sliced pieces with mesh soups, decimal formatting, inflation of
 * thin solids, mesh cleanup, MeshCleaner on its own, and a failed write. Doc and Capture are also
 * used by SlicingTests to build and capture models.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Xunit;
using SyvaRio.Core;
using SyvaRio.Export;
using SyvaRio.Models;

namespace SyvaRio.Tests;

public class ThreeMFWriterTests : IDisposable
{
    /// <summary>
    /// The 3MF core XML namespace; model elements are looked up under it.
    /// </summary>
    private static readonly XNamespace Core = "http://schemas.microsoft.com/3dmanufacturing/core/2015/02";
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own folder, which Dispose
    /// deletes along with its contents.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("syvario-3mf-").FullName;
    private string Out => Path.Combine(dir, "out.3mf");

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>A document whose active 3D view shows the given elements.</summary>
    internal static Document Doc(params Element[] elements)
    {
        // Builds a new document from Scene.New and adds each element to it in the order given.
        var doc = Scene.New();
        foreach (var e in elements) doc.Add(e);
        return doc;
    }

    /// <summary>The capture as ExportCommand runs it.</summary>
    internal static (ExportResults Results, CategoryManager Manager, BoundingBoxXYZ Bounds) Capture(Document doc)
    {
        var (results, _) = Scene.Capture(doc);
        // Names the CategoryManager after the document title without its extension. The bounds are
        // assumed non-null.
        return (results, new CategoryManager(results.TrackedElements, Path.GetFileNameWithoutExtension(doc.Title)),
            BoundsCalculator.CalculateModelBounds(results)!);
    }

    private sealed record Obj(int Id, string Name, int PIndex, List<double[]> V, List<int[]> T);

    private sealed record Package(string[] Entries, string ModelText, List<(string Name, string Color)> Bases, List<Obj> Objects,
        List<(int Id, int Extruder, string Name)> Settings);

    /// <summary>
    /// Opens the package and gathers what the tests compare. An entry that Read needs but cannot
    /// find makes it throw, except the settings config, which is optional.
    /// </summary>
    private static Package Read(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        string Text(string name) { using var r = new StreamReader(zip.GetEntry(name)!.Open()); return r.ReadToEnd(); }
        string text = Text("3D/3dmodel.model");
        var model = XDocument.Parse(text);
        // Parses with the invariant culture, so the reader does not depend on the current culture.
        double D(XElement e, string a) => double.Parse((string)e.Attribute(a)!, CultureInfo.InvariantCulture);
        // Each object's pindex is an index into the base materials list.
        var objects = model.Descendants(Core + "object").Select(o => new Obj((int)o.Attribute("id")!, (string)o.Attribute("name")!,
            (int)o.Attribute("pindex")!,
            o.Descendants(Core + "vertex").Select(v => new[] { D(v, "x"), D(v, "y"), D(v, "z") }).ToList(),
            o.Descendants(Core + "triangle").Select(t => new[] { (int)t.Attribute("v1")!, (int)t.Attribute("v2")!, (int)t.Attribute("v3")! }).ToList())).ToList();
        var bases = model.Descendants(Core + "base").Select(b => ((string)b.Attribute("name")!, (string)b.Attribute("displaycolor")!)).ToList();
        var settings = zip.GetEntry("Metadata/model_settings.config") == null ? new() :
            XDocument.Parse(Text("Metadata/model_settings.config")).Descendants("object").Select(o =>
            {
                // Takes the value of the single metadata element with the given key, and throws if
                // there is none or more than one.
                string M(string key) => (string)o.Elements("metadata").Single(m => (string)m.Attribute("key")! == key).Attribute("value")!;
                return ((int)o.Attribute("id")!, int.Parse(M("extruder")), M("name"));
            }).ToList();
        // Sorts entry names ordinally, so "3D" comes before "Metadata", then "[", then "_".
        return new Package(zip.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal).ToArray(), text, bases, objects, settings);
    }

    /// <summary>
    /// Matches a vertex to within 1e-4 mm on every axis.
    /// </summary>
    private static void AssertHasVertex(Obj o, double x, double y, double z) =>
        Assert.Contains(o.V, v => Math.Abs(v[0] - x) < 1e-4 && Math.Abs(v[1] - y) < 1e-4 && Math.Abs(v[2] - z) < 1e-4);

    [Fact]
    public void CapturedModelExportsOneColouredObjectPerCategoryInScaledMillimetresFromTheBottom()
    {
        var doc = Doc(
            new Wall { Category = TestModel.Cat(BuiltInCategory.OST_Walls), WallType = new WallType { Name = "Generic" },
                Geometry = TestModel.Geometry(TestModel.Box(0, 0, 2, 10, 1, 12)) },
            new Floor { Category = TestModel.Cat(BuiltInCategory.OST_Floors), Geometry = TestModel.Geometry(TestModel.Box(0, 0, 2, 10, 10, 3)) },
            new FamilyInstance { Category = TestModel.Cat(BuiltInCategory.OST_Planting),
                Geometry = TestModel.Geometry(new Mesh(new[] { new XYZ(5, 5, 3), new XYZ(6, 5, 3), new XYZ(5, 6, 4) }, new[] { 0, 1, 2 })) });
        var (_, manager, bounds) = Capture(doc);
        // At a scale of 0.1, one foot exports as 304.8 × 0.1 = 30.48 mm.
        const double s = 0.1;

        // Passes the lowest Z of the bounds, 2 ft, so that Z is exported as 0.
        Assert.True(ThreeMFWriter.Export(manager.GetExportDictionary(), Out, s, bounds.Min.Z, "Building_Assembly", false, null, 0,
            rawMeshDict: manager.GetRawMeshesDictionary(), preTriangulatedMeshes: null, inflationExcludedCategories: new()));

        var p = Read(Out);
        Assert.Equal(new[] { "3D/3dmodel.model", "Metadata/model_settings.config", "[Content_Types].xml", "_rels/.rels" }, p.Entries);
        var names = new[] { "Walls: Generic", "Floors", "Plantings" };
        Assert.Equal(names.Select(n => (n, CategoryPalette.GetHex(n))), p.Bases);
        Assert.Equal(names, p.Objects.Select(o => p.Bases[o.PIndex].Name));
        Assert.Equal(names, p.Objects.Select(o => o.Name));
        // Each box exports as 12 triangles and the planting mesh as 1.
        Assert.Equal(new[] { 12, 12, 1 }, p.Objects.Select(o => o.T.Count));
        Assert.All(p.Objects, o => Assert.All(o.T.SelectMany(t => t), i => Assert.InRange(i, 0, o.V.Count - 1)));
        // The wall corner (10, 1, 12) becomes (304.8, 30.48, (12 − 2) × 30.48).
        AssertHasVertex(p.Objects[0], 304.8, 30.48, 304.8);
        Assert.Equal(0, p.Objects[1].V.Min(v => v[2]), 6);
        // The planting vertex (5, 6, 4) becomes (152.4, 182.88, 2 × 30.48).
        AssertHasVertex(p.Objects[2], 152.4, 182.88, 60.96);
        // Each object's settings entry has the same id as the object and the extruder slot for its
        // name.
        Assert.Equal(p.Objects.Select(o => (o.Id, CategoryPalette.GetExtruderSlot(o.Name), o.Name)), p.Settings);
    }

    [Fact]
    public void ASlicedPieceExportsItsSolidsAndMeshSoupsFromItsOwnBottom()
    {
        var piece = new SlicedPiece { Name = "Floor 2", BottomElevationFeet = 4, TopElevationFeet = 10 };
        piece.AddSolid("Walls: Generic", TestModel.Box(0, 0, 4, 10, 1, 10));
        // The stairs box spans X 0..4 and Y 2..6, and is cut to Z 4..10 before being added as a
        // soup.
        var soup = MeshSlicer.SliceByZRange(MeshSlicer.TriangulateSolidToMesh(TestModel.Box(0, 2, 0, 4, 6, 10)), 4, 10);
        piece.AddMeshSoup("Stairs", soup);

        Assert.True(ThreeMFWriter.Export(piece.CategorySolids, Out, 0.1, piece.BottomElevationFeet, piece.Name, false, null, 0,
            rawMeshDict: null, preTriangulatedMeshes: piece.CategoryMeshes, inflationExcludedCategories: new()));

        var p = Read(Out);
        // Object names carry the piece name and an em dash, with the solids written before the
        // mesh soups.
        Assert.Equal(new[] { "Floor 2 — Walls: Generic", "Floor 2 — Stairs" }, p.Objects.Select(o => o.Name));
        var stairs = p.Objects[1];
        // The soup is written with its own vertex and triangle counts.
        Assert.Equal((soup.Vertices.Count, soup.Triangles.Count), (stairs.V.Count, stairs.T.Count));
        Assert.Equal((0.0, 182.88), (stairs.V.Min(v => v[2]), Math.Round(stairs.V.Max(v => v[2]), 6)));
        // The stairs corner (4, 6, 10), measured from the bottom at 4, becomes (121.92, 182.88, 6
        // × 30.48).
        AssertHasVertex(stairs, 121.92, 182.88, 182.88);
        AssertHasVertex(p.Objects[0], 304.8, 30.48, 0);
        Assert.Equal(("Walls: Generic", "Stairs"), (p.Settings[0].Name, p.Settings[1].Name));
        Assert.Equal(CategoryPalette.GetExtruderSlot("Stairs"), p.Settings[1].Extruder);
    }

    [Fact]
    public void VerticesAreWrittenWithADecimalPointUnderACommaCulture()
    {
        var saved = CultureInfo.CurrentCulture;
        try
        {
            // German formatting uses a comma as its decimal separator. The finally block restores
            // the previous culture even if Export throws.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Assert.True(ThreeMFWriter.Export(new Dictionary<string, List<Solid>> { ["Floors"] = new() { TestModel.Box(0, 0, 0, 1.5, 1, 1) } },
                Out, 1, 0));
        }
        finally
        {
            CultureInfo.CurrentCulture = saved;
        }

        var p = Read(Out);
        Assert.DoesNotContain(",", string.Concat(p.ModelText.Split('\n').Where(l => l.Contains("<vertex"))));
        // At a scale of 1, 1.5 ft becomes 457.2 mm.
        AssertHasVertex(p.Objects[0], 457.2, 304.8, 304.8);
    }

    [Theory]
    [InlineData("Walls: Generic", "Floors", 5.0)]
    [InlineData("Floors", "Floors", 3.048)]
    [InlineData("Walls: Generic", "Walls", 3.048)]
    public void InflationThickensAThinSolidUnlessItsCategoryIsExcluded(string category, string excluded, double thicknessMm)
    {
        // The plate is 0.01 ft thick, which is 3.048 mm at a scale of 1.
        var plate = new Dictionary<string, List<Solid>> { [category] = new() { TestModel.Box(0, 0, 0, 10, 10, 0.01) } };

        // Thin solids are raised to 5 mm unless their category is excluded. The last row shows
        // that the exclusion "Walls" also covers "Walls: Generic".
        Assert.True(ThreeMFWriter.Export(plate, Out, 1, 0, minThicknessMm: 5, inflationExcludedCategories: new() { excluded }));

        var z = Read(Out).Objects.Single().V.Select(v => v[2]).ToList();
        Assert.Equal(thicknessMm, z.Max() - z.Min(), 4);
    }

    [Fact]
    public void MeshCleanupWeldsEachObjectAndReportsItsCounts()
    {
        var reports = new List<MeshCleaner.Report>();
        var solids = new Dictionary<string, List<Solid>>
        {
            ["Floors"] = new() { TestModel.Box(0, 0, 0, 10, 10, 1) },
            ["Roofs"] = new() { TestModel.Box(0, 0, 9, 10, 10, 10) },
        };

        // Cleanup adds one report per exported object, in the same order as the objects.
        Assert.True(ThreeMFWriter.Export(solids, Out, 1, 0, cleanMesh: true, cleanupReports: reports));

        var objects = Read(Out).Objects;
        Assert.Equal(2, reports.Count);
        Assert.All(reports.Zip(objects), x =>
        {
            var (r, o) = x;
            Assert.True(r.Succeeded);
            // A triangulated box has 24 vertices, 4 per face, which weld down to its 8 corners,
            // and its 12 triangles are kept.
            Assert.Equal((24, 12, 8, 12), (r.InputVertices, r.InputTriangles, r.OutputVertices, r.OutputTriangles));
            Assert.Equal((r.OutputVertices, r.OutputTriangles), (o.V.Count, o.T.Count));
        });
    }

    [Fact]
    public void MeshCleanerWeldsRepeatedVerticesDropsADegenerateTriangleAndCompacts()
    {
        var vertices = new List<(double, double, double)> { (0, 0, 0), (1, 0, 0), (0, 1, 0), (1, 0, 0), (1, 1, 0), (0, 1, 0) };
        var triangles = new List<(int, int, int)> { (0, 1, 2), (3, 4, 5), (0, 1, 3) };

        // Vertices 3 and 5 repeat vertices 1 and 2. After welding, (0, 1, 3) becomes (0, 1, 1) and
        // is dropped. Vertex 4 moves to index 3, so (3, 4, 5) becomes (1, 3, 2).
        var (v, t, report) = MeshCleaner.Clean(vertices, triangles);

        Assert.Equal(new[] { (0.0, 0.0, 0.0), (1.0, 0.0, 0.0), (0.0, 1.0, 0.0), (1.0, 1.0, 0.0) }, v);
        Assert.Equal(new[] { (0, 1, 2), (1, 3, 2) }, t);
        Assert.True(report.Succeeded);
        Assert.Equal((6, 3, 4, 2), (report.InputVertices, report.InputTriangles, report.OutputVertices, report.OutputTriangles));
    }

    [Fact]
    public void ExportToAnUnwritablePathReturnsFalse()
    {
        // The "missing" subfolder is never created, so writing to this path fails, and Export
        // returns false without leaving a file.
        string path = Path.Combine(dir, "missing", "out.3mf");

        Assert.False(ThreeMFWriter.Export(new Dictionary<string, List<Solid>> { ["Floors"] = new() { TestModel.Box(0, 0, 0, 1, 1, 1) } }, path, 1));
        Assert.False(File.Exists(path));
    }
}
