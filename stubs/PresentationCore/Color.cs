// Stand-in for WPF's System.Windows.Media.Color (PresentationCore), for the test build only: WPF's assemblies
// don't load off Windows. The main build uses the real type.
namespace System.Windows.Media;

public struct Color
{
    public byte A { get; set; }
    public byte R { get; set; }
    public byte G { get; set; }
    public byte B { get; set; }

    public static Color FromArgb(byte a, byte r, byte g, byte b) => new() { A = a, R = r, G = g, B = b };

    public static Color FromRgb(byte r, byte g, byte b) => FromArgb(255, r, g, b);
}
