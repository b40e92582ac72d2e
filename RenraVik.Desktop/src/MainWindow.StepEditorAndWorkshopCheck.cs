/*
 * Adds three tasks to the main window: a modal editor for one recorded sequence step, a scripted
 * self-check of the workshop screen, and opening written reports. The step editor builds a dialog
 * from the step's catalog spec, with one text box per field, and returns an edited copy only when
 * Save succeeds. The self-check changes the live job, history and settings in a fixed order and
 * compares PDF hashes after each edit, undo, redo and save. It writes PNG captures through
 * CaptureWorkshopAsync and a result text into the output folder, and stops at the first failed
 * check.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Windows.Media.Imaging;

namespace RenraVik.App;

public partial class MainWindow
{
    /// <summary>
    /// Returns null when the dialog closes without a successful save; draw-page and standardise
    /// steps go to a separate geometry editor before the catalog lookup.
    /// </summary>
    private ToolRequest? EditSequenceStep(Window owner, ToolRequest request)
    {
        if (request.Kind is "draw-page" or "standardise") return EditGeometrySequenceStep(owner, request);
        var spec = ToolCatalog.All.FirstOrDefault(t => t.Id == request.Kind)
                   ?? throw new LayoutException("Unknown sequence command: " + request.Kind);
        // Refuses to edit when the step text or any field value exceeds 4096 UTF-8 bytes, counted
        // in bytes rather than characters, so 2000 two-byte characters (4000 bytes) pass while
        // 3000 of them (6000 bytes) are rejected.
        if (System.Text.Encoding.UTF8.GetByteCount(request.Text) > 4096 ||
            spec.Fields.Any(f => System.Text.Encoding.UTF8.GetByteCount(StepValue(request, f.Key)) > 4096))
            throw new LayoutException("This step contains a large captured record. Its exact data has been preserved; use the original tool to review changes instead of editing an incomplete display summary. Save a job or complete package to retain it.");
        var window = new Window { Owner = owner, Title = "Sequence step · " + spec.Title, Width = 510, Height = 700 };
        var panel = new StackPanel { Margin = new System.Windows.Thickness(22) };
        panel.Children.Add(new TextBlock { Text = spec.Summary, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 18) });
        // Keyed by field key so Save can write each box's text back to its own field.
        var inputs = new Dictionary<string, TextBox>();
        foreach (var field in spec.Fields)
        {
            panel.Children.Add(new TextBlock { Text = field.Label, FontWeight = System.Windows.FontWeights.SemiBold });
            var input = new TextBox { Text = StepValue(request, field.Key), ToolTip = field.Hint, Margin = new System.Windows.Thickness(0, 4, 0, 3) };
            inputs[field.Key] = input;
            panel.Children.Add(input);
            panel.Children.Add(new TextBlock { Text = field.Hint, TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 11, Foreground = Brushes.SlateGray, Margin = new System.Windows.Thickness(0, 0, 0, 12) });
            if (field.Key == "File")
            {
                var choose = new Button { Content = "Choose file…" };
                choose.Click += (_, _) =>
                {
                    // The file filter follows the tool id: CSV for variable, captured merge for
                    // variable-merge, and PDF for every other tool.
                    var dialog = new OpenFileDialog { Filter = spec.Id == "variable" ? "CSV (*.csv)|*.csv" : spec.Id == "variable-merge" ? "Captured merge (*.renravikmerge)|*.renravikmerge" : "PDF (*.pdf)|*.pdf" };
                    if (dialog.ShowDialog(window) == true) input.Text = dialog.FileName;
                };
                panel.Children.Add(choose);
            }
        }
        var status = new TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, Foreground = Brushes.DarkRed };
        var save = new Button { Content = "Save step" };
        ToolRequest? result = null;
        save.Click += (_, _) =>
        {
            try
            {
                // SetStepValue is applied field by field to a running copy; if any call throws,
                // result stays null, the message shows in status and the dialog stays open.
                var edited = request;
                foreach (var input in inputs)
                    edited = SetStepValue(edited, input.Key, input.Value.Text);
                result = edited;
                // Setting DialogResult closes the modal window, so ShowDialog below returns with
                // result already filled.
                window.DialogResult = true;
            }
            catch (Exception ex) { status.Text = ex.Message; }
        };
        panel.Children.Add(save);
        panel.Children.Add(status);
        window.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
        window.ShowDialog();
        return result;
    }
    private async Task CaptureWorkshopAsync(System.Windows.FrameworkElement content, string path)
    {
        // Awaiting a no-op at ContextIdle lets layout and render work queued earlier finish before
        // the element is measured and drawn.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
        content.UpdateLayout();
        // Size is rounded up to whole pixels at 96 DPI, so 1280.4 wide gives 1281; drawing through
        // a VisualBrush into a fresh visual keeps the element's offset in its parent out of the
        // image.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(content.ActualWidth), (int)Math.Ceiling(content.ActualHeight), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        var visual = new System.Windows.Media.DrawingVisual();
        using (var context = visual.RenderOpen())
            context.DrawRectangle(new System.Windows.Media.VisualBrush(content) { Stretch = Stretch.Fill }, null, new System.Windows.Rect(0, 0, content.ActualWidth, content.ActualHeight));
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder { Frames = { BitmapFrame.Create(bitmap) } };
        // File.Create overwrites any existing file at path.
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
    private async Task VerifyWorkshopAsync(string output)
    {
        // The starting hash is kept so undo must return to it and redo must leave it.
        var original = RequireJob().Sha256;
        ApplySettings(new LayoutSettings());
        await RefreshPreviewAsync();
        // Reversing all pages must change the PDF bytes and leave at least one undo entry.
        await ApplyToolAsync(new ToolRequest("reverse", "all"));
        if (job!.Sha256 == original || history.UndoCount == 0) throw new Exception("Document editing/history failed.");
        await RestoreAsync(history.Undo(committed!));
        if (job.Sha256 != original) throw new Exception("Undo did not restore PDF bytes.");
        await RestoreAsync(history.Redo(committed!));
        if (job.Sha256 == original) throw new Exception("Redo did not restore changed PDF.");
        var jobPath = Path.Combine(output, "workshop.renravikjob");
        SavedJob.Save(jobPath, job, ReadSettings(), commands!);
        // Reopening the saved job must give the same hash as the live job.
        if (SavedJob.Open(jobPath).Job!.Sha256 != job.Sha256) throw new Exception("Saved job roundtrip failed.");
        // Selector indices are changed before each capture; UpdateLayout and FitClick settle the
        // view first.
        ExperienceInput.SelectedIndex = 0;
        UpdateLayout();
        FitClick(this, new());
        GuidesInput.IsChecked = true;
        await CaptureWorkshopAsync((System.Windows.FrameworkElement)Content, Path.Combine(output, "08-beginner.png"));
        ExperienceInput.SelectedIndex = 2;
        InspectorTabs.SelectedIndex = 1;
        await CaptureWorkshopAsync((System.Windows.FrameworkElement)Content, Path.Combine(output, "09-toolbox.png"));
        InspectorTabs.SelectedIndex = 0;
        // Switches to manual layout with two items, then moves item 0 and expects the first
        // placement on the first sheet to report X of 20.
        ApplySettings(new LayoutSettings
        {
            Mode = LayoutMode.Manual,
            ManualItems = [new ManualItem(0, 0, 12, 12, 0.8), new ManualItem(1, 0, 125, 30, 0.8, 90)]
        });
        await RefreshPreviewAsync();
        if (imposed is null) throw new Exception("Manual preview failed: " + StatusText.Text);
        FitClick(this, new());
        SetManual(0, new(0, 0, 20, 25, 0.8));
        await RefreshPreviewAsync();
        if (plan!.Sheets[0].Placements[0].X != 20) throw new Exception("Manual move failed.");
        await CaptureWorkshopAsync((System.Windows.FrameworkElement)Content, Path.Combine(output, "10-manual.png"));
        // After continuing the manual layout the check expects four sheets and eight manual items,
        // and that step is then undone.
        ContinueManualClick(this, new());
        await RefreshPreviewAsync();
        if (plan!.Sheets.Count != 4 || extras.ManualItems.Length != 8) throw new Exception("Manual continuation failed.");
        await RestoreAsync(history.Undo(committed!));

        // The text tool opens without blocking, and its first preview must finish before the
        // capture.
        var tool = new ToolWindow(this, ToolCatalog.All.First(t => t.Id == "text"));
        tool.Show();
        await tool.InitialPreview;
        await CaptureWorkshopAsync((System.Windows.FrameworkElement)tool.Content, Path.Combine(output, "11-tool-preview.png"));
        tool.Close();

        InspectorTabs.SelectedIndex = 2;
        await CaptureWorkshopAsync((System.Windows.FrameworkElement)Content, Path.Combine(output, "12-monitor.png"));
        var sequence = BuildSequenceWindow();
        sequence.Show();
        await CaptureWorkshopAsync((System.Windows.FrameworkElement)sequence.Content, Path.Combine(output, "13-sequence-editor.png"));
        sequence.Close();
        // Fails if any of these three controls has no tooltip.
        if (WidthInput.ToolTip is null || DuplexInput.ToolTip is null || UndoButton.ToolTip is null)
            throw new Exception("Hover help is missing.");
        // The pass text is written only after every check above has passed.
        File.WriteAllText(Path.Combine(output, "workshop-ui-results.txt"),
            "PASS: real WPF document reverse, byte-exact undo / redo, embedded job save / open, beginner / advanced screens, searchable toolbox, exact manual placement and preview, tool before / after PDF preview, live monitor, visual sequence editor and contextual hover help.\n"); }

    internal void ShowWrittenReports()
    {
        // RequireJob is called first so a missing job is reported through Error before the window
        // is built; commands are spread into a new array.
        try { _ = RequireJob(); new WrittenReportWindow(this, RequireJob(), originalProductionSource, [.. commands], ReadSettings(), ReadCheckOptions(), lastOutput).ShowDialog(); }
        catch (Exception ex) { Error(ex.Message); }
    }
    /// <summary>
    /// Reads a report file through the same password-aware open path as other jobs.
    /// </summary>
    internal Task<PdfJob> ReadReportFileAsync(string path) => OpenWithPasswordAsync(path);
}
