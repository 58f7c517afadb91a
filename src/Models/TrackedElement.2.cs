using Autodesk.Revit.DB;

namespace SyvaRio.Models;

/// <summary>
/// Represents a tracked element in the build inventory with categorization.
/// </summary>
public class TrackedElement
{
    /// <summary>Revit element ID.</summary>
    public long ElementId { get; set; }

    /// <summary>Family name (e.g., "Basic Wall", "Floor").</summary>
    public string FamilyName { get; set; } = "Unknown";

    /// <summary>Type name (e.g., "Generic - 200mm", "Generic - 300mm").</summary>
    public string TypeName { get; set; } = "Unknown";

    /// <summary>
    /// Auto-detected category (Walls, Floors, Roofs, Doors, Windows, etc.).
    /// </summary>
    public string AutoCategory { get; set; }

    /// <summary>
    /// User-assigned category override (null = use Auto).
    /// </summary>
    public string? UserCategory { get; set; } = null;

    /// <summary>
    /// The category to use for export color assignment.
    /// UserCategory takes precedence over AutoCategory.
    /// </summary>
    public string EffectiveCategory => UserCategory ?? AutoCategory;

    /// <summary>Whether the user has overridden the auto-detected category.</summary>
    public bool IsReassigned => UserCategory != null && UserCategory != AutoCategory;

    /// <summary>
    /// Material label for color lookup (e.g., "Concrete", "Glass", "Metal").
    /// Null if no material is set.
    /// </summary>
    public string? MaterialLabel { get; set; }

    /// <summary>Raw Revit solids: one or more per element.</summary>
    public List<Solid> Solids { get; set; } = new();

    public override string ToString() =>
        $"{FamilyName} : {TypeName} [{EffectiveCategory}] ({Solids.Count} solids)";
}
