/*
 * Reads and writes one per-user settings object as JSON in a fixed file under the roaming
 * application data folder. Load and Save are independent and never throw: a missing, unreadable or
 * invalid file yields a new default object, and a failed write is ignored.
 */
using System.IO;
using System.Text.Json;
using SyvaRio.Models;

namespace SyvaRio.Core;

/// <summary>
/// Persists UserSettings (joint type, material) to %APPDATA%\AlsaRen\SyvaRio\settings.json.
/// Survives plugin restarts.
/// </summary>
public static class UserSettingsStore
{
    /// <summary>Path to the per-user settings file.</summary>
    public static string SettingsPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AlsaRen", "SyvaRio", "settings.json");

    /// <summary>Load settings from disk. Returns defaults if file absent or corrupt.</summary>
    public static UserSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
                return new UserSettings();

            var json = File.ReadAllText(SettingsPath);
            // A file containing the JSON literal null deserializes to null, which is also replaced
            // with defaults.
            return JsonSerializer.Deserialize<UserSettings>(json) ?? new UserSettings();
        }
        catch (Exception)
        {
            // Corrupt or unreadable — silently fall back to defaults
            return new UserSettings();
        }
    }

    /// <summary>Save settings to disk, creating the directory if needed.</summary>
    public static void Save(UserSettings settings)
    {
        if (settings == null) return;
        try
        {
            // CreateDirectory creates any missing parent folders and does nothing when they
            // already exist.
            var dir = Path.GetDirectoryName(SettingsPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // Indented output keeps the file readable by hand, and Load's default options read it
            // the same way.
            var json = JsonSerializer.Serialize(settings, JsonOpts);
            File.WriteAllText(SettingsPath, json);
        }
        catch (Exception)
        {
            // Best-effort persistence — fail silently but don't crash
        }
    }

    /// <summary>
    /// This field is declared after the methods, but as static state it is initialized before Save
    /// first uses it.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
    };
}
