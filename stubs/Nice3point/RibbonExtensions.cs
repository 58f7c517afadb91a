// Stand-in for the Nice3point Revit extensions (Nice3point.Revit.Extensions.UI): ribbon helpers.
using Autodesk.Revit.UI;

namespace Nice3point.Revit.Extensions.UI;

public static class RibbonExtensions
{
    /// <summary>Creates the tab and the panel on it, or returns the panel when it exists.</summary>
    public static RibbonPanel CreatePanel(this UIControlledApplication application, string panelName, string tabName)
    {
        application.CreateRibbonTab(tabName);
        return application.GetRibbonPanels(tabName).FirstOrDefault(p => p.Name == panelName)
               ?? application.CreateRibbonPanel(tabName, panelName);
    }

    /// <summary>Adds a button that runs TCommand.</summary>
    public static PushButton AddPushButton<TCommand>(this RibbonPanel panel, string buttonText)
        where TCommand : IExternalCommand, new()
    {
        var command = typeof(TCommand);
        return panel.AddItem(new PushButtonData(command.FullName!, buttonText, command.Assembly.Location, command.FullName!));
    }
}
