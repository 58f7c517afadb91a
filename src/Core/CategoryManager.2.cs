/*
 * Keeps a project's tracked elements, lets the user override each element's category, and groups
 * elements by their effective category. Moves and resets set or clear UserCategory and then append
 * a CategoryChange to an in-memory log. Custom category names are held in a separate set until
 * elements are moved into them. SaveChangeLog merges that log into one JSON file under the user's
 * application data folder, which LoadAnalyticsLog reads back. GetExportDictionary turns the
 * current assignment into solids per category.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Autodesk.Revit.DB;
using SyvaRio.Models;

namespace SyvaRio.Core;

public class CategoryManager
{
    private readonly List<TrackedElement> _elements;
    private readonly string _projectName;
    private readonly List<CategoryChange> _changeLog = new();
    private readonly HashSet<string> _customCategories = new();

    private static readonly string LogDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "AlsaRen", "SyvaRio");

    private static readonly string LogFilePath = Path.Combine(LogDirectory, "category_changes.json");

    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public CategoryManager(List<TrackedElement> elements, string projectName)
    {
        _elements = elements;
        _projectName = projectName;
    }

    public IReadOnlyList<TrackedElement> Elements => _elements;
    public IReadOnlyCollection<string> CustomCategories => _customCategories;

    public List<string> GetAllCategoryNames()
    {
        // Category names used by elements come first, sorted; custom names not yet used by any
        // element are appended after them, unsorted, in set enumeration order.
        var names = _elements.Select(e => e.EffectiveCategory).Distinct().OrderBy(n => n).ToList();
        foreach (var custom in _customCategories)
            if (!names.Contains(custom)) names.Add(custom);
        return names;
    }

    public Dictionary<string, List<TrackedElement>> GetCategoryGroups()
    {
        return _elements.GroupBy(e => e.EffectiveCategory)
            .ToDictionary(g => g.Key, g => g.ToList());
    }

    public Dictionary<string, List<TrackedElement>> GetOtherByFamily()
    {
        // Matches only the literal category "Other", then groups those elements by family name in
        // sorted order.
        return _elements
            .Where(e => e.EffectiveCategory == "Other")
            .GroupBy(e => e.FamilyName)
            .OrderBy(g => g.Key)
            .ToDictionary(g => g.Key, g => g.ToList());
    }

    public Dictionary<string, List<TrackedElement>> GetFamiliesInCategory(string category)
    {
        return _elements
            .Where(e => e.EffectiveCategory == category)
            .GroupBy(e => e.FamilyName)
            .OrderBy(g => g.Key)
            .ToDictionary(g => g.Key, g => g.ToList());
    }
    public void MoveElement(TrackedElement element, string toCategory)
    {
        var from = element.EffectiveCategory;
        // A move to the element's current effective category changes nothing and writes no log
        // entry.
        if (from == toCategory) return;
        element.UserCategory = toCategory;
        LogChange(element, from, toCategory, "manual");
    }

    public int MoveFamilyElements(string familyName, string fromCategory, string toCategory)
    {
        if (fromCategory == toCategory) return 0;

        // The matches are copied into a list so their count can be returned after the updates.
        var elements = _elements
            .Where(e => e.FamilyName == familyName && e.EffectiveCategory == fromCategory)
            .ToList();

        foreach (var e in elements)
        {
            e.UserCategory = toCategory;
            // Each entry logs fromCategory, which the filter above guarantees equals the element's
            // effective category before the move.
            LogChange(e, fromCategory, toCategory, "family_bulk");
        }
        return elements.Count;
    }

    public bool CreateCategory(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var existing = GetAllCategoryNames();
        // Checks against both element categories and custom names with case-sensitive equality, so
        // "Walls" and "walls" count as different names.
        if (existing.Contains(name)) return false;
        _customCategories.Add(name);
        return true;
    }

    public void ResetElement(TrackedElement element)
    {
        // Elements without a user override are skipped, so resetting them writes no log entry.
        if (!element.IsReassigned) return;
        var from = element.EffectiveCategory;
        element.UserCategory = null;
        LogChange(element, from, element.AutoCategory, "reset");
    }

    public int ResetCategory(string category)
    {
        var count = 0;
        // The query is evaluated lazily while ResetElement changes element properties; the list
        // itself is not modified, so the enumeration stays valid, and count ends up equal to the
        // number of elements reset.
        foreach (var e in _elements.Where(e => e.EffectiveCategory == category && e.IsReassigned))
        {
            ResetElement(e);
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

    public void SaveChangeLog()
    {
        // With no changes, the file is neither read nor written.
        if (_changeLog.Count == 0) return;

        try
        {
            Directory.CreateDirectory(LogDirectory);

            // The whole existing file is read, the session's changes are appended, and the full
            // list is written back.
            var existing = new List<CategoryChange>();
            if (File.Exists(LogFilePath))
            {
                var json = File.ReadAllText(LogFilePath);
                var loaded = JsonSerializer.Deserialize<List<CategoryChange>>(json, ReadOptions);
                if (loaded != null) existing.AddRange(loaded);
            }

            existing.AddRange(_changeLog);

            // Property names are written in camelCase; reading uses case-insensitive names, so the
            // same file loads back correctly.
            var opts = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            File.WriteAllText(LogFilePath, JsonSerializer.Serialize(existing, opts));
        }
        catch (Exception ex)
        {
            // Any failure, including unreadable JSON, is only written to debug output and is not
            // rethrown; because the write comes last, a failed read leaves the file as it was.
            Debug.WriteLine($"Failed to save category change log: {ex.Message}");
        }
    }

    public Dictionary<string, List<Solid>> GetExportDictionary()
    {
        var result = new Dictionary<string, List<Solid>>();
        foreach (var e in _elements)
        {
            var cat = e.EffectiveCategory;
            // Each category gets one list, into which the solids of all its elements are
            // concatenated in element order.
            if (!result.ContainsKey(cat))
                result[cat] = new List<Solid>();
            result[cat].AddRange(e.Solids);
        }
        return result;
    }

    // ── Analytics ────────────────────────────────────────
    public static List<CategoryChange> LoadAnalyticsLog()
    {
        try
        {
            if (!File.Exists(LogFilePath)) return new();
            var json = File.ReadAllText(LogFilePath);
            // A missing file, an unreadable or malformed file, or JSON null all yield an empty
            // list.
            return JsonSerializer.Deserialize<List<CategoryChange>>(json, ReadOptions) ?? new();
        }
        catch { return new(); }
    }

    public static string AnalyticsLogPath => LogFilePath;
}
