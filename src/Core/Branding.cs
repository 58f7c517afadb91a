namespace SyvaRio.Core;

/// <summary>
/// Centralised brand identity. The app name, tagline, and donate link
/// live here so window titles, TaskDialog footers, and the welcome
/// dialog all pull from a single source — change a string once and
/// every surface reflects it.
/// </summary>
internal static class Branding
{
    /// <summary>App name shown everywhere a window or dialog has a title.</summary>
    public const string AppName   = "SyvaRio";

    /// <summary>One-line description — used as the welcome dialog subtitle.</summary>
    public const string Tagline   = "Revit → 3D-printable 3MF";

    /// <summary>Optional support link, surfaced in the welcome dialog.</summary>
    public const string DonateUrl = "https://buymeacoffee.com/example-maker";
}
