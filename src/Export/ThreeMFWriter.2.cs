/*
 * Packages exported solids as a 3MF file: a ZIP holding the model XML, the content-type map and
 * the root relationship that points at the model part. Both Export overloads write the same three
 * entries and differ only in their source, either an ExportResults with an optional category
 * filter or a ready category dictionary. Each non-empty category becomes one mesh object through
 * MeshConverter. A final assembly object lists those objects as components, so the build section
 * holds a single item. Failures are logged and reported as false.
 */
using System.IO;
using System.IO.Compression;
using SyvaRio.Models;
using Autodesk.Revit.DB;

namespace SyvaRio.Export;

/// <summary>
/// Writes 3MF files (ZIP archive with the 3MF core model XML).
/// </summary>
public static class ThreeMFWriter
{
    /// <summary>
    /// Returns false if any step throws, including closing the archive when the method ends;
    /// FileMode.Create replaces any existing file at savePath.
    /// </summary>
    public static bool Export(ExportResults results, string savePath, double scale,
                             Dictionary<string, bool>? enabledCategories = null)
    {
        try
        {
            using FileStream fs = new FileStream(savePath, FileMode.Create);
            using ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Create);

            var modelEntry = zip.CreateEntry("3D/3dmodel.model");
            // Each writer is disposed before the next CreateEntry, because a ZipArchive in Create
            // mode allows only one open entry at a time and an entry's data is finished when it
            // closes.
            using (StreamWriter writer = new StreamWriter(modelEntry.Open()))
            {
                WriteModelFile(writer, results, scale, enabledCategories);
            }

            // [Content_Types].xml declares the media types for the .model and .rels extensions, as
            // the Open Packaging Conventions container requires.
            var contentEntry = zip.CreateEntry("[Content_Types].xml");
            using (StreamWriter writer = new StreamWriter(contentEntry.Open()))
            {
                writer.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                writer.WriteLine("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">");
                writer.WriteLine("  <Default Extension=\"model\" ContentType=\"application/vnd.ms-package.3dmanufacturing-3dmodel+xml\"/>");
                writer.WriteLine("  <Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>");
                writer.WriteLine("</Types>");
            }

            // A reader finds 3D/3dmodel.model through this root relationship of the 3D model type,
            // so its target must match the entry name created above.
            var relEntry = zip.CreateEntry("_rels/.rels");
            using (StreamWriter writer = new StreamWriter(relEntry.Open()))
            {
                writer.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                writer.WriteLine("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
                writer.WriteLine("  <Relationship Target=\"/3D/3dmodel.model\" Id=\"rel0\" Type=\"http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel\"/>");
                writer.WriteLine("</Relationships>");
            }

            return true;
        }
        catch (Exception ex)
        {
            // The message goes only to debug output, so callers see just the false result.
            System.Diagnostics.Debug.WriteLine("Export failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Builds the same package as the other overload, but every category in the dictionary is
    /// written with no enable filter; null or empty lists are skipped.
    /// </summary>
    public static bool Export(Dictionary<string, List<Solid>> categoryDict,
                             string savePath, double scale)
    {
        try
        {
            using FileStream fs = new FileStream(savePath, FileMode.Create);
            using ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Create);

            var modelEntry = zip.CreateEntry("3D/3dmodel.model");
            using (StreamWriter writer = new StreamWriter(modelEntry.Open()))
            {
                WriteModelFileFromDict(writer, categoryDict, scale);
            }

            var contentEntry = zip.CreateEntry("[Content_Types].xml");
            using (StreamWriter writer = new StreamWriter(contentEntry.Open()))
            {
                writer.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                writer.WriteLine("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">");
                writer.WriteLine("  <Default Extension=\"model\" ContentType=\"application/vnd.ms-package.3dmanufacturing-3dmodel+xml\"/>");
                writer.WriteLine("  <Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>");
                writer.WriteLine("</Types>");
            }

            var relEntry = zip.CreateEntry("_rels/.rels");
            using (StreamWriter writer = new StreamWriter(relEntry.Open()))
            {
                writer.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                writer.WriteLine("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
                writer.WriteLine("  <Relationship Target=\"/3D/3dmodel.model\" Id=\"rel0\" Type=\"http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel\"/>");
                writer.WriteLine("</Relationships>");
            }

            return true;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine("Export failed: " + ex.Message);
            return false;
        }
    }

    private static void WriteModelFileFromDict(StreamWriter writer,
        Dictionary<string, List<Solid>> categoryDict, double scale)
    {
        writer.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        // The millimetre unit matches the 304.8 feet-to-mm factor applied to Revit's internal feet
        // below.
        writer.WriteLine("<model unit=\"millimeter\" xml:lang=\"en-US\" xmlns=\"http://schemas.microsoft.com/3dmanufacturing/core/2015/02\">");
        writer.WriteLine("  <resources>");

        List<int> buildItemIds = new List<int>();
        // Object ids start at 1 and are handed out in category order, and WriteCategory advances
        // the counter only for objects it actually writes.
        int currentObjectId = 1;
        const double feetToMm = 304.8;

        foreach (var (categoryName, solids) in categoryDict)
        {
            if (solids == null || solids.Count == 0) continue;
            WriteCategory(writer, solids, categoryName, ref currentObjectId,
                         buildItemIds, scale, feetToMm);
        }

        // With three written categories, for example, the mesh objects get ids 1 to 3 and the
        // assembly gets 4; the build references only the assembly, so every category mesh is
        // placed through that one item.
        if (buildItemIds.Count > 0)
        {
            writer.WriteLine($"    <object id=\"{currentObjectId}\" type=\"model\" name=\"Building_Assembly\">");
            writer.WriteLine("      <components>");
            foreach (int id in buildItemIds)
                writer.WriteLine($"        <component objectid=\"{id}\" />");
            writer.WriteLine("      </components>");
            writer.WriteLine("    </object>");
            int assemblyId = currentObjectId;

            writer.WriteLine("  </resources>");
            writer.WriteLine("  <build>");
            writer.WriteLine($"    <item objectid=\"{assemblyId}\" />");
            writer.WriteLine("  </build>");
        }
        else
        {
            // With no written categories the resources stay empty and the build has no items.
            writer.WriteLine("  </resources>");
            writer.WriteLine("  <build />");
        }

        writer.WriteLine("</model>");
    }

    private static void WriteModelFile(StreamWriter writer, ExportResults results,
        double scale, Dictionary<string, bool>? enabledCategories)
    {
        writer.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        writer.WriteLine("<model unit=\"millimeter\" xml:lang=\"en-US\" xmlns=\"http://schemas.microsoft.com/3dmanufacturing/core/2015/02\">");
        writer.WriteLine("  <resources>");

        List<int> buildItemIds = new List<int>();
        int currentObjectId = 1;
        const double feetToMm = 304.8;

        // Categories come in the dictionary's enumeration order, which decides the object ids.
        var categoryDict = results.GetCategoryDictionary();

        foreach (var (categoryName, solids) in categoryDict)
        {
            if (solids.Count == 0) continue;
            // A category is skipped only when the filter maps its name to false; names missing
            // from the filter are exported.
            if (enabledCategories != null && enabledCategories.TryGetValue(categoryName, out bool enabled) && !enabled)
                continue;

            WriteCategory(writer, solids, categoryName, ref currentObjectId,
                         buildItemIds, scale, feetToMm);
        }

        if (buildItemIds.Count > 0)
        {
            writer.WriteLine($"    <object id=\"{currentObjectId}\" type=\"model\" name=\"Building_Assembly\">");
            writer.WriteLine("      <components>");
            foreach (int id in buildItemIds)
                writer.WriteLine($"        <component objectid=\"{id}\" />");
            writer.WriteLine("      </components>");
            writer.WriteLine("    </object>");
            int assemblyId = currentObjectId;
            currentObjectId++;

            writer.WriteLine("  </resources>");
            writer.WriteLine("  <build>");
            writer.WriteLine($"    <item objectid=\"{assemblyId}\" />");
            writer.WriteLine("  </build>");
        }
        else
        {
            writer.WriteLine("  </resources>");
            writer.WriteLine("  <build />");
        }

        writer.WriteLine("</model>");
    }

    private static void WriteCategory(StreamWriter writer, List<Solid> solids,
        string categoryName, ref int currentObjectId, List<int> buildItemIds,
        double scale, double feetToMm)
    {
        // Writes one mesh object for a category and records its id; nothing is written and no id
        // is used when the list is null, empty or triangulates to no vertices.
        if (solids == null || solids.Count == 0) return;

        var (vertices, triangles) = MeshConverter.TriangulateSolids(solids, scale, feetToMm);
        if (vertices.Count == 0) return;

        // The category name is XML-escaped because it is placed inside an attribute value.
        writer.WriteLine($"    <object id=\"{currentObjectId}\" type=\"model\" name=\"{System.Security.SecurityElement.Escape(categoryName)}\">");
        writer.WriteLine("      <mesh>");
        writer.WriteLine("        <vertices>");

        // Invariant formatting keeps '.' as the decimal separator whatever the current culture,
        // with six decimals of millimetres; triangle indices are integers and need no such
        // formatting.
        foreach (var (x, y, z) in vertices)
            writer.WriteLine(FormattableString.Invariant($"          <vertex x=\"{x:F6}\" y=\"{y:F6}\" z=\"{z:F6}\" />"));

        writer.WriteLine("        </vertices>");
        writer.WriteLine("        <triangles>");

        // Triangle indices refer to positions in this object's own vertex list, which
        // MeshConverter builds fresh for each call by offsetting every face's indices.
        foreach (var (v1, v2, v3) in triangles)
            writer.WriteLine($"          <triangle v1=\"{v1}\" v2=\"{v2}\" v3=\"{v3}\" />");

        writer.WriteLine("        </triangles>");
        writer.WriteLine("      </mesh>");
        writer.WriteLine("    </object>");

        buildItemIds.Add(currentObjectId);
        currentObjectId++;
    }
}
