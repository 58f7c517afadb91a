using System.Windows.Media;

namespace SyvaRio.Models;

/// <summary>
/// Defines a model layer/category for export and analytics
/// </summary>
public class CategoryDefinition
{
    /// <summary>
    /// Display name of the category
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Display color for UI and 3D viewer
    /// </summary>
    public Color DisplayColor { get; set; }

    /// <summary>
    /// Whether this category is enabled for export
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Number of elements collected
    /// </summary>
    public int ElementCount { get; set; }

    /// <summary>
    /// Number of triangles generated (for statistics)
    /// </summary>
    public int TriangleCount { get; set; }

    /// <summary>
    /// Get display text for UI
    /// </summary>
    public string DisplayText => $"{Name} ({ElementCount})";
}
