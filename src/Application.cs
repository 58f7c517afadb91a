/*
 * Adds a ribbon panel at startup with a single push button that runs ExportCommand.
 */
using Nice3point.Revit.Extensions.UI;
using Nice3point.Revit.Toolkit.External;
using SyvaRio.Commands;
using SyvaRio.UI;

namespace SyvaRio;

/// <summary>
/// Application entry point.
/// Initializes Ribbon interface buttons.
/// </summary>
public class Application : ExternalApplication
{
    public override void OnStartup()
    {
        CreateRibbon();
    }

    private void CreateRibbon()
    {
        var panel = Application.CreatePanel("SyvaRio", "AlsaRen");
        // The newline in the label splits the button caption over two lines.
        panel.AddPushButton<ExportCommand>("Export\n3MF");
    }
}
