using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace SyvaRio.Models;

/// <summary>
/// Represents a tracked Revit element with its family:type information and geometry
/// </summary>
public class TrackedElement
{
    /// <summary>
    /// Element unique ID for reference
    /// </summary>
    public long ElementId { get; set; }

    /// <summary>
    /// Category assigned automatically during extraction (e.g., "Windows_Frames", "Doors")
    /// </summary>
    public string? AutoCategory { get; set; }

    /// <summary>
    /// Category chosen by the user, or null if not reassigned
    /// </summary>
    public string? UserCategory { get; set; }

    /// <summary>
    /// The user's category if set, otherwise the automatic one
    /// </summary>
    public string? EffectiveCategory => UserCategory ?? AutoCategory;

    /// <summary>
    /// True if the user moved this element to a different category
    /// </summary>
    public bool IsReassigned => UserCategory != null && UserCategory != AutoCategory;

    /// <summary>
    /// Material label for this element
    /// </summary>
    public string? MaterialLabel { get; set; }

    /// <summary>
    /// Number of this element's solids that were inflated
    /// </summary>
    public int InflatedSolidCount { get; set; }

    /// <summary>
    /// Thinnest axis of this element, in millimetres
    /// </summary>
    public double ThinnestAxisMm { get; set; }

    /// <summary>
    /// Largest inflation ratio applied to this element
    /// </summary>
    public double MaxInflationRatio { get; set; } = 1.0;

    /// <summary>
    /// True if any of this element's solids were inflated
    /// </summary>
    public bool WasInflated => InflatedSolidCount > 0;

    /// <summary>
    /// Family name (e.g., "Window_Standard_Casement_Fitted")
    /// </summary>
    public string FamilyName { get; set; } = "Unknown";

    /// <summary>
    /// Type name (e.g., "36" x 48"")
    /// </summary>
    public string TypeName { get; set; } = "Unknown";

    /// <summary>
    /// List of geometric solids from this element
    /// Empty list indicates missing geometry
    /// </summary>
    public List<Solid> Solids { get; set; } = new();

    /// <summary>
    /// List of raw meshes extracted from this element's GeometryElement
    /// </summary>
    public List<Mesh> RawMeshes { get; set; } = new();

    /// <summary>
    /// Returns formatted string: "Family Name : Type Name [Category] (n solids)"
    /// </summary>
    public override string ToString() => $"{FamilyName} : {TypeName} [{EffectiveCategory}] ({Solids.Count} solids)";
}
