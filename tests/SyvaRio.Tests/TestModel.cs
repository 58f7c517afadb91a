using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace SyvaRio.Tests;

/// <summary>Builds models in the Revit stand-in, and keeps the app-data folder away from the user's.</summary>
internal static class TestModel
{
    /// <summary>
    /// The roaming app-data folder (settings, change log) of the tests: a fresh temporary folder. It must exist, or
    /// ApplicationData resolves to "" off Windows and the files land in the working folder.
    /// </summary>
    public static readonly string AppData = Path.Combine(Path.GetTempPath(), "syvario-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void PointAppDataAtTemp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
        Environment.SetEnvironmentVariable("APPDATA", AppData);
        Directory.CreateDirectory(AppData);
    }

    /// <summary>An axis-aligned box in feet, every face of the given material.</summary>
    public static Solid Box(double x0, double y0, double z0, double x1, double y1, double z1, ElementId? material = null)
    {
        var loop = new CurveLoop();
        loop.Append(Line.CreateBound(new XYZ(x0, y0, z0), new XYZ(x1, y0, z0)));
        loop.Append(Line.CreateBound(new XYZ(x1, y0, z0), new XYZ(x1, y1, z0)));
        loop.Append(Line.CreateBound(new XYZ(x1, y1, z0), new XYZ(x0, y1, z0)));
        loop.Append(Line.CreateBound(new XYZ(x0, y1, z0), new XYZ(x0, y0, z0)));
        var solid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, z1 - z0);
        if (material != null)
            foreach (Face face in solid.Faces) face.MaterialElementId = material;
        return solid;
    }

    public static GeometryElement Geometry(params GeometryObject[] objects) => new(objects);

    public static Category Cat(BuiltInCategory category) => new(category);
}
