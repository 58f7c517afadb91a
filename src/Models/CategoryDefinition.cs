/*
 * Holds one category's preview state: whether it is included, its colour, and its element and
 * triangle counts.
 */
using System.Windows.Media;

namespace SyvaRio.Models;

public class CategoryDefinition
{
    public string Name { get; set; }
    public bool Enabled { get; set; } = true;
    public Color DisplayColor { get; set; }
    public int ElementCount { get; set; }
    public int TriangleCount { get; set; }

    /// <summary>
    /// Shows the name with its element count, such as "Walls (12)".
    /// </summary>
    public string DisplayText => $"{Name} ({ElementCount})";
}
