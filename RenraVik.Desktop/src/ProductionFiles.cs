/*
 * Keeps saved libraries and a production event history as JSON files under one root folder, and
 * provides the window where an operator reviews a prepared output and records the release
 * decision. Library saves go through a lock file and a temp-file swap so a library is replaced
 * whole. Each event is a separate timestamp-named file, which lets History return the newest
 * entries by sorting file names. The release window computes its review once, keeps the confirm
 * button enabled only while the inputs are complete, and rechecks that the job is current before
 * recording.
 */
using RenraVik.Core;
using RenraVik.Pdf;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RenraVik.App;

/// <summary>
/// One history entry; SourceSha is empty when the event has no source job.
/// </summary>
internal record ProductionEvent(DateTime Utc, string Action, string JobNumber, string SourceSha, string Detail);
internal sealed class ProductionStore
{
    internal string Root { get; }
    /// <summary>
    /// An explicit root always wins; otherwise the root is chosen from the process arguments.
    /// </summary>
    internal ProductionStore(string? root = null)
    {
        var args = Environment.GetCommandLineArgs();
        int i = Array.FindIndex(args, a => a.StartsWith("--verify-", StringComparison.Ordinal));
        // With args [app, --verify-x, a, b], i is 1 and 4 > 3, so the root becomes
        // b/production-data; a --verify- flag without two following arguments falls back to the
        // product data folder.
        Root = root ?? (i >= 0 && args.Length > i + 2 ? Path.Combine(args[i + 2], "production-data") : Path.Combine(ProductContext.DataRoot, "production"));
    }
    internal T[] Read<T>(string library)
    {
        // A missing library reads as empty rather than as an error.
        var path = Path.Combine(Root, library + ".json"); if (!File.Exists(path)) return [];
        // Files over 16 MiB are refused before they are read into memory.
        if (new FileInfo(path).Length > 16 * 1024 * 1024) throw new LayoutException("The saved library is too large.");
        return JsonSerializer.Deserialize<T[]>(File.ReadAllText(path)) ?? [];
    }
    /// <summary>
    /// Replaces or adds the item by its name; the name function is applied to both the existing
    /// entries and the new item.
    /// </summary>
    internal void Save<T>(string library, T item, Func<T, string> name)
    {
        // FileShare.None means a second save of the same library, while this lock is held, fails
        // to open the lock instead of waiting.
        Directory.CreateDirectory(Root); using var mutex = new FileStream(Path.Combine(Root, library + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Every entry whose name matches case-insensitively is dropped and the new item is
        // appended, so saving "Booklet" over "booklet" leaves one entry, now at the end.
        var next = Read<T>(library).Where(i => !name(i).Equals(name(item), StringComparison.OrdinalIgnoreCase)).Append(item).ToArray();
        Write(Path.Combine(Root, library + ".json"), JsonSerializer.Serialize(next, Json));
    }
    internal static void Write(string path, string data)
    {
        // The GUID in the temp name keeps concurrent writers from sharing a temp file.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The move overwrites the target only after the full text is written; if writing or moving
        // fails, the finally block removes the leftover temp file.
        try { File.WriteAllText(temp, data); File.Move(temp, path, true); } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    internal void Event(string action, PdfJob? source, ProductionDetails details, string detail)
    {
        Directory.CreateDirectory(Root); var dir = Path.Combine(Root, "history"); Directory.CreateDirectory(dir);
        var item = new ProductionEvent(DateTime.UtcNow, action, details.JobNumber, source?.Sha256 ?? "", detail);
        // The name starts with a sortable UTC timestamp to ten-millionths of a second, and the
        // GUID keeps two events in the same tick from overwriting each other.
        Write(Path.Combine(dir, DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfffffff") + "-" + Guid.NewGuid().ToString("N") + ".json"), JsonSerializer.Serialize(item, Json));
    }
    internal ProductionEvent[] History()
    {
        string dir = Path.Combine(Root, "history"); if (!Directory.Exists(dir)) return [];
        // Newest files first; bounded and tolerant of individual corrupt log files.
        return Directory.EnumerateFiles(dir, "*.json").OrderDescending().Take(2000).Select(path =>
        {
            // Any read or parse failure becomes null, as does a file holding literal null; OfType
            // then drops them, so one bad file never hides the rest.
            try { return JsonSerializer.Deserialize<ProductionEvent>(File.ReadAllText(path)); }
            catch { return null; }
        }).OfType<ProductionEvent>().ToArray();
    }
    /// <summary>
    /// Shared by library saves and event files; both are written indented.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
internal sealed class ProductionReleaseWindow : Window
{
    /// <summary>
    /// Remains null unless a confirm succeeds; the caller reads it after the window closes.
    /// </summary>
    internal ProductionReleaseRecord? Result { get; private set; }
    internal ProductionReleaseReview Review { get; }
    internal readonly TextBox OperatorInput = new() { MinHeight = 30 };
    internal readonly TextBox ReferenceInput = new() { MinHeight = 55, TextWrapping = TextWrapping.Wrap };
    internal readonly CheckBox Acknowledgement = new() { Content = "I reviewed this exact output, the remaining findings and the approval evidence.", Margin = new Thickness(0, 10, 0, 8) };
    internal readonly Button ConfirmButton = new() { Content = "Release this exact file", MinHeight = 34, Padding = new Thickness(14, 6, 14, 6) };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4) };
    internal string Status => status.Text;
    internal ProductionReleaseWindow(Window owner, PdfJob source, LayoutSettings layout, ProductionDetails details, byte[] proof, PrinterDelivery prepared, byte[] output, ProductionReleaseMode mode, ReleaseDecisions decisions, Func<bool> stillCurrent)
    {
        Owner = owner; Title = "Production release · exact file review"; Width = 920; Height = 760; MinWidth = 740; MinHeight = 560;
        Background = Brushes.White; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The review is computed once here; later changes to the job are caught only by the
        // stillCurrent check on confirm.
        Review = ProductionRelease.Review(source, layout, details, proof, prepared, output, mode, decisions);
        var outer = new DockPanel { Margin = new Thickness(24), Background = Brushes.White };
        Content = outer;
        // The actions panel is docked to the bottom and added first, so the scroll viewer added
        // after it fills the remaining space.
        var actions = new StackPanel(); DockPanel.SetDock(actions, Dock.Bottom);
        outer.Children.Add(actions);
        actions.Children.Add(new TextBlock { Text = "Operator recording this release", Margin = new Thickness(0, 8, 0, 3) });
        actions.Children.Add(OperatorInput);
        actions.Children.Add(new TextBlock { Text = "Release reference / decision (order, email or operator note)", Margin = new Thickness(0, 8, 0, 3) });
        actions.Children.Add(ReferenceInput);
        actions.Children.Add(Acknowledgement);
        var row = new WrapPanel(); actions.Children.Add(row);
        row.Children.Add(ConfirmButton);
        var cancel = new Button { Content = "Cancel — return to export", Margin = new Thickness(8, 0, 0, 0), MinHeight = 34 };
        row.Children.Add(cancel); cancel.Click += (_, _) => Close();
        actions.Children.Add(status);
        var panel = new StackPanel();
        outer.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // Heading and findings background both follow CanRelease; each finding is marked HOLD when
        // it blocks and Review otherwise.
        panel.Children.Add(new TextBlock { Text = Review.CanRelease ? "Ready for your release decision" : "Release is held", FontSize = 25, FontWeight = FontWeights.SemiBold });
        var findings = new Border { Background = new SolidColorBrush(Review.CanRelease ? Color.FromRgb(229, 246, 239) : Color.FromRgb(255, 239, 216)), Padding = new Thickness(12), Margin = new Thickness(0, 12, 0, 12) };
        findings.Child = new TextBlock { Text = string.Join("\n\n", Review.Findings.Select(f => (f.Blocks ? "HOLD · " : "Review · ") + f.Message)), TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(findings);
        // The sheet size shows up to three decimals, and the approval line reads "none" when the
        // review has no recorded approval.
        panel.Children.Add(new TextBlock { Text = $"{mode} output · {prepared.Plan.Settings.SheetWidth:0.###} × {prepared.Plan.Settings.SheetHeight:0.###} mm\nRecorded approval: {(Review.Approval == null ? "none" : Review.Approval.ApprovedBy + " · " + Review.Approval.Reference)}\nWarnings accepted: {decisions.AllowWarnings}; unperformed checks accepted: {decisions.AllowNotChecked}", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "The exported PDF and its release record will be saved together under a new filename. The record identifies the exact final bytes, including selected properties/security. Checks describe the prepared PDF before those delivery settings. Review the export preview before proceeding. This records an operator's decision; it does not authenticate the customer, certify a press or send a print job.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) });
        var exact = new Expander { Header = "Exact file and review identifiers" };
        var sha = new TextBox { Text = $"Artwork: {Review.WorkingSha}\nLayout: {Review.LayoutSha}\nApproval proof: {Review.ApprovalProofSha ?? "none"}\nPrepared PDF: {Review.PreparedPdfSha}\nFinal delivery PDF: {Review.ActualOutputSha}\nPrepared checks: {Review.PreparedCheckReportSha}", IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true };
        exact.Content = sha; panel.Children.Add(exact);
        ConfirmButton.Click += (_, _) =>
        {
            try
            {
                // Checked first, so a job that changed during review never reaches Record.
                if (!stillCurrent()) throw new LayoutException("The artwork, layout, production details or proof changed during this review. Cancel, rebuild the export and review the current job. No file was released.");
                // Record may still throw; the handler then clears Result, shows the message in the
                // status line and keeps the window open.
                Result = ProductionRelease.Record(source, layout, details, proof, prepared, output, mode, OperatorInput.Text, ReferenceInput.Text, Acknowledgement.IsChecked == true, decisions);
                Close();
            }
            catch (Exception ex) { Result = null; status.Text = ex.Message; }
        };
        // Any edit to the name, the reference or the tick re-evaluates whether confirming is
        // allowed.
        OperatorInput.TextChanged += (_, _) => Update(); ReferenceInput.TextChanged += (_, _) => Update(); Acknowledgement.Checked += (_, _) => Update(); Acknowledgement.Unchecked += (_, _) => Update();
        // Whitespace-only names or references count as empty; a review that cannot release keeps
        // the button disabled whatever is typed.
        void Update() { ConfirmButton.IsEnabled = Review.CanRelease && Acknowledgement.IsChecked == true && !string.IsNullOrWhiteSpace(OperatorInput.Text) && !string.IsNullOrWhiteSpace(ReferenceInput.Text); }
        // Runs once at construction, so the button starts disabled until the fields are filled in
        // and the box is ticked.
        Update();
    }
}
