/*
 * Holds the tracked elements for one project and lets the user move them between categories,
 * singly or by family, add empty custom categories and undo reassignments. Each change is recorded
 * in an in-memory log. Every query groups by EffectiveCategory, so a UserCategory set here takes
 * part in grouping while AutoCategory is left as it was. SaveChangeLog appends the session's
 * entries to a JSON file under the user's application data folder, and LoadAnalyticsLog reads that
 * file back. The export methods group element solids and raw meshes by the same effective
 * category.
 */
using Autodesk.Revit.DB;
using SyvaRio.Models;
using System.Text.Json;
using System.IO;
using Autodesk.Revit.UI;

namespace SyvaRio.Core;

public class CategoryManager
{
    private readonly List<TrackedElement> _elements;
    private readonly List<CategoryChange> _changeLog = [];
    /// <summary>
    /// Keeps categories that were created with no elements yet, so they still appear in
    /// GetAllCategoryNames; a name stays here even after elements move into it.
    /// </summary>
    private readonly HashSet<string> _customCategories = [];
    private readonly string _projectName;

    public CategoryManager(List<TrackedElement> elements, string projectName)
    {
        // The caller's list is stored by reference, so category changes made here are seen on the
        // same element objects elsewhere.
        _elements = elements;
        _projectName = projectName;
    }

    public IReadOnlyList<TrackedElement> Elements => _elements;
    public IReadOnlyCollection<string> CustomCategories => _customCategories;

    public List<string> GetAllCategoryNames()
    {
        // Sorted names taken from elements come first, then custom names not already present,
        // appended in set order and so not sorted.
        var names = _elements.Select(e => e.EffectiveCategory).Distinct().OrderBy(n => n).ToList();
        foreach (var custom in _customCategories)
            if (!names.Contains(custom)) names.Add(custom);
        return names;
    }

    public Dictionary<string, List<TrackedElement>> GetCategoryGroups() =>
        _elements.GroupBy(e => e.EffectiveCategory).ToDictionary(g => g.Key, g => g.ToList());

    // Only returns Other-category elements, grouped by FamilyName.
    public Dictionary<string, List<TrackedElement>> GetOtherByFamily() =>
        _elements
            .Where(e => e.EffectiveCategory == "Other")
            .GroupBy(e => e.FamilyName)
            .OrderBy(g => g.Key)
            .ToDictionary(g => g.Key, g => g.ToList());

    // Family-level grouping within a specific named category
    public Dictionary<string, List<TrackedElement>> GetFamiliesInCategory(string category) =>
        _elements
            .Where(e => e.EffectiveCategory == category)
            .GroupBy(e => e.FamilyName)
            .OrderBy(g => g.Key)
            .ToDictionary(g => g.Key, g => g.ToList());

    public void MoveElement(TrackedElement element, string toCategory)
    {
        var from = element.EffectiveCategory;
        // Moving to the current category does nothing and writes no log entry.
        if (from == toCategory) return;
        element.UserCategory = toCategory;
        LogChange(element, from, toCategory, "manual");
    }

    public int MoveFamilyElements(string familyName, string fromCategory, string toCategory)
    {
        if (fromCategory == toCategory) return 0;
        // The query is materialised so its count can be returned; each moved element gets its own
        // family_bulk log entry.
        var targets = _elements.Where(e => e.FamilyName == familyName && e.EffectiveCategory == fromCategory).ToList();
        foreach (var el in targets)
        {
            el.UserCategory = toCategory;
            LogChange(el, fromCategory, toCategory, "family_bulk");
        }
        return targets.Count;
    }

    public bool CreateCategory(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        // Rejects names already used by an element or a custom category; the comparison is
        // case-sensitive, so Walls and walls can both exist.
        if (GetAllCategoryNames().Contains(name)) return false;
        _customCategories.Add(name);
        return true;
    }

    public void ResetElement(TrackedElement element)
    {
        // Returns early unless IsReassigned, so no reset entry is logged for such elements.
        if (!element.IsReassigned) return;
        var from = element.EffectiveCategory;
        // After UserCategory is cleared, the log records AutoCategory as the destination.
        element.UserCategory = null;
        LogChange(element, from, element.AutoCategory, "reset");
    }

    public int ResetCategory(string category)
    {
        int count = 0;
        // Each match goes through ResetElement, giving one reset log entry per element, and the
        // count reflects those resets.
        foreach (var element in _elements.Where(e => e.EffectiveCategory == category && e.IsReassigned))
        {
            ResetElement(element);
            count++;
        }
        return count;
    }

    private void LogChange(TrackedElement element, string from, string to, string changeType)
    {
        _changeLog.Add(new CategoryChange
        {
            Timestamp = DateTime.UtcNow,
            ElementId = element.ElementId,
            FamilyName = element.FamilyName,
            TypeName = element.TypeName,
            FromCategory = from,
            ToCategory = to,
            ChangeType = changeType,
            ProjectName = _projectName
        });
    }

    public int ChangeCount => _changeLog.Count;
    public IReadOnlyList<CategoryChange> ChangeLog => _changeLog;

    private static readonly string LogDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "AlsaRen", "SyvaRio");

    private static readonly string LogFilePath = Path.Combine(LogDirectory, "category_changes.json");

    public void SaveChangeLog()
    {
        // An empty session writes nothing, leaving any existing file untouched.
        if (_changeLog.Count == 0) return;
        try
        {
            Directory.CreateDirectory(LogDirectory);

            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };

            // Load existing log and append
            var existing = new List<CategoryChange>();
            // The whole file is read, merged with this session's entries and rewritten on each
            // save, so the file accumulates entries across sessions.
            if (File.Exists(LogFilePath))
            {
                var json = File.ReadAllText(LogFilePath);
                var loaded = JsonSerializer.Deserialize<List<CategoryChange>>(json, options);
                if (loaded != null) existing.AddRange(loaded);
            }
            existing.AddRange(_changeLog);

            File.WriteAllText(LogFilePath, JsonSerializer.Serialize(existing, options));
        }
        catch (Exception)
        {
            // Silent failure — log is optional enhancement
        }
    }

    public Dictionary<string, List<Solid>> GetExportDictionary()
    {
        var dict = new Dictionary<string, List<Solid>>();
        // Every element creates a key for its effective category, so a category whose elements
        // have no solids still maps to an empty list.
        foreach (var element in _elements)
        {
            var cat = element.EffectiveCategory;
            if (!dict.ContainsKey(cat)) dict[cat] = new List<Solid>();
            dict[cat].AddRange(element.Solids);
        }
        return dict;
    }

    public Dictionary<string, List<Autodesk.Revit.DB.Mesh>> GetRawMeshesDictionary()
    {
        var dict = new Dictionary<string, List<Autodesk.Revit.DB.Mesh>>();
        foreach (var element in _elements)
        {
            // Unlike the solids dictionary, elements without raw meshes are skipped entirely, so a
            // category with none gets no key.
            if (element.RawMeshes == null || element.RawMeshes.Count == 0) continue;
            var cat = element.EffectiveCategory;
            if (!dict.ContainsKey(cat)) dict[cat] = new List<Autodesk.Revit.DB.Mesh>();
            dict[cat].AddRange(element.RawMeshes);
        }
        return dict;
    }

    public static List<CategoryChange> LoadAnalyticsLog()
    {
        try
        {
            if (!File.Exists(LogFilePath)) return new List<CategoryChange>();
            var json = File.ReadAllText(LogFilePath);
            var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
            // Uses the same camel-case naming as SaveChangeLog so property names match; a missing,
            // unreadable or malformed file yields an empty list.
            return JsonSerializer.Deserialize<List<CategoryChange>>(json, options) ?? new List<CategoryChange>();
        }
        catch { return new List<CategoryChange>(); }
    }

    public static string AnalyticsLogPath => LogFilePath;
}
