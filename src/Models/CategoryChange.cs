/*
 * A plain record of one element's category change: when it happened, the element id, family and
 * type, old and new category, kind of change, and project.
 */
namespace SyvaRio.Models;

/// <summary>
/// Captures a category change for a single element.
/// </summary>
public class CategoryChange
{
    public DateTime Timestamp { get; set; }
    public long ElementId { get; set; }
    public string FamilyName { get; set; }
    public string TypeName { get; set; }
    public string FromCategory { get; set; }
    public string ToCategory { get; set; }
    public string ChangeType { get; set; }
    public string ProjectName { get; set; }
}
