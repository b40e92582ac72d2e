/*
 * Runs a scripted self-check of folded imposition against an eight-panel crossfold sample and
 * writes its evidence into the given folder. It creates the sample PDF, applies a fold layout
 * through the quick-layout path, and then verifies page order, rotation, undo and redo, preview
 * guides, the fold map and the Easy imposition window. It then rebuilds the plan from the settings
 * the window ends up with and checks export, saving and reopening, costing and finishing advice
 * against it. Each check either records its name or throws, so the run stops at the first failure.
 * Screenshots are saved along the way and a JSON summary is written last.
 */
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.IO;
using System.Text.Json;
using Windows.Data.Pdf;
using Windows.Storage.Streams;
using Path = System.IO.Path;

namespace RenraVik.App;

public partial class MainWindow : Window
{
    async Task CrossfoldCaptureChecksAsync(string evidence)
    {
        Directory.CreateDirectory(evidence);
        var checks = new List<string>();
        // Throws with the check's own name on failure, so a failing run never reaches the summary
        // at the end and the summary can only report zero failures.
        void Check(bool ok, string name)
        {
            if (!ok) throw new InvalidOperationException(name);
            checks.Add(name);
        }
        ExperienceInput.SelectedIndex = 2;
        // This same fold value is reused for the map window, the Easy window and the redo equality
        // check, so all of them compare against one instance.
        var fold = new FoldSettings(FoldScheme.Crossfold, FoldInput.Panels, 296, 210, 0, true);
        var folded = Path.Combine(evidence, "crossfold-eight-panels.pdf");
        File.WriteAllBytes(folded, PanelSamples.Create(fold, folded).SourceBytes());
        // Resetting to default settings before loading gives a known starting arrangement that the
        // undo check can return to.
        ApplySettings(new LayoutSettings()); await LoadPdfAsync(folded);
        // Recorded before the layout is applied, so the later check can confirm the fold added
        // exactly one history entry.
        var initialUndoCount = history.UndoCount;
        var foldedLayout = new LayoutSettings
        {
            Mode = LayoutMode.PageArrangement, Fold = fold, SheetWidth = 450, SheetHeight = 320,
            Rows = 1, Columns = 1, Scaling = Scaling.NoScaling
        };
        await UseEasyLayoutAsync(RequireJob().Sha256, foldedLayout);
        Check(ModeInput.SelectedIndex == 5 && FoldingPanel.Visibility == Visibility.Visible,
            "Page arrangements exposes panel folding and crossfolding controls");
        Check(RowsInput.IsEnabled && ColumnsInput.IsEnabled && DuplexInput.IsEnabled,
            "Fold repetition uses rows/columns and explicit back-flip controls");
        Check(plan?.Sheets.Count == 2 && plan.Folding?.Units.Count == 2,
            "Eight-panel crossfold produces two faces with complete-unit geometry");
        // Expects the first face to hold source pages 4, 3, 7 and 0 in placement order; the check
        // that follows expects the first two of these to be turned 180 degrees.
        Check(plan.Sheets[0].Placements.Select(p => p.SourceIndex).SequenceEqual([4, 3, 7, 0]),
            "Displayed crossfold outside has correct source identities");
        Check(plan.Sheets[0].Placements.Take(2).All(p => p.Rotation == 180), "Top crossfold panels point down in the flat sheet");
        Check(history.UndoCount == initialUndoCount + 1, "Applying folding is one undoable layout change");
        // Undo has to come before redo here: the mode is checked after undo, and redo must then
        // bring back the exact fold value.
        await RestoreAsync(history.Undo(committed!));
        Check(ReadSettings().Mode != LayoutMode.PageArrangement, "Undo restores the previous arrangement");
        await RestoreAsync(history.Redo(committed!));
        Check(ReadSettings().Fold == fold, "Redo restores exact fold dimensions and pattern");
        Check(previewDocument != null && PreviewImage.Source != null, "Native PDF output preview renders the folded arrangement");
        // Guides are redrawn explicitly before they are inspected, and fold lines are found by
        // reference equality with the DarkOrchid brush.
        DrawGuides();
        Check(Guides.Children.OfType<Line>().Any(l => ReferenceEquals(l.Stroke, Brushes.DarkOrchid)), "Purple fold guides appear in the main preview");

        // UpdateLayout runs before the visual tree is walked, so the text blocks on the map exist
        // when they are searched.
        var foldMap = new FoldMapWindow(this, fold); foldMap.Show(); foldMap.UpdateLayout();
        Check(MouseMenus.Walk<TextBlock>(foldMap).Any(t => t.Text.Contains("5") && t.Text.Contains("↓")), "Panel map shows downward-facing crossfold page numbers");
        await CaptureWorkshopAsync((FrameworkElement)foldMap.Content, Path.Combine(evidence, "fold-map.png"));
        foldMap.Close();

        var easy = new EasyImpositionWindow(this); easy.Show(); await easy.Ready;
        await easy.SelectFoldAsync(fold, PressWorkStyle.FullSheet);
        await easy.SelectPaperAsync("SRA3");
        easy.UpdateLayout();
        Check(easy.FoldOptions.Visibility == Visibility.Visible,
            "Easy imposition exposes the shared folding controls");
        await CaptureWorkshopAsync((FrameworkElement)easy.Content, Path.Combine(evidence, "easy-crossfold.png"));
        var use = MouseMenus.Walk<Button>(easy).Single(b => b.Content?.ToString() == "Use this imposition");
        use.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Polls at most 100 times at 25 ms, about 2.5 seconds. If the window is still visible
        // after that, the check below fails.
        for (int i = 0; i < 100 && easy.IsVisible; i++) await Task.Delay(25);
        Check(!easy.IsVisible && ReadSettings().Mode == LayoutMode.PageArrangement, "Actual Easy apply action retains the folding arrangement");
        var layout = ReadSettings();
        var job = RequireJob();
        // The plan is rebuilt from the settings read back after the Easy apply, so export and
        // costing test what was actually applied.
        var printerPlan = Imposer.Create(job.Pages, layout);
        var export = job.Export(printerPlan);
        File.WriteAllBytes(Path.Combine(evidence, "crossfold-press.pdf"), export);
        Check(PdfJob.FromBytes(export, "crossfold-press.pdf").Pages.Count == 2, "Exported folded product is a two-form printer PDF");
        // The two exported pages are the two faces of one sheet, so costing must count 1.
        Check(ProductionMath.PhysicalSheets(printerPlan) == 1, "Costing counts the two faces as one physical sheet");
        var saved = Path.Combine(evidence, "folded.renravikjob");
        SavedJob.Save(saved, job, layout, [], null, true);
        var (reopened, reopenedState) = SavedJob.Open(saved, true); Check(reopenedState.Layout.Fold == layout.Fold && reopened.Sha256 == job.Sha256, "Saved job reopens the exact folding pattern and source");
        var stock = new StockProfile("SRA3", layout.SheetWidth, layout.SheetHeight, 120, 0.1, GrainDirection.AlongHeight);
        var equipment = new EquipmentProfile("Unspecified", 20, 20, 2000, 2000, 0, 0, 0, 0, 40, 400, true, 5, 80, 1000, 1000);
        Check(FoldingProduction.Check(printerPlan, stock, equipment).Any(f => f.Problem.Contains("both grain directions")), "Crossfold production check explains unavoidable cross-grain folds");
        // An unknown-grain stock is used here so that the instruction text is checked separately
        // from the grain warning above.
        var directions = FoldingProduction.Instructions(printerPlan, new StockProfile("Unspecified", 420, 297, 120, 0.1, GrainDirection.Unknown));
        Check(directions.Contains("not machine back-gauge") && directions.Contains("Keep every panel joined"), "Finishing instructions distinguish folds, trim and machine setup");
        await CaptureWorkshopAsync((FrameworkElement)Content, Path.Combine(evidence, "main-crossfold.png"));
        await File.WriteAllTextAsync(Path.Combine(evidence, "folding-ui-checks.json"), JsonSerializer.Serialize(new { passed = checks.Count, failed = 0, checks }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
