/*
 * Walks every non-type element visible in a 3D view, reads its solid geometry at the requested
 * detail level, optionally clips each solid to the view's active section box, and appends the
 * results to the category lists of an ExportResults. ProcessVisibleElements sets the shared detail
 * level and builds the clipper once. It then dispatches each element by its Revit class to a
 * handler, and the handlers use walkers that recurse into GeometryInstance and drop solids of
 * volume 0.0001 or less. Each element that yields geometry is also recorded as one or more
 * TrackedElement entries, and counters and per-element error messages go into ProcessingStats, so
 * one failing element never stops the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using SyvaRio.Models;

namespace SyvaRio.Core
{
    public static class GeometryExtractor
    {
        /// <summary>
        /// Shared state between calls: ProcessVisibleElements stores the requested level here and
        /// CreateGeomOptions reads it, so every geometry request in one run uses the same level,
        /// and a later run with another level overwrites it.
        /// </summary>
        private static ViewDetailLevel _currentDetailLevel = ViewDetailLevel.Fine;

        /// <summary>
        /// Fills results and stats in place. The section box is turned into a clipper solid once,
        /// before the element loop, and that same clipper is handed to every handler.
        /// </summary>
        public static void ProcessVisibleElements(Document doc, View3D view3D, ExportResults results, ProcessingStats stats, ViewDetailLevel detailLevel = ViewDetailLevel.Fine)
        {
            // Must be set before any handler runs, because every handler builds its Options from
            // this field.
            _currentDetailLevel = detailLevel;

            // Passing the view id limits collection to elements visible in that view;
            // WhereElementIsNotElementType drops type definitions so only placed elements come
            // through.
            var collector = new FilteredElementCollector(doc, view3D.Id)
                .WhereElementIsNotElementType();

            // Stays null when no section box is active or building it fails, and then handlers
            // keep solids unclipped.
            Solid? clipperSolid = null;
            // Any exception while reading or converting the section box is logged in stats.Errors,
            // and extraction still goes ahead without clipping.
            try
            {
                if (view3D.IsSectionBoxActive)
                {
                    BoundingBoxXYZ? box = view3D.GetSectionBox();
                    if (box != null)
                    {
                        clipperSolid = SectionBoxClipper.CreateClipperSolid(box);
                        // SectionBoxFilterActive is set only when a clipper was actually built,
                        // not merely because the box is active.
                        if (clipperSolid != null)
                            stats.SectionBoxFilterActive = true;
                    }
                }
            }
            catch (Exception ex) { stats.Errors.Add($"Section box: {ex.Message}"); }

            foreach (Element element in collector)
            {
                try
                {
                    // Cases are tested top to bottom and the first match wins, so the planting
                    // guard must stay above the general FamilyInstance case; placed below it,
                    // plantings would be routed by ProcessFamilyInstance instead.
                    switch (element)
                    {
                        case Wall wall:
                            ProcessWall(doc, wall, results, stats, clipperSolid);
                            break;
                        // Floors, roofs and stairs go through ProcessCountedElement; the two
                        // lambdas pick which total and processed counters in stats it raises.
                        case Floor floor:
                            ProcessCountedElement(doc, floor, results.Floors, stats, clipperSolid,
                                s => s.FloorCount++, s => s.FloorsProcessed++, "Floors", results);
                            break;
                        case RoofBase roof:
                            ProcessCountedElement(doc, roof, results.Roofs, stats, clipperSolid,
                                s => s.RoofCount++, s => s.RoofsProcessed++, "Roofs", results);
                            break;
                        // Ceilings, railings, direct shapes and topography are collected with no
                        // counters.
                        case Ceiling ceiling:
                            ProcessSimpleElement(doc, ceiling, results.Ceilings, stats, clipperSolid, "Ceilings", results);
                            break;
                        case Autodesk.Revit.DB.Architecture.Stairs stairs:
                            ProcessCountedElement(doc, stairs, results.Stairs, stats, clipperSolid,
                                s => s.StairCount++, s => s.StairsProcessed++, "Stairs", results);
                            break;
                        case Autodesk.Revit.DB.Architecture.Railing railing:
                            ProcessSimpleElement(doc, railing, results.Railings, stats, clipperSolid, "Railings", results);
                            break;
                        case CurtainSystem curtainSystem:
                            ProcessCurtainSystem(doc, curtainSystem, results, stats, clipperSolid);
                            break;
                        // The category id is compared as a long against the BuiltInCategory value;
                        // a FamilyInstance with no category skips this case.
                        case FamilyInstance fi when fi.Category?.Id.Value == (long)BuiltInCategory.OST_Planting:
                            ProcessPlantingElement(doc, fi, results.Plantings, stats, clipperSolid, results);
                            break;
                        case FamilyInstance fi:
                            ProcessFamilyInstance(doc, fi, results, stats, clipperSolid);
                            break;
                        case DirectShape ds:
                            ProcessSimpleElement(doc, ds, results.Other, stats, clipperSolid, "Other", results);
                            break;
                        case Autodesk.Revit.DB.Architecture.TopographySurface topo:
                            ProcessSimpleElement(doc, topo, results.Topography, stats, clipperSolid, "Topography", results);
                            break;
                        // Both topography kinds feed the same Topography list.
                        case Autodesk.Revit.DB.Toposolid toposolid:
                            ProcessSimpleElement(doc, toposolid, results.Topography, stats, clipperSolid, "Topography", results);
                            break;
                        default:
                            // Any other element with a category is filed under its classified
                            // name, and GetTargetList sends names it does not know to Other;
                            // elements without a category are skipped with no error recorded.
                            if (element.Category != null)
                            {
                                string catName = CategoryClassifier.GetCategoryName(element.Category);
                                var targetList = GetTargetList(results, catName);
                                ProcessSimpleElement(doc, element, targetList, stats, clipperSolid, catName, results);
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures outside the handlers' own try blocks, such as reading the
                    // wall type in ProcessWall; the loop then continues with the next element.
                    stats.Errors.Add($"Element {element.Id}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// A fresh Options each call; IncludeNonVisibleObjects false leaves out geometry Revit
        /// marks invisible, and ComputeReferences true asks for references on the returned
        /// geometry.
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

        // ─── Helpers ───────────────────────────────────────────────

        /// <summary>Extracts family name and type name from an element.</summary>
        private static (string familyName, string typeName) GetElementNames(Element element)
        {
            string familyName = "Unknown";
            string typeName = "Unknown";
            // Family instances take names from their symbol and its family, with any null link
            // giving Unknown. Other elements use their .NET class name as family, so a floor gives
            // Floor, plus the name of their ElementType when one resolves.
            if (element is FamilyInstance fi)
            {
                familyName = fi.Symbol?.Family?.Name ?? "Unknown";
                typeName = fi.Symbol?.Name ?? "Unknown";
            }
            else
            {
                familyName = element.GetType().Name;
                var typeId = element.GetTypeId();
                if (typeId != ElementId.InvalidElementId &&
                    element.Document.GetElement(typeId) is ElementType type)
                {
                    typeName = type.Name;
                }
            }
            return (familyName, typeName);
        }

        /// <summary>Adds an element to the TrackedElements list with solid geometry.</summary>
        private static void TrackElement(Element element, string category,
            string? materialLabel, List<Solid> solids, ExportResults results)
        {
            // Elements that produced no solids are never tracked. The solids are copied into a new
            // list, so later changes to the caller's list do not reach the tracked entry.
            if (solids.Count == 0) return;
            var (familyName, typeName) = GetElementNames(element);
            results.TrackedElements.Add(new TrackedElement
            {
                ElementId = element.Id.Value,
                FamilyName = familyName,
                TypeName = typeName,
                AutoCategory = category,
                MaterialLabel = materialLabel,
                Solids = new List<Solid>(solids)
            });
        }

        /// <summary>Simple geometry extraction for elements with no special processing.</summary>
        private static void ProcessSimpleElement(
            Document doc,
            Element element,
            List<Solid> targetList,
            ProcessingStats stats,
            Solid? clipperSolid,
            string categoryName,
            ExportResults results,
            string? materialLabel = null)
        {
            try
            {
                // A null geometry means there is nothing to collect; the element is neither added
                // nor tracked.
                GeometryElement? geomElem = element.get_Geometry(CreateGeomOptions());
                if (geomElem == null) return;
                // Use a local list to know exactly which solids were added
                var addedSolids = new List<Solid>();
                // targetList is shared by every element of the category, so only the local
                // addedSolids shows which solids came from this element.
                CollectSolids(geomElem, targetList, addedSolids, stats, clipperSolid, element);
                if (addedSolids.Count > 0)
                    TrackElement(element, categoryName, materialLabel, addedSolids, results);
            }
            catch (Exception ex)
            {
                // Logs the element's class name and id. Solids already added to targetList before
                // the failure stay there, but the element is not tracked.
                stats.Errors.Add($"{element.GetType().Name} {element.Id}: {ex.Message}");
            }
        }

        /// <summary>Recursively collect solids from geometry, handling GeometryInstances.</summary>
        private static void CollectSolids(
            GeometryElement geomElem,
            List<Solid> targetList,
            List<Solid> addedSolids,
            ProcessingStats stats,
            Solid? clipperSolid,
            Element element)
        {
            // Recurses through every GeometryInstance level; curves, meshes and other geometry
            // types are ignored.
            foreach (GeometryObject go in geomElem)
            {
                // The 0.0001 threshold is in Revit internal cubic feet and drops empty or
                // degenerate solids before clipping is tried.
                if (go is Solid solid && solid.Volume > 0.0001)
                {
                    // A null result means the clipper discarded the solid, so nothing is recorded
                    // for it.
                    Solid? clippedSolid = SectionBoxClipper.ClipSolidIfNeeded(solid, clipperSolid, element, stats);
                    if (clippedSolid != null)
                    {
                        targetList.Add(clippedSolid);
                        addedSolids.Add(clippedSolid);
                    }
                }
                else if (go is GeometryInstance instance)
                {
                    var instanceGeom = instance.GetInstanceGeometry();
                    if (instanceGeom != null)
                        CollectSolids(instanceGeom, targetList, addedSolids, stats, clipperSolid, element);
                }
            }
        }

        /// <summary>
        /// Recursively collect both solids and raw meshes from geometry.
        /// </summary>
        private static void CollectSolidsAndMeshes(
            GeometryElement geomElem,
            List<Solid> solidList,
            List<Solid> addedSolids,
            List<Mesh> meshList,
            ProcessingStats stats,
            Solid? clipperSolid,
            Element element)
        {
            // Same walk as CollectSolids, except that meshes with at least one triangle are kept
            // in meshList as returned, without passing through SectionBoxClipper.
            foreach (GeometryObject go in geomElem)
            {
                if (go is Solid solid && solid.Volume > 0.0001)
                {
                    Solid? clippedSolid = SectionBoxClipper.ClipSolidIfNeeded(solid, clipperSolid, element, stats);
                    if (clippedSolid != null)
                    {
                        solidList.Add(clippedSolid);
                        addedSolids.Add(clippedSolid);
                    }
                }
                else if (go is Mesh mesh && mesh.NumTriangles > 0)
                {
                    meshList.Add(mesh);
                }
                else if (go is GeometryInstance instance)
                {
                    var instanceGeom = instance.GetInstanceGeometry();
                    if (instanceGeom != null)
                        CollectSolidsAndMeshes(instanceGeom, solidList, addedSolids, meshList, stats, clipperSolid, element);
                }
            }
        }

        /// <summary>Permissive geometry collector for planting elements, keeping solids and raw meshes.</summary>
        private static void ProcessPlantingElement(
            Document doc,
            Element element,
            List<Solid> targetList,
            ProcessingStats stats,
            Solid? clipperSolid,
            ExportResults results)
        {
            try
            {
                GeometryElement? geomElem = element.get_Geometry(CreateGeomOptions());
                if (geomElem == null) return;

                var solidList = new List<Solid>();
                var meshList = new List<Mesh>();
                // targetList here is the shared Plantings list, which receives clipped solids;
                // solidList gets this element's own solids, and meshes go only into meshList.
                CollectSolidsAndMeshes(geomElem, targetList, solidList, meshList, stats, clipperSolid, element);

                // An element is tracked if it has solids or meshes, so a mesh-only planting still
                // produces an entry, with an empty Solids list.
                if (solidList.Count > 0 || meshList.Count > 0)
                {
                    var (familyName, typeName) = GetElementNames(element);
                    // Built directly rather than through TrackElement, which would skip elements
                    // with no solids and has no place for meshes.
                    var te = new TrackedElement
                    {
                        ElementId = element.Id.Value,
                        FamilyName = familyName,
                        TypeName = typeName,
                        AutoCategory = "Plantings",
                        MaterialLabel = null,
                        Solids = new List<Solid>(solidList),
                        RawMeshes = meshList
                    };
                    results.TrackedElements.Add(te);
                }
            }
            catch (Exception ex)
            {
                stats.Errors.Add($"Planting {element.Id}: {ex.Message}");
            }
        }

        /// <summary>Recursively collect glass/frame solids for curtain system children.</summary>
        private static void CollectCurtainSolids(
            GeometryElement geomElem,
            Document doc,
            Element element,
            ExportResults results,
            ProcessingStats stats,
            Solid? clipperSolid,
            List<Solid> glassSolids,
            List<Solid> frameSolids)
        {
            foreach (GeometryObject go in geomElem)
            {
                // Glass or frame is decided from the material of the unclipped solid; each kept
                // solid then goes both to the shared window list and to this system's own list.
                if (go is Solid solid && solid.Volume > 0.0001)
                {
                    bool isGlass = MaterialDetector.IsGlassMaterial(MaterialDetector.GetSolidMaterialName(solid, doc));
                    Solid? clippedSolid = SectionBoxClipper.ClipSolidIfNeeded(solid, clipperSolid, element, stats);
                    if (clippedSolid != null)
                    {
                        if (isGlass)
                        {
                            results.Windows_Glass.Add(clippedSolid);
                            glassSolids.Add(clippedSolid);
                        }
                        else
                        {
                            results.Windows_Frames.Add(clippedSolid);
                            frameSolids.Add(clippedSolid);
                        }
                    }
                }
                else if (go is GeometryInstance inst)
                {
                    var instGeom = inst.GetInstanceGeometry();
                    if (instGeom != null)
                        CollectCurtainSolids(instGeom, doc, element, results, stats, clipperSolid, glassSolids, frameSolids);
                }
            }
        }

        /// <summary>Counted element extraction (for Floors, Roofs, Stairs, etc.).</summary>
        private static void ProcessCountedElement(
            Document doc,
            Element element,
            List<Solid> targetList,
            ProcessingStats stats,
            Solid? clipperSolid,
            Action<ProcessingStats> incrementCount,
            Action<ProcessingStats> incrementProcessed,
            string categoryName,
            ExportResults results)
        {
            // The total count rises for every element reached, even one whose geometry fails.
            // Processed rises only when the shared list grew: 10 solids before and 12 after
            // counts, while 10 and 10 does not.
            incrementCount(stats);
            int originalCount = targetList.Count;
            ProcessSimpleElement(doc, element, targetList, stats, clipperSolid, categoryName, results);
            if (targetList.Count > originalCount)
                incrementProcessed(stats);
        }

        // ─── Specialized Handlers ────────────────────────────────────

        private static void ProcessWall(Document doc, Wall wall, ExportResults results,
            ProcessingStats stats, Solid? clipperSolid)
        {
            // Same total-versus-processed counting as ProcessCountedElement, written out for
            // walls.
            stats.WallCount++;
            string wallType = wall.WallType?.Name ?? "Unknown";
            // The tracked category carries the wall type name, so a type named X gives Walls: X,
            // while the solids always go to results.Walls directly rather than through
            // GetTargetList.
            string categoryName = $"Walls: {wallType}";
            int before = results.Walls.Count;
            ProcessSimpleElement(doc, wall, results.Walls, stats, clipperSolid, categoryName, results);
            if (results.Walls.Count > before)
                stats.WallsProcessed++;
        }

        /// <summary>
        /// Splits a curtain system's solids by material into window glass and frames, and tracks
        /// the system up to twice, once per non-empty group, both entries having the same element
        /// id.
        /// </summary>
        private static void ProcessCurtainSystem(
            Document doc,
            CurtainSystem curtainSystem,
            ExportResults results,
            ProcessingStats stats,
            Solid? clipperSolid)
        {
            try
            {
                GeometryElement? geomElem = curtainSystem.get_Geometry(CreateGeomOptions());
                if (geomElem == null) return;

                var glassSolids = new List<Solid>();
                var frameSolids = new List<Solid>();
                CollectCurtainSolids(geomElem, doc, curtainSystem, results, stats, clipperSolid,
                    glassSolids, frameSolids);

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
        /// Routes each solid of a family instance to a list chosen from category flags and
        /// substring tests on the family and type names, and tracks the instance once per category
        /// it fed.
        /// </summary>
        private static void ProcessFamilyInstance(Document doc, FamilyInstance fi, ExportResults results, ProcessingStats stats, Solid? clipperSolid)
        {
            try
            {
                GeometryElement? geomElem = fi.get_Geometry(CreateGeomOptions());
                if (geomElem == null) return;

                var cat = fi.Category;
                // An instance without a category is dropped after its geometry was already read,
                // with no error.
                if (cat == null) return;

                bool isWindow = cat.Id.Value == (long)BuiltInCategory.OST_Windows;
                bool isDoor = cat.Id.Value == (long)BuiltInCategory.OST_Doors;
                bool isCurtainPanel = cat.Id.Value == (long)BuiltInCategory.OST_CurtainWallPanels;
                // Names are lowercased so the substring tests below ignore case; a missing symbol
                // gives an empty string, which matches none of them.
                string familyName = fi.Symbol?.Family?.Name?.ToLower() ?? "";
                string typeName = fi.Symbol?.Name?.ToLower() ?? "";
                bool isStorefront = familyName.Contains("storefront") || familyName.Contains("curtain");
                // Appliances are recognised from the family name only, by substring match; oven and
                // range must start a word, so Woven Rug or Flower Arrangement are not appliances.
                bool isAppliance = familyName.Contains("washer") || familyName.Contains("dryer") ||
                    familyName.Contains("dishwasher") || familyName.Contains("refrigerator") ||
                    familyName.Contains("fridge") || Regex.IsMatch(familyName, "(?<![a-z])oven") ||
                    Regex.IsMatch(familyName, "(?<![a-z])range") || familyName.Contains("microwave") ||
                    familyName.Contains("appliance") || familyName.Contains("stove") ||
                    familyName.Contains("cooktop") || familyName.Contains("freezer");
                // Trim is recognised from family or type name.
                bool isWindowTrim = familyName.Contains("muntin") || familyName.Contains("trim") ||
                    familyName.Contains("casing") || familyName.Contains("sill") ||
                    typeName.Contains("muntin") || typeName.Contains("trim");

                // Track solids per target category for TrackedElement
                var solidsByCategory = new Dictionary<string, List<Solid>>();

                void RouteSolid(Solid solid)
                {
                    if (solid == null || solid.Volume <= 0.0001) return;
                    bool isGlass = MaterialDetector.IsGlassMaterial(MaterialDetector.GetSolidMaterialName(solid, doc));

                    string targetCategory;
                    List<Solid> targetList;

                    // The first matching branch wins: appliance, trim, window-like, door, then
                    // category. For example, a family named Oven Trim in the Doors category goes
                    // to Appliances, while a plain door sends glass-named material to Door_Glass
                    // and anything else to Doors.
                    if (isAppliance)
                    {
                        targetCategory = "Appliances"; targetList = results.Appliances;
                    }
                    else if (isWindowTrim)
                    {
                        targetCategory = "Windows_Frames"; targetList = results.Windows_Frames;
                    }
                    else if (isCurtainPanel || isStorefront || isWindow)
                    {
                        // Curtain panels, storefront or curtain families and windows split by
                        // material into glass and frames.
                        targetCategory = isGlass ? "Windows_Glass" : "Windows_Frames";
                        targetList = isGlass ? results.Windows_Glass : results.Windows_Frames;
                    }
                    else if (isDoor)
                    {
                        targetCategory = isGlass ? "Door_Glass" : "Doors";
                        targetList = isGlass ? results.Door_Glass : results.Doors;
                    }
                    else
                    {
                        // Everything else goes through the same category classification as the
                        // default case in ProcessVisibleElements.
                        targetCategory = CategoryClassifier.GetCategoryName(cat);
                        targetList = GetTargetList(results, targetCategory);
                    }

                    // The target is chosen before clipping; if the clipper returns null, nothing
                    // is recorded for this solid.
                    Solid? clippedGenericSolid = SectionBoxClipper.ClipSolidIfNeeded(solid, clipperSolid, fi, stats);
                    if (clippedGenericSolid != null)
                    {
                        targetList.Add(clippedGenericSolid);
                        // Groups this instance's kept solids by target category so each category
                        // is tracked as a separate entry.
                        if (!solidsByCategory.ContainsKey(targetCategory))
                            solidsByCategory[targetCategory] = new List<Solid>();
                        solidsByCategory[targetCategory].Add(clippedGenericSolid);
                    }
                }

                // Top-level solids and the solids of every nested GeometryInstance level are
                // routed, so nested families are kept.
                void RouteGeometry(GeometryElement level)
                {
                    foreach (GeometryObject go in level)
                    {
                        if (go is Solid solid)
                        {
                            RouteSolid(solid);
                        }
                        else if (go is GeometryInstance instance)
                        {
                            GeometryElement? instanceGeom = instance.GetInstanceGeometry();
                            if (instanceGeom != null)
                                RouteGeometry(instanceGeom);
                        }
                    }
                }
                RouteGeometry(geomElem);

                // Track each category's solids
                foreach (var kvp in solidsByCategory)
                {
                    string categoryName = kvp.Key;
                    List<Solid> solidList = kvp.Value;
                    // The label comes from the category string: Windows_Glass and Door_Glass give
                    // Glass, Windows_Frames gives Frame, and Doors or Appliances give null.
                    string? mat = categoryName.Contains("Glass") ? "Glass" :
                                  categoryName.Contains("Frame") ? "Frame" : null;
                    TrackElement(fi, categoryName, mat, solidList, results);
                }
            }
            catch (Exception ex)
            {
                stats.Errors.Add($"FamilyInstance {fi.Id}: {ex.Message}");
            }
        }

        /// <summary>
        /// Exact, case-sensitive name match. Names not listed, including Windows_Glass, Door_Glass
        /// and any classifier name that differs in spelling, fall through to results.Other.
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
                "Plantings" => results.Plantings,
                "Topography" => results.Topography,
                "Masses" => results.Masses,
                _ => results.Other
            };
        }
    }
}
