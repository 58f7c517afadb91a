/*
 * Supplies a colour and a print slot for each category name. GetColor returns a fixed colour for
 * known names. For names beginning with Walls: it generates a pastel hue once and caches it, so
 * each wall type keeps its colour for the life of the process; any other name gets the Other grey.
 * GetHex formats that colour as text, and GetExtruderSlot maps names to 1-based slots.
 */
namespace SyvaRio.Core;

public static class CategoryPalette
{
    // Hardcoded colors per category (RGB values 0-255)
    private static readonly Dictionary<string, System.Windows.Media.Color> Colors = new()
    {
        ["Walls"]           = System.Windows.Media.Color.FromRgb(208, 208, 208),
        ["Floors"]          = System.Windows.Media.Color.FromRgb(176, 168, 154),
        ["Roofs"]           = System.Windows.Media.Color.FromRgb(128, 128, 128),
        ["Ceilings"]        = System.Windows.Media.Color.FromRgb(200, 192, 184),
        ["Doors"]           = System.Windows.Media.Color.FromRgb(139, 105, 20),
        ["Door_Glass"]      = System.Windows.Media.Color.FromArgb(144, 68, 136, 204),
        ["Windows_Glass"]   = System.Windows.Media.Color.FromArgb(144, 68, 136, 204),
        ["Windows_Frames"]  = System.Windows.Media.Color.FromRgb(80, 80, 80),
        ["CurtainWalls"]    = System.Windows.Media.Color.FromRgb(96, 96, 96),
        ["Stairs"]          = System.Windows.Media.Color.FromRgb(160, 152, 144),
        ["Railings"]        = System.Windows.Media.Color.FromRgb(112, 112, 112),
        ["Columns"]         = System.Windows.Media.Color.FromRgb(144, 144, 144),
        ["Framing"]         = System.Windows.Media.Color.FromRgb(136, 136, 128),
        ["Furniture"]       = System.Windows.Media.Color.FromRgb(205, 133, 63),
        ["Appliances"]      = System.Windows.Media.Color.FromRgb(176, 176, 192),
        ["Casework"]        = System.Windows.Media.Color.FromRgb(165, 130, 90),
        ["Plumbing"]        = System.Windows.Media.Color.FromRgb(70, 130, 180),
        ["Mechanical"]      = System.Windows.Media.Color.FromRgb(205, 133, 63),
        ["Electrical"]      = System.Windows.Media.Color.FromRgb(218, 165, 32),
        ["Lighting"]        = System.Windows.Media.Color.FromRgb(255, 215, 0),
        ["Site"]            = System.Windows.Media.Color.FromRgb(107, 142, 35),
        ["Plantings"]       = System.Windows.Media.Color.FromRgb(34, 139, 34),
        ["Topography"]      = System.Windows.Media.Color.FromRgb(85, 119, 51),
        ["Masses"]          = System.Windows.Media.Color.FromArgb(128, 136, 119, 187),
        ["Other"]           = System.Windows.Media.Color.FromRgb(153, 153, 153),
    };

    // Procedural HSL color generation for wall types
    private static int _wallHueIndex;
    /// <summary>
    /// Static cache shared by all callers, so the hue a wall type gets depends on the order in
    /// which wall names are first requested.
    /// </summary>
    private static readonly Dictionary<string, System.Windows.Media.Color> _dynamicColors = new();

    public static System.Windows.Media.Color GetColor(string categoryName)
    {
        if (Colors.TryGetValue(categoryName, out var color))
            return color;

        // Check dynamic cache
        if (_dynamicColors.TryGetValue(categoryName, out var dynColor))
            return dynColor;

        // Generate hue for wall types ("Walls:FamilyName:TypeName")
        if (categoryName.StartsWith("Walls:"))
        {
            // The index advances only on a cache miss, so the first wall type gets hue 0, the
            // second 137.508 degrees and the third 275.016.
            var hue = GenerateWallColor(_wallHueIndex++);
            _dynamicColors[categoryName] = hue;
            return hue;
        }

        return Colors["Other"];
    }

    private static System.Windows.Media.Color GenerateWallColor(int index)
    {
        // Golden angle for hue separation
        double hue = (index * 137.508) % 360.0;
        double saturation = 0.35;
        double lightness = 0.72;
        // With saturation 0.35 and lightness 0.72, HslToRgb gets c = 0.196 and m = 0.622; for hue
        // 0 that gives (208, 158, 158).
        return HslToRgb(hue, saturation, lightness);
    }

    private static System.Windows.Media.Color HslToRgb(double h, double s, double l)
    {
        // c is the chroma, x the second-largest component within the 60-degree sector, and m the
        // offset added to all three channels; the byte casts truncate rather than round.
        double c = (1 - Math.Abs(2 * l - 1)) * s;
        double x = c * (1 - Math.Abs((h / 60.0) % 2 - 1));
        double m = l - c / 2;

        double r, g, b;
        if (h < 60) { r = c; g = x; b = 0; }
        else if (h < 120) { r = x; g = c; b = 0; }
        else if (h < 180) { r = 0; g = c; b = x; }
        else if (h < 240) { r = 0; g = x; b = c; }
        else if (h < 300) { r = x; g = 0; b = c; }
        else { r = c; g = 0; b = x; }

        return System.Windows.Media.Color.FromRgb(
            (byte)((r + m) * 255),
            (byte)((g + m) * 255),
            (byte)((b + m) * 255));
    }

    public static string GetHex(string categoryName)
    {
        var c = GetColor(categoryName);
        // Alpha comes last, giving #RRGGBBAA: Masses is #8877BB80 and opaque colours end in FF.
        return $"#{c.R:X2}{c.G:X2}{c.B:X2}{c.A:X2}";
    }

    /// <summary>
    /// Returns 3MF extruder slot index (1-based) for a category name.
    /// </summary>
    public static int GetExtruderSlot(string categoryName)
    {
        // Standard category order
        var standardCats = new[] { "Floors", "Roofs", "Ceilings", "Doors", "Windows_Frames",
            "CurtainWalls", "Columns", "Stairs", "Railings", "Framing", "Casework",
            "Door_Glass", "Windows_Glass", "Furniture", "Appliances", "Plantings", "Masses" };

        // The slot is the array position plus one, so Floors is 1 and Masses is 17, one above the
        // fallback 16.
        for (int i = 0; i < standardCats.Length; i++)
        {
            if (standardCats[i] == categoryName) return i + 1;
        }

        if (categoryName.StartsWith("Walls:") || categoryName == "Walls")
        {
            // A hash of the characters, not string.GetHashCode, which is randomised per process,
            // so a wall type keeps its slot between runs; it falls in 1 to 16 and can equal a
            // standard slot.
            int idx = (int)(categoryName.Aggregate(0u, (h, ch) => h * 31 + ch) % 16);
            return Math.Max(1, idx + 1);
        }

        // Any unlisted name, including classifier outputs such as Windows, Plumbing and Other,
        // shares slot 16.
        return 16; // Other/fallback
    }
}
