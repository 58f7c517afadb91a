/*
 * Lists the project's levels by ascending elevation and builds slice definitions from them. A cut
 * goes either at an offset above a named level or at an absolute height in feet. Both builders
 * default to a Perimeter joint.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using SyvaRio.Models;

namespace SyvaRio.Core;

public static class SlicePlanner
{
    public const double DefaultOffsetFeet = 4.0;

    public static List<(string Name, double Elevation)> GetLevels(Document doc)
    {
        return new FilteredElementCollector(doc)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .OrderBy(l => l.Elevation)
            .Select(l => (l.Name, l.Elevation))
            .ToList();
    }

    /// <summary>
    /// Example: "Level 2" at 10 ft with the default offset cuts at 14 ft, named "Level 2 + 4'-0\"".
    /// The name shows the offset only to whole feet.
    /// </summary>
    public static SliceDefinition CreateSliceFromLevel(
        string levelName, double levelElevation,
        double offsetFeet = 4.0, JointMode joint = JointMode.Perimeter)
    {
        return new SliceDefinition
        {
            CutElevationFeet = levelElevation + offsetFeet,
            Name = $"{levelName} + {offsetFeet:F0}'-0\"",
            SourceLevelName = levelName,
            OffsetFeet = offsetFeet,
            Joint = joint
        };
    }

    /// <summary>
    /// No source level is set and OffsetFeet is 0. The name shows one decimal: 12 ft gives "Cut at
    /// 12.0'".
    /// </summary>
    public static SliceDefinition CreateSliceFromHeight(
        double elevationFeet, JointMode joint = JointMode.Perimeter)
    {
        return new SliceDefinition
        {
            CutElevationFeet = elevationFeet,
            Name = $"Cut at {elevationFeet:F1}'",
            OffsetFeet = 0,
            Joint = joint
        };
    }
}
