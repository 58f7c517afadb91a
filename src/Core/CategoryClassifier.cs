/*
 * Maps a Revit element category to one of a fixed set of display names by switching on its
 * built-in category id. Related built-in categories share one name, and any unlisted category,
 * including a null one, falls into Other.
 */
using Autodesk.Revit.DB;

namespace SyvaRio.Core;

public static class CategoryClassifier
{
    public static string GetCategoryName(Category category)
    {
        if (category == null) return "Other";

        // Several built-in categories collapse into one name: OST_Columns and
        // OST_StructuralColumns both give Columns, and OST_StairsRailing goes to Stairs, while
        // only OST_RailingTopRail gives Railings.
        return (BuiltInCategory)category.Id.Value switch
        {
            BuiltInCategory.OST_Walls => "Walls",
            BuiltInCategory.OST_Floors => "Floors",
            BuiltInCategory.OST_Roofs => "Roofs",
            BuiltInCategory.OST_Ceilings => "Ceilings",
            BuiltInCategory.OST_Doors => "Doors",
            BuiltInCategory.OST_Windows => "Windows",
            BuiltInCategory.OST_CurtainWallPanels or BuiltInCategory.OST_CurtainWallMullions => "CurtainWalls",
            BuiltInCategory.OST_Stairs or BuiltInCategory.OST_StairsRailing => "Stairs",
            BuiltInCategory.OST_RailingTopRail => "Railings",
            BuiltInCategory.OST_Columns or BuiltInCategory.OST_StructuralColumns => "Columns",
            BuiltInCategory.OST_StructuralFraming => "Framing",
            BuiltInCategory.OST_Furniture or BuiltInCategory.OST_FurnitureSystems => "Furniture",
            BuiltInCategory.OST_Casework => "Casework",
            BuiltInCategory.OST_PlumbingFixtures => "Plumbing",
            BuiltInCategory.OST_MechanicalEquipment => "Mechanical",
            BuiltInCategory.OST_ElectricalFixtures or BuiltInCategory.OST_ElectricalEquipment => "Electrical",
            BuiltInCategory.OST_LightingFixtures => "Lighting",
            BuiltInCategory.OST_Planting => "Plantings",
            BuiltInCategory.OST_Site => "Site",
            BuiltInCategory.OST_Topography => "Topography",
            BuiltInCategory.OST_Mass => "Masses",
            _ => "Other",
        };
    }
}
