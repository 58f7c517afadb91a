namespace SyvaRio.Models;

/// <summary>
/// Tracks category change of a family/type for analytics
/// </summary>
public class CategoryChange
{
    /// <summary>
    /// Timestamp when change was recorded
    /// </summary>
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// ElementId of the changed element
    /// </summary>
    public long ElementId { get; set; }

    /// <summary>
    /// Family name
    /// </summary>
    public string? FamilyName { get; set; }

    /// <summary>
    /// Type name
    /// </summary>
    public string? TypeName { get; set; }

    /// <summary>
    /// Previous category name
    /// </summary>
    public string? FromCategory { get; set; }

    /// <summary>
    /// New category name
    /// </summary>
    public string? ToCategory { get; set; }

    /// <summary>
    /// Type of change
    /// </summary>
    public string? ChangeType { get; set; }

    /// <summary>
    /// Project name
    /// </summary>
    public string? ProjectName { get; set; }
}
