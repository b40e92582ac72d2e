/*
 * Runs a check-and-repair dialog over the job that the host window owns. RefreshAsync snapshots
 * the host's state string, inspects the job and lists the findings. Selecting a finding offers
 * repair routes, and ChooseAsync builds a separate candidate document or layout, then renders
 * before and after bitmaps. ApplyAsync or FixSupportedAsync hands the result to the host to commit
 * and then inspects again. The shared working, closing and generation fields keep one operation at
 * a time, discard stale previews and hold off closing until the active operation ends.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RenraVik.Pdf;

namespace RenraVik.App;

/// <summary>
/// A task-oriented repair dialog over the shared, checkpointed analysis.
/// It prepares a disjoint, read-only candidate and commits one undoable step after
/// an explicit before/after review and fresh inspection; no hidden press state.
/// </summary>
internal sealed partial class AutoFixWindow : Window
{
    private readonly MainWindow host;
    /// <summary>
    /// Cancelled when the dialog starts closing; its token is passed to the white-overprint repairs
    /// that run in the background.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();
    private readonly ListBox issues = new() { Height = 190 };
    private readonly StackPanel choices = new() { Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock summary = new(), detail = new(), status = new();
    private readonly TextBlock beforeLabel = new(), afterLabel = new();
    private readonly Image before = new() { Width = 375, Height = 460, Stretch = Stretch.Uniform };
    private readonly Image after = new() { Width = 375, Height = 460, Stretch = Stretch.Uniform };
    private readonly Button scan = new() { Content = "Scan", MinWidth = 74, Margin = Local.PressDialog.Gap };
    private readonly Button automatic = new() { Content = "Fix supported", MinWidth = 124, Margin = Local.PressDialog.Gap };
    private readonly Button apply = new() { Content = "Apply selected repair", MinWidth = 165, Margin = Local.PressDialog.Gap, IsEnabled = false };
    private readonly PageNavigator navigator = new();
    private readonly CheckBox reviewed = new() { Content = "I reviewed the before and after preview", Margin = Local.PressDialog.Gap };
    /// <summary>
    /// The candidate is what Apply commits. For a layout-only route it is the same object as
    /// source, and only candidateLayout differs.
    /// </summary>
    private PdfJob? source, candidate;
    private PrintCheckReport? report;
    /// <summary>
    /// The tool requests that produced the candidate, passed to the host along with it on commit.
    /// </summary>
    private ToolRequest[] steps = [];
    private Core.LayoutSettings? candidateLayout;
    /// <summary>
    /// Host state string taken at the start of an inspection. RequireCurrent compares it against
    /// the live value, so nothing is prepared or applied against a changed job.
    /// </summary>
    private string capturedState = "";
    private bool working, closing, allowClose;
    /// <summary>
    /// Bumped on every clear and every render. A render whose token no longer matches drops its
    /// bitmaps.
    /// </summary>
    private int generation;

    internal Task Ready { get; private set; } = Task.CompletedTask;
    internal Task LastOperation { get; private set; } = Task.CompletedTask;
    internal AutoFixIssue[] Findings { get; private set; } = [];
    internal PrintCheckReport? Report => report;
    internal string Status => status.Text;
    internal bool HasPreview => before.Source is not null && after.Source is not null;
    internal Button ApplyButton => apply;
    internal CheckBox Acknowledgement => reviewed;

    private static TextBlock Text() => new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 7) };

    /// <summary>
    /// Shows any failure in the status line instead of letting it escape an async click handler.
    /// RefreshAsync catches its own errors and does not need this.
    /// </summary>
    private async Task RunUiAsync(Func<Task> action)
    {
        try { await action(); }
        catch (Exception error) { status.Text = error.Message; UpdateControls(); }
    }

    private void UpdateControls()
    {
        // Apply needs all four conditions: no operation running, a candidate, both preview images,
        // and the review box ticked.
        bool ready = !working && !closing;
        scan.IsEnabled = issues.IsEnabled = choices.IsEnabled = ready;
        // The batch button depends on an exact title match in the current report, so it stays
        // disabled when there is no report.
        automatic.IsEnabled = ready && report?.Items.Any(f => f.Title == "White object set to overprint") == true;
        apply.IsEnabled = ready && candidate is not null && HasPreview && reviewed.IsChecked == true;
    }

    private void ClearCandidate()
    {
        // Incrementing here invalidates any render still in flight, so its bitmaps are never shown
        // for the new selection.
        generation++;
        candidate = null;
        candidateLayout = null;
        steps = [];
        reviewed.IsChecked = false;
        before.Source = after.Source = null;
        beforeLabel.Text = "Before";
        afterLabel.Text = "Choose a repair to preview";
        UpdateControls();
    }

    private void SelectIssue()
    {
        ClearCandidate();
        choices.Children.Clear();
        if (issues.SelectedItem is not ListBoxItem { Tag: AutoFixIssue issue })
        { detail.Text = ""; return; }
        // The needs section is appended only when the finding lists something missing.
        detail.Text = issue.Finding.Detail + (issue.Missing.Length > 0 ? "\n\nWHAT IS NEEDED\n" + issue.Missing : "");
        foreach (AutoFixRoute route in issue.Routes)
        {
            var button = new Button { Content = new TextBlock { Text = route.Label, TextWrapping = TextWrapping.Wrap }, ToolTip = route.Explanation, HorizontalContentAlignment = HorizontalAlignment.Left };
            // Each button captures its own issue and route. The task is kept in LastOperation so
            // it can be awaited.
            button.Click += (_, _) => LastOperation = RunUiAsync(() => ChooseAsync(issue, route));
            choices.Children.Add(button);
            choices.Children.Add(new TextBlock { Text = route.Explanation, TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(5, 0, 5, 12), Foreground = Brushes.DarkSlateGray });
        }
        if (issue.Routes.Length == 0)
            choices.Children.Add(new TextBlock { Text = "No automatic repair is available for this finding.", TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold });
    }

    internal async Task RefreshAsync()
    {
        // Re-entry is ignored, not queued. Callers that commit must reset working before calling
        // this.
        if (working || closing) return;
        working = true;
        ClearCandidate();
        status.Text = "Inspecting the current PDF and selected checks…";
        UpdateControls();
        try
        {
            // The state is captured before the inspection awaits, and compared again after it, to
            // detect edits made in the meantime.
            capturedState = host.AutoFixState();
            source = host.RequireJob();
            report = await host.InspectAutoFixAsync();
            if (closing) return;
            if (capturedState != host.AutoFixState()) throw new Core.LayoutException("The job changed during inspection. Check again.");
            Findings = RenraVik.Pdf.AutoFix.Explain(source, report);
            issues.Items.Clear();
            foreach (AutoFixIssue issue in Findings)
                issues.Items.Add(new ListBoxItem { Tag = issue, Content = new TextBlock { Text = $"{issue.Finding.Outcome} · {(issue.Finding.Page is int p ? $"p{p + 1} · " : "")}{issue.Finding.Title}", TextWrapping = TextWrapping.Wrap }, Padding = new Thickness(5, 7, 5, 7) });
            if (issues.Items.Count > 0) issues.SelectedIndex = 0;
            summary.Text = report.Summary;
            status.Text = Findings.Length == 0 ? "The selected checks found no unresolved items. This is not whole-document production certification." : "Choose a finding and repair route. Automatic white-overprint repair preserves unsupported content and rechecks the result.";
        }
        catch (Exception error)
        { report = null; Findings = []; issues.Items.Clear(); summary.Text = "Inspection did not complete."; status.Text = error.Message; }
        finally { working = false; UpdateControls(); FinishClose(); }
    }

    private void RequireCurrent()
    {
        if (source is null || report is null || host.AutoFixState() != capturedState)
            throw new Core.LayoutException("The source, layout or checks changed. Check again before preparing or applying a fix.");

    }

    internal async Task ChooseAsync(AutoFixIssue issue, AutoFixRoute route)
    {
        RequireCurrent();
        if (working || closing) return;
        // Routes that name a tool hand off to the host's own tool, then rescan, because that tool
        // may have changed the job.
        if (route.Tool.Length > 0)
        { host.OpenAutoFixTool(issue, route, this); await RefreshAsync(); return; }
        working = true;
        ClearCandidate();
        UpdateControls();
        status.Text = "Preparing the chosen repair…";
        try
        {
            if (route.Id == "white")
            {
                var result = await Task.Run(() => RenraVik.Pdf.AutoFix.RepairSupportedWhite(source!, report!, issue.Finding.Page, cancellation.Token));
                status.Text = string.Join("\n", result.Notes.Take(12));
                // A page with nothing repairable is reported as an error. The catch clears the
                // candidate and RunUiAsync shows this message.
                if (result.ChangedPaints == 0) throw new Core.LayoutException("No supported exact-white paint can be repaired on this page. " + string.Join(" ", result.Notes.Take(6)));
                candidate = result.Document; steps = result.Steps;
            }
            else if (route.Request is not null)
            {
                host.ValidateToolPaper(route.Request);
                candidate = await Task.Run(() => DocumentTools.Apply(source!, route.Request));
                steps = [route.Request];
                if (route.Request.Kind == "repairbleed" && report!.Layout is { } layout)
                    candidateLayout = layout with { Box = Core.BoxKind.Bleed, Bleed = route.Request.A,
                        GutterX = Math.Max(layout.GutterX, 2.0 * route.Request.A),
                        GutterY = Math.Max(layout.GutterY, 2.0 * route.Request.A) };
            }
            else if (route.Layout is not null) { candidate = source!; candidateLayout = route.Layout; }
            if (closing) return;
            // Checked again after the background work, because the job may have changed while it
            // ran.
            RequireCurrent();
            // With a layout, the navigator counts imposed press sheets; without one, it counts
            // source pages. It starts at the finding's one-based page, or 1 when the finding has
            // no page.
            navigator.SetRange(candidateLayout is not null ? Core.Imposer.Create(candidate!.Pages, candidateLayout).Sheets.Count : candidate!.Pages.Count, issue.Finding.Page.GetValueOrDefault() + 1);
            await RenderCandidateAsync();
            status.Text = "Preview ready. " + route.Explanation + " Apply commits one Undo step and runs the selected checks again.";
        }
        catch { ClearCandidate(); throw; }
        finally { working = false; UpdateControls(); FinishClose(); }
    }

    private async Task RenderCandidateAsync()
    {
        if (source is null || candidate is null || closing) return;
        int token = ++generation;
        // ChooseAsync calls this while already working. Restoring the earlier value keeps that
        // outer flag set until ChooseAsync clears it.
        bool wasWorking = working;
        working = true; UpdateControls();
        try
        {
            int index = navigator.Value - 1;
            // The index is clamped to the source page count. With 4 source pages and sheet 6
            // selected, the before image shows page 4.
            var left = await host.ToolBitmapAsync(source, Math.Min(index, source.Pages.Count - 1), 750u);
            BitmapSource right;
            if (candidateLayout is not null)
            {
                right = await host.PreviewLayoutPageAsync(candidate, Core.Imposer.Create(candidate.Pages, candidateLayout), index);
            }
            else
            {
                right = await host.ToolBitmapAsync(candidate, index, 750u);
            }
            // A clear, another render or a close during the awaits makes these bitmaps stale, so
            // they are dropped.
            if (closing || token != generation) return;
            before.Source = left; after.Source = right;
            beforeLabel.Text = $"Original source page {Math.Min(index + 1, source.Pages.Count)}";
            afterLabel.Text = candidateLayout is not null ? $"Proposed renravik {index + 1}" : $"Proposed source page {index + 1}";
        }
        catch { before.Source = after.Source = null; throw; }
        finally { working = wasWorking; UpdateControls(); FinishClose(); }
    }

    internal async Task ApplyAsync()
    {
        RequireCurrent();
        if (working || candidate is null || !HasPreview || reviewed.IsChecked != true)
            throw new Core.LayoutException("Preview the repair and confirm the chosen result first.");
        working = true; UpdateControls();
        // The captured state goes with the commit, so the host receives the snapshot the candidate
        // was built against.
        try { await host.CommitAutoFixAsync(source!, candidate, steps, candidateLayout, capturedState!); }
        finally { working = false; UpdateControls(); FinishClose(); }
        // Called only after finally resets working, otherwise RefreshAsync would return at once.
        // This status replaces the one the refresh set.
        await RefreshAsync();
        status.Text = "The selected repair was applied as one Undo step. Fresh checks: " + summary.Text + " Remaining findings still need attention.";
    }

    internal async Task FixSupportedAsync()
    {
        RequireCurrent();
        if (working || closing) return;
        working = true; ClearCandidate(); UpdateControls();
        int changed = 0; string[] notes = [];
        try
        {
            // A null page asks for repairs across the whole document, not just one finding's page.
            var result = await Task.Run(() => RenraVik.Pdf.AutoFix.RepairSupportedWhite(source!, report!, null, cancellation.Token));
            if (closing) return;
            RequireCurrent();
            changed = result.ChangedPaints; notes = result.Notes;
            // Nothing is committed when no paint changed, but the checks still run again below.
            if (changed > 0) await host.CommitAutoFixAsync(source!, result.Document, result.Steps, null, capturedState!);
        }
        finally { working = false; UpdateControls(); FinishClose(); }
        await RefreshAsync();
        status.Text = (changed > 0 ? $"Auto Fix repaired {changed} supported white paint(s) as one Undo step. " : "No supported exact-white changes were available. ") + "Fresh checks: " + summary.Text + "\n" + string.Join("\n", notes.Take(8));
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // This is set once closing may proceed. The deferred Close from FinishClose then passes
        // straight through.
        if (allowClose) return;
        closing = true;
        cancellation.Cancel();
        // The close is refused while an operation runs. That operation's finally calls
        // FinishClose, which closes the window afterwards.
        if (working) { e.Cancel = true; status.Text = "Finishing the active operation before closing…"; }
        else allowClose = true;
    }

    private void FinishClose()
    {
        if (!closing || working || allowClose) return;
        allowClose = true;
        // Deferred through the dispatcher so the window does not close in the middle of the
        // finally block that called this.
        Dispatcher.BeginInvoke(Close);
    }

    private void OnIssueSelectionChanged(object sender, SelectionChangedEventArgs e) => SelectIssue();

    private void OnScanClick(object sender, RoutedEventArgs e) => LastOperation = RefreshAsync();

    private void OnAutomaticClick(object sender, RoutedEventArgs e) => LastOperation = RunUiAsync(FixSupportedAsync);

    private void OnApplyClick(object sender, RoutedEventArgs e) => LastOperation = RunUiAsync(ApplyAsync);

    private void OnReviewedChecked(object sender, RoutedEventArgs e) => UpdateControls();

    private void OnReviewedUnchecked(object sender, RoutedEventArgs e) => UpdateControls();

    private void OnNavigatorPageChanged(int page)
    {
        // Page changes are ignored while an operation runs or before any candidate exists.
        // ChooseAsync renders the first preview itself.
        if (!working && candidate is not null)
            LastOperation = RunUiAsync(RenderCandidateAsync);
    }

    /// <summary>
    /// Kept in Ready so callers can await the first inspection.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e) => Ready = RefreshAsync();
}
