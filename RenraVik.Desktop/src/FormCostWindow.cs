/*
 * Per-form colour/mono charges: each output form of the current layout (ProductionMath.DescribeForms)
 * is previewed from the exact imposed PDF and classified by the operator, in bulk or one by one, or
 * from a reviewed colour inspection. Apply hands an artwork-bound FormColourMap to the host, only
 * while the artwork and layout are still the ones reviewed.
 */
using System.Windows.Media.Imaging;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

/// <summary>
/// Collects a colour-or-mono charge for every output form of the current imposition and hands it to
/// the host as a FormColourMap tied to the plan fingerprint and the artwork hash. The constructor
/// imposes the host's job with the current layout, describes its forms and builds one FormRow per
/// form, showing saved choices only when they match this plan and artwork. After loading, the
/// imposed PDF is exported once, and the navigator, grid and charge box all pick the current form,
/// which RenderAsync previews. Charges are changed by the combo box, the bulk buttons or a colour
/// inspection's suggestions, and Changed enables Apply only when every form is classified.
/// ApplyChoices checks again that the host's artwork and layout still match before passing the map
/// on and closing.
/// </summary>
internal sealed class FormCostWindow : Window
{
    /// <summary>
    /// One form as shown in the grid; Colour null means not yet classified, false mono and true
    /// colour, and Charge is computed from it.
    /// </summary>
    internal sealed class FormRow
    {
        public int Number { get; init; }
        public string Label { get; init; } = "";
        public string SourcePages { get; init; } = "";
        public int ImpressionsPerRun { get; init; }
        public bool? Colour { get; set; }
        public string Charge => Colour switch { true => "Colour", false => "Mono", _ => "Not classified" };
    }

    readonly MainWindow host; readonly Action<FormColourMap> apply;
    readonly PdfJob job; readonly LayoutSettings layout; readonly LayoutPlan plan; readonly FormColourPlan forms;
    readonly DataGrid grid = new() { AutoGenerateColumns = true, IsReadOnly = true, CanUserAddRows = false, MinWidth = 380 };
    readonly ComboBox charge = new() { ItemsSource = new[] { "Not classified", "Mono", "Colour" }, MinWidth = 140 };
    readonly Image image = new();
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) }, dimensions = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Completed by LoadAsync whether loading succeeds or fails; continuations run asynchronously,
    /// not inline on the completing thread.
    /// </summary>
    readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Exported imposed PDF whose page index number − 1 is previewed as form number; null until
    /// LoadAsync succeeds, so previews do nothing before then.
    /// </summary>
    PdfJob? output;
    /// <summary>
    /// Set while SyncCharge changes the combo box and the grid selection, so their handlers do not
    /// treat that as an operator choice.
    /// </summary>
    bool syncing;

    internal FormRow[] Rows { get; }
    internal Task Ready => ready.Task;
    /// <summary>
    /// The render started by the last SelectForm, kept so callers can await the preview.
    /// </summary>
    internal Task LastRender { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Set only after a bitmap for that form is actually shown.
    /// </summary>
    internal int RenderedForm { get; private set; }
    internal string Dimensions => dimensions.Text;
    internal bool HasPreview => image.Source != null;
    internal string? PreviewFailure { get; private set; }
    internal string Status => status.Text;
    internal PageNavigator Navigator { get; } = new();
    internal PreviewZoom Zoom { get; }
    /// <summary>
    /// Stays disabled until Changed finds every row classified.
    /// </summary>
    internal Button ApplyButton { get; } = new() { Content = "Apply reviewed form charges", MinHeight = 32, IsEnabled = false, Margin = new Thickness(6, 0, 0, 6), Padding = new Thickness(8, 2, 8, 2) };

    internal FormCostWindow(Window owner, MainWindow host, RunCosts costs, Action<FormColourMap> apply)
    {
        this.host = host; this.apply = apply;
        // The plan and the form list are computed once from the job and layout as they are when
        // the window opens; ApplyChoices compares the host's current state against them.
        job = host.RequireJob(); layout = host.CurrentLayout(); plan = Imposer.Create(job.Pages, layout); forms = ProductionMath.DescribeForms(plan, job.Sha256);
        // Saved choices are shown only for this exact arrangement and artwork; older or stale maps need fresh review.
        var saved = costs.FormColours is { } map && map.PlanFingerprint == forms.PlanFingerprint && string.Equals(map.ArtworkSha256, job.Sha256, StringComparison.OrdinalIgnoreCase) ? map.ColourFormNumbers : null;
        // With a matching saved map, forms listed in it become colour and all others mono; for
        // example, a map {2} over forms 1–3 gives mono, colour, mono. Without one, every row
        // starts unclassified.
        Rows = forms.Forms.Select(f => new FormRow { Number = f.FormNumber, Label = f.Label, SourcePages = string.Join(", ", f.SourcePageNumbers), ImpressionsPerRun = f.ImpressionsPerRun, Colour = saved == null ? null : saved.Contains(f.FormNumber) }).ToArray();
        Owner = owner; Title = "Per-form colour / mono charges"; Width = 1150; Height = 760; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Zoom = new PreviewZoom(image);
        var root = new DockPanel { Margin = new Thickness(12) }; Content = root;
        var bar = new WrapPanel(); DockPanel.SetDock(bar, Dock.Top); root.Children.Add(bar);
        bar.Children.Add(new TextBlock { Text = "Form", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) }); bar.Children.Add(Navigator); bar.Children.Add(charge);
        Add(bar, "All mono", () => SetAll(false)); Add(bar, "All colour", () => SetAll(true));
        // The inspection window reports back through the callback in CreateColourInspection.
        Add(bar, "Detect colour…", () => CreateColourInspection().Show());
        bar.Children.Add(ApplyButton); ApplyButton.Click += (_, _) => Guard(ApplyChoices);
        Add(bar, "Cancel", Close);
        var bottom = new StackPanel(); DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom); bottom.Children.Add(dimensions); bottom.Children.Add(status);
        DockPanel.SetDock(grid, Dock.Left); root.Children.Add(grid);
        root.Children.Add(Zoom);
        grid.ItemsSource = Rows;
        // The navigator is 1-based, so form n sits in Rows[n − 1] throughout.
        Navigator.SetRange(Rows.Length, 1);
        Navigator.Changed += SelectForm;
        // Grid clicks move to that form's number; selections made by SyncCharge are ignored
        // through `syncing`.
        grid.SelectionChanged += (_, _) => { if (!syncing && grid.SelectedItem is FormRow row) SelectForm(row.Number); };
        // Combo index 0 clears the classification, 1 sets mono and 2 sets colour, always on the
        // form the navigator points at.
        charge.SelectionChanged += (_, _) => { if (syncing || Rows.Length == 0) return; Rows[Navigator.Value - 1].Colour = charge.SelectedIndex switch { 1 => false, 2 => true, _ => null }; Changed("Draft changed. Apply to save these form charges."); };
        Loaded += async (_, _) => await LoadAsync();
    }

    void Add(Panel panel, string text, Action action)
    {
        var button = new Button { Content = text, MinHeight = 32, Margin = new Thickness(6, 0, 0, 6), Padding = new Thickness(8, 2, 8, 2) };
        button.Click += (_, _) => Guard(action);
        panel.Children.Add(button);
    }

    void Guard(Action action) { try { action(); } catch (Exception ex) { status.Text = ex.Message; } }

    async Task LoadAsync()
    {
        try
        {
            // The export runs on the thread pool and gives one PDF for every output form, and all
            // later previews read from it.
            output = PdfJob.FromBytes(await Task.Run(() => job.Export(plan)), "exact-form-review.pdf");
            // The first preview is awaited, so the opening message replaces any earlier status
            // only after form 1 has rendered or failed.
            SelectForm(1); await LastRender;
            Changed(Rows.All(r => !r.Colour.HasValue) ? "Classify every form as colour or mono, then apply. Nothing is saved until then." : "Saved form charges for this exact artwork are shown.");
        }
        catch (Exception ex) { PreviewFailure = ex.Message; status.Text = "The exact output forms could not be prepared: " + ex.Message; }
        finally { ready.TrySetResult(); }
    }

    /// <summary>
    /// Charge has no change notification, so the grid is refreshed by hand after every edit to
    /// Colour.
    /// </summary>
    void Changed(string text) { grid.Items.Refresh(); ApplyButton.IsEnabled = Rows.Length > 0 && Rows.All(r => r.Colour.HasValue); status.Text = text; }

    void SetAll(bool colour) { foreach (var row in Rows) row.Colour = colour; SyncCharge(); Changed("All forms set to " + (colour ? "colour" : "mono") + ". Apply to save."); }

    /// <summary>
    /// Reverse of the combo mapping: unclassified → 0, mono → 1, colour → 2.
    /// </summary>
    void SyncCharge() { syncing = true; try { var row = Rows[Navigator.Value - 1]; charge.SelectedIndex = row.Colour switch { false => 1, true => 2, _ => 0 }; grid.SelectedItem = row; } finally { syncing = false; } }

    internal void SelectForm(int number)
    {
        if (Rows.Length == 0) return;
        // Out-of-range numbers are pulled inside: 0 becomes 1, and 9 with four forms becomes 4.
        Navigator.Set(Math.Clamp(number, 1, Rows.Length));
        SyncCharge();
        LastRender = RenderAsync(Navigator.Value);
    }

    async Task RenderAsync(int number)
    {
        if (output == null) return;
        try
        {
            var bitmap = await host.ToolBitmapAsync(output, number - 1, 900);
            // If the operator moved to another form during the await, this older bitmap is dropped
            // so it cannot replace the newer preview.
            if (number != Navigator.Value) return;
            image.Source = bitmap; RenderedForm = number; PreviewFailure = null;
            var (w, h) = output.Pages[number - 1].Size(BoxKind.MediaBox, 0); var row = Rows[number - 1];
            // A form with more than one impression per run is flagged as printed on both passes.
            dimensions.Text = $"{row.Label} · form {number} / {Rows.Length} · {w:0.###} × {h:0.###} mm · source pages: {row.SourcePages}" +
                (row.ImpressionsPerRun > 1 ? $"\nPrinted on BOTH passes: {row.ImpressionsPerRun} impressions per run." : "");
        }
        catch (Exception ex) { PreviewFailure = ex.Message; status.Text = "Preview failed: " + ex.Message; }
    }

    internal FormColourMap ReadMap()
    {
        if (Rows.Any(r => !r.Colour.HasValue)) throw new LayoutException("Classify every form as colour or mono first.");
        // Only colour form numbers are stored, so mono is implied by absence; rows 1 and 3 colour
        // over four forms give [1, 3].
        return new FormColourMap(forms.PlanFingerprint, Rows.Where(r => r.Colour == true).Select(r => r.Number).ToArray()) { ArtworkSha256 = job.Sha256 };
    }

    internal void ApplyChoices()
    {
        var current = host.RequireJob();
        // Re-imposes the host's current job with its current layout; a changed artwork hash or
        // fingerprint stops the apply before the host is called.
        if (current.Sha256 != job.Sha256 || ProductionMath.DescribeForms(Imposer.Create(current.Pages, host.CurrentLayout())).PlanFingerprint != forms.PlanFingerprint)
            throw new LayoutException("The artwork or layout changed after this review opened. Close it and classify the current forms again; saved costs are unchanged.");
        // The map is applied only when every form is classified, since ReadMap throws otherwise
        // and the window stays open.
        apply(ReadMap());
        Close();
    }

    internal ColourInspectionWindow CreateColourInspection() => new(host, this, job, layout, suggestion =>
    {
        if (suggestion.PlanFingerprint != forms.PlanFingerprint) throw new LayoutException("The inspection belongs to another arrangement.");
        // Each form the inspection reports is overwritten with its suggested charge; forms it does
        // not report keep their current value.
        foreach (var form in suggestion.Forms) Rows[form.FormNumber - 1].Colour = form.Analysis.SuggestColourCharge;
        SyncCharge();
        Changed("DRAFT from colour inspection: review each form, then apply. Nothing is saved yet.");
    });
}
