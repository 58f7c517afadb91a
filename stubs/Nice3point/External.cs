// Stand-in for the Nice3point Revit toolkit (Nice3point.Revit.Toolkit.External): base classes that bind an
// add-in's application and commands to Revit's IExternalApplication and IExternalCommand.
using System.Reflection;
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
        // While the command runs, an assembly asked for by name (as WPF does for a XAML namespace) is taken
        // from the add-in's own folder when it isn't loaded yet.
        var folder = Path.GetDirectoryName(GetType().Assembly.Location)!;
        ResolveEventHandler resolve = (_, args) =>
        {
            var path = Path.Combine(folder, new AssemblyName(args.Name).Name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        };
        AppDomain.CurrentDomain.AssemblyResolve += resolve;
        try { Execute(); }
        finally { AppDomain.CurrentDomain.AssemblyResolve -= resolve; }
        return Result.Succeeded;
    }
}
