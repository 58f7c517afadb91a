// Stand-in for Revit's API (Autodesk.Revit.DB): ids, categories and the element classes.
namespace Autodesk.Revit.DB;

public class ElementId : IEquatable<ElementId>
{
    public ElementId(long id) => Value = id;
    public long Value { get; }
    public static ElementId InvalidElementId { get; } = new(-1);
    public bool Equals(ElementId? other) => other is not null && other.Value == Value;
    public override bool Equals(object? obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public override string ToString() => Value.ToString();
    public static bool operator ==(ElementId? a, ElementId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
}

public enum BuiltInCategory
{
    OST_Walls = -2000100, OST_Floors, OST_Roofs, OST_Ceilings, OST_Doors, OST_Windows, OST_CurtainWallPanels,
    OST_CurtainWallMullions, OST_Stairs, OST_StairsRailing, OST_RailingTopRail, OST_Columns, OST_StructuralColumns,
    OST_StructuralFraming, OST_Furniture, OST_FurnitureSystems, OST_Casework, OST_PlumbingFixtures,
    OST_MechanicalEquipment, OST_ElectricalFixtures, OST_ElectricalEquipment, OST_LightingFixtures, OST_Planting,
    OST_Site, OST_Topography, OST_Mass
}

public class Category
{
    /// <summary>Setup: the category whose Id value is (long)builtInCategory.</summary>
    public Category(BuiltInCategory builtInCategory) => Id = new ElementId((long)builtInCategory);
    public ElementId Id { get; }
}

public enum ViewDetailLevel { Coarse, Medium, Fine }

public class Options
{
    public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
    public bool IncludeNonVisibleObjects { get; set; }
    public bool ComputeReferences { get; set; }
}

public class Element
{
    /// <summary>Given by Document.Add.</summary>
    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    public Document Document { get; internal set; } = null!;
    public Category? Category { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Setup: the element's type; GetTypeId gives its id.</summary>
    public ElementType? Type { get; set; }
    /// <summary>Setup: the geometry get_Geometry returns.</summary>
    public GeometryElement? Geometry { get; set; }
    public ElementId GetTypeId() => Type?.Id ?? ElementId.InvalidElementId;
    /// <summary>
    /// The options are ignored here, so every caller gets the same geometry; Revit's get_Geometry
    /// builds it according to them, such as the detail level and whether non-visible objects are
    /// included.
    /// </summary>
    public GeometryElement? get_Geometry(Options options) => Geometry;
}

public class ElementType : Element { }
public class WallType : ElementType { }
public class Family : Element { }

public class FamilySymbol : ElementType
{
    public Family? Family { get; set; }
}

public class Wall : Element
{
    public WallType? WallType { get => Type as WallType; set => Type = value; }
}

public class FamilyInstance : Element
{
    public FamilySymbol? Symbol { get => Type as FamilySymbol; set => Type = value; }
}

public class Floor : Element { }
public class RoofBase : Element { }
public class Ceiling : Element { }
public class CurtainSystem : Element { }
public class DirectShape : Element { }
public class Toposolid : Element { }
public class Material : Element { }

public class Level : Element
{
    public double Elevation { get; set; }
}

public class View : Element
{
    private readonly HashSet<ElementId> hidden = new();
    /// <summary>
    /// No transaction or check is needed here; Revit throws when the model is changed outside a
    /// transaction and when an element cannot be hidden in the view.
    /// </summary>
    public void HideElements(ICollection<ElementId> elementIds) => hidden.UnionWith(elementIds);
    internal bool Shows(Element e) => !hidden.Contains(e.Id);
}

public class View3D : View
{
    private BoundingBoxXYZ? sectionBox;
    public bool IsSectionBoxActive { get; set; }
    public BoundingBoxXYZ? GetSectionBox() => sectionBox;

    /// <summary>Setup: sets and activates the section box.</summary>
    public void SetSectionBox(BoundingBoxXYZ boundingBox)
    {
        sectionBox = boundingBox;
        IsSectionBoxActive = true;
    }
}
