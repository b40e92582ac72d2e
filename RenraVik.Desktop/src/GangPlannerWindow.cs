/*
 * Order pool and Gang Run Planner: orders live in a GangOrderStore queue folder; GangPlanning
 * compares gang-run proposals for the entered sheet, the chosen proposal's first/last cycle proof
 * is reviewed, then released as a frozen job bag whose production kit is written beside the queue.
 */
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

/// <summary>
/// Plans gang runs from a queued order pool and turns a reviewed proposal into a released job bag.
/// Orders are read from a GangOrderStore folder; Compare plans turns the ready orders and the
/// entered sheet size and cycles into proposals, and the first is selected. Previewing a proposal
/// builds its first-and-last-cycle proof, and changing the proposal drops that proof and the review
/// tick again. Release needs the tick, passes whether a proof was shown, and writes the production
/// kit to a "kit" folder next to the store; released runs then collect unit outcomes and physical
/// stages through GangEntryDialog. Every button goes through Add, so failures end up in the status
/// line.
/// </summary>
internal sealed class GangPlannerWindow : Window
{
    readonly MainWindow host; readonly PdfJob? source; readonly GangProduct product;
    readonly DataGrid orders = new() { AutoGenerateColumns = false, IsReadOnly = true, MinHeight = 160 }, runs = new() { AutoGenerateColumns = false, IsReadOnly = true, MinHeight = 100 };
    readonly ListBox plans = new() { MinHeight = 120 };
    /// <summary>
    /// Default sheet is 450 × 320 mm; cycles 0 is labelled as automatic.
    /// </summary>
    readonly TextBox width = new() { Text = "450" }, height = new() { Text = "320" }, cycles = new() { Text = "0" }, who = new(), note = new();
    readonly CheckBox reviewed = new() { Content = "I checked the PDF proof, backs, stock/feed and number samples" };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    /// <summary>
    /// Proof document of the current proposal, set only after its preview window reports ready.
    /// </summary>
    PdfJob? proof;

    internal GangOrderStore Store { get; }
    internal bool HasProof => proof != null;
    internal GangRun? SelectedRun { get; private set; }

    internal GangPlannerWindow(MainWindow host, PdfJob? source, GangProduct product, string? storeFolder = null)
    {
        this.host = host; this.source = source; this.product = product;
        // Without an explicit folder, the queue lives in GangQueue under the product data root.
        Store = new GangOrderStore(storeFolder ?? Path.Combine(ProductContext.DataRoot, "GangQueue"));
        Owner = host; Title = "Order pool & Gang Run Planner"; Width = 1200; Height = 820; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(12) }; Content = root;
        var bar = new WrapPanel(); DockPanel.SetDock(bar, Dock.Top); root.Children.Add(bar);
        // The editor is modal, so the pool is re-read only after it closes.
        Add(bar, "Orders…", () => { new GangOrderEditor(this, Store, product, source).ShowDialog(); Refresh(); });
        foreach (var (label, box) in new[] { ("Sheet width mm", width), ("Height mm", height), ("Cycles (0 = auto)", cycles) })
        { bar.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) }); box.MinWidth = 50; bar.Children.Add(box); }
        // Invalid sheet or cycle text makes Settings throw, which Add's handler shows as status.
        Add(bar, "Compare plans", () => SetPlans(GangPlanning.Compare(Store.Read(), Settings())));
        // The preview starts and the click returns without waiting for the proof.
        Add(bar, "Preview proof", () => _ = Preview());
        Add(bar, "Cutting / finishing guide", () => _ = Show(PdfJob.FromBytes(GangCuttingDocument.Create(Selected()), "cutting-finishing.pdf"), "Cutting / finishing guide · front-view coordinates"));
        var release = new WrapPanel(); DockPanel.SetDock(release, Dock.Bottom); root.Children.Add(release);
        release.Children.Add(reviewed);
        foreach (var (label, box) in new[] { ("Operator", who), ("Release note", note) })
        { release.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) }); box.MinWidth = 160; release.Children.Add(box); }
        Add(release, "Release reviewed job bag", () => { if (reviewed.IsChecked != true) throw new LayoutException("Confirm the proof review first."); ReleaseReviewed(who.Text, note.Text); });
        // A released job bag's good/void unit ranges and physical stages are recorded through GangEntryDialog (its first unit is 1-based).
        Add(release, "Record units…", () => { var run = SelectedRun ?? throw new LayoutException("Select a released run first."); var entry = new GangEntryDialog(this, "Record units in job bag", run.Plan.Allocations.Select(a => a.OrderId).ToArray(), false); if (entry.ShowDialog() == true) { SelectedRun = Store.RecordOutcome(run.Plan.Id, (string)entry.Order.SelectedItem, GangUi.Int(entry.First) - 1, GangUi.Int(entry.Count), entry.Kind.SelectedIndex == 0, entry.Operator.Text, entry.Reason.Text, entry.Confirmed.IsChecked == true); Refresh(); } });
        // The stage list passes no orders, and the chosen kind text is parsed as a GangStage name.
        Add(release, "Record stage…", () => { var run = SelectedRun ?? throw new LayoutException("Select a released run first."); var entry = new GangEntryDialog(this, "Record physical stage", [], true); if (entry.ShowDialog() == true) { SelectedRun = Store.Stage(run.Plan.Id, Enum.Parse<GangStage>((string)entry.Kind.SelectedItem), entry.Operator.Text, entry.Reason.Text); Refresh(); } });
        DockPanel.SetDock(status, Dock.Bottom); root.Children.Add(status);
        var panes = new Grid(); panes.ColumnDefinitions.Add(new()); panes.ColumnDefinitions.Add(new()); root.Children.Add(panes);
        var left = new StackPanel(); var right = new StackPanel { Margin = new Thickness(12, 0, 0, 0) }; Grid.SetColumn(right, 1); panes.Children.Add(left); panes.Children.Add(right);
        left.Children.Add(new TextBlock { Text = "Order pool", FontWeight = FontWeights.SemiBold }); left.Children.Add(orders);
        left.Children.Add(new TextBlock { Text = "Released runs", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) }); left.Children.Add(runs);
        right.Children.Add(new TextBlock { Text = "Proposals", FontWeight = FontWeights.SemiBold }); right.Children.Add(plans);
        // Bindings use property names of the anonymous rows that Refresh builds.
        foreach (var (header, path) in new[] { ("Reference", "Reference"), ("Customer", "Customer"), ("Product", "Product"), ("Quantity", "Quantity"), ("Ready", "Ready"), ("Fulfilled", "Fulfilled") })
            orders.Columns.Add(new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(path) });
        foreach (var (header, path) in new[] { ("Job bag", "Plan.Id"), ("Released", "Released"), ("Operator", "Operator"), ("Stage", "Stage") })
            runs.Columns.Add(new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(path) });
        // Any proposal change, including the automatic first selection in SetPlans, clears the
        // proof and the review tick.
        plans.SelectionChanged += (_, _) => { proof = null; reviewed.IsChecked = false; };
        // A null selection, such as after the run list is reloaded, keeps the previously selected
        // run.
        runs.SelectionChanged += (_, _) => SelectedRun = runs.SelectedItem as GangRun ?? SelectedRun;
        Refresh();
    }

    void Add(Panel panel, string text, Action action)
    {
        var button = new Button { Content = text, MinHeight = 30, Margin = new Thickness(6, 0, 0, 6), Padding = new Thickness(8, 2, 8, 2) };
        button.Click += (_, _) => { try { action(); } catch (Exception ex) { status.Text = ex.Message; } };
        panel.Children.Add(button);
    }

    GangRunSettings Settings() => new() { Width = double.Parse(width.Text), Height = double.Parse(height.Text), Cycles = int.Parse(cycles.Text) };

    GangProposal Selected() => plans.SelectedItem as GangProposal ?? throw new LayoutException("Compare plans and choose a proposal first.");

    internal void Refresh()
    {
        var pool = Store.Read();
        // Fulfilled is the order's accepted good units across released runs, as the pool records them.
        orders.ItemsSource = pool.Orders.Select(o => new { o.Reference, o.Customer, o.Product, o.Quantity, o.Ready, Fulfilled = GangPlanning.Accepted(pool, o.Id) }).ToArray(); runs.ItemsSource = pool.Runs;
        status.Text = $"{pool.Orders.Length} orders · {pool.Orders.Count(o => o.Ready)} ready · {pool.Runs.Length} released runs";
    }

    internal void SetPlans(GangProposal[] proposals)
    {
        plans.ItemsSource = proposals; plans.DisplayMemberPath = nameof(GangProposal.Id);
        plans.SelectedIndex = proposals.Length == 0 ? -1 : 0;
        // On success the status shows every proposal's description, separated by blank lines.
        status.Text = proposals.Length == 0 ? "No proposal fits the ready orders on this sheet." : string.Join("\n\n", proposals.Select(GangOutput.Describe));
    }

    async Task Show(PdfJob document, string title) { var preview = new SharedPdfPreview(host, this, document, title); preview.Show(); await preview.Ready; }

    internal async Task Preview()
    {
        var plan = Selected();
        // The proof is built on the thread pool from the store and the selected proposal.
        var first = await Task.Run(() => GangOutput.Proof(Store, plan));
        await Show(first, "Gang run · first and last cycles");
        // Assigned only after Show completes, so a failed build or preview leaves HasProof false.
        proof = first;
    }

    internal void ReleaseReviewed(string operatorName, string releaseNote)
    {
        var plan = Selected();
        // HasProof tells the store whether a proof of this proposal was opened before release.
        var run = Store.Release(plan, operatorName, releaseNote, HasProof, false);
        // The kit folder is a sibling of the store root: a store at …/GangQueue writes to …/kit.
        GangOutput.Export(Store, run, Path.Combine(Path.GetDirectoryName(Store.Root)!, "kit"));
        SelectedRun = run; Refresh();
        status.Text = "Released job bag " + run.Plan.Id + "; production kit written beside the queue.";
    }
}
