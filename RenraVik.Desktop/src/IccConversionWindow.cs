/*
 * Runs a reviewed, profile-based RGB to CMYK conversion of chosen paints in the live job, in three
 * stages. The user first captures two ICC files, which are read into memory and hashed, and
 * acknowledges the source assumption. Inspection then snapshots the job and lists eligible paints;
 * preparation builds a separate converted job for the ticked paints; and apply hands both jobs to
 * the commit callback. Each stage clears the results of later stages. A settings identity string
 * plus the job hash decide whether the inspection is still current. The busy, rendering and
 * closing flags gate every button, and a close request waits until in-flight work drains.
 */
using DesktopInterchange;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using PageRange = RenraVik.Core.PageRange;
namespace RenraVik.App;
/// <summary>Reviewed profile-based RGB→CMYK conversion of selected vector paints in the current job.</summary>
internal sealed partial class IccConversionWindow : Window
{
    readonly MainWindow host;
    /// <summary>
    /// Returns the live job, and is called on every currency check as well as at inspect and apply,
    /// so a change to the job makes the review stale.
    /// </summary>
    readonly Func<PdfJob> capture;
    /// <summary>
    /// Receives the job as captured at apply time, the converted result and the prepared
    /// conversion, and is awaited before the prepared state is cleared.
    /// </summary>
    readonly Func<PdfJob, PdfJob, IccVectorPrepared, Task> commit;
    /// <summary>
    /// Cancelled once when closing starts; its token reaches inspection and preparation but not the
    /// bitmap rendering calls.
    /// </summary>
    readonly CancellationTokenSource cancellation = new();
    readonly TextBlock sourceProfileText;
    readonly TextBlock destinationProfileText;
    readonly TextBlock details;
    readonly TextBlock status;
    readonly TextBlock beforeSize;
    readonly TextBlock afterSize;
    readonly Image beforeImage;
    readonly Image afterImage;
    readonly StackPanel paints;
    readonly List<CheckBox> choices = [];
    readonly Button inspect;
    readonly Button prepare;
    readonly Button apply;
    readonly ComboBox intent;
    readonly CheckBox profileAcknowledgement;
    readonly CheckBox reviewed;
    CapturedIccProfile? sourceProfile;
    CapturedIccProfile? destinationProfile;
    /// <summary>
    /// Full hex SHA-256 of each profile, recomputed only in DescribeProfiles, so every path that
    /// replaces a profile must call it before SettingsIdentity is used.
    /// </summary>
    string? sourceProfileHash;
    string? destinationProfileHash;
    /// <summary>
    /// Job snapshot taken by the last inspection; prepare and both previews work from it, not from
    /// the live job.
    /// </summary>
    PdfJob? source;
    IccVectorRequest? request;
    /// <summary>
    /// busy covers inspect, prepare and apply, while rendering covers only the preview loop; either
    /// one blocks the other stages from starting.
    /// </summary>
    bool busy;
    bool rendering;
    bool closing;
    /// <summary>
    /// Set just before a close is allowed to proceed, so the next OnClosing call lets the window
    /// go.
    /// </summary>
    bool allowClose;
    /// <summary>
    /// Suppresses PageChanged while the navigator range is being reset by code.
    /// </summary>
    bool syncing;
    /// <summary>
    /// Zero-based index into request.Pages that the user wants shown; rendered holds the index last
    /// drawn, and -1 forces the loop to draw again.
    /// </summary>
    int desired;
    int rendered = -1;
    /// <summary>
    /// Settings identity recorded when the inspection started; a later mismatch makes the review
    /// stale.
    /// </summary>
    string? inspectedSettings;
    internal TextBox PageRangeInput { get; }
    internal PageNavigator Navigator { get; }
    internal PreviewZoom BeforeZoom { get; }
    internal PreviewZoom AfterZoom { get; }
    internal IccVectorReview? Review { get; private set; }
    internal IccVectorPrepared? Prepared { get; private set; }
    /// <summary>
    /// Task of the last inspect or prepare click, kept so callers can await it.
    /// </summary>
    internal Task? Ready { get; private set; }
    internal Task? LastRender { get; private set; }
    internal string Status => status.Text;
    internal string BeforeSize => beforeSize.Text;
    internal string AfterSize => afterSize.Text;
    internal string Details => details.Text;
    internal string? Failure { get; private set; }
    internal bool HasPreviews => beforeImage.Source is not null && afterImage.Source is not null;
    internal int DisplayedPage { get; private set; }
    internal CheckBox ReviewAcknowledgement => reviewed;
    internal CheckBox ProfileAcknowledgement => profileAcknowledgement;
    internal Button ApplyButton => apply;
    private static TextBlock Text() => new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 5) };
    /// <summary>
    /// Throws LayoutException instead of returning quietly; the button handler in AddProfileChooser
    /// turns the message into status text.
    /// </summary>
    void ChooseProfile(bool rgb)
    {
        if (busy || rendering) throw new LayoutException("Wait for the current inspection or preview before choosing another profile.");
        var dialog = new OpenFileDialog
        {
            Filter = "ICC colour profiles (*.icc;*.icm)|*.icc;*.icm",
            Title = rgb ? "Choose the source RGB profile" : "Choose the destination CMYK output profile"
        };
        if (dialog.ShowDialog(this) != true) return;
        using var file = new FileStream(dialog.FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The size check runs before allocation, and the 4 MiB ceiling keeps the cast to int below
        // in range.
        if (file.Length is < 128 or > 4L * 1024 * 1024) throw new LayoutException("Choose an ICC profile between 128 bytes and 4 MiB. Larger files are outside this colour tool.");
        byte[] bytes = new byte[(int)file.Length];
        file.ReadExactly(bytes);
        var profile = new CapturedIccProfile(Path.GetFileName(dialog.FileName), bytes);
        if (rgb) sourceProfile = profile; else destinationProfile = profile;
        // The acknowledgement belongs to the chosen profiles, so replacing either one clears it
        // and disables Inspect.
        profileAcknowledgement.IsChecked = false;
        DescribeProfiles();
        // Review itself is kept, but CurrentReview fails afterwards because the new hash no longer
        // matches inspectedSettings.
        ChangedSettings();
    }
    /// <summary>
    /// Copies both byte arrays and, unlike ChooseProfile, leaves the profile acknowledgement as it
    /// was.
    /// </summary>
    internal void SetProfilesForCheck(CapturedIccProfile rgb, CapturedIccProfile cmyk)
    {
        sourceProfile = new CapturedIccProfile(rgb.Name, rgb.Bytes.ToArray());
        destinationProfile = new CapturedIccProfile(cmyk.Name, cmyk.Bytes.ToArray());
        DescribeProfiles(); ChangedSettings();
    }
    void DescribeProfiles()
    {
        sourceProfileHash = sourceProfile is null ? null : Convert.ToHexString(SHA256.HashData(sourceProfile.Bytes));
        destinationProfileHash = destinationProfile is null ? null : Convert.ToHexString(SHA256.HashData(destinationProfile.Bytes));
        sourceProfileText.Text = Describe(sourceProfile);
        destinationProfileText.Text = Describe(destinationProfile);
    }
    /// <summary>
    /// Compares the raw page-range text rather than the parsed pages, so "1-3" and "1,2,3" count as
    /// different settings even when they select the same pages.
    /// </summary>
    string SettingsIdentity() => JsonSerializer.Serialize(new
    {
        pages = PageRangeInput.Text,
        intent = intent.SelectedValue,
        sourceName = sourceProfile?.Name,
        destinationName = destinationProfile?.Name,
        rgb = sourceProfileHash,
        cmyk = destinationProfileHash
    });
    /// <summary>
    /// Drops the prepared conversion and its preview but keeps Review and the before image; the
    /// stale review is detected through SettingsIdentity.
    /// </summary>
    void ChangedSettings()
    {
        reviewed.IsChecked = false; Prepared = null; afterImage.Source = null;
        afterSize.Text = "No current prepared conversion."; rendered = -1; UpdateActions();
    }
    /// <summary>
    /// Same reset as ChangedSettings with a different message, run whenever any paint checkbox
    /// toggles.
    /// </summary>
    void ChangedSelection()
    {
        reviewed.IsChecked = false; Prepared = null; afterImage.Source = null;
        afterSize.Text = "Selection changed · prepare a new preview."; rendered = -1; UpdateActions();
    }
    /// <summary>
    /// Sorted ordinally so the comparison with the prepared selection does not depend on checkbox
    /// order.
    /// </summary>
    string[] SelectedIds() => choices.Where(x => x.IsChecked == true)
        .Select(x => (string)x.Tag!).Order(StringComparer.Ordinal).ToArray();
    /// <summary>
    /// Each assignment fires Checked or Unchecked, so this also invalidates any prepared
    /// conversion.
    /// </summary>
    internal void SelectPaintsForCheck(params string[] ids) =>
        choices.ForEach(x => x.IsChecked = ids.Contains((string)x.Tag!));
    /// <summary>
    /// Calls capture() each time it runs, so it can throw; UpdateActions treats a throw as not
    /// current.
    /// </summary>
    bool CurrentReview() => source is not null && Review is not null
        && inspectedSettings == SettingsIdentity()
        && capture().Sha256 == source.Sha256;
    /// <summary>
    /// Recomputes every enabled state from the flags; the Apply conditions mirror the guards in
    /// ApplyAsync.
    /// </summary>
    void UpdateActions()
    {
        bool idle = !busy && !rendering && !closing;
        inspect.IsEnabled = idle && sourceProfile is not null && destinationProfile is not null
            && profileAcknowledgement.IsChecked == true;
        bool current = false;
        try { current = CurrentReview(); } catch { }
        prepare.IsEnabled = idle && current && SelectedIds().Length > 0 && profileAcknowledgement.IsChecked == true;
        apply.IsEnabled = idle && current && Prepared is not null && HasPreviews && Failure is null
            && reviewed.IsChecked == true && profileAcknowledgement.IsChecked == true
            && SelectedIds().SequenceEqual(Prepared.SelectedPaintIds.Order(StringComparer.Ordinal));
        reviewed.IsEnabled = idle && current && Prepared is not null && HasPreviews && Failure is null;
        profileAcknowledgement.IsEnabled = idle;
        // Settings are locked during a render, but Navigator is not, so the page can change
        // mid-render and the loop picks up the new desired index.
        paints.IsEnabled = PageRangeInput.IsEnabled = intent.IsEnabled = !busy && !rendering && !closing;
        Navigator.IsEnabled = !busy && !closing && request is not null && Review is not null;
    }
    /// <summary>
    /// Clears every earlier result before doing any work, so a failed inspection leaves nothing
    /// that Prepare or Apply could use.
    /// </summary>
    internal async Task InspectAsync()
    {
        if (busy || rendering || closing) return;
        busy = true; Failure = null; Review = null; Prepared = null; inspectedSettings = null;
        reviewed.IsChecked = false; choices.Clear(); paints.Children.Clear();
        beforeImage.Source = afterImage.Source = null; details.Text = ""; rendered = -1;
        UpdateActions();
        try
        {
            if (sourceProfile is null || destinationProfile is null || profileAcknowledgement.IsChecked != true)
                throw new LayoutException("Choose both profiles and confirm the source colour assumption before inspecting.");
            source = capture();
            // PageRange.Parse yields zero-based indexes, which are stored as one-based page
            // numbers; for example index 0 becomes page 1, and RenderAsync subtracts 1 again.
            request = new(PageRange.Parse(PageRangeInput.Text, source.Pages.Count, false).Select(n => n + 1).ToArray(), sourceProfile, destinationProfile, (IccRenderingIntent)intent.SelectedValue);
            // Taken before the await, so edits made during inspection leave inspectedSettings
            // mismatched and the review stale.
            string settings = SettingsIdentity();
            status.Text = "Inspecting supported paints and calculating the chosen ICC transform…";
            Review = await IccVectorConversion.InspectAsync(source, request, cancellation.Token);
            // Returning here still runs finally, which completes a deferred close.
            if (closing) return;
            inspectedSettings = settings;
            foreach (var paint in Review.Paints)
            {
                var check = new CheckBox { Tag = paint.PaintId, Margin = new Thickness(0, 5, 0, 5), ToolTip = paint.Explanation,
                    Content = new TextBlock { Text = $"Page {paint.Page} · {(paint.Text ? "text" : "path")} · {paint.Location}\n{Change(paint.Fill)}\n{Change(paint.Stroke)}", TextWrapping = TextWrapping.Wrap } };
                // Any toggle drops the prepared conversion, so Apply never runs on a selection
                // that differs from the preview.
                check.Checked += (_, _) => ChangedSelection(); check.Unchecked += (_, _) => ChangedSelection();
                choices.Add(check); paints.Children.Add(check);
            }
            details.Text = Review.SourceProfile.Description + "\n→ " + Review.DestinationProfile.Description + "\n" + Review.Engine.Name + " · " + Review.Engine.NativeLibraryVersion + "\n\n"
                + string.Join("\n\n", Review.Findings.Select(f => (f.BlocksPage ? "PAGE HELD" : "INFORMATION") + $" · page {f.Page}\n{f.Message}")) + "\n\n" + Review.Scope;
            // Resets the navigator to the inspected page count without triggering PageChanged;
            // index 0 is the first page of the range.
            syncing = true; Navigator.SetRange(request.Pages.Length, 1); desired = 0; syncing = false;
            LastRender = RenderAsync(); await LastRender;
            if (Failure is null) status.Text = $"{Review.Paints.Length} eligible paint(s) · {Review.HeldPages.Length} held page(s). Select the paints to convert, then preview. No job change has been made.";
        }
        catch (OperationCanceledException) when (closing) { }
        catch (Exception exception) { Failure = exception.Message; Review = null; Prepared = null; status.Text = "Colour inspection could not finish: " + exception.Message; }
        finally { busy = false; UpdateActions(); FinishClose(); }
    }
    internal async Task PrepareAsync()
    {
        if (busy || rendering || closing) return;
        busy = true; Failure = null; reviewed.IsChecked = false; Prepared = null; UpdateActions();
        try
        {
            if (!CurrentReview() || source is null || request is null || Review is null || profileAcknowledgement.IsChecked != true)
                throw new LayoutException("The source, profiles or page selection changed. Confirm the profile assumption and inspect again.");
            string[] ids = SelectedIds();
            if (ids.Length == 0) throw new LayoutException("Select at least one eligible paint. An empty selection never means all paints.");
            status.Text = "Preparing the exact selected colour changes in a separate PDF…";
            // Passes the review fingerprint so the preparation is tied to the exact inspection
            // that listed these paint ids.
            Prepared = await IccVectorConversion.PrepareAsync(source, request, Review.ReviewFingerprint, ids, cancellation.Token);
            if (closing) return;
            // Forces the current page to be redrawn so the after preview shows the newly prepared
            // job.
            rendered = -1;
            LastRender = RenderAsync(); await LastRender;
            if (Failure is null) status.Text = $"{Prepared.ChangedPaints} selected paint(s) converted in this preview. Review both PDFs and the remaining holds, acknowledge, then Apply.";
        }
        catch (OperationCanceledException) when (closing) { }
        catch (Exception exception) { Failure = exception.Message; Prepared = null; status.Text = "Conversion preview could not finish: " + exception.Message; }
        finally { busy = false; UpdateActions(); FinishClose(); }
    }
    /// <summary>
    /// Runs a single draw loop at a time until the shown index catches up with desired. For
    /// example, if the user moves from index 0 to 2 while 0 is drawing, target is 0 and desired is
    /// 2, so the result is discarded and index 2 is drawn next.
    /// </summary>
    async Task RenderAsync()
    {
        if (rendering || source is null || request is null || closing) return; rendering = true; UpdateActions();
        try
        {
            while (!closing && rendered != desired)
            {
                int target = desired; int page = request.Pages[target] - 1;
                // Snapshot of the prepared job for this pass; a null value leaves the after
                // preview empty.
                PdfJob? candidate = Prepared?.Job;
                var before = await host.ToolBitmapAsync(source, page, 750u); if (closing) return;
                var after = candidate is null ? null : await host.ToolBitmapAsync(candidate, page, 750u); if (closing) return;
                if (desired != target) continue;
                beforeImage.Source = before; afterImage.Source = after;
                var size = source.Pages[page].Size(BoxKind.Crop, 0);
                beforeSize.Text = $"Page {page + 1} · {size.widthMillimeters:0.###} × {size.heightMillimeters:0.###} mm\nCaptured original";
                if (candidate is null) afterSize.Text = "Select paints and prepare their conversion.";
                else { var prepared = candidate.Pages[page].Size(BoxKind.Crop, 0); afterSize.Text = $"Page {page + 1} · {prepared.widthMillimeters:0.###} × {prepared.heightMillimeters:0.###} mm\nExact prepared PDF · {candidate.Sha256[..16]}…"; }
                rendered = target; DisplayedPage = page + 1;
            }
        }
        catch (Exception exception) { Failure = exception.Message; status.Text = "PDF preview failed: " + exception.Message + " Apply is held; inspect again to retry."; }
        finally { rendering = false; UpdateActions(); FinishClose(); }
    }
    /// <summary>
    /// Repeats the UpdateActions checks because it can be called directly, and throws rather than
    /// returning so the caller sees the reason.
    /// </summary>
    internal async Task ApplyAsync()
    {
        if (busy || rendering || closing || !CurrentReview() || Prepared is null || Failure is not null || !HasPreviews)
            throw new LayoutException("Prepare both previews for the current source, profiles, pages and selected paints before applying.");
        if (reviewed.IsChecked != true || profileAcknowledgement.IsChecked != true)
            throw new LayoutException("Confirm the source profile assumption and acknowledge the actual conversion preview first.");
        if (!SelectedIds().SequenceEqual(Prepared.SelectedPaintIds.Order(StringComparer.Ordinal)))
            throw new LayoutException("The paint selection changed. Prepare and review the new selection first.");
        busy = true; UpdateActions();
        try
        {
            // A fresh capture is converted, and the prepared fingerprint is passed so the
            // conversion applied is the one that was reviewed.
            PdfJob current = capture();
            PdfJob result = IccVectorConversion.Apply(current, Prepared, Prepared.PreparedFingerprint);
            // If commit throws, Prepared and the acknowledgement stay set and the exception
            // reaches ApplyClicked; Failure is not set.
            await commit(current, result, Prepared);
            Prepared = null; reviewed.IsChecked = false;
            status.Text = "Reviewed ICC conversion applied as one Undo step. Run Check before print and review a production proof. Unselected and held artwork remains unchanged.";
        }
        finally { busy = false; UpdateActions(); FinishClose(); }
    }
    /// <summary>
    /// The first close request cancels work; while work is in flight the close is refused, and
    /// FinishClose closes the window later.
    /// </summary>
    void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (allowClose) return;
        closing = true; cancellation.Cancel();
        if (busy || rendering) { e.Cancel = true; status.Text = "Cancelling the colour helper and draining the active PDF preview…"; return; }
        allowClose = true;
    }
    /// <summary>
    /// Called from every finally block; Close is queued through the dispatcher rather than called
    /// from inside the finishing handler.
    /// </summary>
    void FinishClose()
    {
        if (closing && !busy && !rendering && !allowClose)
        { allowClose = true; Dispatcher.BeginInvoke(Close); }
    }
    void AddProfileChooser(string title, TextBlock label, bool rgb, int column, Grid profileGrid)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        Grid.SetColumn(panel, column);
        profileGrid.Children.Add(panel);
        var choose = new Button
        {
            Content = title,
            ToolTip = rgb ? "Capture an ICC/ICM file that describes these DeviceRGB values. RenraVik cannot infer their intended colour profile." : "Capture the printer's CMYK output ICC/ICM profile. The resulting selected paints embed this exact destination profile."
        };
        choose.Click += (_, _) =>
        {
            // Reports errors such as a profile outside the size limit in the status line instead
            // of letting them escape the click handler.
            try { ChooseProfile(rgb); }
            catch (Exception exception) { status.Text = exception.Message; }
        };
        panel.Children.Add(choose);
        panel.Children.Add(label);
    }
    void CloseClicked(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Each assignment fires the checkbox handlers, so selecting all runs ChangedSelection once per
    /// changed paint.
    /// </summary>
    void AddSelectionButton(string caption, bool selected, WrapPanel select)
    {
        var button = new Button
        {
            Content = caption,
            ToolTip = selected ? "Deliberately select all eligible paints in this inspection. Held pages are not selected." : "Remove every draft paint selection."
        };
        button.Click += (_, _) =>
        {
            // Ignored during work because changing the selection mid-prepare would make the result
            // mismatch.
            if (busy || rendering) return;
            foreach (var choice in choices) choice.IsChecked = selected;
        };
        select.Children.Add(button);
    }
    /// <summary>
    /// Title is docked to the top and the size label to the bottom before the zoom is added, so the
    /// zoom fills the remaining space as the last child.
    /// </summary>
    static PreviewZoom AddPreview(string heading, Image image, TextBlock size, int column, Grid body)
    {
        var panel = new DockPanel { Margin = new Thickness(5) };
        Grid.SetColumn(panel, column);
        body.Children.Add(panel);
        var title = new TextBlock { Text = heading, FontWeight = FontWeights.SemiBold };
        DockPanel.SetDock(title, Dock.Top);
        panel.Children.Add(title);
        DockPanel.SetDock(size, Dock.Bottom);
        panel.Children.Add(size);
        var zoom = new PreviewZoom(image);
        panel.Children.Add(zoom);
        return zoom;
    }
    /// <summary>
    /// Errors are caught inside InspectAsync, so the stored task records completion rather than
    /// faulting.
    /// </summary>
    void InspectClicked(object sender, RoutedEventArgs e) => Ready = InspectAsync();
    void PrepareClicked(object sender, RoutedEventArgs e) => Ready = PrepareAsync();
    /// <summary>
    /// Catches everything because an exception escaping an async void handler would not be observed
    /// by any caller.
    /// </summary>
    async void ApplyClicked(object sender, RoutedEventArgs e)
    {
        try { await ApplyAsync(); }
        catch (Exception exception) { status.Text = exception.Message; UpdateActions(); }
    }
    void PageRangeChanged(object sender, TextChangedEventArgs e) => ChangedSettings();
    void IntentChanged(object sender, SelectionChangedEventArgs e) => ChangedSettings();
    void ProfileAcknowledged(object sender, RoutedEventArgs e) => UpdateActions();
    /// <summary>
    /// Without the profile assumption the preview acknowledgement is meaningless, so it is cleared
    /// too.
    /// </summary>
    void ProfileAcknowledgementCleared(object sender, RoutedEventArgs e)
    {
        reviewed.IsChecked = false; UpdateActions();
    }
    void ReviewChecked(object sender, RoutedEventArgs e) => UpdateActions();
    void ReviewUnchecked(object sender, RoutedEventArgs e) => UpdateActions();
    /// <summary>
    /// Navigator values are one-based; during busy the stage runs its own render, and a render
    /// already running picks up the new desired index.
    /// </summary>
    void PageChanged(int value)
    {
        if (syncing || busy || closing || request is null) return;
        desired = Navigator.Value - 1;
        if (!rendering) LastRender = RenderAsync();
    }

    /// <summary>
    /// Hashes again to show the first 16 hex characters, independent of the stored identity hashes.
    /// </summary>
    internal static string Describe(CapturedIccProfile? p) => p is null
        ? "No profile selected." : $"{p.Name} · {p.Bytes.Length:N0} bytes · SHA-256 {Convert.ToHexString(SHA256.HashData(p.Bytes))[..16]}…";
    /// <summary>
    /// CMYK components are shown as percentages, for example 0.25 becomes 25%; RGB values are shown
    /// to at most three decimals.
    /// </summary>
    internal static string Change(IccColourChange? value) => value is null ? "" : "RGB " + string.Join(", ", value.Rgb.Select(x => x.ToString("0.###"))) + " → CMYK " + string.Join(", ", value.Cmyk.Select(x => (x * 100).ToString("0.#") + "%"));
}
