// Stand-in for Revit's API (Autodesk.Revit.UI): dialogs, theme, application and ribbon, external command contracts.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public enum Result { Succeeded, Failed, Cancelled }

public enum UITheme { Light, Dark }

public static class UIThemeManager
{
    public static UITheme CurrentTheme { get; set; } = UITheme.Light;
}

/// <summary>Shows a message as "title: text" on standard output.</summary>
public static class TaskDialog
{
    public static void Show(string title, string mainInstruction) => Console.WriteLine($"{title}: {mainInstruction}");
}

public class UIDocument(Document document)
{
    public Document Document { get; } = document;
}

public class UIApplication
{
    public UIDocument? ActiveUIDocument { get; set; }
}

public class ExternalCommandData(UIApplication application)
{
    public UIApplication Application { get; } = application;
}

public class ElementSet { }

public interface IExternalCommand
{
    Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
}

public interface IExternalApplication
{
    Result OnStartup(UIControlledApplication application);
    Result OnShutdown(UIControlledApplication application);
}

/// <summary>Keeps the ribbon tabs and panels created, so the host can list them.</summary>
public class UIControlledApplication
{
    private readonly List<string> tabs = new();
    private readonly List<RibbonPanel> panels = new();

    public IReadOnlyList<string> Tabs => tabs;

    public void CreateRibbonTab(string tabName)
    {
        // A repeated tab name is ignored here; Revit throws when a tab with that name already
        // exists.
        if (!tabs.Contains(tabName)) tabs.Add(tabName);
    }

    public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
    {
        // The tab is created when it is missing; Revit throws instead when the named tab does not
        // exist.
        CreateRibbonTab(tabName);
        var panel = new RibbonPanel(tabName, panelName);
        panels.Add(panel);
        return panel;
    }

    public List<RibbonPanel> GetRibbonPanels(string tabName) => panels.Where(p => p.Tab == tabName).ToList();
}

public class RibbonPanel
{
    private readonly List<PushButton> buttons = new();
    internal RibbonPanel(string tab, string name) { Tab = tab; Name = name; }
    public string Tab { get; }
    public string Name { get; }
    public IReadOnlyList<PushButton> Buttons => buttons;

    public PushButton AddItem(PushButtonData itemData)
    {
        var button = new PushButton(itemData);
        buttons.Add(button);
        return button;
    }
}

public class PushButtonData(string name, string text, string assemblyName, string className)
{
    public string Name { get; } = name;
    public string Text { get; } = text;
    public string AssemblyName { get; } = assemblyName;
    public string ClassName { get; } = className;
}

public class PushButton
{
    private readonly PushButtonData data;
    internal PushButton(PushButtonData data) => this.data = data;
    public string Name => data.Name;
    public string ItemText => data.Text;
    public string AssemblyName => data.AssemblyName;
    public string ClassName => data.ClassName;
}
