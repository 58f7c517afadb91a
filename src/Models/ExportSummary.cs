/*
 * Carries the outcome of one export to the success screen and derives display values from it. The
 * counts are plain data filled in by the exporter. The computed properties build on SaveFolder and
 * FileNames, which are bare names joined to the folder only when needed. TotalBytes goes back to
 * disk on every read, so FormattedSize, which calls it, reflects the files as they are now rather
 * than as they were written, and each access repeats the file lookups.
 */
using System.IO;

namespace SyvaRio.Models;

/// <summary>
/// Result summary handed to the success screen after an export finishes
/// (or fails).
/// </summary>
public class ExportSummary
{
    /// <summary>True if the export ran to completion, false otherwise.</summary>
    public bool Success { get; set; }

    /// <summary>Display name of the scale that was applied (e.g. "1:35 Miniatures").</summary>
    public string ScaleName { get; set; } = "";

    /// <summary>Folder the file(s) were written to.</summary>
    public string SaveFolder { get; set; } = "";

    /// <summary>
    /// File names (not full paths) for every exported .obj. If a scaled
    /// export was split into multiple pieces, this lists every piece.
    /// </summary>
    public List<string> FileNames { get; set; } = new();

    /// <summary>Number of Revit categories exported.</summary>
    public int CategoryCount { get; set; }

    /// <summary>Total solid count across every category.</summary>
    public int SolidCount { get; set; }

    /// <summary>Total piece count (1 = unsplit).</summary>
    public int PieceCount { get; set; }

    /// <summary>How many print beds the result needs to fit on.</summary>
    public int BedsNeeded { get; set; }

    /// <summary>How many solids failed boolean clipping (&gt; 0 means edge bleeding).</summary>
    public int BooleanFailures { get; set; }

    /// <summary>Number of layout changes the user made before generating the file.</summary>
    public int ChangeCount { get; set; }

    /// <summary>Wall-clock time the export took from the user clicking GENERATE.</summary>
    public TimeSpan Elapsed { get; set; }

    /// <summary>True if the mesh cleanup pass ran.</summary>
    public bool MeshCleanupRan { get; set; }

    /// <summary>Triangle count before mesh cleanup.</summary>
    public int MeshCleanupBeforeTris { get; set; }

    /// <summary>Triangle count after mesh cleanup.</summary>
    public int MeshCleanupAfterTris { get; set; }

    /// <summary>Number of meshes the cleanup pass succeeded on.</summary>
    public int MeshCleanupSucceeded { get; set; }

    /// <summary>Number of meshes the cleanup pass failed on.</summary>
    public int MeshCleanupFailed { get; set; }

    /// <summary>
    /// Full path to the primary (or only) exported .obj, or null if export failed.
    /// For multi-piece exports this points at the first piece.
    /// </summary>
    public string? PrimaryFilePath
    {
        get
        {
            // Returns null rather than a partial path when either part is missing. Otherwise the
            // first entry in FileNames is joined to the folder, so the order of that list decides
            // which piece counts as primary.
            if (FileNames.Count == 0 || string.IsNullOrEmpty(SaveFolder))
                return null;
            return Path.Combine(SaveFolder, FileNames[0]);
        }
    }

    /// <summary>
    /// Total bytes written across every exported file. Returns 0 if the
    /// folder is missing or the files have been removed since export.
    /// </summary>
    public long TotalBytes
    {
        get
        {
            // Without a folder there is no path to look up, so the result is 0 even when FileNames
            // is populated.
            if (string.IsNullOrEmpty(SaveFolder))
                return 0;

            long total = 0;
            foreach (var name in FileNames)
            {
                try
                {
                    var fi = new FileInfo(Path.Combine(SaveFolder, name));
                    // A file that no longer exists adds nothing, so deleted pieces lower the total
                    // instead of raising an error.
                    if (fi.Exists) total += fi.Length;
                }
                catch
                {
                    // Single-file failure shouldn't kill the whole total —
                    // skip and keep going.
                }
            }
            return total;
        }
    }

    /// <summary>
    /// Human-readable file size: "1.2 MB", "439.0 KB", "12 B", or "—" if
    /// nothing was written.
    /// </summary>
    public string FormattedSize
    {
        get
        {
            long b = TotalBytes;
            // Sizes use 1024-based units and one decimal place in the current culture's number
            // format. For example, 1023 bytes gives "1023 B", 1536 gives "1.5 KB" and 3,145,728
            // gives "3.0 MB". Zero shows the dash, and so does every case where TotalBytes finds
            // nothing.
            if (b <= 0) return "—";
            if (b < 1024) return $"{b} B";
            if (b < 1024 * 1024) return $"{b / 1024.0:F1} KB";
            return $"{b / (1024.0 * 1024.0):F1} MB";
        }
    }

    /// <summary>
    /// Headline: "Export complete", "Exported 3/5 pieces", or "Export failed".
    /// </summary>
    public string Headline
    {
        get
        {
            // Failure is checked first, so a failed export never reports pieces. With PieceCount 5
            // and three file names the text is "Exported 3/5 pieces". A fully written five-piece
            // export still shows the ratio, "Exported 5/5 pieces"; only single-piece or zero-piece
            // results say "Export complete".
            if (!Success) return "Export failed";
            if (PieceCount <= 1) return "Export complete";
            return $"Exported {FileNames.Count}/{PieceCount} pieces";
        }
    }
}
