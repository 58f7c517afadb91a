/*
 * Packages categorised building geometry into a 3MF zip archive for a slicer, with one coloured
 * mesh object per category. The mask-based Export overload drops disabled or empty categories and
 * hands the rest to the dictionary overload. That overload opens the archive and writes four
 * parts: the model, the content types, the root relationships and, when any object was written, a
 * per-object settings part. WriteModelFile gathers category names from solids, raw meshes and
 * pre-triangulated soups, and writes one shared colour table. It then has WriteCategoryObject
 * merge each category's sources into one indexed mesh. The object IDs returned feed both the build
 * list and the settings part, which keeps the two in step.
 */
using System.IO;
using System.IO.Compression;
using System.Security;
using Autodesk.Revit.DB;
using SyvaRio.Models;

namespace SyvaRio.Export;

/// <summary>
/// Writes a Bambu Studio–compatible .3mf archive from Revit ExportResults.
/// Each category becomes a separate mesh object. Revit's internal feet are
/// converted to millimeters. An optional
/// <c>scale</c> parameter multiplies the geometry for physical miniature
/// printing (e.g. 0.1 = 1/10 scale).
/// </summary>
public static class ThreeMFWriter
{
    /// <summary>
    /// Resource ID of the single basematerials group; every object points at it through pid, which
    /// is why object IDs start at 2.
    /// </summary>
    private const int BaseMaterialsId = 1;

    /// <summary>
    /// Exports the given categories to a 3MF file at <paramref name="savePath"/>.
    /// </summary>
    /// <param name="results">Revit export bucket (feet)</param>
    /// <param name="savePath">Target .3mf file path</param>
    /// <param name="scale">Multiplier: 1.0 = true scale, 0.1 = 1/10, etc.</param>
    /// <param name="enabledCategories">
    ///     Optional mask — only categories set to true are emitted. A category
    ///     missing from the dictionary defaults to true.
    /// </param>
    public static bool Export(
        ExportResults results,
        string savePath,
        double scale,
        Dictionary<string, bool>? enabledCategories = null,
        double zOffsetFeet = 0.0)
    {
        // A category survives only if it has at least one solid and is not switched off; a
        // category absent from the mask counts as enabled, so a mask of {"Walls": false} drops
        // Walls but keeps Floors.
        var categoryDict = new Dictionary<string, List<Solid>>();
        foreach (var (category, solids) in results.GetCategoryDictionary())
        {
            if (solids == null || solids.Count == 0) continue;
            if (enabledCategories != null &&
                enabledCategories.TryGetValue(category, out bool on) && !on)
                continue;
            categoryDict[category] = solids;
        }

        // Raw meshes, soups, cleaning and thickening are never passed from here, so this path
        // exports solids only, under the default assembly name.
        return Export(categoryDict, savePath, scale, zOffsetFeet);
    }

    /// <summary>
    /// Exports a category-name-keyed solid dictionary to a 3MF file.
    /// </summary>
    public static bool Export(
        Dictionary<string, List<Solid>> categoryDict,
        string savePath,
        double scale,
        double zOffsetFeet = 0.0,
        string assemblyName = "Building_Assembly",
        bool cleanMesh = false,
        List<MeshCleaner.Report>? cleanupReports = null,
        double minThicknessMm = 0.0,
        Dictionary<string, List<Mesh>>? rawMeshDict = null,
        Dictionary<string, List<MeshSlicer.TriangleSoup>>? preTriangulatedMeshes = null,
        HashSet<string>? inflationExcludedCategories = null)
    {
        try
        {
            // FileMode.Create replaces any existing file at the path; the archive is disposed
            // before the stream, so the zip directory is written while the file is still open.
            using var fs = new FileStream(savePath, FileMode.Create);
            using var archive = new ZipArchive(fs, ZipArchiveMode.Create);

            List<ObjectMeta> meta;
            // Each entry writer is disposed before the next CreateEntry, because an archive in
            // Create mode allows only one open entry stream at a time.
            using (var writer = new StreamWriter(archive.CreateEntry("3D/3dmodel.model").Open()))
            {
                meta = WriteModelFile(writer, categoryDict, scale, zOffsetFeet, assemblyName,
                    cleanMesh, cleanupReports, minThicknessMm, rawMeshDict, preTriangulatedMeshes,
                    inflationExcludedCategories);
            }

            using (var writer = new StreamWriter(archive.CreateEntry("[Content_Types].xml").Open()))
                WriteContentTypes(writer);

            using (var writer = new StreamWriter(archive.CreateEntry("_rels/.rels").Open()))
                WriteRootRels(writer);

            // The settings part is written only when at least one object was written, so an empty
            // export holds just the model, types and relationships parts.
            if (meta.Count > 0)
            {
                using var writer = new StreamWriter(archive.CreateEntry("Metadata/model_settings.config").Open());
                WriteModelSettings(writer, meta);
            }

            return true;
        }
        catch (Exception)
        {
            // Any exception from file access, triangulation or writing is discarded, and callers
            // see only false.
            return false;
        }
    }

    // ---------------------------------------------------------------------
    // Model
    // ---------------------------------------------------------------------

    private static List<ObjectMeta> WriteModelFile(
        StreamWriter writer,
        Dictionary<string, List<Solid>> categoryDict,
        double scale,
        double zOffsetFeet,
        string assemblyName,
        bool cleanMesh = false,
        List<MeshCleaner.Report>? cleanupReports = null,
        double minThicknessMm = 0.0,
        Dictionary<string, List<Mesh>>? rawMeshDict = null,
        Dictionary<string, List<MeshSlicer.TriangleSoup>>? preTriangulatedMeshes = null,
        HashSet<string>? inflationExcludedCategories = null)
    {
        // Holds one record per object that actually produced geometry; the caller turns these
        // records into the settings part.
        var meta = new List<ObjectMeta>();

        // The order of this list fixes both the object order and each category's pindex into the
        // colour table, so both are built from this one list; addedNames keeps a category that
        // appears in several inputs from being added twice.
        var categories = new List<(string name, List<Solid> solids)>();
        var addedNames = new HashSet<string>(StringComparer.Ordinal);

        foreach (var (name, solids) in categoryDict)
        {
            bool hasSolids = solids != null && solids.Count > 0;
            bool hasRaw = rawMeshDict != null && rawMeshDict.TryGetValue(name, out var rm) && rm.Count > 0;
            bool hasPre = preTriangulatedMeshes != null && preTriangulatedMeshes.TryGetValue(name, out var pm) && pm.Count > 0;
            // A category is kept if any of its three sources has content, and a null solid list
            // becomes an empty one so later counts never see null.
            if (!hasSolids && !hasRaw && !hasPre) continue;

            categories.Add((name, solids ?? new List<Solid>()));
            addedNames.Add(name);
        }

        // Also include categories from rawMeshDict that had no solids at all
        if (rawMeshDict != null)
        {
            foreach (var (name, meshes) in rawMeshDict)
            {
                if (meshes.Count == 0) continue;
                // HashSet.Add returns false for names already taken, so only categories that have
                // raw meshes and no solids are appended here, after all the solid categories.
                if (addedNames.Add(name))
                    categories.Add((name, new List<Solid>()));
            }
        }

        // Also include categories from preTriangulatedMeshes that had no solids or raw meshes
        if (preTriangulatedMeshes != null)
        {
            foreach (var (name, soups) in preTriangulatedMeshes)
            {
                if (soups.Count == 0) continue;
                // Soup-only categories go last, so the order is solid categories, then raw-only,
                // then soup-only.
                if (addedNames.Add(name))
                    categories.Add((name, new List<Solid>()));
            }
        }

        // The XML is written by hand, so every name that comes from the model goes through
        // XmlEscape.
        writer.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        writer.WriteLine("<model unit=\"millimeter\" xml:lang=\"en-US\"");
        writer.WriteLine("       xmlns=\"http://schemas.microsoft.com/3dmanufacturing/core/2015/02\"");
        writer.WriteLine("       xmlns:BambuStudio=\"http://schemas.bambulab.com/package/2021\">");
        writer.WriteLine("  <metadata name=\"Application\">BambuStudio-01.10.00.00</metadata>");
        writer.WriteLine("  <metadata name=\"Generator\">SyvaRio Revit Add-in</metadata>");
        writer.WriteLine("  <resources>");

        // Even with nothing to export, a well-formed model with empty resources and an empty build
        // is written.
        if (categories.Count == 0)
        {
            writer.WriteLine("  </resources>");
            writer.WriteLine("  <build />");
            writer.WriteLine("</model>");
            return meta;
        }

        // Starts at 2 because ID 1 belongs to the basematerials group.
        int nextObjectId = 2;
        // The default name "Building_Assembly" counts as no name, so objects are then named by
        // category alone; otherwise a name looks like "Tower — Walls".
        bool hasAssemblyName = !string.IsNullOrWhiteSpace(assemblyName) && assemblyName != "Building_Assembly";

        // One base per category, in list order, so category i's pindex refers to the i-th base and
        // its colour comes from CategoryPalette.
        writer.WriteLine($"    <basematerials id=\"{BaseMaterialsId}\">");
        foreach (var (categoryName, _) in categories)
            writer.WriteLine(
                $"      <base name=\"{XmlEscape(categoryName)}\" displaycolor=\"{SyvaRio.Core.CategoryPalette.GetHex(categoryName)}\"/>");
        writer.WriteLine("    </basematerials>");

        var objectIds = new List<int>();
        // One foot is exactly 304.8 mm; coordinates become millimetres and are then multiplied by
        // scale, so 10 ft at scale 0.1 becomes 304.8 mm.
        for (int pindex = 0; pindex < categories.Count; pindex++)
        {
            var (categoryName, solids) = categories[pindex];
            string objectName = hasAssemblyName
                ? $"{assemblyName} — {categoryName}"
                : categoryName;

            List<Mesh>? rawMeshes = null;
            // When the dictionary is null the call is skipped, and when the key is missing
            // TryGetValue leaves null, so either way the argument stays null.
            rawMeshDict?.TryGetValue(categoryName, out rawMeshes);

            List<MeshSlicer.TriangleSoup>? preTriangulated = null;
            preTriangulatedMeshes?.TryGetValue(categoryName, out preTriangulated);

            // Categories in the exclusion set get a minimum thickness of zero, so they are not
            // thickened; all the others use minThicknessMm.
            double catMinThick = inflationExcludedCategories != null &&
                                 (inflationExcludedCategories.Contains(categoryName) || categoryName.StartsWith("Walls: ") && inflationExcludedCategories.Contains("Walls"))
                ? 0.0
                : minThicknessMm;

            int id = WriteCategoryObject(writer, solids, objectName, nextObjectId,
                BaseMaterialsId, pindex, scale, SyvaRio.Core.ScaleCalculator.FeetToMm, zOffsetFeet, cleanMesh, cleanupReports, catMinThick,
                rawMeshes, preTriangulated);

            // A return of -1 means the category had no geometry; its base entry stays, but it gets
            // no object, and IDs stay consecutive because nextObjectId moves on only after a
            // success.
            if (id > 0)
            {
                objectIds.Add(id);
                meta.Add(new ObjectMeta(id, categoryName,
                    SyvaRio.Core.CategoryPalette.GetExtruderSlot(categoryName)));
                nextObjectId = id + 1;
            }
        }

        // If every category came back empty, the colour table is still closed and the build is
        // left empty.
        if (objectIds.Count == 0)
        {
            writer.WriteLine("  </resources>");
            writer.WriteLine("  <build />");
            writer.WriteLine("</model>");
            return meta;
        }

        writer.WriteLine("  </resources>");
        writer.WriteLine("  <build>");
        // Each object is placed once with no transform, so the vertex coordinates are the final
        // positions.
        foreach (int oid in objectIds)
            writer.WriteLine($"    <item objectid=\"{oid}\"/>");
        writer.WriteLine("  </build>");
        writer.WriteLine("</model>");
        return meta;
    }

    /// <summary>
    /// Writes a 3MF category object and returns its object ID.
    /// </summary>
    private static int WriteCategoryObject(
        StreamWriter writer,
        List<Solid> solids,
        string objectName,
        int objectId,
        int basematerialsId,
        int pindex,
        double scale,
        double feetToMm,
        double zOffsetFeet,
        bool cleanMesh = false,
        List<MeshCleaner.Report>? cleanupReports = null,
        double minThicknessMm = 0.0,
        List<Mesh>? rawMeshes = null,
        List<MeshSlicer.TriangleSoup>? preTriangulated = null)
    {
        // Returns -1 when there is nothing to write, and otherwise the objectId it was given,
        // which the caller uses to advance its counter.
        bool hasSolids = solids != null && solids.Count > 0;
        bool hasRaw = rawMeshes != null && rawMeshes.Count > 0;
        bool hasPre = preTriangulated != null && preTriangulated.Count > 0;
        if (!hasSolids && !hasRaw && !hasPre) return -1;

        // All sources for a category merge into one vertex list and one triangle list; each later
        // source's indices are shifted by the vertex count already present.
        var vertices = new List<(double X, double Y, double Z)>();
        var triangles = new List<(int V1, int V2, int V3)>();

        // 1. Solid triangulation
        if (hasSolids)
        {
            // Solids come first, so their triangle indices need no shift.
            var (solidV, solidT) = MeshConverter.TriangulateSolids(
                solids!, scale, feetToMm, zOffsetFeet, minThicknessMm);

            vertices.AddRange(solidV);
            triangles.AddRange(solidT);
        }

        // 2. Raw mesh triangulation
        if (hasRaw)
        {
            var (linkV, linkT) = MeshConverter.TriangulateRawMeshes(
                rawMeshes!, scale, feetToMm, zOffsetFeet);

            // If the solids gave 120 vertices, a raw triangle (0,1,2) is stored as (120,121,122).
            int offset = vertices.Count;
            vertices.AddRange(linkV);

            foreach (var t in linkT)
                triangles.Add((t.i0 + offset, t.i1 + offset, t.i2 + offset));
        }

        // 3. Pre-triangulated mesh soups
        if (hasPre)
        {
            foreach (var soup in preTriangulated!)
            {
                // Null soups, or soups without vertices or triangles, are skipped and add nothing.
                if (soup == null || soup.Vertices.Count == 0 || soup.Triangles.Count == 0)
                    continue;

                int offset = vertices.Count;

                foreach (var v in soup.Vertices)
                {
                    // Soups are still in feet, so Z is shifted by zOffsetFeet before the
                    // conversion: with scale 1, Z = 12 ft and an offset of 10 ft give 609.6 mm,
                    // while X and Y are never shifted.
                    double mx = v.x * feetToMm * scale;
                    double my = v.y * feetToMm * scale;
                    double mz = (v.z - zOffsetFeet) * feetToMm * scale;
                    vertices.Add((mx, my, mz));
                }

                foreach (var t in soup.Triangles)
                    triangles.Add((t.a + offset, t.b + offset, t.c + offset));
            }
        }

        // Covers the case where sources were present but yielded no vertices, so no object with an
        // empty mesh is written.
        if (vertices.Count == 0) return -1;

        // The cleaned mesh replaces the merged one only when its report says the cleaning
        // succeeded, but the report is recorded either way.
        if (cleanMesh)
        {
            var result = MeshCleaner.Clean(vertices, triangles);
            if (result.Report.Succeeded)
            {
                vertices = result.Vertices;
                triangles = result.Triangles;
            }
            cleanupReports?.Add(result.Report);
        }

        // pindex selects this category's colour from the shared basematerials group.
        writer.WriteLine($"    <object id=\"{objectId}\" type=\"model\" name=\"{XmlEscape(objectName)}\" pid=\"{basematerialsId}\" pindex=\"{pindex}\">");
        writer.WriteLine("      <mesh>");
        writer.WriteLine("        <vertices>");
        foreach (var (x, y, z) in vertices)
            writer.WriteLine(FormattableString.Invariant($"          <vertex x=\"{x:F6}\" y=\"{y:F6}\" z=\"{z:F6}\"/>"));
        writer.WriteLine("        </vertices>");
        writer.WriteLine("        <triangles>");
        foreach (var (v1, v2, v3) in triangles)
            writer.WriteLine($"          <triangle v1=\"{v1}\" v2=\"{v2}\" v3=\"{v3}\"/>");
        writer.WriteLine("        </triangles>");
        writer.WriteLine("      </mesh>");
        writer.WriteLine("    </object>");

        return objectId;
    }

    // ---------------------------------------------------------------------
    // Boilerplate XML (content types, rels)
    // ---------------------------------------------------------------------

    private static void WriteContentTypes(StreamWriter writer)
    {
        // Maps the extensions used in the package to content types: "model" for the mesh part,
        // "rels" for relationships and "config" for the settings part.
        writer.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        writer.WriteLine("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">");
        writer.WriteLine("  <Default Extension=\"model\" ContentType=\"application/vnd.ms-package.3dmanufacturing-3dmodel+xml\"/>");
        writer.WriteLine("  <Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>");
        writer.WriteLine("  <Default Extension=\"config\" ContentType=\"text/xml\"/>");
        writer.WriteLine("</Types>");
    }

    private static void WriteRootRels(StreamWriter writer)
    {
        // Points the package root at the model part; the target must match the entry name created
        // in Export.
        writer.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        writer.WriteLine("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
        writer.WriteLine("  <Relationship Target=\"/3D/3dmodel.model\" Id=\"rel0\" Type=\"http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel\"/>");
        writer.WriteLine("</Relationships>");
    }

    private static void WriteModelSettings(StreamWriter writer, List<ObjectMeta> meta)
    {
        // Links each written object ID to its filament slot and display name, using the same IDs
        // as the build list.
        writer.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        writer.WriteLine("<config>");
        foreach (var m in meta)
        {
            writer.WriteLine($"  <object id=\"{m.ObjectId}\">");
            writer.WriteLine($"    <metadata key=\"extruder\" value=\"{m.ExtruderSlot}\"/>");
            writer.WriteLine("    <metadata key=\"name\" value=\"" + XmlEscape(m.CategoryName) + "\"/>");
            writer.WriteLine("  </object>");
        }
        writer.WriteLine("</config>");
    }

    /// <summary>Escapes a string for inclusion in an XML attribute or element.</summary>
    private static string XmlEscape(string s)
        => System.Security.SecurityElement.Escape(s ?? "") ?? "";

    /// <summary>
    /// Carries each written object's ID, category and filament slot from the model writing to the
    /// settings writing.
    /// </summary>
    private sealed record ObjectMeta(int ObjectId, string CategoryName, int ExtruderSlot);
}
