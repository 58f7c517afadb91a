/*
 * Produces the cut definitions that SliceModel consumes: the document's levels sorted by
 * elevation, and cuts placed either at an offset above a level or at an absolute height.
 */
using Autodesk.Revit.DB;
using SyvaRio.Models;

namespace SyvaRio.Core;

/// <summary>
/// Plans how to slice a model into interlocking pieces.
/// </summary>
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

    public static SliceDefinition CreateSliceFromLevel(string levelName, double levelElevation,
        double offsetFeet = DefaultOffsetFeet, JointMode joint = JointMode.Perimeter)
    {
        // The cut sits offsetFeet above the level, so with the 4 ft default a level at 12 ft is
        // cut at 16 ft. The label rounds the offset to whole feet, so a 1.75 ft offset cuts at
        // 1.75 but reads 2'-0".
        return new SliceDefinition
        {
            CutElevationFeet = levelElevation + offsetFeet,
            Name = $"{levelName} + {offsetFeet:F0}'-0\"",
            SourceLevelName = levelName,
            OffsetFeet = offsetFeet,
            Joint = joint
        };
    }

    public static SliceDefinition CreateSliceFromHeight(double elevationFeet,
        JointMode joint = JointMode.Perimeter)
    {
        // An absolute cut has no source level and a zero offset, and its label shows the height to
        // one decimal foot.
        return new SliceDefinition
        {
            CutElevationFeet = elevationFeet,
            Name = $"Cut at {elevationFeet:F1}'",
            OffsetFeet = 0.0,
            Joint = joint
        };
    }
}
