/*
 * Checks the derived properties of ExportSummary: Headline, PrimaryFilePath, TotalBytes and
 * FormattedSize. TotalBytes is read from the files named in FileNames under SaveFolder, so each
 * test writes those files before reading it. One test writes a real 3MF with ThreeMFWriter from a
 * captured house scene. Another writes zero-filled files of chosen sizes. A third maps success,
 * piece count and file count to the headline text.
 */
using Xunit;
using System.Globalization;
using SyvaRio.Core;
using SyvaRio.Export;
using SyvaRio.Models;

namespace SyvaRio.Tests;

public class ExportSummaryTests
{
    /// <summary>
    /// Makes a new, uniquely named folder under the test app-data folder and returns its full path,
    /// so tests that write files never see each other's output.
    /// </summary>
    private static string TempFolder() => Directory.CreateDirectory(Path.Combine(TestModel.AppData, "out-" + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void SummaryOfAWrittenExportReadsItsSizeFromDisk()
    {
        var (results, _) = Scene.Capture(Scene.House());
        var manager = new CategoryManager(results.TrackedElements, "Tower");
        var bounds = BoundsCalculator.CalculateModelBounds(results)!;
        var dict = manager.GetExportDictionary();
        var path = Path.Combine(TempFolder(), "Tower_1-8.3mf");
        // Uses a scale of 1/96 and the model's lowest Z as the base elevation. The returned flag
        // becomes the summary's Success.
        bool ok = ThreeMFWriter.Export(dict, path, 1.0 / 96, bounds.Min.Z, rawMeshDict: manager.GetRawMeshesDictionary());

        var s = new ExportSummary
        {
            Success = ok, SaveFolder = Path.GetDirectoryName(path)!, FileNames = { Path.GetFileName(path) }, PieceCount = 1,
            CategoryCount = dict.Count, SolidCount = dict.Values.Sum(v => v.Count),
        };

        Assert.Equal("Export complete", s.Headline);
        Assert.Equal(path, s.PrimaryFilePath);
        // The house scene yields ten categories holding ten solids in total.
        Assert.Equal((10, 10), (s.CategoryCount, s.SolidCount));
        long size = new FileInfo(path).Length;
        Assert.Equal(size, s.TotalBytes);
        // Keeping the size between 1 KB and just under 1 MB pins FormattedSize to its kilobyte
        // form, so the next line can build the expected text as bytes / 1024 with one decimal.
        Assert.InRange(size, 1024, 1024 * 1024 - 1);
        Assert.Equal((size / 1024.0).ToString("F1") + " KB", s.FormattedSize);

        // With no save folder the summary reports no size, an em dash and no primary path, even
        // though FileNames still holds a name.
        s.SaveFolder = "";
        Assert.Equal((0L, "—", (string?)null), (s.TotalBytes, s.FormattedSize, s.PrimaryFilePath));
    }

    [Theory]
    [InlineData("—")]
    [InlineData("12 B", 12)]
    [InlineData("1.5 KB", 1000, 536)]
    [InlineData("3.0 MB", 3 * 1024 * 1024)]
    public void FormattedSizeSumsTheFilesStillOnDisk(string expected, params int[] sizes)
    {
        // Invariant culture makes the decimal separator a point, to match the expected strings.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var s = new ExportSummary { Success = true, SaveFolder = TempFolder() };
        for (int i = 0; i < sizes.Length; i++)
        {
            File.WriteAllBytes(Path.Combine(s.SaveFolder, $"p{i}.3mf"), new byte[sizes[i]]);
            s.FileNames.Add($"p{i}.3mf");
        }
        // No file by this name is written, and the expected total leaves it out. For example, 1000
        // + 536 = 1536 bytes is shown as "1.5 KB", and no files at all give "—".
        s.FileNames.Add("deleted.3mf");

        Assert.Equal(sizes.Sum(), s.TotalBytes);
        Assert.Equal(expected, s.FormattedSize);
    }

    [Theory]
    [InlineData(false, 5, 3, "Export failed")]
    [InlineData(true, 0, 0, "Export complete")]
    [InlineData(true, 5, 3, "Exported 3/5 pieces")]
    public void HeadlineTellsFailureSingleFileOrPiecesWritten(bool success, int pieces, int files, string expected)
    {
        // A false Success gives "Export failed" whatever the counts. The last row shows written
        // files over pieces.
        var s = new ExportSummary { Success = success, PieceCount = pieces, FileNames = Enumerable.Range(1, files).Select(i => $"p{i}.3mf").ToList() };
        Assert.Equal(expected, s.Headline);
    }
}
