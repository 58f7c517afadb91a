/*
 * Builds and shows a modal welcome window entirely in code, with a heading, a subtitle, a short
 * description and a row holding a donation button and a Continue button. ShowOnce blocks until the
 * window closes. It does not record that it was shown, so showing it only once depends on its
 * callers. The donation button opens a page in the default browser through OpenDonateUrl and
 * leaves the dialog open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SyvaRio.UI;

/// <summary>
/// Welcome dialog with an optional donation link.
/// </summary>
internal static class WelcomeDialog
{
    public static void ShowOnce(Window? owner = null)
    {
        // Centred on the owner when one is given, otherwise on the screen. It is kept out of the
        // taskbar, and the font list falls back to Segoe UI if the first face is missing.
        var win = new Window
        {
            Title = "Welcome to SyvaRio",
            Width = 480,
            Height = 340,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Owner = owner,
            Background = new SolidColorBrush(Color.FromRgb(245, 245, 245)),
            FontFamily = new FontFamily("Segoe UI Variable, Segoe UI"),
            ShowInTaskbar = false
        };

        var panel = new StackPanel { Margin = new Thickness(28, 24, 28, 20) };

        panel.Children.Add(new TextBlock
        {
            Text = "Welcome to SyvaRio",
            FontSize = 22, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
            Margin = new Thickness(0, 0, 0, 4)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Revit → 3D-printable 3MF",
            FontSize = 13, FontStyle = FontStyles.Italic,
            Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 136)),
            Margin = new Thickness(0, 0, 0, 18)
        });

        panel.Children.Add(new TextBlock
        {
            Text = "SyvaRio turns your Revit 3D views into print-ready 3MF files. "
                 + "It's free to use — built and maintained by Alex, an architect who wanted better print prep tools.\n\n"
                 + "If it saves you time, consider buying me a coffee.",
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(51, 51, 51)),
            Margin = new Thickness(0, 0, 0, 22)
        });

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        var donateBtn = new Button
        {
            Content = "☕ Buy me a coffee",
            FontSize = 13, Padding = new Thickness(14, 6, 14, 6),
            Background = new SolidColorBrush(Color.FromRgb(255, 221, 0)),
            Foreground = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(229, 192, 0)),
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(0, 0, 8, 0)
        };
        // Donating does not close the window; the user still has to press Continue.
        donateBtn.Click += (_, _) => { OpenDonateUrl(); };
        buttonRow.Children.Add(donateBtn);

        // Both default and cancel, so Enter and Escape both press this button and either key
        // dismisses the dialog; ShowOnce ignores the result.
        var continueBtn = new Button
        {
            Content = "Continue",
            FontSize = 13, Padding = new Thickness(14, 6, 14, 6),
            Background = new SolidColorBrush(Color.FromRgb(238, 238, 238)),
            Foreground = new SolidColorBrush(Color.FromRgb(85, 85, 85)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(208, 208, 208)),
            Cursor = System.Windows.Input.Cursors.Hand,
            IsDefault = true, IsCancel = true
        };
        continueBtn.Click += (_, _) => { win.DialogResult = true; };
        buttonRow.Children.Add(continueBtn);

        panel.Children.Add(buttonRow);
        win.Content = panel;
        win.ShowDialog();
    }

    /// <summary>
    /// UseShellExecute must be true for a URL to open in the default browser, because .NET defaults
    /// it to false. The empty catch drops any launch failure, so the click then does nothing
    /// instead of throwing.
    /// </summary>
    public static void OpenDonateUrl()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                SyvaRio.Core.Branding.DonateUrl)
            { UseShellExecute = true });
        }
        catch { /* No default browser — silently swallow */ }
    }
}
