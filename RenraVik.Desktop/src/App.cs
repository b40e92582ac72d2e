/*
 * Runs the finishing rehearsal window, which turns a snapshot of the current job into a
 * step-by-step fold and cut guide and previews one output form at a time. Each guide is built from
 * a capture of source, plan, stock and title, and that capture is kept as the reviewed snapshot
 * for rendering. A plan retained in the job is checked against a fresh capture before it is shown.
 * Only one preview render runs at a time, and closing waits for it. Keeping or saving first
 * re-checks that the job still matches the guide.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Text.Json;
using RenraVik.Core;
using RenraVik.Pdf;
using Microsoft.Win32;

namespace RenraVik.App;

/// <summary>
/// Snapshot of the job a guide is built from and compared against; the capture delegate returns a
/// new one on every call.
/// </summary>
internal record FinishingCapture(PdfJob Source, LayoutPlan Plan, StockProfile Stock, string Title);

internal sealed partial class FinishingRehearsalWindow : Window
{
    private readonly MainWindow host;
    private readonly Func<FinishingCapture> capture;
    /// <summary>
    /// Returns the plan stored in the job, or null when none is kept.
    /// </summary>
    private readonly Func<FinishingRecord> retained;
    /// <summary>
    /// Stores the given guide in the job, or removes the stored one when passed null.
    /// </summary>
    private readonly Action<FinishingGuide?> keep;
    internal PageNavigator StepNavigator { get; }
    internal PageNavigator FormNavigator { get; }
    internal PreviewZoom Zoom { get; }
    private readonly TextBlock retention, instruction, why, checks, references, sizes, status, heading;
    private readonly Image image;
    private readonly ComboBox steps;
    /// <summary>
    /// Capture the displayed guide was built from; previews render from this snapshot, not from the
    /// live job.
    /// </summary>
    private FinishingCapture? reviewed;
    private FinishingWorkflowSettings? workflowSettings;
    /// <summary>
    /// forms holds the output form numbers of the selected step, indexed by FormNavigator's 1-based
    /// value. syncing is raised only while the step list and navigators are changed in code.
    /// closeRequested and closeApproved let a close wait for an active render.
    /// </summary>
    private int[]? forms; private bool rendering, syncing, closeRequested, closeApproved;
    internal FinishingGuide? Guide { get; private set; }
    internal Task? Ready { get; private set; }
    internal Task? LastRender { get; private set; }
    internal bool HasPreview => image.Source != null;
    internal string Sizes => sizes.Text;
    internal string Status => status.Text;
    internal string RetentionStatus => retention.Text;
    internal int DisplayedForm { get; private set; }
    internal string? PreviewFailure { get; private set; }

    /// <summary>
    /// Wrapping text block with 7-unit top and bottom margins, used for every text section of the
    /// window.
    /// </summary>
    private static TextBlock Text() => new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 7, 0, 7) };
    /// <summary>
    /// Creates a button that runs the given action on click and appends it to the panel.
    /// </summary>
    private static void Button(Panel panel, string text, Action action, string hint)
    {
        var button = new Button { Content = text, ToolTip = hint, MinHeight = 34, Margin = new Thickness(0, 8, 8, 0), Padding = new Thickness(8, 4, 8, 4) };
        button.Click += (_, _) => action(); panel.Children.Add(button);
    }

    private async Task OpenAsync()
    {
        try
        {
            // With no retained record, a fresh guide is built from the current job instead.
            var record = retained();
            if (record == null) { await RefreshAsync(); return; }
            var c = capture();
            var review = FinishingRetention.Review(record, c.Source, c.Plan.Settings, c.Stock, c.Title);
            var guide = record.Guide;
            // The retained workflow settings are kept even when the record is out of date, so a
            // later Refresh rebuilds with the same finishing assumptions.
            workflowSettings = guide.Workflow?.Settings;
            if (!review.IsCurrent)
            {
                // An out-of-date record clears every displayed guide, snapshot and preview, so
                // keep or save checks cannot pass on it.
                Guide = null; reviewed = null; image.Source = null; DisplayedForm = 0;
                heading.Text = "Retained instructions need a fresh review";
                instruction.Text = string.Join("\n", review.Reasons) + "\n\nRefresh from current job to build new instructions, review them, then Keep finishing plan to replace the remembered version. No old instruction has been presented as current.";
                status.Text = "Retained finishing plan is out of date. Refresh and review before using it for this job.";
                UpdateRetention(); return;
            }
            await ShowGuideAsync(c, guide, "Retained finishing plan restored for the matching job. Review a physical dummy before production.");
        }
        catch (Exception ex)
        {
            // A failed read also drops any guide and snapshot, so nothing half-restored can be
            // kept or saved.
            Guide = null; reviewed = null; image.Source = null;
            heading.Text = "Retained guide unavailable";
            status.Text = "The retained plan could not be read: " + ex.Message;
            retention.Text = "No retained instructions were accepted. Remove the record or reopen an intact repeat package.";
        }
    }

    private void UpdateRetention()
    {
        var record = retained();
        if (record == null) { retention.Foreground = Brushes.DarkSlateGray; retention.Text = "No finishing plan is retained in this job. Keep the reviewed plan, then save a complete repeat package."; return; }
        var c = capture(); var review = FinishingRetention.Review(record, c.Source, c.Plan.Settings, c.Stock, c.Title); bool current = review.IsCurrent; var guide = record.Guide;
        // Sheet sizes use the 0.## format, so a width of 210.5 shows as "210.5" and a width of 297
        // as "297".
        retention.Text = (current ? "RETAINED · matches current job" : "RETAINED · OUT OF DATE — kept for history") +
            $"\n{guide.Title} · {guide.FormCount} forms · {guide.Plan.Settings.SheetWidth:0.##} × {guide.Plan.Settings.SheetHeight:0.##} mm\n" +
            (current ? "Complete repeat packages include its exact plan and printable PDF."
                : string.Join(" ", review.Reasons) + " Refresh previews a new plan; Keep explicitly replaces this remembered version with Undo.");
        retention.Foreground = current ? Brushes.DarkGreen : Brushes.DarkRed;
    }

    private async Task ShowGuideAsync(FinishingCapture c, FinishingGuide guide, string explanation)
    {
        // Snapshot and guide are set before the first step is selected, because SelectStep and
        // RenderAsync return early without a guide or snapshot.
        reviewed = c; Guide = guide; syncing = true;
        steps.ItemsSource = guide.Steps.Select(s => $"{s.Number}. {s.Title}").ToArray();
        StepNavigator.SetRange(guide.Steps.Length, 1); syncing = false;
        UpdateRetention();
        status.Text = explanation + "\n" + string.Join(" ", guide.Warnings.Concat(guide.Limitations));
        // Awaits the render started for step 1. Because SelectStep does not start a second render,
        // this can be a render that was already running.
        SelectStep(1); await LastRender!;
    }

    internal void KeepCurrentPlan()
    {
        RequireCurrent();
        if (keep == null) throw new LayoutException("Open the finishing viewer from Production centre to retain a plan in the job.");
        keep(Guide);
        UpdateRetention();
        status.Text = "Finishing plan retained with its exact printable PDF and one Undo. Save a complete repeat package to keep it for future orders. Nothing was printed or approved.";
    }

    internal void RemoveRetainedPlan()
    {
        if (keep == null) throw new LayoutException("Open the finishing viewer from Production centre to change the retained plan.");
        keep(null); UpdateRetention();
        status.Text = "Retained finishing plan removed from this job with Undo. Earlier exported files and saved packages remain available.";
    }

    internal async Task RefreshAsync()
    {
        // Refuses during a render or close; starting another would let two renders write to the
        // same preview.
        if (rendering || closeRequested) { status.Text = "Wait for the active form preview to finish, then refresh."; return; }
        // Clears the old guide before building, so a failure below leaves no stale plan that could
        // be kept or saved.
        Guide = null; reviewed = null; image.Source = null; DisplayedForm = 0; PreviewFailure = null;
        try
        {
            var c = capture();
            // With no workflow settings the plain rehearsal is built; otherwise the workflow
            // builder applies the chosen settings. Both bind the guide to the artwork's SHA-256
            // and the title.
            var guide = workflowSettings == null
                ? FinishingRehearsal.Create(c.Plan, c.Stock, c.Source.Sha256, c.Title)
                : FinishingWorkflow.Create(c.Plan, c.Stock, c.Source.Sha256, workflowSettings, c.Title);
            await ShowGuideAsync(c, guide, "Guide bound to current artwork and layout. Review the instructions and a physical dummy before production.");
        }
        catch (Exception ex)
        {
            syncing = false; Guide = null; reviewed = null; steps.ItemsSource = null;
            heading.Text = "Guide unavailable"; instruction.Text = ex.Message;
            why.Text = checks.Text = references.Text = sizes.Text = "";
            status.Text = "Finishing guide could not be prepared: " + ex.Message;
        }
    }

    internal FinishingWorkflowWindow CreateWorkflowEditor() => new(this, capture(), workflowSettings);

    private void EditWorkflow()
    {
        if (rendering || closeRequested) throw new LayoutException("Wait for the active form preview before editing finishing assumptions.");
        var dialog = CreateWorkflowEditor();
        // The refresh task is stored in Ready so callers can await it.
        if (dialog.ShowDialog() == true) Ready = SetWorkflowAsync(dialog.Result);
    }

    internal async Task SetWorkflowAsync(FinishingWorkflowSettings? settings)
    {
        if (rendering || closeRequested) throw new LayoutException("Wait for the active form preview before changing finishing assumptions.");
        // Passing null returns later refreshes to the plain rehearsal.
        workflowSettings = settings; await RefreshAsync();
    }

    private void SelectStep(int number)
    {
        if (Guide == null || closeRequested) return;
        // Out-of-range numbers are clamped. With 7 steps, 0 becomes 1 and 9 becomes 7.
        number = Math.Clamp(number, 1, Guide.Steps.Length);
        var step = Guide.Steps[number - 1];
        syncing = true;
        StepNavigator.Set(number, false); steps.SelectedIndex = number - 1;
        // A step with no form numbers is general, so it lets the operator browse every output form
        // of the guide.
        forms = step.FormNumbers.Length > 0 ? step.FormNumbers : Guide.Forms.Select(f => f.FormNumber).ToArray();
        FormNavigator.SetRange(forms.Length, 1);
        syncing = false;
        heading.Text = step.Title; instruction.Text = step.Instruction;
        why.Text = "Why this matters\n" + step.Why;
        checks.Text = "Check before continuing\n" + string.Join("\n", step.Checkpoints.Select(s => "• " + s));
        references.Text = "Basis: " + step.Evidence + "\n" +
            (step.FormNumbers.Length == 0 ? "General step: browse any output form alongside it." : "Output forms: " + string.Join(", ", step.FormNumbers)) +
            (step.PhysicalSheetNumbers.Length == 0 ? "" : "\nPhysical sheets per run: " + string.Join(", ", step.PhysicalSheetNumbers));
        image.Source = null; DisplayedForm = 0; sizes.Text = "Loading the referenced output form…";
        // If a render is already running, none is started; the running loop re-reads both
        // navigators and moves to the newly selected form.
        if (!rendering) LastRender = RenderAsync();
    }

    private async Task RenderAsync()
    {
        if (rendering || closeRequested || reviewed == null || Guide == null) return;
        rendering = true;
        // Holds the snapshot so a Refresh during the await cannot change which job the page is
        // drawn from.
        var source = reviewed;
        try
        {
            while (!closeRequested)
            {
                var form = forms![FormNavigator.Value - 1];
                // Form numbers are 1-based, while the preview call takes a zero-based page index.
                var page = await host.PreviewLayoutPageAsync(source.Source, source.Plan, form - 1);
                if (closeRequested) return;
                // Shows the page only if the selection still points at the same form. With forms
                // [3, 4], form 3 is requested; if the operator moves to the second entry during
                // the await, 4 ≠ 3 and the loop renders form 4 instead.
                if (form == forms[FormNavigator.Value - 1])
                {
                    var active = Guide.Steps[StepNavigator.Value - 1];
                    image.Source = FinishingWorkflowOverlay.Draw(page, Guide, active, form);
                    DisplayedForm = form; PreviewFailure = null;
                    // Single throws unless exactly one form has this number; that lands in the
                    // catch below as a preview failure.
                    var f = Guide.Forms.Single(x => x.FormNumber == form);
                    sizes.Text = $"Output form {form} / {Guide.FormCount} · physical sheet {f.PhysicalSheetNumber} · {f.Passes} pass(es)\n" +
                        $"Sheet {source.Plan.Settings.SheetWidth:0.##} × {source.Plan.Settings.SheetHeight:0.##} mm · {f.Label}\n" +
                        "Source pages: " + string.Join(", ", f.Placements.Select(p => p.SourcePageNumber?.ToString() ?? "blank"));
                    // The overlay note is added only for steps whose Id starts with the workflow
                    // fold or cut prefix, and its wording depends on whether printer calibration
                    // is enabled.
                    if (active.Id.StartsWith("workflow-fold-", StringComparison.Ordinal) || active.Id.StartsWith("workflow-cut-", StringComparison.Ordinal))
                        sizes.Text += source.Plan.Settings.Calibration.Enabled
                            ? "\nGeometry overlay omitted because printer calibration is enabled; numeric references remain before calibration."
                            : "\nDashed orange = rehearsed fold/cut; red = held cut. Preview guide only; exported artwork is unchanged.";
                    break;
                }
            }
        }
        catch (Exception ex) { image.Source = null; DisplayedForm = 0; PreviewFailure = ex.Message; status.Text = "Form preview failed: " + ex.Message + " Refresh the guide to try again."; }
        finally
        {
            rendering = false;
            // A close cancelled during rendering is repeated here with closeApproved set, so
            // OnClosing lets it through.
            if (closeRequested) { closeApproved = true; Close(); }
        }
    }

    private void RequireCurrent()
    {
        // Keeping or saving needs a guide whose form preview rendered without failure and is no
        // longer rendering, so the operator has seen at least one output form.
        if (Guide == null || reviewed == null || PreviewFailure != null || rendering || image.Source == null)
            throw new LayoutException("Refresh the guide and wait for its form preview, then review before saving or keeping it.");
        var c = capture();
        // Compares against a fresh capture. Any change to plan, stock, artwork hash or title drops
        // the guide and throws.
        if (!FinishingRehearsal.Matches(Guide, c.Plan, c.Stock, c.Source.Sha256, c.Title))
        {
            Guide = null; image.Source = null; sizes.Text = "";
            UpdateRetention();
            status.Text = "Artwork, layout, stock or job title changed. Refresh the finishing guide before saving or keeping it.";
            throw new LayoutException(status.Text);
        }
        FinishingWorkflow.RequireUsable(Guide);
    }

    internal void SavePdf(string path)
    {
        RequireCurrent();
        // The document is built before the output path is checked.
        var bytes = FinishingRehearsalDocument.Create(Guide!);
        host.ProtectSource(path);
        reviewed!.Source.SaveNew(path, bytes, false);
        status.Text = "Printable finishing guide saved. Its physical steps still require an operator check; nothing was printed.";
    }

    internal void SaveJson(string path)
    {
        RequireCurrent(); host.ProtectSource(path);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(Guide, new JsonSerializerOptions { WriteIndented = true });
        // CreateNew throws if the file already exists, so an existing file is never overwritten.
        // Flush(true) also flushes to disk.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes); stream.Flush(true);
        status.Text = "Internal finishing plan saved with exact source, layout and stock identities. This is not a machine program.";
    }

    /// <summary>
    /// Turns exceptions from button actions into status text instead of letting them escape the
    /// click handler.
    /// </summary>
    private void Guard(Action action)
    {
        try { action(); }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (closeApproved) return;
        closeRequested = true;
        // The first close during a render is cancelled. closeRequested stops further step changes
        // and refreshes, and RenderAsync closes the window once the current preview ends.
        if (rendering) { e.Cancel = true; status.Text = "Finishing the active form preview before closing…"; }
        else closeApproved = true;
    }
}
