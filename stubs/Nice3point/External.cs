// Stand-in for the Nice3point Revit toolkit (Nice3point.Revit.Toolkit.External): base classes that bind an
// add-in's application and commands to Revit's IExternalApplication and IExternalCommand.
using Autodesk.Revit.UI;

namespace Nice3point.Revit.Toolkit.External;

public abstract class ExternalApplication : IExternalApplication
{
    public UIControlledApplication Application { get; private set; } = null!;

    public abstract void OnStartup();

    Result IExternalApplication.OnStartup(UIControlledApplication application)
    {
        Application = application;
        OnStartup();
        return Result.Succeeded;
    }

    Result IExternalApplication.OnShutdown(UIControlledApplication application) => Result.Succeeded;
}

public abstract class ExternalCommand : IExternalCommand
{
    public UIApplication Application { get; private set; } = null!;

    public abstract void Execute();

    Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        Application = commandData.Application;
        Execute();
        return Result.Succeeded;
    }
}
