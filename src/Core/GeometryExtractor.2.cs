/*
 * Walks the non-type elements visible in a 3D view, pulls solid geometry from each at the
 * requested detail level, optionally intersects each solid with a section-box clipper, and appends
 * the results to the category lists of an ExportResults. ProcessVisibleElements is the public
 * entry point. It stores the detail level in shared static state, builds the clipper once, then
 * dispatches each element by runtime type to a handler. Handlers walk geometry recursively and add
 * each kept solid both to a shared category list and to a per-element list, which TrackElement
 * then registers. Failures are recorded in stats.Errors, and the walk goes on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using SyvaRio.Models;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace SyvaRio.Core;

/// <summary>
/// Central geometry extraction engine. Walks visible elements in a 3D view,
/// extracts solid geometry, optionally clips to section box, and classifies
/// each solid into a named category list.
/// </summary>
public static class GeometryExtractor
{
    /// <summary>
    /// Shared by every geometry read. ProcessVisibleElements overwrites it on each call and
    /// CreateGeomOptions reads it, so it must be set before any handler runs, and the value from
    /// the last call persists afterwards.
    /// </summary>
    private static ViewDetailLevel _currentDetailLevel = ViewDetailLevel.Fine;

    public static void ProcessVisibleElements(
        Document doc,
        View3D view3D,
        ExportResults results,
        ProcessingStats stats,
        ViewDetailLevel detailLevel = ViewDetailLevel.Fine)
    {
        _currentDetailLevel = detailLevel;
        // Scoping the collector to the view's id limits it to elements visible in that view, and
        // skipping element types leaves only placed instances.
        var collector = new FilteredElementCollector(doc, view3D.Id)
            .WhereElementIsNotElementType();

        // Pre-compute clipper solid if section box is active
        Solid clipperSolid = null;
        // If building the clipper throws, the error is logged and processing continues with
        // clipperSolid still null, so the export is not aborted.
        try
        {
            if (view3D.IsSectionBoxActive)
            {
                BoundingBoxXYZ sectionBox = view3D.GetSectionBox();
                if (sectionBox != null)
                {
                    clipperSolid = SectionBoxClipper.CreateClipperSolid(sectionBox);
                    if (clipperSolid != null)
                    {
                        // The flag is set only when a clipper solid was actually produced; an
                        // active section box whose clipper comes back null leaves it unset.
                        stats.SectionBoxFilterActive = true;
                        Debug.WriteLine("=== SECTION BOX CLIPPING ACTIVE ===");
                        Debug.WriteLine($"Clipper solid volume: {clipperSolid.Volume:F2} cubic feet");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Failed to create section box clipper: {ex.Message}");
            stats.Errors.Add($"Section box: {ex.Message}");
        }

        // Each element has its own try block, so one failing element adds "Element {id}: message"
        // to the errors and the loop moves on to the next.
        foreach (Element element in collector)
        {
            try
            {
                // The first matching case wins, and elements matching no case are skipped without
                // any count or error. Walls, floors, roofs and stairs update Count/Processed
                // stats; ceilings, railings, direct shapes and topography do not.
                switch (element)
                {
                    case Wall wall:
                        ProcessWall(doc, wall, results, stats, clipperSolid);
                        break;

                    case Floor floor:
                        ProcessCountedElement(doc, floor, results.Floors, stats, clipperSolid,
                            s => s.FloorCount++, s => s.FloorsProcessed++, "Floors", results);
                        break;

                    case RoofBase roof:
                        ProcessCountedElement(doc, roof, results.Roofs, stats, clipperSolid,
                            s => s.RoofCount++, s => s.RoofsProcessed++, "Roofs", results);
                        break;

                    case Ceiling ceiling:
                        ProcessSimpleElement(doc, ceiling, results.Ceilings, stats, clipperSolid, "Ceilings", results);
                        break;

                    case Autodesk.Revit.DB.Architecture.Stairs stairs:
                        ProcessCountedElement(doc, stairs, results.Stairs, stats, clipperSolid,
                            s => s.StairCount++, s => s.StairsProcessed++, "Stairs", results);
                        break;

                    case Railing railing:
                        ProcessSimpleElement(doc, railing, results.Railings, stats, clipperSolid, "Railings", results);
                        break;

                    case CurtainSystem curtainSystem:
                        ProcessCurtainSystem(doc, curtainSystem, results, stats, clipperSolid);
                        break;

                    case FamilyInstance fi:
                        ProcessFamilyInstance(doc, fi, results, stats, clipperSolid);
                        break;

                    // DirectShape elements have no dedicated list and go straight into
                    // results.Other.
                    case DirectShape ds:
                        ProcessSimpleElement(doc, ds, results.Other, stats, clipperSolid, "Other", results);
                        break;

                    // Legacy topography surfaces and toposolids both feed the same Topography
                    // list.
                    case TopographySurface topo:
                        ProcessSimpleElement(doc, topo, results.Topography, stats, clipperSolid, "Topography", results);
                        break;

                    case Toposolid toposolid:
                        ProcessSimpleElement(doc, toposolid, results.Topography, stats, clipperSolid, "Topography", results);
                        break;
                }
            }
            catch (Exception ex)
            {
                stats.Errors.Add($"Element {element.Id}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// A fresh Options object is built per geometry read so it picks up the current static detail
    /// level; hidden geometry is excluded and references are computed.
    /// </summary>
    private static Autodesk.Revit.DB.Options CreateGeomOptions()
    {
        return new Autodesk.Revit.DB.Options
        {
            DetailLevel = _currentDetailLevel,
            IncludeNonVisibleObjects = false,
            ComputeReferences = true
        };
    }

    /// <summary>
    /// Family instances take names from their symbol and family; other elements use the CLR type
    /// name as family and the name of their type element. For example, a Wall yields ("Wall", its
    /// wall type's name). Any missing piece falls back to "Unknown".
    /// </summary>
    private static (string FamilyName, string TypeName) GetElementNames(Element element)
    {
        string fam = "Unknown";
        string typ = "Unknown";

        if (element is FamilyInstance fi)
        {
            fam = fi.Symbol?.Family?.Name ?? "Unknown";
            typ = fi.Symbol?.Name ?? "Unknown";
        }
        else
        {
            fam = element.GetType().Name;
            ElementId typeId = element.GetTypeId();
            if (typeId != ElementId.InvalidElementId)
            {
                if (element.Document.GetElement(typeId) is ElementType eType)
                    typ = eType.Name;
            }
        }
        return (fam, typ);
    }

    /// <summary>
    /// Elements that contributed no solids are not registered. The list is copied so the
    /// TrackedElement keeps its own list even if the caller's list changes later.
    /// </summary>
    private static void TrackElement(Element element, string category, string materialLabel,
        List<Solid> solids, ExportResults results)
    {
        if (solids.Count == 0) return;
        var (fam, typ) = GetElementNames(element);
        results.TrackedElements.Add(new TrackedElement
        {
            ElementId = element.Id.Value,
            FamilyName = fam,
            TypeName = typ,
            AutoCategory = category,
            MaterialLabel = materialLabel,
            Solids = new List<Solid>(solids)
        });
    }

    /// <summary>
    /// Used for categories with a single target list. Any exception during geometry extraction is
    /// caught here, so a partly walked element keeps the solids already added to targetList.
    /// </summary>
    private static void ProcessSimpleElement(
        Document doc, Element element,
        List<Solid> targetList, ProcessingStats stats, Solid clipperSolid,
        string categoryName, ExportResults results, string materialLabel = null)
    {
        try
        {
            GeometryElement geomElem = element.get_Geometry(CreateGeomOptions());
            if (geomElem == null) return;
            var addedSolids = new List<Solid>();
            // targetList is shared across all elements of the category, so addedSolids separately
            // collects just this element's solids for tracking.
            CollectSolids(geomElem, targetList, addedSolids, stats, clipperSolid, element);
            if (addedSolids.Count > 0)
                TrackElement(element, categoryName, materialLabel, addedSolids, results);
        }
        catch (Exception ex)
        {
            stats.Errors.Add($"{element.GetType().Name} {element.Id}: {ex.Message}");
        }
    }

    /// <summary>
    /// Recurses into nested GeometryInstance objects, passing the owning element down so clipping
    /// and stats refer to the top-level element. A solid is kept only if the clipper returns a
    /// non-null result, and it is added to both lists together.
    /// </summary>
    private static void CollectSolids(GeometryElement geomElem, List<Solid> targetList,
        List<Solid> addedSolids, ProcessingStats stats, Solid clipperSolid, Element element)
    {
        foreach (GeometryObject geomObj in geomElem)
        {
            // Solids of 0.0001 cubic feet or less, such as empty or degenerate solids, are skipped
            // before clipping.
            if (geomObj is Solid solid && solid.Volume > 0.0001)
            {
                Solid processed = SectionBoxClipper.ClipSolidIfNeeded(solid, clipperSolid, element, stats);
                if (processed != null)
                {
                    targetList.Add(processed);
                    addedSolids.Add(processed);
                }
            }
            else if (geomObj is GeometryInstance instance)
            {
                GeometryElement instGeom = instance.GetInstanceGeometry();
                if (instGeom != null)
                    CollectSolids(instGeom, targetList, addedSolids, stats, clipperSolid, element);
            }
        }
    }

    /// <summary>
    /// Mirrors CollectSolids but splits solids into glass and frame lists. The material is read
    /// from the unclipped solid before clipping, so the split does not depend on the clipped
    /// result.
    /// </summary>
    private static void CollectCurtainSolids(GeometryElement geomElem, Document doc, Element element,
        ExportResults results, ProcessingStats stats, Solid clipperSolid,
        List<Solid> glassSolids, List<Solid> frameSolids)
    {
        foreach (GeometryObject geomObj in geomElem)
        {
            if (geomObj is Solid solid && solid.Volume > 0.0001)
            {
                string material = MaterialDetector.GetSolidMaterialName(solid, doc);
                bool isGlass = MaterialDetector.IsGlassMaterial(material);
                Solid processed = SectionBoxClipper.ClipSolidIfNeeded(solid, clipperSolid, element, stats);
                if (processed != null)
                {
                    if (isGlass) { results.Windows_Glass.Add(processed); glassSolids.Add(processed); }
                    else { results.Windows_Frames.Add(processed); frameSolids.Add(processed); }
                }
            }
            else if (geomObj is GeometryInstance instance)
            {
                GeometryElement instGeom = instance.GetInstanceGeometry();
                if (instGeom != null)
                    CollectCurtainSolids(instGeom, doc, element, results, stats, clipperSolid, glassSolids, frameSolids);
            }
        }
    }

    /// <summary>
    /// Delegates let one routine serve floors, roofs and stairs. The total count always rises, but
    /// the processed count rises only if the shared list grew. For example, a floor whose two
    /// solids are both dropped by clipping adds 1 to FloorCount and nothing to FloorsProcessed.
    /// </summary>
    private static void ProcessCountedElement(
        Document doc, Element element,
        List<Solid> targetList, ProcessingStats stats, Solid clipperSolid,
        Action<ProcessingStats> incrementCount, Action<ProcessingStats> incrementProcessed,
        string categoryName, ExportResults results)
    {
        incrementCount(stats);
        int countBefore = targetList.Count;
        ProcessSimpleElement(doc, element, targetList, stats, clipperSolid, categoryName, results);
        if (targetList.Count > countBefore)
            incrementProcessed(stats);
    }

    /// <summary>
    /// Same counting scheme as ProcessCountedElement, written out for walls with the wall-specific
    /// counters.
    /// </summary>
    private static void ProcessWall(Document doc, Wall wall, ExportResults results, ProcessingStats stats, Solid clipperSolid)
    {
        stats.WallCount++;
        int countBefore = results.Walls.Count;
        ProcessSimpleElement(doc, wall, results.Walls, stats, clipperSolid, "Walls", results);
        if (results.Walls.Count > countBefore)
            stats.WallsProcessed++;
    }

    /// <summary>
    /// A curtain system can register up to two tracked entries, one labelled Glass and one labelled
    /// Frame, each holding only the solids of that kind.
    /// </summary>
    private static void ProcessCurtainSystem(Document doc, CurtainSystem curtainSystem,
        ExportResults results, ProcessingStats stats, Solid clipperSolid)
    {
        try
        {
            GeometryElement geomElem = curtainSystem.get_Geometry(CreateGeomOptions());
            if (geomElem == null) return;
            var glassSolids = new List<Solid>();
            var frameSolids = new List<Solid>();
            CollectCurtainSolids(geomElem, doc, curtainSystem, results, stats, clipperSolid, glassSolids, frameSolids);

            if (glassSolids.Count > 0)
                TrackElement(curtainSystem, "Windows_Glass", "Glass", glassSolids, results);
            if (frameSolids.Count > 0)
                TrackElement(curtainSystem, "Windows_Frames", "Frame", frameSolids, results);
        }
        catch (Exception ex)
        {
            stats.Errors.Add($"CurtainSystem {curtainSystem.Id}: {ex.Message}");
        }
    }

    /// <summary>
    /// Routes each solid of a family instance by a fixed priority: appliance family names first,
    /// then trim names, then window, curtain panel or storefront/curtain family names, then doors,
    /// and finally the category classifier. One instance can therefore fill several lists, and it
    /// is tracked once per category it reached.
    /// </summary>
    private static void ProcessFamilyInstance(Document doc, FamilyInstance fi, ExportResults results,
        ProcessingStats stats, Solid clipperSolid)
    {
        try
        {
            GeometryElement geomElem = fi.get_Geometry(CreateGeomOptions());
            if (geomElem == null) return;

            Category category = fi.Category;
            // An instance without a category is skipped entirely, before any solid is added or
            // tracked.
            if (category == null) return;

            bool isWindowCategory = category.Id.Value == (long)BuiltInCategory.OST_Windows;
            bool isDoorCategory   = category.Id.Value == (long)BuiltInCategory.OST_Doors;
            bool isCurtainPanel   = category.Id.Value == (long)BuiltInCategory.OST_CurtainWallPanels;

            // Lowercased for case-insensitive substring tests; a missing symbol or family gives an
            // empty string, which matches none of the keywords.
            string famLower  = fi.Symbol?.Family?.Name?.ToLower() ?? "";
            string typeLower = fi.Symbol?.Name?.ToLower() ?? "";

            bool isStorefrontOrCurtain = famLower.Contains("storefront") || famLower.Contains("curtain");

            // Appliance detection
            bool isApplianceByFamily = famLower.Contains("washer") || famLower.Contains("dryer") ||
                famLower.Contains("dishwasher") || famLower.Contains("refrigerator") ||
                famLower.Contains("fridge") || Regex.IsMatch(famLower, "(?<![a-z])oven") ||
                Regex.IsMatch(famLower, "(?<![a-z])range") || famLower.Contains("microwave") ||
                famLower.Contains("appliance") || famLower.Contains("stove") ||
                famLower.Contains("cooktop") || famLower.Contains("freezer");

            // Trim detection
            bool isTrimByFamily = famLower.Contains("muntin") || famLower.Contains("trim") ||
                famLower.Contains("casing") || famLower.Contains("sill") ||
                typeLower.Contains("muntin") || typeLower.Contains("trim");

            // Track solids per target list for TrackedElement registration
            var solidsByCategory = new Dictionary<string, List<Solid>>();

            // Top-level solids are routed as they are; instances are walked through every nested level.
            static IEnumerable<GeometryObject> Flatten(GeometryObject obj) =>
                obj is GeometryInstance gi && gi.GetInstanceGeometry() is GeometryElement g ? g.SelectMany(Flatten) : new[] { obj };

            foreach (GeometryObject topObj in geomElem)
            {
                foreach (GeometryObject geomObj in Flatten(topObj))
                {
                    // Non-solid geometry such as curves, and solids of 0.0001 cubic feet or less,
                    // are dropped before any material lookup.
                    if (geomObj is not Solid solid || solid.Volume <= 0.0001) continue;

                    // The material is resolved for every solid even though only the window and
                    // door branches use the glass result.
                    string material = MaterialDetector.GetSolidMaterialName(solid, doc);
                    bool isGlass = MaterialDetector.IsGlassMaterial(material);

                    string targetCat;
                    List<Solid> targetList;

                    if (isApplianceByFamily)
                    {
                        targetCat = "Appliances";
                        targetList = results.Appliances;
                    }
                    else if (isTrimByFamily)
                    {
                        targetCat = "Windows_Frames";
                        targetList = results.Windows_Frames;
                    }
                    else if (isWindowCategory || isStorefrontOrCurtain || isCurtainPanel)
                    {
                        targetCat = isGlass ? "Windows_Glass" : "Windows_Frames";
                        targetList = isGlass ? results.Windows_Glass : results.Windows_Frames;
                    }
                    else if (isDoorCategory)
                    {
                        targetCat = isGlass ? "Door_Glass" : "Doors";
                        targetList = isGlass ? results.Door_Glass : results.Doors;
                    }
                    else
                    {
                        // The classifier's name is used as the tracking category as is, while
                        // GetTargetList sends any name it does not list to results.Other.
                        targetCat = CategoryClassifier.GetCategoryName(category);
                        targetList = GetTargetList(results, targetCat);
                    }

                    // Routing is decided on the unclipped solid. The solid is recorded only if
                    // clipping leaves a non-null result, so a solid clipped away counts toward no
                    // category.
                    Solid processed = SectionBoxClipper.ClipSolidIfNeeded(solid, clipperSolid, fi, stats);
                    if (processed != null)
                    {
                        targetList.Add(processed);
                        if (!solidsByCategory.ContainsKey(targetCat))
                            solidsByCategory[targetCat] = new List<Solid>();
                        solidsByCategory[targetCat].Add(processed);
                    }
                }
            }

            foreach (var kvp in solidsByCategory)
            {
                // The label is derived from the category key: "Windows_Glass" and "Door_Glass"
                // give "Glass", "Windows_Frames" gives "Frame", and keys like "Doors" or
                // "Appliances" give null.
                string mat = kvp.Key.Contains("Glass") ? "Glass" : kvp.Key.Contains("Frame") ? "Frame" : null;
                TrackElement(fi, kvp.Key, mat, kvp.Value, results);
            }
        }
        catch (Exception ex)
        {
            stats.Errors.Add($"FamilyInstance {fi.Id}: {ex.Message}");
        }
    }

    /// <summary>
    /// Maps a category name to its list in results. Names not listed here, including null, fall
    /// through to results.Other.
    /// </summary>
    private static List<Solid> GetTargetList(ExportResults results, string categoryName)
    {
        return categoryName switch
        {
            "Walls" => results.Walls,
            "Floors" => results.Floors,
            "Roofs" => results.Roofs,
            "Ceilings" => results.Ceilings,
            "Doors" => results.Doors,
            "Columns" => results.Columns,
            "Framing" => results.Framing,
            "Furniture" => results.Furniture,
            "Appliances" => results.Appliances,
            "Casework" => results.Casework,
            "Plumbing" => results.Plumbing,
            "Mechanical" => results.Mechanical,
            "Electrical" => results.Electrical,
            "Lighting" => results.Lighting,
            "Site" => results.Site,
            "Topography" => results.Topography,
            _ => results.Other
        };
    }
}
