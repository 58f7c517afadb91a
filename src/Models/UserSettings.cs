namespace SyvaRio.Models;

/// <summary>
/// User-persisted preferences that survive across Revit sessions.
/// </summary>
public class UserSettings
{
    /// <summary>
    /// Last selected printer profile name.
    /// </summary>
    public string? LastPrinterName { get; set; }

    /// <summary>
    /// Last selected scale name (e.g. "1:35 Miniatures").
    /// </summary>
    public string? LastScaleName { get; set; }

    /// <summary>
    /// Last selected quality preset: "Draft", "Standard", or "HighDetail".
    /// </summary>
    public string LastQuality { get; set; } = "Standard";

    /// <summary>
    /// Last save folder.
    /// </summary>
    public string? LastSaveFolder { get; set; }

    /// <summary>
    /// True once the user has dismissed the welcome window.
    /// </summary>
    public bool HasSeenWelcome { get; set; }

    /// <summary>
    /// Master toggle for pre-export mesh inflation (thin-wall repair).
    /// Off by default. When ON, the categories listed in
    /// <see cref="InflationExcludedCategories"/> are excluded.
    /// </summary>
    public bool InflationEnabled { get; set; } = false;

    /// <summary>
    /// Master toggle for the mesh cleanup pass. ON by default. The actual
    /// logic lives in <see cref="SyvaRio.Export.MeshCleaner"/>; this bool is the gate.
    /// </summary>
    public bool MeshCleanupEnabled { get; set; } = true;

    /// <summary>
    /// Nozzle diameter in millimetres. Combined with WallLoopCount as
    /// `EffectiveMinThicknessMm = NozzleDiameterMm * WallLoopCount`.
    /// Default 0.4 mm.
    /// </summary>
    public double NozzleDiameterMm { get; set; } = 0.4;

    /// <summary>
    /// Number of perimeter loops the printer slicer is expected to deposit.
    /// Drives <see cref="EffectiveMinThicknessMm"/>. Default 2 (outer + inner).
    /// </summary>
    public int WallLoopCount { get; set; } = 2;

    /// <summary>
    /// Revit category names to skip during inflation. Defaults to
    /// Walls, Doors, Furniture, Plumbing, Electrical, Casework and Mechanical.
    /// </summary>
    public List<string> InflationExcludedCategories { get; set; } = new()
    {
        "Walls", "Doors", "Furniture", "Plumbing", "Electrical", "Casework",
        "Mechanical"
    };

    /// <summary>
    /// Computed minimum wall thickness in millimetres: NozzleDiameterMm
    /// times WallLoopCount when inflation is enabled, otherwise 0.
    /// At 0.4 mm × 2 loops we get 0.8 mm walls.
    /// </summary>
    public double EffectiveMinThicknessMm => InflationEnabled
        ? NozzleDiameterMm * WallLoopCount
        : 0.0;
}
