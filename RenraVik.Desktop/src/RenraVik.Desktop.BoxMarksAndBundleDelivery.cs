/*
 * Provides three pieces of desktop UI. BoxMarksWindow turns BoxMarkSettings into a grid with one
 * row per mark boundary, then reads the rows back into new settings and validates them before
 * closing. BundleDeliveryWindow holds the printer and proof properties and credentials in fields,
 * and opens QueueDeliveryWindow to edit each recipient PDF. It refreshes its summary text after
 * every change and tells the user whether the serialized options actually changed. BundleSession
 * pairs a queue with its profile and returns either a live record snapshot or the last stored
 * records, depending on its Running flag.
 */
using RenraVik.Core;
using RenraVik.BundleQueue;
using RenraVik.Pdf;
using RenraVik.Workflow;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RenraVik.App;

/// <summary>
/// Dialog for choosing box marks. A true DialogResult with a null Result means the caller should go
/// back to placement marks.
/// </summary>
internal sealed class BoxMarksWindow : Window, IContextualFix
{
    /// <summary>
    /// One tuple per boundary: preview check, print check, then length, offset and weight boxes. It
    /// is filled once per enum value in the constructor, so Read yields at most one set per
    /// boundary.
    /// </summary>
    private readonly Dictionary<MarkBoundary, (CheckBox P, CheckBox T, TextBox L, TextBox O, TextBox W)> rows = [];
    private readonly ComboBox primary;
    private readonly ComboBox position;
    private readonly CheckBox labels;
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };
    /// <summary>
    /// Set by either accept button. It stays null on Cancel or on restore, so callers need
    /// DialogResult to tell those two cases apart.
    /// </summary>
    internal BoxMarkSettings? Result { get; private set; }

    internal BoxMarksWindow(Window owner, BoxMarkSettings? original)
    {
        Owner = owner;
        Title = "PDF box marks · independent of placement";
        Width = 850; Height = 670; MinWidth = 760; MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = Brushes.White;
        // A null original falls back to default settings, so every control still gets an initial
        // value.
        var source = original ?? new();
        var scroll = new DockPanel { Margin = new(18) }; Content = scroll;
        var actions = new StackPanel { }; DockPanel.SetDock(actions, Dock.Bottom); scroll.Children.Add(actions);
        actions.Children.Add(status);
        var buttons = new WrapPanel(); actions.Children.Add(buttons);
        // Result is assigned before Validate runs. If reading or validation throws, the dialog
        // stays open and the exception message appears in the status line.
        GangUi.Button(buttons, "Use these marks", () => { try { Result = Read(); BoxMarks.Validate(Result); DialogResult = true; } catch (Exception ex) { status.Text = ex.Message; } });
        GangUi.Button(buttons, "Restore placement marks", () => { Result = null; DialogResult = true; });
        GangUi.Button(buttons, "Cancel", Close);
        var form = new StackPanel(); scroll.Children.Add(GangUi.Scroll(form));
        form.Children.Add(new TextBlock { Text = "PDF box marks", FontSize = 25, FontWeight = FontWeights.SemiBold });
        form.Children.Add(new TextBlock { Text = "Choose cutting and reference marks without changing placement, clipping or artwork size. Primary marks are solid; reference marks are dashed. Preview-only marks do not print or export. Coincident strokes are merged, with the primary style taking precedence.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 8) });
        // The selected index comes from the enum value, and Read casts SelectedIndex back to the
        // enum. The list order must therefore follow the enum's numeric order, starting at zero.
        primary = GangUi.Choice(form, "Primary cutting boundary", Enum.GetNames<MarkBoundary>(), (int)source.Primary);
        // Index 0 is sheet margins and index 1 is item corners, both cast directly to and from
        // MarkPosition.
        position = GangUi.Choice(form, "Mark location", ["Sheet margins · project each item's boundaries", "Each item’s corners · needs clear space around artwork"], (int)source.Position);
        labels = GangUi.Check(form, "Print boundary legend in top margin (10 mm clearance)", source.Labels);
        // The header row is built by Row, so it gets the same six column widths as the data rows
        // below it.
        var grid = Row(form);
        foreach (var (head, col) in new[] { ("Boundary", 0), ("Preview", 1), ("Print/export", 2), ("Length · mm", 3), ("Offset · mm", 4), ("Weight · pt", 5) })
        { var block = new TextBlock { Text = head }; Grid.SetColumn(block, col); grid.Children.Add(block); }
        foreach (MarkBoundary kind in Enum.GetValues<MarkBoundary>())
        {
            var row = Row(form); row.Children.Add(new TextBlock { Text = kind.ToString(), VerticalAlignment = VerticalAlignment.Center });
            // A boundary with no saved set gets a disabled default: no preview, no print, 2 mm
            // length, 1 mm offset and 0.35 pt weight.
            var m = source.Sets.FirstOrDefault(x => x.Box == kind) ?? new(kind, false, false, 2, 1, 0.35);
            var p = GangUi.Check(row, "", m.Preview); Grid.SetColumn(p, 1); p.ToolTip = "Preview " + kind;
            var t = GangUi.Check(row, "", m.Print); Grid.SetColumn(t, 2); t.ToolTip = "Print/export " + kind;
            // Columns 0 to 2 hold the name and the two check boxes, so the numeric boxes start at
            // column 3.
            int column = 3;
            // The tooltip joins the boundary name and the column label, which tells apart
            // otherwise identical boxes.
            TextBox text(string label, double value) => new() { Text = GangUi.N(value), Margin = new(0, 0, 8, 0), ToolTip = kind + " " + label };
            var l = text("Length · mm", m.Length); Grid.SetColumn(l, column++); row.Children.Add(l);
            var o = text("Offset · mm", m.Offset); Grid.SetColumn(o, column++); row.Children.Add(o);
            var w = text("Weight · pt", m.Weight); Grid.SetColumn(w, column); row.Children.Add(w);
            rows[kind] = (p, t, l, o, w);
        }
        form.Children.Add(new TextBlock { Text = "Absent boxes use the PDF default boundary and are identified in layout warnings. Bleed/Art/Media reference marks are not automatically finishing cuts. Placement marks preserve complete folded units. Individual panel box marks can cross intended folds: use them only for a deliberate process.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 0) });
    }

    /// <summary>
    /// Builds fresh settings from the controls. Rows with neither Preview nor Print ticked are
    /// dropped, so numbers typed into a disabled row are discarded. Any exception from
    /// GangUi.Number reaches the caller.
    /// </summary>
    internal BoxMarkSettings Read() => new()
    {
        Primary = (MarkBoundary)primary.SelectedIndex, Position = (MarkPosition)position.SelectedIndex, Labels = labels.IsChecked == true,
        Sets = rows.Select(x => new BoxMarkSet(x.Key, x.Value.P.IsChecked == true, x.Value.T.IsChecked == true,
            GangUi.Number(x.Value.L), GangUi.Number(x.Value.O), GangUi.Number(x.Value.W))).Where(x => x.Preview || x.Print).ToArray()
    };

    /// <summary>
    /// Offers a single contextual fix that only selects sheet-margin marks and updates the status
    /// line. It neither applies nor closes the dialog, so it returns a completed task.
    /// </summary>
    public IReadOnlyList<ContextFix> Fixes() =>
        [new("Use sheet-margin marks", "Move marks away from individual artwork. The main layout check will show if larger sheet margins are also required.",
            () => { position.SelectedIndex = 0; status.Text = "Sheet-margin marks selected. Apply to check the current layout."; return Task.CompletedTask; })];

    /// <summary>
    /// Adds a grid with six fixed column widths to the form and returns it, so headers and rows
    /// line up.
    /// </summary>
    private static Grid Row(StackPanel form)
    {
        var grid = new Grid { Margin = new(0, 8, 0, 0) };
        foreach (var width in new[] { 110.0, 80, 110, 125, 125, 110 }) grid.ColumnDefinitions.Add(new() { Width = new(width) });
        form.Children.Add(grid); return grid;
    }

}

/// <summary>
/// Dialog that builds WorkflowDeliveryOptions for a printer PDF and an optional customer proof.
/// Each recipient keeps its own properties and credential.
/// </summary>
internal sealed class BundleDeliveryWindow : Window
{
    private readonly TextBlock printerSummary = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock proofSummary = new() { TextWrapping = TextWrapping.Wrap };
    internal readonly CheckBox AddProof = new() { Content = "Add a customer screen proof to each completed job" };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick };
    private OutputProperties? printerProperties;
    private string? printerCredential;
    private OutputProperties? proofProperties;
    private string? proofCredential;
    /// <summary>
    /// The proof options are kept even while AddProof is unticked, so ticking it again brings back
    /// the last configured proof.
    /// </summary>
    private ProofOptions proof = new(72, 30, true, true);
    internal WorkflowDeliveryOptions? Result { get; private set; }

    internal BundleDeliveryWindow(Window owner, WorkflowDeliveryOptions? initial)
    {
        Owner = owner;
        Title = "Grouped delivery · printer PDF and customer proof";
        Width = 800; Height = 780; MinHeight = 540;
        Background = Brushes.White;
        // Copies the initial options into the fields. AddProof starts ticked only when the initial
        // options included a customer proof.
        printerProperties = initial?.PrinterProperties; printerCredential = initial?.PrinterCredentialId;
        proofProperties = initial?.ProofProperties; proofCredential = initial?.ProofCredentialId;
        proof = initial?.CustomerProof ?? new(72, 30, true, true);
        AddProof.IsChecked = initial?.CustomerProof is not null;
        AddProof.ToolTip = "Prepare a separate low-resolution customer-proof.pdf for every successful grouped job. The printer.pdf remains the production file.";

        var root = new DockPanel { Margin = new(22), Background = Brushes.White };
        Content = root;
        var actions = new StackPanel { }; DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
        actions.Children.Add(status);
        var body = new StackPanel { }; root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        Heading("Choose the PDFs this workflow prepares", body); Paragraph("Every successful grouped job keeps its production forms, checks, costs, operator instructions and complete repeat package. You can add a separate customer proof and choose password protection for each recipient PDF.", body);
        Heading("1 · Printer PDF", body); body.Children.Add(printerSummary);
        Choose("Printer properties and security…", () =>
        {
            // Opens the shared delivery dialog with no screen proof and the current printer
            // credential. Cancelling leaves both fields unchanged.
            var dialog = new QueueDeliveryWindow(this, new(null, printerCredential), printerProperties, QueueDeliveryPurpose.PrinterOnly);
            if (dialog.ShowDialog() != true) return;
            printerProperties = dialog.Properties; printerCredential = dialog.Result?.CredentialId;
        }, body);
        // Clears both printer choices. If the proof is also off, ReadOptions then returns null.
        Choose("Reset printer properties and security", () => { printerProperties = null; printerCredential = null; }, body);

        Heading("2 · Customer screen proof", body); body.Children.Add(AddProof); body.Children.Add(proofSummary);
        Choose("Proof appearance, properties and security…", () =>
        {
            var dialog = new QueueDeliveryWindow(this, new(proof, proofCredential), proofProperties, QueueDeliveryPurpose.AdditionalProof);
            // The proof fields change only when the dialog is accepted and actually returns a
            // screen proof.
            if (dialog.ShowDialog() != true || dialog.Result?.ScreenProof is not { } selected) return;
            proof = selected; proofProperties = dialog.Properties; proofCredential = dialog.Result.CredentialId;
            // Ticking AddProof raises Checked, which calls Describe as well.
            AddProof.IsChecked = true;
        }, body);
        Paragraph("The additional customer-proof.pdf uses low-resolution artwork with repeated diagonal PROOF burned into its pixels. It is a newly generated review copy. It does not record customer approval or satisfy a required approval check.", body);
        Heading("Keep the production bundle private", body);
        Paragraph("The job folder and repeat package retain unencrypted original and working artwork, plus internal costs. Protecting printer.pdf or customer-proof.pdf does not protect that folder or its other files. Send only the recipient PDFs you deliberately select.", body);
        Paragraph("Passwords belong to the Windows account that runs the worker. Missing credentials or an unsuccessful proof hold the whole job without a completed delivery. Checks and costs use the production artwork before encryption and proof downsampling. The saved output record identifies the exact delivered files.", body);
        var save = new Button { Content = "Use grouped delivery settings" }; actions.Children.Add(save);
        save.ToolTip = "Return this draft to the grouped workflow. Save its profile and restart the watcher before it uses the changed settings.";
        // Result may be null when nothing was chosen. Validation errors stay in the window as
        // status text.
        save.Click += (_, _) => { try { Result = ReadOptions(); DialogResult = true; } catch (Exception ex) { status.Text = ex.Message; } };
        var cancel = new Button { Content = "Cancel" }; actions.Children.Add(cancel);
        cancel.Click += (_, _) => Close();
        cancel.ToolTip = "Close without changing the grouped workflow's delivery settings.";
        // Re-runs Describe on every toggle so the proof summary follows the checkbox.
        AddProof.Checked += (_, _) => Describe(); AddProof.Unchecked += (_, _) => Describe();
        Describe();
    }

    /// <summary>
    /// Returns null when the proof is off and no printer properties or credential are set. With the
    /// proof off, its fields are passed as null but kept in the window. Validate may throw.
    /// </summary>
    internal WorkflowDeliveryOptions? ReadOptions()
    {
        var includeProof = AddProof.IsChecked == true;
        if (!includeProof && printerProperties is null && printerCredential is null) return null;
        // Example: with the proof unticked and a printer credential set, the options carry that
        // credential plus three null proof values.
        var options = new WorkflowDeliveryOptions(printerProperties, printerCredential, includeProof ? proof : null, includeProof ? proofProperties : null, includeProof ? proofCredential : null);
        options.Validate(); return options;
    }

    private void Describe()
    {
        // Reports whether properties and a password credential are set, without showing credential
        // details.
        printerSummary.Text = "printer.pdf · production forms · " + (printerProperties is null ? "existing document properties" : "chosen document properties") + " · " + (printerCredential is null ? "no password protection" : "account-protected password settings");
        // The density format "0.#" shows 30 as "30" and 12.5 as "12.5".
        proofSummary.Text = AddProof.IsChecked != true
            ? "No additional proof selected. You can configure a proof here and enable it for the next saved profile."
            : $"customer-proof.pdf · {proof.Dpi} DPI maximum · {proof.Density:0.#}% watermark · {(proof.ReaderOrder ? "reading order" : "renravik order")} · {(proof.Cover ? "explanatory cover" : "no cover")} · {(proofCredential is null ? "no password protection" : "separate account-protected password settings")}";
    }

    private static void Paragraph(string text, StackPanel body) => body.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 16) });
    private static void Heading(string text, StackPanel body) => body.Children.Add(new TextBlock { Text = text, FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new(0, 12, 0, 6) });
    /// <summary>
    /// Adds a button that wraps an action with change detection. ReadOptions is serialized before
    /// and after, and the two JSON strings are compared. If ReadOptions throws beforehand, the
    /// action never runs and the message is shown instead.
    /// </summary>
    private void Choose(string caption, Action action, StackPanel body)
    {
        var button = new Button { Content = caption, ToolTip = caption }; body.Children.Add(button);
        button.Click += (_, _) => { try
        {
            var before = JsonSerializer.Serialize(ReadOptions());
            action(); Describe();
            status.Text = before == JsonSerializer.Serialize(ReadOptions()) ? "Delivery settings unchanged." : "Changes prepared. Use these settings, then save the grouped profile and restart its watcher.";
        } catch (Exception ex) { status.Text = ex.Message; } };
    }
}

/// <summary>
/// Tracks one watched queue for display. It is created in the running state with no stored records.
/// </summary>
internal sealed class BundleSession
{
    public BundleSession(RenraVik.BundleQueue.BundleQueue queue) { Queue = queue; Profile = queue.Profile; Running = true; LastRecords = Array.Empty<BundleQueueRecord>(); }
    internal RenraVik.BundleQueue.BundleQueue Queue { get; }
    internal BundleQueueProfile Profile { get; }
    internal bool Running { get; set; }
    internal IReadOnlyList<BundleQueueRecord> LastRecords { get; set; }
    /// <summary>
    /// While Running, every read takes a fresh snapshot. Once Running is false, it returns
    /// LastRecords, which stays empty unless assigned.
    /// </summary>
    internal IReadOnlyList<BundleQueueRecord> Records => Running ? Queue.Snapshot() : LastRecords;
    /// <summary>
    /// Label example: Running true with the queue stopped gives " · needs attention". Running false
    /// gives " · stopped" whatever the queue's state.
    /// </summary>
    public override string ToString() => Profile.Name + (Running ? Queue.IsRunning ? " · watching" : " · needs attention" : " · stopped");
}
