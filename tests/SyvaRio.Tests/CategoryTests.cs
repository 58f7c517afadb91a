/*
 * Checks CategoryManager, which takes a captured house's tracked elements and a project name. It
 * moves single elements or whole families between categories, resets them, builds solid and
 * raw-mesh dictionaries for export, and logs each real change. Each manager starts from a fresh
 * capture of Scene.House, so moves in one test never show up in another. Further tests cover the
 * change-log file across sessions and CategoryPalette's colours and extruder slots.
 */
using Xunit;
using SyvaRio.Core;
using SyvaRio.Models;

namespace SyvaRio.Tests;

/// <summary>One class: the palette's wall colours and the change-log file are shared state.</summary>
public class CategoryTests
{
    private static CategoryManager Manager(string project)
    {
        var (results, _) = Scene.Capture(Scene.House());
        return new CategoryManager(results.TrackedElements, project);
    }

    [Fact]
    public void ManagerGroupsMovesUndoesAndBuildsExportDictionaries()
    {
        var m = Manager("Tower");
        // Wall types appear as "Walls: <type>", and Plantings is listed even though its element
        // has no solid.
        Assert.Equal(new[] { "Door_Glass", "Doors", "Floors", "Other", "Plantings", "Stairs", "Walls: Brick", "Walls: Generic 8in", "Windows_Frames", "Windows_Glass" },
            m.GetAllCategoryNames());
        Assert.Equal(2, m.GetCategoryGroups()["Walls: Generic 8in"].Count);

        // Each call moves one element, the door's glass part and the window's glass part, both
        // into Doors.
        Assert.Equal(2, m.MoveFamilyElements("Single Glass Door", "Door_Glass", "Doors") + m.MoveFamilyElements("Casement", "Windows_Glass", "Doors"));
        var brick = m.GetCategoryGroups()["Walls: Brick"].Single();
        // The brick wall is moved on its own, which the log records as manual.
        m.MoveElement(brick, "Walls: Generic 8in");
        Assert.True(m.CreateCategory("Sculpture"));
        // Doors already exists, so creating it again fails; a new category goes to the end of the
        // name list.
        Assert.False(m.CreateCategory("Doors"));
        Assert.Equal("Sculpture", m.GetAllCategoryNames()[^1]);
        Assert.Equal(new[] { "Casement", "Single Glass Door" }, m.GetFamiliesInCategory("Doors").Keys);

        var solids = m.GetExportDictionary();
        // Categories emptied by the moves drop out, as does the empty Sculpture, while Plantings
        // stays with no solids.
        Assert.Equal(new[] { "Doors", "Floors", "Other", "Plantings", "Stairs", "Walls: Generic 8in", "Windows_Frames" }, solids.Keys.Order());
        // Doors now holds the window glass (3), the door glass (21) and the door's wood part
        // (3.75).
        Assert.Equal(3 + 21 + 3.75, solids["Doors"].Sum(s => s.Volume), 6);
        Assert.Equal(3, solids["Walls: Generic 8in"].Count);
        Assert.Empty(solids["Plantings"]);
        var raw = Assert.Single(m.GetRawMeshesDictionary());
        Assert.Equal(("Plantings", 4), (raw.Key, raw.Value.Single().NumTriangles));

        // Only the two elements moved into Doors are counted; the door's wood part always belonged
        // there.
        Assert.Equal(2, m.ResetCategory("Doors"));
        m.ResetElement(brick);
        Assert.Equal(new[] { 21.0 }, m.GetExportDictionary()["Door_Glass"].Select(s => Math.Round(s.Volume, 6)));
        Assert.Equal(380, m.GetExportDictionary()["Walls: Brick"].Single().Volume, 6);
        // Two bulk family moves and one manual move, then one reset entry per element put back:
        // two from Doors and then the brick wall.
        Assert.Equal(new[] { "family_bulk", "family_bulk", "manual", "reset", "reset", "reset" }, m.ChangeLog.Select(c => c.ChangeType));
        Assert.Equal(("Door_Glass", "Doors", "Doors", "Door_Glass"), (m.ChangeLog[0].FromCategory, m.ChangeLog[0].ToCategory, m.ChangeLog[3].FromCategory, m.ChangeLog[3].ToCategory));
    }

    [Fact]
    public void OnlyRealChangesAreLogged()
    {
        var m = Manager("Tower");
        var floor = m.GetCategoryGroups()["Floors"].Single();
        // Moving an element to its current category, resetting an unmoved element, moving a family
        // onto its own category or out of a category it isn't in: none of these changes anything
        // or logs anything.
        m.MoveElement(floor, "Floors");
        m.ResetElement(floor);
        Assert.Equal(0, m.MoveFamilyElements("Floor", "Floors", "Floors"));
        Assert.Equal(0, m.MoveFamilyElements("Floor", "Roofs", "Site"));
        Assert.False(m.CreateCategory("  "));
        // Category names are case-sensitive, so "floors" is new beside "Floors", and creating a
        // category does not count as a change.
        Assert.True(m.CreateCategory("floors"));
        Assert.Equal(0, m.ChangeCount);

        m.MoveElement(floor, "Site");
        m.MoveElement(floor, "Floors"); // back to its own category: not reassigned, nothing to reset
        Assert.Equal(0, m.ResetCategory("Floors"));
        // Both moves still count even though the second undid the first.
        Assert.Equal(2, m.ChangeCount);
        // Only the direct shape landed in Other, grouped under its family name.
        Assert.Equal(new[] { "DirectShape" }, m.GetOtherByFamily().Keys);
    }

    [Fact]
    public void ChangeLogAppendsToItsFileAcrossSessions()
    {
        // A fresh project name keeps this test's entries apart from whatever the shared log
        // already holds.
        var project = "Log-" + Guid.NewGuid().ToString("N");
        Assert.StartsWith(TestModel.AppData, CategoryManager.AnalyticsLogPath);

        var first = Manager(project);
        // This moves both Generic 8in walls, so the first session logs two entries.
        first.MoveFamilyElements("Wall", "Walls: Generic 8in", "Walls: Brick");
        first.SaveChangeLog();
        Manager(project).SaveChangeLog(); // a session with no changes writes nothing
        var second = Manager(project);
        second.MoveElement(second.GetCategoryGroups()["Stairs"].Single(), "Floors");
        second.SaveChangeLog();

        var mine = CategoryManager.LoadAnalyticsLog().Where(c => c.ProjectName == project).ToList();
        // Two entries from the first session and one from the third, in the order they were
        // appended.
        Assert.Equal(new[] { "Walls: Brick", "Walls: Brick", "Floors" }, mine.Select(c => c.ToCategory));
        Assert.Equal(("Stairs", "Stairs", "manual"), (mine[2].FamilyName, mine[2].FromCategory, mine[2].ChangeType));
        Assert.Equal(second.ChangeLog[0].ElementId, mine[2].ElementId);
        // The file is JSON with camel-case keys.
        Assert.Contains("\"toCategory\": \"Floors\"", File.ReadAllText(CategoryManager.AnalyticsLogPath));
    }

    [Fact]
    public void PaletteGivesFixedAndGeneratedColoursAndExtruderSlots()
    {
        // Colours are written as #RRGGBBAA: glass categories carry translucent alphas (0x90, 0x80)
        // while walls are opaque.
        Assert.Equal("#D0D0D0FF", CategoryPalette.GetHex("Walls"));
        Assert.Equal("#4488CC90", CategoryPalette.GetHex("Door_Glass"));
        Assert.Equal("#8877BB80", CategoryPalette.GetHex("Masses"));
        // Categories with no fixed colour, such as Windows or a user-made one, get the same opaque
        // grey.
        Assert.Equal("#999999FF", CategoryPalette.GetHex("Windows"));
        Assert.Equal("#999999FF", CategoryPalette.GetHex("Sculpture"));

        // Wall types get pastel golden-angle hues (s 0.35, l 0.72): brightest channel 208, darkest 158.
        var a = CategoryPalette.GetColor("Walls: Test A " + Guid.NewGuid());
        var bName = "Walls: Test B " + Guid.NewGuid();
        var b = CategoryPalette.GetColor(bName);
        foreach (var c in new[] { a, b })
        {
            var ch = new[] { c.R, c.G, c.B };
            Assert.Equal((255, 208, 158), ((int)c.A, (int)ch.Max(), (int)ch.Min()));
        }
        // Different names get different hues, and asking again for the same name returns the same
        // colour.
        Assert.NotEqual((a.R, a.G, a.B), (b.R, b.G, b.B));
        Assert.Equal(b, CategoryPalette.GetColor(bName));

        // Windows and Other both land on slot 16, while Masses has its own slot 17.
        Assert.Equal((1, 4, 13, 17, 16, 16), (CategoryPalette.GetExtruderSlot("Floors"), CategoryPalette.GetExtruderSlot("Doors"),
            CategoryPalette.GetExtruderSlot("Windows_Glass"), CategoryPalette.GetExtruderSlot("Masses"),
            CategoryPalette.GetExtruderSlot("Windows"), CategoryPalette.GetExtruderSlot("Other")));
        // The same in every run.
        Assert.Equal((3, 10), (CategoryPalette.GetExtruderSlot("Walls: Brick"), CategoryPalette.GetExtruderSlot("Walls")));
    }
}
