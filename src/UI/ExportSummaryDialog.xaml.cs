/*
 * Shows the result of an export. The constructor fills every field once from an ExportSummary and
 * builds a notices card from the cleanup, boolean and remap counts. It enables the folder and file
 * buttons only for paths that exist at that moment. The click handlers later read the same stored
 * summary to launch the shell, and they ignore any launch error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using SyvaRio.Models;

namespace SyvaRio.UI;

public partial class ExportSummaryDialog : Window
{
    private readonly ExportSummary _summary;

    public ExportSummaryDialog(ExportSummary summary)
    {
        InitializeComponent();
        // A null summary is replaced by a default one, so Populate and the click handlers can read
        // its properties without null checks.
        _summary = summary ?? new ExportSummary();
        Populate();
    }

    private void Populate()
    {
        HeadlineText.Text = _summary.Headline;
        if (_summary.Success)
        {
            HeadlineText.Foreground = System.Windows.Media.Brushes.Black;
            // The subhead wording depends on the piece count, because more than one piece means
            // several separate files.
            SubheadText.Text = _summary.PieceCount > 1
                ? "Each piece is a separate 3MF — open them individually in your slicer."
                : "Open the file in Bambu Studio (or any 3MF-compatible slicer).";
        }
        else
        {
            HeadlineText.Foreground = System.Windows.Media.Brushes.IndianRed;
            SubheadText.Text = "Check the debug output for details.";
        }

        ScaleValueText.Text = _summary.ScaleName ?? "—";
        CategoriesValueText.Text = _summary.CategoryCount.ToString();
        SolidsValueText.Text = _summary.SolidCount.ToString();
        PiecesValueText.Text = _summary.PieceCount.ToString();
        // A bed count of zero or less shows a dash instead of a number.
        BedsValueText.Text = _summary.BedsNeeded > 0 ? _summary.BedsNeeded.ToString() : "—";
        SizeValueText.Text = _summary.FormattedSize;
        ElapsedValueText.Text = $"{_summary.Elapsed.TotalSeconds:F1} s";
        FolderText.Text = string.IsNullOrEmpty(_summary.SaveFolder) ? "—" : _summary.SaveFolder;

        FilesList.ItemsSource = _summary.FileNames;

        var noticeLines = new System.Text.StringBuilder();
        if (_summary.MeshCleanupRan)
        {
            // dt is the net triangle change; for example, 12,000 before and 9,500 after gives
            // -2,500, which is shown as "reduced by 2,500".
            int dt = _summary.MeshCleanupAfterTris - _summary.MeshCleanupBeforeTris;
            string label = dt == 0 ? "no triangle change" : dt < 0 ? $"reduced by {-dt:N0}" : $"added {dt:N0}";
            noticeLines.AppendLine(
                $"• Mesh cleanup: {_summary.MeshCleanupSucceeded} category mesh(es) repaired " +
                $"({_summary.MeshCleanupBeforeTris:N0} → {_summary.MeshCleanupAfterTris:N0} triangles, {label}).");
            // The skipped-mesh notice is added only inside the cleanup branch, so it never appears
            // when cleanup did not run.
            if (_summary.MeshCleanupFailed > 0)
                noticeLines.AppendLine(
                    $"• Mesh cleanup skipped {_summary.MeshCleanupFailed} mesh(es) (fall-back to uncleaned).");
        }
        if (_summary.BooleanFailures > 0)
            noticeLines.AppendLine(
                $"• {_summary.BooleanFailures} boolean operation(s) failed; affected solids exported uncut.");
        if (_summary.ChangeCount > 0)
            noticeLines.AppendLine(
                $"• {_summary.ChangeCount} category remap(s) recorded in the change log.");

        // The card stays collapsed unless a notice was added, and TrimEnd drops the final line
        // break left by AppendLine.
        if (noticeLines.Length > 0)
        {
            NoticesCard.Visibility = Visibility.Visible;
            NoticesText.Text = noticeLines.ToString().TrimEnd();
        }

        // Existence is checked only once, here, so the buttons do not follow files that are moved
        // or deleted after the dialog opens.
        bool folderOk = !string.IsNullOrEmpty(_summary.SaveFolder) && Directory.Exists(_summary.SaveFolder);
        bool fileOk = !string.IsNullOrEmpty(_summary.PrimaryFilePath) && File.Exists(_summary.PrimaryFilePath);
        OpenFolderBtn.IsEnabled = folderOk;
        OpenFileBtn.IsEnabled = fileOk;

        if (_summary.Success)
            DonateLinkBtn.Visibility = Visibility.Visible;
    }

    private void Donate_Click(object sender, RoutedEventArgs e) => WelcomeDialog.OpenDonateUrl();

    /// <summary>
    /// Prefers an Explorer window with the primary file selected, and falls back to opening the
    /// save folder when that file no longer exists.
    /// </summary>
    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!string.IsNullOrEmpty(_summary.PrimaryFilePath) && File.Exists(_summary.PrimaryFilePath))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{_summary.PrimaryFilePath}\"")
                {
                    UseShellExecute = true,
                });
            }
            else if (!string.IsNullOrEmpty(_summary.SaveFolder))
            {
                Process.Start(new ProcessStartInfo(_summary.SaveFolder) { UseShellExecute = true });
            }
        }
        catch (Exception)
        {
            // Best-effort — ignore failures.
        }
    }

    private void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        // Without a path there is nothing to open; otherwise the shell launches the file with its
        // associated application.
        if (string.IsNullOrEmpty(_summary.PrimaryFilePath)) return;
        try
        {
            Process.Start(new ProcessStartInfo(_summary.PrimaryFilePath) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Best-effort — ignore failures.
        }
    }

    /// <summary>
    /// Setting DialogResult closes the window, which works only when it was shown with ShowDialog.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
