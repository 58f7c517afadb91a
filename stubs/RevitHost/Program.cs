// Stand-in for the host's part of Revit: reads an add-in manifest, loads the assembly it names, starts the
// application class and lists the ribbon it made. On Windows it then opens a small model and presses each button.
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        var manifest = Path.GetFullPath(args.Length > 0 ? args[0] : "src/bin/Debug/net8.0-windows/SyvaRio.addin");
        // Only the first AddIn element is read, and its Type is not checked; Revit loads every
        // AddIn entry in a manifest.
        var addIn = XDocument.Load(manifest).Root!.Element("AddIn")!;
        var assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(manifest)!, addIn.Element("Assembly")!.Value));
        var application = (IExternalApplication)assembly.CreateInstance(addIn.Element("FullClassName")!.Value)!;
        var ribbon = new UIControlledApplication();
        Console.WriteLine($"{addIn.Element("FullClassName")!.Value} from {manifest}: {application.OnStartup(ribbon)}");

        var buttons = new List<PushButton>();
        foreach (var tab in ribbon.Tabs)
        {
            Console.WriteLine($"Tab \"{tab}\"");
            foreach (var panel in ribbon.GetRibbonPanels(tab))
            {
                Console.WriteLine($"  Panel \"{panel.Name}\"");
                foreach (var button in panel.Buttons)
                    Console.WriteLine($"    Button \"{button.ItemText.Replace("\n", "\\n")}\" -> {button.ClassName}");
                buttons.AddRange(panel.Buttons);
            }
        }

        if (!OperatingSystem.IsWindows())
        {
            Console.WriteLine("The button opens WPF windows, which need Windows; stopping here.");
            return 0;
        }

        var uiApplication = new UIApplication { ActiveUIDocument = new UIDocument(BuildModel()) };
        foreach (var button in buttons)
        {
            var command = (IExternalCommand)assembly.CreateInstance(button.ClassName)!;
            string message = "";
            var result = command.Execute(new ExternalCommandData(uiApplication), ref message, new ElementSet());
            Console.WriteLine($"{button.ClassName}: {result}");
        }
        // OnShutdown is never called here, while Revit calls it on each started application when
        // it closes.
        return 0;
    }

    /// <summary>Two levels, four walls, a floor and a roof, shown in the active 3D view.</summary>
    private static Document BuildModel()
    {
        var doc = new Document("Sample House");
        doc.Add(new Level { Name = "Level 1", Elevation = 0 });
        doc.Add(new Level { Name = "Level 2", Elevation = 10 });
        var wallType = new WallType { Name = "Generic - 8\"" };
        foreach (var (x0, y0, x1, y1) in new[] { (0.0, 0.0, 30.0, 1.0), (0.0, 19.0, 30.0, 20.0), (0.0, 1.0, 1.0, 19.0), (29.0, 1.0, 30.0, 19.0) })
            doc.Add(new Wall { WallType = wallType, Category = new Category(BuiltInCategory.OST_Walls), Geometry = Box(x0, y0, 0, x1, y1, 20) });
        doc.Add(new Floor { Category = new Category(BuiltInCategory.OST_Floors), Geometry = Box(0, 0, -1, 30, 20, 0) });
        doc.Add(new RoofBase { Category = new Category(BuiltInCategory.OST_Roofs), Geometry = Box(0, 0, 20, 30, 20, 21) });
        doc.ActiveView = doc.Add(new View3D { Name = "{3D}" });
        return doc;
    }

    private static GeometryElement Box(double x0, double y0, double z0, double x1, double y1, double z1)
    {
        var loop = new CurveLoop();
        loop.Append(Line.CreateBound(new XYZ(x0, y0, z0), new XYZ(x1, y0, z0)));
        loop.Append(Line.CreateBound(new XYZ(x1, y0, z0), new XYZ(x1, y1, z0)));
        loop.Append(Line.CreateBound(new XYZ(x1, y1, z0), new XYZ(x0, y1, z0)));
        loop.Append(Line.CreateBound(new XYZ(x0, y1, z0), new XYZ(x0, y0, z0)));
        return new GeometryElement(GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, z1 - z0));
    }
}
