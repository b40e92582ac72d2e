/*
 * Opens the flattening review as a modal dialog over the current job, applies the chosen
 * candidate, then opens export; any exception is shown as an error message.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

public partial class MainWindow
{
    internal async void ShowFlatteningWindow()
    {
        try
        {
            var source = job; var window = new FlatteningWindow(this, source);
            if (window.ShowDialog() != true || window.SelectedCandidate is not { } selected) return;
            // A null source is passed when the reviewed artwork came from an external original
            // rather than from the job.
            await ApplyFlatteningCandidateAsync(window.UsesExternalOriginal ? null : source, selected);
            ShowExportWindow();
        }
        catch (Exception exception) { Error(exception.Message); }
    }
}
