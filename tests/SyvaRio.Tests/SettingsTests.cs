/*
 * Checks that UserSettingsStore.Save writes a UserSettings as JSON under the test app-data folder
 * and that Load reads it back. It also checks that a missing, truncated or "null" file loads as
 * defaults.
 */
using Xunit;
using SyvaRio.Core;
using SyvaRio.Models;

namespace SyvaRio.Tests;

/// <summary>One class: every test uses the one settings file.</summary>
public class SettingsTests
{
    [Fact]
    public void SavedSettingsLoadBackFromTheAppDataFile()
    {
        // The path is built under TestModel.AppData, so the store follows the redirected app-data
        // variables.
        Assert.Equal(Path.Combine(TestModel.AppData, "AlsaRen", "SyvaRio", "settings.json"), UserSettingsStore.SettingsPath);
        UserSettingsStore.Save(new UserSettings
        {
            LastPrinterName = "Bambu Lab X1", LastScaleName = "1\" = 20'-0\"", LastQuality = Quality.HighDetail.ToString(),
            LastSaveFolder = "/prints", HasSeenWelcome = true, InflationEnabled = true, MeshCleanupEnabled = false,
            NozzleDiameterMm = 0.6, WallLoopCount = 3, InflationExcludedCategories = new() { "Roofs" },
        });

        var s = UserSettingsStore.Load();

        Assert.Equal(("Bambu Lab X1", "1\" = 20'-0\"", "/prints", true, true, false, 3),
            (s.LastPrinterName, s.LastScaleName, s.LastSaveFolder, s.HasSeenWelcome, s.InflationEnabled, s.MeshCleanupEnabled, s.WallLoopCount));
        // Quality is stored as its enum name and turned back into the enum with ParseQuality.
        Assert.Equal(Quality.HighDetail, QualityExtensions.ParseQuality(s.LastQuality));
        Assert.Equal(new[] { "Roofs" }, s.InflationExcludedCategories);
        // With inflation on, 1.8 equals the 0.6 mm nozzle times 3 wall loops.
        Assert.Equal(1.8, s.EffectiveMinThicknessMm, 9);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ \"LastQuality\": ")]
    [InlineData("null")]
    public void MissingOrBrokenFileGivesDefaults(string? content)
    {
        // Makes sure the folder exists so that WriteAllText can succeed on a fresh run.
        Directory.CreateDirectory(Path.GetDirectoryName(UserSettingsStore.SettingsPath)!);
        // Covers three cases: no file, JSON cut off mid-value, and a literal null document.
        if (content == null) File.Delete(UserSettingsStore.SettingsPath);
        else File.WriteAllText(UserSettingsStore.SettingsPath, content);

        var s = UserSettingsStore.Load();

        // The default thickness is 0 even though the defaults give a 0.4 mm nozzle and 2 loops,
        // because inflation is off.
        Assert.Equal(("Standard", null, false, false, true, 0.4, 2, 0.0),
            (s.LastQuality, s.LastPrinterName, s.HasSeenWelcome, s.InflationEnabled, s.MeshCleanupEnabled, s.NozzleDiameterMm, s.WallLoopCount, s.EffectiveMinThicknessMm));
        Assert.Equal(new[] { "Walls", "Doors", "Furniture", "Plumbing", "Electrical", "Casework", "Mechanical" }, s.InflationExcludedCategories);
    }
}
