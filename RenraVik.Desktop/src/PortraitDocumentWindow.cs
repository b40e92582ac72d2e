/*
 * Shows one page at a time from the host's captured job state, either a source PDF page or an
 * imposed renravik, in a window that stays in step with the main workspace. Observe reads the
 * host state, enables the controls and calls InvalidateView only when the captured state differs
 * from the last one seen. InvalidateView bumps a generation counter and starts RenderLatestAsync
 * if no render is running. That single render loop keeps redrawing until its result still matches
 * the latest generation, state and view. Rotation is allowed only once the exact page on screen
 * matches the live job, and closing waits for any running render to finish.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

/// <summary>Live document state shown by the detached Document/Output window.</summary>
internal sealed record DocumentViewState(PdfJob? Source, byte[]? Output, LayoutPlan? Layout, int Revision);

/// <summary>A moveable portrait production sheet that stays synchronized with the current job state.</summary>
internal sealed partial class PortraitDocumentWindow : Window
{
    private readonly MainWindow host;
    private readonly DispatcherTimer timer;
    private readonly ComboBox view;
    private readonly Image pageImage;
    private readonly TextBlock title, size, status, message;
    private readonly WrapPanel boxes;
    private readonly Dictionary<PageBoxKind, CheckBox> boxInputs;
    private readonly List<Button> jobButtons = [];
    private readonly Button undo, redo, rotateClockwise, rotateAnticlockwise;
    private readonly Expander toolbox;
    private readonly TextBox search;
    private readonly WrapPanel toolButtons;
    internal readonly PageNavigator Navigator;
    internal readonly PreviewZoom Zoom;
    /// <summary>
    /// Last captured state, so Observe can skip work when nothing changed; record equality compares
    /// the Output array by reference, not by content.
    /// </summary>
    private DocumentViewState? observed;
    /// <summary>
    /// Incremented on every invalidation; a render captures it as a token and discards its image if
    /// the value has moved on.
    /// </summary>
    private long generation;
    private bool rendering, stopping, closed, allowClose;
    /// <summary>
    /// One-based page remembered separately for each view, so switching between source and press
    /// sheets returns to where each was left.
    /// </summary>
    private int sourcePage = 1, outputPage = 1;
    internal Task? LastRender { get; private set; }
    internal bool IsRendering => rendering; internal bool IsStopping => stopping; internal bool HasPreview => pageImage.Source is not null;
    internal string DisplayedSize => size.Text;
    internal string Status => status.Text;
    internal string? DisplayedSourceSha { get; private set; }
    internal int DisplayedPage { get; private set; }
    internal bool IsSource => view.SelectedIndex == 0;

    /// <summary>Adds a toolbar action whose errors remain visible in the window.</summary>
    private Button Add(Panel parent, string label, Action action, string hint, bool needsJob = false)
    {
        var b = new Button { Content = label, ToolTip = hint, Padding = new Thickness(7, 4, 7, 4), Margin = new Thickness(2) };
        // Labels are matched by their exact text, so renaming a button elsewhere silently stops it
        // being hidden or renamed for the office product.
        if (ProductContext.IsOffice && (label == "Draw new page + bleed…" || label == "Edit sheet artwork / marks…" || label == "Check before print")) b.Visibility = Visibility.Collapsed;
        if (ProductContext.IsOffice && label == "Export / Proof…") b.Content = "Save PDF…";
        b.Click += (_, _) => TryAction(action);
        parent.Children.Add(b);
        // Buttons registered here are enabled only while a job is loaded and the host is not busy
        // (see Observe).
        if (needsJob) jobButtons.Add(b);
        return b;
    }

    /// <summary>Runs a detached-window action and reports its local error without crashing the app.</summary>
    private void TryAction(Action action)
    {
        // Does nothing once the window is stopping or closed; any exception becomes status text
        // instead of escaping the click handler.
        try { if (!stopping && !closed) action(); }
        catch (Exception ex) { status.Text = ex.Message; }
    }
    internal void ShortcutForCheck(string action) => TryAction(() => host.DocumentViewAction(action));

    /// <summary>Rebuilds the tool menus that match the search text.</summary>
    private void RenderTools()
    {
        toolButtons.Children.Clear();
        var query = search.Text.Trim();
        // Matches the query as a case-insensitive substring of title, group and summary; an empty
        // query matches every tool, so the full catalog shows.
        foreach (var group in ToolCatalog.Available.Where(s => (s.Title + " " + s.Group + " " + s.Summary).Contains(query, StringComparison.OrdinalIgnoreCase))
                                                   .GroupBy(s => s.Group))
        {
            var menu = new Menu { Margin = new Thickness(2), Background = Brushes.WhiteSmoke };
            var parent = new MenuItem { Header = group.Key };
            menu.Items.Add(parent);
            foreach (var spec in group)
            {
                var item = new MenuItem { Header = spec.Title, ToolTip = spec.Summary };
                parent.Items.Add(item);
                item.Click += (_, _) => TryAction(() =>
                {
                    // Checked at click time as well, because the menu may still be enabled between
                    // polls while the host has become busy.
                    if (host.DocumentViewBusy) throw new LayoutException("Wait for the current job operation.");
                    // Tools that need this window's context receive the current source page or
                    // output sheet; sheet-edit gets null when the source view is shown, and
                    // unlisted tools run from the main window instead.
                    if (spec.Id == "standardise") host.OpenStandardiseForDocumentView(this);
                    else if (spec.Id == "draw-page") host.OpenDrawPageForDocumentView(this, sourcePage, IsSource);
                    else if (spec.Id == "inkproof") host.ShowInkInspectionFor(host.CaptureInkInspectionSource(IsSource), this);
                    else if (spec.Id == "sheet-edit") host.CreateSheetEditingWindow(this, IsSource ? null : outputPage).ShowDialog();
                    else { host.Activate(); host.LaunchTool(spec); }
                });
            }
            toolButtons.Children.Add(menu);
        }
    }
    /// <summary>
    /// Source view counts PDF pages; the output view counts layout sheets only when output bytes
    /// exist, e.g. a layout with 4 sheets but null Output gives 0.
    /// </summary>
    private int Count(DocumentViewState state) => IsSource ? state.Source?.Pages.Count ?? 0 : state.Output is null ? 0 : state.Layout?.Sheets.Count ?? 0;

    /// <summary>Enables controls and refreshes the preview only when the captured job state has changed.</summary>
    private void Observe()
    {
        if (closed || stopping) return;
        var state = host.CaptureDocumentView();
        var loaded = state.Source is not null && !host.DocumentViewBusy;
        foreach (var button in jobButtons) button.IsEnabled = loaded;
        undo.IsEnabled = host.DocumentViewCanUndo && !host.DocumentViewBusy;
        redo.IsEnabled = host.DocumentViewCanRedo && !host.DocumentViewBusy;
        // Rotation is offered only when the image on screen is of this exact job (same hash) and
        // of the page the navigator now selects.
        var sourceRotationReady = loaded && IsSource && !rendering && DisplayedSourceSha == state.Source!.Sha256 && DisplayedPage == Navigator.Value;
        rotateAnticlockwise.IsEnabled = rotateClockwise.IsEnabled = sourceRotationReady;
        toolButtons.IsEnabled = !host.DocumentViewBusy;
        if (!Equals(observed, state))
        {
            observed = state;
            InvalidateView();
        }
    }

    /// <summary>Discards the displayed page and starts a render unless one is already running.</summary>
    internal void InvalidateView()
    {
        if (closed || stopping) return;
        // Makes any in-flight render treat its result as stale.
        generation++;
        pageImage.Source = null;
        DisplayedSourceSha = null;
        DisplayedPage = 0;
        rotateClockwise.IsEnabled = rotateAnticlockwise.IsEnabled = false;
        // A running loop picks up the new generation itself, so only one render task exists at a
        // time.
        if (!rendering) LastRender = RenderLatestAsync();
    }

    internal async Task RefreshForCheckAsync()
    {
        Observe();
        // Forces a redraw even when Observe found no change; if a render is running, awaiting it
        // covers the latest state because the loop retries stale results.
        if (!rendering) InvalidateView();
        await LastRender!;
    }
    private async Task RenderLatestAsync()
    {
        rendering = true;
        try
        {
            while (!closed && !stopping)
            {
                // Captured before any await so a later invalidation can be detected after the
                // render completes.
                var token = generation;
                var state = host.CaptureDocumentView();
                observed = state;
                var source = IsSource;
                var count = Count(state);
                // Restores the remembered page for this view; the navigator's value is read back
                // and stored below, so the value that is remembered is the one the navigator
                // accepted.
                Navigator.SetRange(count, source ? sourcePage : outputPage);
                Navigator.IsEnabled = count > 0;
                boxes.IsEnabled = source && count > 0;
                var selected = Navigator.Value - 1;
                if (source) sourcePage = selected + 1; else outputPage = selected + 1;
                title.Text = state.Source is null ? "Document window · no job open" : Path.GetFileName(state.Source.SourcePath);
                // With no job or nothing to show, the loop ends here without rendering.
                if (count == 0 || state.Source is null)
                {
                    pageImage.Source = null; size.Text = "";
                    message.Text = state.Source is null ? "Open a PDF or job to begin." : "No current renravik preview.\nReview the layout and its suggested fixes in the main workspace.";
                    message.Visibility = Visibility.Visible;
                    status.Text = state.Source is null ? "This window follows the current job." : "A previous output is never shown as the current sheet.";
                    return;
                }
                message.Text = "Drawing current page…"; message.Visibility = Visibility.Visible; size.Text = "";
                try
                {
                    // Box overlays are passed along for either view, although the box panel is
                    // enabled only in the source view.
                    var showing = boxInputs.Where(x => x.Value.IsChecked.GetValueOrDefault()).Select(x => x.Key).ToArray();
                    var image = await host.RenderViewAsync(source, selected, state, showing);
                    if (closed || stopping) return;
                    // Stale if invalidated, if the job state changed, or if the view was switched
                    // during the render; the loop then draws the latest state instead of showing
                    // this image.
                    if (token != generation || !Equals(state, host.CaptureDocumentView()) || source != IsSource) { generation++; continue; }
                    pageImage.Source = image; message.Visibility = Visibility.Collapsed;
                    // Recorded only on success; RotateAsync and Observe compare these to decide
                    // whether rotation may proceed.
                    DisplayedSourceSha = state.Source.Sha256; DisplayedPage = selected + 1;
                    if (source)
                    {
                        var page = state.Source.Pages[selected];
                        var media = page.Size(BoxKind.MediaBox); var crop = page.Size(BoxKind.CropBox);
                        size.Text = $"Page {selected + 1} of {count} · Media {media.Width:0.##} × {media.Height:0.##} mm · Crop {crop.Width:0.##} × {crop.Height:0.##} mm · PDF rotation {page.Rotation}°";
                    }
                    else size.Text = $"{state.Layout!.Sheets[selected].Label} · {state.Layout.Settings.SheetWidth:0.##} × {state.Layout.Settings.SheetHeight:0.##} mm · side {selected + 1} of {count}";
                    status.Text = source ? "Live job · browsing here keeps the main workspace’s selected page unchanged." : "Live printer output · source-page tools use an explicit source range.";
                    return;
                }
                catch (Exception ex)
                {
                    if (closed || stopping) return;
                    // A failure from a stale render is retried against the latest state rather
                    // than reported.
                    if (token != generation || !Equals(state, host.CaptureDocumentView())) { generation++; continue; }
                    pageImage.Source = null; size.Text = ""; message.Text = "This page could not be displayed.";
                    status.Text = ex.Message + " Choose another page or reopen this view to retry.";
                    return;
                }
            }
        }
        finally { rendering = false; Observe(); }
    }
    internal async Task RotateAsync(bool clockwise)
    {
        try
        {
            if (!IsSource) throw new LayoutException("Switch to Source pages before rotating a source page.");
            var state = host.CaptureDocumentView();
            if (state.Source is null) throw new LayoutException("Open a PDF first.");
            // Rejects the rotation unless the page the operator reviewed is the one currently
            // selected and the job has not changed since it was drawn.
            if (rendering || stopping || closed || DisplayedSourceSha != state.Source.Sha256 || DisplayedPage != Navigator.Value)
                throw new LayoutException("Wait until the current source page has been displayed, then review it before rotating.");
            // Navigator value is one-based, matching the page number shown to the operator.
            var page = Navigator.Value;
            await host.RotateDocumentViewPageAsync(state.Source, page, clockwise);
            // Waits for the rotated page to be redrawn, so the rotate buttons stay disabled until
            // the new image is on screen.
            await RefreshForCheckAsync();
        }
        catch (Exception ex) { status.Text = "Page was not rotated: " + ex.Message; }
    }
    internal void SetRenraViksForCheck(bool value) => view.SelectedIndex = value ? 1 : 0;
    internal void SetBoxesForCheck(bool value) { foreach (var input in boxInputs.Values) input.IsChecked = value; }
    internal void ShowToolsForCheck() => toolbox.IsExpanded = true;
    internal async Task DrainAsync()
    {
        // The stopping flag is set first so Observe, InvalidateView, TryAction and the render loop
        // all become no-ops; bumping the generation marks any in-flight result stale.
        stopping = true; generation++; timer.Stop(); IsEnabled = false;
        // Depends on LastRender having been set by an earlier render.
        await LastRender!;
        pageImage.Source = null; DisplayedSourceSha = null; DisplayedPage = 0;
    }
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        // Closes at once when no render is running; otherwise it cancels, drains the render, then
        // closes again with allowClose set so the second pass goes through. Repeated close
        // requests while draining are ignored.
        if (allowClose || !rendering) return;
        e.Cancel = true;
        if (stopping) return;
        await DrainAsync(); allowClose = true; Close();
    }
}
