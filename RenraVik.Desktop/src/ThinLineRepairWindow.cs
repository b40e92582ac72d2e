/*
 * Runs a review-then-apply flow for thickening narrow vector strokes in a captured PDF job.
 * RefreshAsync captures the job, builds a request from the inputs, runs ThinLineRepair.Preview off
 * the UI thread, lists the strokes on the shown page and renders before/after bitmaps.
 * PrepareSelectedAsync checks the review fingerprint again and builds a proposed copy from the
 * chosen stroke ids. ApplyAsync repeats every check and passes that copy to commit. The busy,
 * rendering and closing flags gate every action, UpdateApply recomputes button state after each
 * change, and FinishClose completes a close that was postponed while work ran.
 */
using RenraVik.Core;
using RenraVik.Pdf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using PageRange = RenraVik.Core.PageRange;
namespace RenraVik.App
{
    // Review-first wrapper for narrow vector line-work. Nothing is changed until a
    // complete successful review exists and both Before/After PDF previews for the
    // selected pages have rendered. The original artwork remains in History.
    internal partial class ThinLineRepairWindow : Window
    {
        private readonly MainWindow host;
        private readonly Func<PdfJob> capture;
        private readonly Func<ThinLineRepairResult, Task> commit;
        /// <summary>
        /// Stroke ids the user ticked. Cleared on every refresh, and compared in ordinal order
        /// against Prepared.SelectedStrokeIds, so any change after preparing blocks Apply until the
        /// strokes are prepared again.
        /// </summary>
        private readonly HashSet<string> selected = new();
        private readonly StackPanel findingsPanel = new() { Orientation = Orientation.Vertical };
        private readonly Button prepare;
        /// <summary>
        /// One source for the window's whole lifetime, cancelled only when closing, so it never
        /// needs resetting between reviews.
        /// </summary>
        private readonly CancellationTokenSource cancellation = new();
        private readonly TextBlock status = Text();
        private readonly TextBlock beforeSize = Text(), afterSize = Text(), details = Text();
        private readonly Image beforeImage = new() { Stretch = Stretch.Uniform };
        private readonly Image afterImage = new() { Stretch = Stretch.Uniform };
        private readonly CheckBox reviewed = new() { Content = "I reviewed the local review, before/after PDF previews, selected path strokes, whole-page holds and unchanged unsupported content", Margin = new Thickness(12,4,12,4) };
        private readonly Button refresh = new() { Content = "Analyze / refresh preview", Margin = new Thickness(0,0,8,0) };
        private readonly Button apply = new() { Content = "Apply supported repairs", Margin = new Thickness(0,0,8,0) };
        private PdfJob? source;
        private bool busy, rendering, closing, allowClose, syncing;
        /// <summary>
        /// desired indexes Review.Request.Pages for the page the user wants to see; rendered is the
        /// index last drawn, and -1 forces RenderAsync to draw at least once.
        /// </summary>
        private int desired, rendered = -1;
        internal TextBox MinimumInput { get; }
        internal CheckBox HairlinesInput { get; }
        internal TextBox PageRangeInput { get; }
        internal PageNavigator Navigator { get; }
        internal PreviewZoom BeforeZoom { get; }
        internal PreviewZoom AfterZoom { get; }
        internal Task Ready { get; private set; } = Task.CompletedTask;
        internal Task LastRender { get; private set; } = Task.CompletedTask;
        internal ThinLineRepairReview? Review { get; private set; }
        internal ThinLineRepairResult? Prepared { get; private set; }
        internal string Status => status.Text;
        internal string BeforeSize => beforeSize.Text;
        internal string AfterSize => afterSize.Text;
        internal string Details => details.Text;
        internal bool HasPreviews => beforeImage.Source is not null && afterImage.Source is not null;
        internal string? Failure { get; private set; }
        internal int DisplayedPage { get; private set; }
        internal CheckBox ReviewAcknowledgement => reviewed;
        internal Button ApplyButton => apply;
        private static TextBlock Text() => new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,6,0,6) };

        /// <summary>
        /// Turns the zero-based indices from PageRange.Parse into one-based page numbers; indices 0
        /// and 2 become pages 1 and 3.
        /// </summary>
        private int[] CurrentPages(PdfJob job) => PageRange.Parse(PageRangeInput.Text, job.Pages.Count, false).Select(n => n + 1).ToArray();
        private void RequireCurrent()
        {
            // First gate: a review and a prepared copy exist, no work or close is in progress, the
            // last step did not fail and both previews are showing.
            if (source is null || Review is null || Prepared is null || busy || rendering ||
                closing || Failure is not null || !HasPreviews)
                throw new LayoutException("Wait for a complete successful review and both previews before applying supported repairs.");
            // Second gate: the job hash, sorted pages, width, hairline setting and sorted
            // selection must still match what was reviewed and prepared. CurrentRequest can also
            // throw on bad input, which counts as a mismatch.
            if (capture().Sha256 != source.Sha256 ||
                !CurrentPages(source).Order().SequenceEqual(Review.Request.Pages) ||
                CurrentRequest(source).MinimumWidthPt != Review.Request.MinimumWidthPt ||
                CurrentRequest(source).IncludeHairlines != Review.Request.IncludeHairlines ||
                !selected.Order(StringComparer.Ordinal).SequenceEqual(Prepared.SelectedStrokeIds))
                throw new LayoutException("The artwork, settings or selected strokes changed. Review selected pages again before applying; the job has not been changed.");
        }
        private ThinLineRepairRequest CurrentRequest(PdfJob job)
        {
            double value;
            // The current culture is tried first, then the invariant one, so "0.25" still parses
            // in a comma-decimal culture where "0,25" is the native form.
            if (!double.TryParse(MinimumInput.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) &&
                !double.TryParse(MinimumInput.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new LayoutException("Enter a minimum width from 0.05 to 5 source-page points.");
            // IsFinite rejects NaN or infinity symbols that Float parsing accepts; the range is
            // inclusive at both ends.
            if (!double.IsFinite(value) || value < .05 || value > 5)
                throw new LayoutException("Minimum width must be finite and from 0.05 to 5 source-page points.");
            return new ThinLineRepairRequest(CurrentPages(job), value, HairlinesInput.IsChecked == true);
        }
        /// <summary>
        /// Clearing the acknowledgement means any change needs a fresh tick before Apply can be
        /// enabled.
        /// </summary>
        private void Invalidate() { reviewed.IsChecked = false; UpdateApply(); }
        internal void SelectStroke(string id, bool value)
        {
            // Only eligible ids from the current review are accepted; adding an id that is already
            // selected changes nothing.
            if (Review is null || !Review.Strokes.Any(s => s.StrokeId == id && s.Eligible))
                throw new LayoutException("Select a supported stroke from this review.");
            if (value) selected.Add(id); else selected.Remove(id);
            Invalidate(); status.Text = $"{selected.Count} strokes selected. Choose Preview selected strokes to review the exact proposed PDF.";
        }
        private void UpdateApply()
        {
            // Apply is enabled only when every RequireCurrent check passes and the box is ticked;
            // any exception from those checks simply disables it.
            try { RequireCurrent(); apply.IsEnabled = reviewed.IsChecked == true; }
            catch { apply.IsEnabled = false; }
            refresh.IsEnabled = !busy && !rendering && !closing;
            // Preparing needs an idle window, a review and at least one selected stroke.
            prepare.IsEnabled = refresh.IsEnabled && Review is not null && selected.Count > 0;
        }
        internal async Task RefreshAsync()
        {
            if (busy || rendering || closing) { status.Text = "Wait for the current review/preview to finish."; return; }
            // Everything from the last run is cleared before awaiting, so stale previews or
            // selections can never satisfy RequireCurrent during or after this run.
            busy = true; reviewed.IsChecked = false; Review = null; Prepared = null; Failure = null; source = null; rendered = -1;
            beforeImage.Source = afterImage.Source = null; DisplayedPage = 0; details.Text = ""; findingsPanel.Children.Clear(); selected.Clear();
            status.Text = "Inspecting selected page content and preparing a copy…"; UpdateApply();
            try
            {
                // The local snapshot keeps the background lambda working on this capture even if
                // source is reset later.
                source = capture(); var request = CurrentRequest(source); var snapshot = source;
                var review = await Task.Run(() => ThinLineRepair.Preview(snapshot, request, cancellation.Token), cancellation.Token);
                // A result that arrives after close began is dropped; finally still runs
                // FinishClose.
                if (closing) return;
                // syncing is raised while the navigator range is reset to the number of reviewed
                // pages, and desired goes back to the first reviewed page.
                Review = review; syncing = true; Navigator.SetRange(Review.Request.Pages.Length, 1); desired = 0; syncing = false; ShowDetails();
                // LastRender is kept so callers can await the same render this method waits for.
                LastRender = RenderAsync(); await LastRender;
                if (Failure is null) status.Text = $"{Review.EligibleStrokes} eligible strokes - {Review.HeldPages.Length} whole pages held. Nothing selected or changed. Select individual supported paths, then Preview selected strokes. This is not a full preflight pass.";
            } catch (OperationCanceledException) when (closing) { return; }
            catch (Exception ex){ Failure = ex.Message; Review = null; Prepared = null; status.Text = "Repair review could not finish: "+ex.Message+" Original artwork is unchanged."; }
            finally { busy = false; UpdateApply(); FinishClose(); }
        }
        internal async Task PrepareSelectedAsync()
        {
            // All these checks throw before busy is set, so a refused call leaves the window state
            // unchanged.
            if (busy || rendering || closing || source is null || Review is null) throw new LayoutException("Complete a page review before preparing selected strokes.");
            var current = capture(); var request = CurrentRequest(current);
            // The fresh preview runs synchronously on the UI thread; a fingerprint mismatch means
            // the artwork or settings drifted since the shown review.
            var fresh = ThinLineRepair.Preview(current, request, cancellation.Token);
            if (fresh.ReviewFingerprint != Review.ReviewFingerprint) throw new LayoutException("Artwork or settings changed. Review selected pages again before preparing strokes.");
            busy = true; reviewed.IsChecked = false; Prepared = null; Failure = null; rendered = -1; UpdateApply();
            try
            {
                // Ordinal sorting matches the comparison in RequireCurrent, so ids selected in any
                // order compare equal.
                var ids = selected.Order(StringComparer.Ordinal).ToArray();
                Prepared = await Task.Run(() => ThinLineRepair.Apply(current, request, fresh.ReviewFingerprint, ids, cancellation.Token), cancellation.Token);
                if (closing) return;
                ShowDetails(); LastRender = RenderAsync(); await LastRender;
                if (Failure is null) status.Text = $"{Prepared.ChangedStrokes} selected strokes proposed; {Prepared.After.EligibleStrokes} eligible strokes remain unchanged. Review before/after, then acknowledge and Apply. The job is still unchanged.";
            } catch (OperationCanceledException) when (closing) { return; }
            catch (Exception ex) { Failure = ex.Message; status.Text = "Selected-stroke preview could not finish: " + ex.Message + " Original artwork is unchanged."; }
            finally { busy = false; UpdateApply(); FinishClose(); }
        }
        private void ShowDetails()
        {
            // The panel is rebuilt for the page at desired; pages listed in the review are
            // one-based.
            if (Review is null) return; int page = Review.Request.Pages[desired];
            findingsPanel.Children.Clear();
            details.Text = "SOURCE PAGE " + page + "\nSelect paths deliberately. Locations below are conservative path/control-point bounds in mm from the upright MediaBox top-left, not exact visible ink.\n";
            findingsPanel.Children.Add(details);
            foreach (var stroke in Review.Strokes.Where(s => s.Page == page))
            {
                var box = new TextBlock { Text = stroke.StrokeId + " - " + stroke.Operator + " - " + (stroke.Hairline ? "Hairline" : stroke.WidthPt is double w ? w.ToString("0.######") + " pt" : "Width unproven") + (stroke.PathBounds is PageRectangle b ? $"\nPosition x {b.X:0.##} - y {b.Y:0.##} mm - extent {b.Width:0.##} - {b.Height:0.##} mm" : "") + "\n" + stroke.Explanation, TextWrapping = TextWrapping.Wrap };
                // IsChecked is set before the handlers are attached, so rebuilding the list never
                // calls SelectStroke. Strokes that are not eligible appear but cannot be ticked.
                var check = new CheckBox { Content = box, IsChecked = selected.Contains(stroke.StrokeId), IsEnabled = stroke.Eligible, Margin = new Thickness(0,8,8,10), ToolTip = stroke.Location };
                check.Checked += (_,_) => SelectStroke(stroke.StrokeId, true); check.Unchecked += (_,_) => SelectStroke(stroke.StrokeId, false);
                findingsPanel.Children.Add(check);
            }
            // Stroke codes already shown as checkboxes are skipped; other findings say whether
            // they hold the whole page.
            foreach (var finding in Review.Findings.Where(f => f.Page == page && f.Code is not ("thin-line" or "stroke-preserved" or "stroke-held")))
                findingsPanel.Children.Add(new TextBlock { Text = (finding.BlocksPage ? "WHOLE PAGE HELD - " : "UNCHANGED / INFORMATION - ") + finding.Message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,6,6,8) });
            if (Prepared is not null) findingsPanel.Children.Add(new TextBlock { Text = $"AFTER: {Prepared.ChangedStrokes} selected paths changed; {Prepared.After.EligibleStrokes} eligible unselected paths remain. Unresolved findings stay unfixed.", TextWrapping = TextWrapping.Wrap });
        }
        private async Task RenderAsync()
        {
            // Re-entry returns at once; a loop already running picks up the new desired value on
            // its next pass.
            if (rendering || source is null || Review is null || closing) return; rendering = true; UpdateApply();
            try
            {
                while (!closing && rendered != desired)
                {
                    // For reviewed pages [2, 5] and desired 1, page becomes index 4 and the
                    // display shows page 5.
                    int n = desired, page = Review.Request.Pages[n] - 1;
                    // Before preparation the after pane renders the original job, so both panes
                    // match.
                    var after = Prepared?.Job ?? source;
                    var before = await host.ToolBitmapAsync(source, page, 750); if (closing) return;
                    var afterBitmap = await host.ToolBitmapAsync(after, page, 750); if (closing) return;
                    // If the user moved to another page during the awaits, these bitmaps are
                    // discarded and the loop renders the new page.
                    if (desired == n)
                    {
                        beforeImage.Source = before; afterImage.Source = afterBitmap;
                        var (bw, bh) = source.Pages[page].Size(BoxKind.MediaBox);
                        var (aw, ah) = after.Pages[page].Size(BoxKind.MediaBox);
                        // The size is the MediaBox size in mm, and only the first 16 characters of
                        // the job's Sha256 are shown.
                        beforeSize.Text = $"Page {page+1} · {bw:0.###} × {bh:0.###} mm\nOriginal PDF · {source.Sha256[..16]}…";
                        afterSize.Text = $"Page {page+1} · {aw:0.###} × {ah:0.###} mm\n{(Prepared is null ? "Unchanged" : "Proposed PDF")} · {after.Sha256[..16]}…";
                        rendered = n; DisplayedPage = page + 1;
                    }
                }
            } catch (Exception ex) { Failure = ex.Message; status.Text = "Before/after PDF preview failed: "+ex.Message+". Apply is held; refresh to retry."; }
            finally { rendering = false; UpdateApply(); FinishClose(); }
        }
        internal async Task ApplyAsync()
        {
            // The acknowledgement is checked only after RequireCurrent, so a stale review is
            // reported first.
            RequireCurrent(); if (reviewed.IsChecked != true) throw new LayoutException("Confirm that you reviewed the supported repairs and the remaining unfixed findings first.");
            // The preview runs again against a new capture so a job edited since the last
            // UpdateApply is still refused.
            var current = capture(); if (ThinLineRepair.Preview(current, CurrentRequest(current), cancellation.Token).ReviewFingerprint != Review!.ReviewFingerprint) throw new LayoutException("The repair review changed. Refresh before applying; no job change was made.");
            busy = true; UpdateApply();
            try
            {
                // Clearing Prepared after commit makes RequireCurrent refuse a second Apply. There
                // is no catch here, so a failing commit reaches the caller while finally still
                // resets busy.
                await commit(Prepared!); Prepared = null;
                reviewed.IsChecked = false;
                status.Text = "Selected path strokes applied as one Undo step. Original artwork remains in history. Unselected and unsupported content stays unchanged. Recheck at final output scale and inspect a physical proof.";
            } finally { busy = false; UpdateApply(); FinishClose(); }
        }
        private void OnClosing(object? sender, CancelEventArgs e)
        {
            // A first close attempt marks the window closing and cancels background work; once
            // allowClose is set, later attempts pass straight through.
            if (allowClose) return; closing = true; cancellation.Cancel();
            // While work is active the close is refused and postponed until FinishClose sees both
            // flags cleared.
            if (busy || rendering) { e.Cancel = true; status.Text = "Finishing the active review/preview before closing…"; return; }
            allowClose = true;
        }
        /// <summary>
        /// allowClose is set before posting Close through the dispatcher, so the next OnClosing
        /// lets the window go and this runs only once.
        /// </summary>
        private void FinishClose() { if (closing && !busy && !rendering && !allowClose) { allowClose = true; Dispatcher.BeginInvoke(new Action(Close)); } }
        private static DockPanel PreviewColumn(string title, Image image, TextBlock size, int col, out PreviewZoom zoom, Grid body)
        {
            // The label is docked top and the size text bottom before the zoom is added, so the
            // zoom, as the last child, fills the remaining space.
            var panel = new DockPanel { Margin = new Thickness(4) }; Grid.SetColumn(panel, col); body.Children.Add(panel);
            var label = new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,10,0,8) };
            DockPanel.SetDock(label, Dock.Top); panel.Children.Add(label); DockPanel.SetDock(size, Dock.Bottom); panel.Children.Add(size);
            zoom = new PreviewZoom(image); panel.Children.Add(zoom); return panel;
        }
    }
}
