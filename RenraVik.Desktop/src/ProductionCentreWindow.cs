/*
 * Production centre: one window with a tab per production task on the current job. Job & approval
 * holds the job's identity and instructions, its stock, equipment limits and run costs, the release
 * policy, the customer approval and the cost & waste estimate (stock, costs and per-form colour
 * charges). Calibration prints the register test sheet and applies measured corrections to the
 * layout; Repeat package saves and reopens complete jobs; Recovery & ticket saves exact
 * replacement sheets, reopens an autosaved draft and saves the operator ticket. Finishing,
 * Production connection and Quotation open the specialist windows with captures taken from the
 * host at that moment; History lists the ProductionStore events. Job changes go through the host,
 * each as one Undo step.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed class ProductionCentreWindow : Window
{
    /// <summary>
    /// All job data lives on the host; this window only reads and writes host.productionDetails and
    /// the host's layout.
    /// </summary>
    readonly MainWindow host;
    readonly TextBlock formStatus = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12, 0, 12, 10) };
    readonly TextBox summary = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MinHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    readonly TextBox review = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MinHeight = 120, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    readonly Dictionary<string, TextBox> fields = [];
    readonly ComboBox grain = new() { Items = { GrainDirection.Unknown, GrainDirection.AlongWidth, GrainDirection.AlongHeight }, ToolTip = "Grain direction" };
    readonly CheckBox duplex = new() { Content = "Equipment prints both sides", Margin = new Thickness(0, 18, 10, 6) };
    readonly ComboBox policy = new() { Items = { "Standard export — no release gate", "Require operator release review", "Require recorded proof approval and release review" }, Width = 420, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8) };
    /// <summary>
    /// loading stops JobChanged from reacting while LoadFields writes field texts; jobEdited marks
    /// job identity edits that are already in the job but not yet committed as an Undo step.
    /// </summary>
    bool loading, jobEdited;

    /// <summary>
    /// estimate and basis are set together by Calculate; basis is the artwork hash, layout hash and
    /// serialized costs at that moment, and null means no estimate is held.
    /// </summary>
    CostEstimate? estimate;
    string? basis;

    /// <summary>The displayed estimate, dropped as soon as the artwork, layout or costs it was calculated from change.</summary>
    internal CostEstimate? LastCostEstimate { get { Current(); return estimate; } }
    /// <summary>
    /// Reading this first runs Current, so a caller never sees form status text left over from
    /// inputs that have since changed.
    /// </summary>
    internal string FormStatus { get { Current(); return formStatus.Text; } }

    internal ProductionCentreWindow(MainWindow host)
    {
        this.host = host; Owner = host; Title = "Production centre"; Width = 960; Height = 720; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var tabs = new TabControl { Margin = new Thickness(10) };
        var page = new DockPanel(); DockPanel.SetDock(status, Dock.Bottom); page.Children.Add(status); page.Children.Add(tabs); Content = page;
        var job = Tab(tabs, "Job & approval", "Enter the job's identity, stock, equipment limits and run costs and save them in the job. Choose the release policy, record the customer's approval of an exported proof and calculate the cost and waste of the current layout.");
        // Entries supplies the Job, Stock, Equipment limits and Run costs sections in order; the
        // grain combo is appended to the Stock row and the duplex box to the Equipment limits row.
        foreach (var (header, values) in Entries())
        {
            var row = Fields(job, header, values);
            if (header == "Stock") row.Children.Add(new StackPanel { Width = 200, Children = { new TextBlock { Text = "Grain direction" }, grain } });
            if (header == "Equipment limits") row.Children.Add(duplex);
        }
        // Entries()[0] is the Job section, so only the four identity fields update the job as they
        // are typed; every stock, equipment and cost field waits for the Save button.
        foreach (var (label, _) in Entries()[0].Values) { fields[label].TextChanged += (_, _) => JobChanged(); fields[label].LostFocus += (_, _) => CommitJob(); }
        Buttons(job, ("Save stock, equipment and costs", SaveDetails));
        job.Children.Add(Heading("Production release policy"));
        job.Children.Add(policy);
        Buttons(job, ("Apply production release policy", ApplyPolicy));
        // These two approval fields go into the same fields dictionary, which is how the button
        // below reads them by label.
        Fields(job, "Customer approval of the exported proof", ("Approved by", ""), ("Approval reference (email / order)", ""));
        Buttons(job, ("Record customer approval", () => { host.RecordProductionApproval(fields["Approved by"].Text, fields["Approval reference (email / order)"].Text); Refresh(); status.Text = "Customer approval recorded for this exact proof, revision and layout."; }));
        job.Children.Add(review);
        job.Children.Add(Heading("Cost & waste"));
        job.Children.Add(formStatus);
        // Ask returns null when the dialog is cancelled, so nothing is written.
        Buttons(job, ("Calculate production cost", Calculate), ("Review form colour charges…", () => CreateFormCostWindow().Show()),
            ("Use whole-run colour count instead", WholeRun), ("Save cost data…", () => { if (Ask("JSON|*.json", "production-cost.json") is { } path) SaveCostData(path); }));
        job.Children.Add(summary);
        // The calibration fields are prefilled from the layout only once, when the window is
        // built; later layout changes do not update them.
        var calibration = host.CurrentLayout().Calibration;
        var register = Tab(tabs, "Calibration", "Print the calibration sheet at actual size on the target machine, measure the 100 mm square on each side and enter the observed errors. Applying stores the correction in the layout as one Undo step.");
        Fields(register, "Machine and stock", ("Calibration name", calibration.Name), ("Machine", calibration.Machine), ("Calibration stock", calibration.Stock), ("Feed", calibration.Feed));
        // Each side gets five fields whose labels begin with "Front" or "Back"; ApplyCalibration
        // builds the same labels to read them back, and the defaults (0 errors, 100 mm printed)
        // describe a press with no error.
        foreach (var side in new[] { "Front", "Back" })
            Fields(register, side + " measurements", (side + ": error right · mm", "0"), (side + ": error down · mm", "0"), (side + ": clockwise error · °", "0"), (side + ": printed 100 mm across · mm", "100"), (side + ": printed 100 mm down · mm", "100"));
        Buttons(register, ("Save calibration sheet…", () => SavePdf("calibration-sheet.pdf", () => ProductionDocuments.CalibrationSheet(host.CurrentLayout(), fields["Machine"].Text, fields["Calibration stock"].Text, fields["Feed"].Text))),
            ("Apply measured calibration", Async(() => ApplyCalibration(true))), ("Turn calibration off", Async(() => ApplyCalibration(false))));
        Buttons(Tab(tabs, "Repeat package", "A repeat package keeps the artwork, layout, recipe, production details, finishing plan, quotation and the matching proof and approval together, so the job can be reopened and repeated exactly."),
            ("Save repeat package…", () => { if (Ask("Repeat package|*.renravikpack", "job.renravikpack") is { } path) { host.SaveProductionPackage(path); status.Text = "Repeat package saved: " + path; } }),
            ("Open repeat package…", Async(() => Reopen("Repeat package|*.renravikpack", null, host.OpenProductionPackage))));
        var recovery = Tab(tabs, "Recovery & ticket", "Replace spoiled sheets with an exact PDF of the chosen physical sheets, reopen the autosaved draft of an interrupted job, or save the operator's job ticket with its approval and equipment review.");
        Fields(recovery, "Exact sheet recovery", ("Physical sheets to replace", "1"), ("Replacement sets", "1"));
        // The draft dialog opens in the "drafts" folder under the production store's root.
        Buttons(recovery, ("Save replacement sheets…", () => SavePdf("replacement-sheets.pdf", () => ProductionDocuments.Recovery(host.RequireJob(), Plan(), fields["Physical sheets to replace"].Text, Whole("Replacement sets")))),
            ("Recover autosaved draft…", Async(() => Reopen("Autosaved draft|*.renravikjob", Path.Combine(host.productionStore.Root, "drafts"), host.RecoverDraft))),
            ("Save operator ticket…", () => SavePdf("operator-ticket.pdf", () => ProductionDocuments.Ticket(host.RequireJob(), Plan(), Details()))));
        Buttons(Tab(tabs, "Finishing", "Rehearse folds, cuts and binding form by form from the current layout and stock, keep the reviewed plan in the job, and estimate finishing times from your machine rates."),
            ("Show finishing rehearsal", () => CreateFinishingWindow().Show()), ("Estimate finishing time…", () => CreateFinishingEstimateWindow().Show()));
        Buttons(Tab(tabs, "Production connection", "Prepare an internal production exchange record from the saved stock, equipment and costs. Nothing is sent; the record is saved only after you review it."),
            ("Prepare production exchange…", () => CreateProductionConnectionWindow().Show()));
        Buttons(Tab(tabs, "Quotation", "Price the current job from its saved production costs and prepare a customer quotation PDF with a separate internal record of the assumptions."),
            ("Prepare quotation…", () => CreateQuotationWindow().Show()));
        var history = Tab(tabs, "History", "Production events recorded on this computer, newest first: proofs, approvals, packages, releases and recoveries.");
        var events = new ListBox { MinHeight = 300 }; history.Children.Add(events);
        tabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged also bubbles up from selectors inside the tabs, such as the grain
            // and policy combo boxes and the history list, so only events raised by the tab
            // control itself are handled.
            if (e.OriginalSource != tabs) return;
            // Index 0 is "Job & approval", whose form status and review are refreshed each time it
            // is shown.
            if (tabs.SelectedIndex == 0) Refresh();
            // History is re-read on every visit and reversed, so the newest event is listed first.
            if (tabs.SelectedItem is TabItem { Header: "History" }) events.ItemsSource = host.productionStore.History().Reverse().Select(h => $"{h.Utc:u} · {h.Action} · {h.JobNumber} · {h.Detail}");
        };
        // Closing the window commits any job identity edits still pending, as losing focus would.
        Closed += (_, _) => CommitJob();
        // Fields are loaded before the first Refresh so the review and form status match what is
        // shown.
        LoadFields();
        Refresh();
    }

    static StackPanel Tab(TabControl tabs, string header, string guidance)
    {
        // The guidance text is always the first child of each tab, above the controls that callers
        // add.
        var panel = new StackPanel { Margin = new Thickness(12), Children = { new TextBlock { Text = guidance, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) } } };
        tabs.Items.Add(new TabItem { Header = header, Content = new ScrollViewer { Content = panel } });
        return panel;
    }

    static TextBlock Heading(string text) => new() { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) };

    /// <summary>Labelled text boxes keyed (and tooltipped) by their label.</summary>
    WrapPanel Fields(Panel panel, string header, params (string Label, string Value)[] values)
    {
        panel.Children.Add(Heading(header));
        var row = new WrapPanel(); panel.Children.Add(row);
        foreach (var (label, value) in values)
        {
            // Each box is stored under its label, so a repeated label would replace the earlier
            // box; labels must be unique across all tabs.
            var box = new TextBox { Text = value, ToolTip = label, MinHeight = 27 }; fields[label] = box;
            row.Children.Add(new StackPanel { Width = 200, Margin = new Thickness(0, 0, 10, 6), Children = { new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap }, box } });
        }
        return row;
    }

    void Buttons(Panel panel, params (string Text, Action Action)[] buttons)
    {
        var row = new WrapPanel(); panel.Children.Add(row);
        foreach (var (text, action) in buttons)
        {
            var button = new Button { Content = text, MinHeight = 32, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(10, 2, 10, 2) };
            // Any exception from a synchronous action, such as a LayoutException from Number or
            // Details, ends up as the status text rather than leaving the handler.
            button.Click += (_, _) => { try { action(); } catch (Exception ex) { status.Text = ex.Message; } };
            row.Children.Add(button);
        }
    }

    /// <summary>
    /// The returned Action starts the work and catches exceptions raised after an await as well,
    /// which Buttons' own try/catch cannot see once the first await returns.
    /// </summary>
    Action Async(Func<Task> work) => async () => { try { await work(); } catch (Exception ex) { status.Text = ex.Message; } };

    /// <summary>
    /// Returns the chosen path, or null when the dialog is cancelled or closed.
    /// </summary>
    string? Ask(string filter, string name) { var save = new SaveFileDialog { Filter = filter, FileName = name }; return save.ShowDialog(this) == true ? save.FileName : null; }

    void SavePdf(string name, Func<byte[]> make)
    {
        // The document is made only after a path is chosen, so a cancelled dialog does no work.
        if (Ask("PDF|*.pdf", name) is not { } path) return;
        // If make throws, ProtectSource and the write are skipped and the file is left untouched.
        var bytes = make(); host.ProtectSource(path); File.WriteAllBytes(path, bytes); status.Text = "Saved " + path;
    }

    async Task Reopen(string filter, string? folder, Func<string, Task> open)
    {
        // A null folder becomes an empty InitialDirectory, so the dialog opens at its default
        // location.
        var dialog = new OpenFileDialog { Filter = filter, InitialDirectory = folder ?? "" };
        if (dialog.ShowDialog(this) != true) return;
        // After opening, the fields are reloaded from the newly opened job and everything derived
        // from the old one is refreshed.
        await open(dialog.FileName); LoadFields(); Refresh(); status.Text = "Opened " + dialog.FileName;
    }

    /// <summary>The job, stock, equipment and cost fields with the job's current values.</summary>
    (string Header, (string Label, string Value)[] Values)[] Entries()
    {
        // With no production details yet, empty default profiles supply the values, so every field
        // still exists and can be filled.
        var d = host.productionDetails; var s = d?.Stock ?? new(); var e = d?.Equipment ?? new(); var c = d?.Costs ?? new();
        return [("Job", [("Job / order number", d?.JobNumber ?? ""), ("Customer", d?.Customer ?? ""), ("Delivery instructions", d?.DeliveryInstructions ?? ""), ("Operator instructions", d?.OperatorInstructions ?? "")]),
            ("Stock", [("Stock name", s.Name), ("Sheet width · mm", F(s.Width)), ("Sheet height · mm", F(s.Height)), ("Weight · gsm", F(s.Gsm)), ("Caliper · mm", F(s.Caliper)), ("Price per sheet", F(s.PricePerSheet))]),
            ("Equipment limits", [("Equipment name", e.Name), ("Minimum sheet width · mm", F(e.MinWidth)), ("Minimum sheet height · mm", F(e.MinHeight)), ("Maximum sheet width · mm", F(e.MaxWidth)), ("Maximum sheet height · mm", F(e.MaxHeight)),
                ("Unprintable left · mm", F(e.Left)), ("Unprintable right · mm", F(e.Right)), ("Unprintable top · mm", F(e.Top)), ("Unprintable bottom · mm", F(e.Bottom)), ("Minimum weight · gsm", F(e.MinGsm)), ("Maximum weight · gsm", F(e.MaxGsm)),
                ("Maximum stitch thickness · mm", F(e.MaxStitchThickness)), ("Maximum cut stack height · mm", F(e.MaxCutStackHeight)), ("Maximum fold width · mm", F(e.MaxFoldWidth)), ("Maximum fold height · mm", F(e.MaxFoldHeight))]),
            ("Run costs", [("Quantity · finished units", F(c.Quantity)), ("Finished units per complete form run", F(c.UnitsPerRun)), ("Make-ready sheets per run", F(c.MakeReadySheets)), ("Waste · %", F(c.WastePercent)), ("Colour sides per run", F(c.ColourSidesPerRun)),
                ("Mono click", F(c.MonoClick)), ("Colour click", F(c.ColourClick)), ("Plate cost", F(c.PlateCost)), ("Plate count", F(c.PlateCount)), ("Labour per hour", F(c.LabourPerHour)),
                ("Setup · min", F(c.SetupMinutes)), ("Cutting · min", F(c.CutMinutes)), ("Folding · min", F(c.FoldMinutes)), ("Other · min", F(c.OtherMinutes)), ("Currency", c.Currency)])];
    }

    /// <summary>
    /// A null format gives the general format, written with the current culture so that Number and
    /// Money can parse it back with that same culture.
    /// </summary>
    static string F(IFormattable value) => value.ToString(null, CultureInfo.CurrentCulture);

    /// <summary>
    /// NumberStyles.Float accepts exponents such as "1e3" (1000) but no thousands separators; NaN
    /// and infinities are rejected, and a failure becomes a LayoutException that names the field.
    /// </summary>
    double Number(string label) => double.TryParse(fields[label].Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) && double.IsFinite(value) ? value : throw new LayoutException("Enter a number for " + label + ".");

    /// <summary>
    /// NumberStyles.Number accepts thousands separators but not exponents, unlike Number.
    /// </summary>
    decimal Money(string label) => decimal.TryParse(fields[label].Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var value) ? value : throw new LayoutException("Enter an amount for " + label + ".");

    /// <summary>
    /// The value is parsed as a number and then passed to DocumentTools.CheckedInt with the bounds
    /// 0 and 10 000 000.
    /// </summary>
    int Whole(string label) => DocumentTools.CheckedInt(Number(label), 0, 10_000_000, label);

    void LoadFields()
    {
        // Raising loading first means the TextChanged handlers fired by the assignments below
        // leave the job alone.
        loading = true;
        foreach (var (_, values) in Entries()) foreach (var (label, value) in values) fields[label].Text = value;
        var d = host.productionDetails;
        // Without equipment details the duplex box starts checked.
        grain.SelectedItem = d?.Stock?.Grain ?? GrainDirection.Unknown; duplex.IsChecked = d?.Equipment?.Duplex ?? true;
        // No policy maps to index 0, a policy that requires recorded proof approval maps to index
        // 2, and any other policy maps to index 1, which is the reverse of ApplyPolicy.
        policy.SelectedIndex = d?.ReleasePolicy is not { } p ? 0 : p.RequireRecordedProofApproval ? 2 : 1;
        // Clearing jobEdited here keeps a reload from being committed as a user edit.
        loading = false; jobEdited = false;
    }

    /// <summary>Job identity edits reach the job at once (captures read them); focus leaving the field or the window closing makes them one Undo step.</summary>
    void JobChanged()
    {
        // Typing does nothing while fields load or when the job has no production details yet;
        // identity edits never create details.
        if (loading || host.productionDetails is not { } d) return;
        host.productionDetails = d with { JobNumber = fields["Job / order number"].Text, Customer = fields["Customer"].Text, DeliveryInstructions = fields["Delivery instructions"].Text, OperatorInstructions = fields["Operator instructions"].Text };
        jobEdited = true;
    }

    /// <summary>
    /// Only a pending edit is committed, so repeated focus loss or closing adds no empty Undo
    /// steps.
    /// </summary>
    void CommitJob() { if (jobEdited) { jobEdited = false; host.CommitProductionDetails("Update job details"); } }

    void SaveDetails()
    {
        // Every field is parsed before Keep is called, so one invalid entry throws before the job
        // is changed at all.
        var d = Details();
        // Machines is carried over from the existing stock because this tab does not edit it.
        var stock = new StockProfile(fields["Stock name"].Text, Number("Sheet width · mm"), Number("Sheet height · mm"), Number("Weight · gsm"), Number("Caliper · mm"), grain.SelectedItem as GrainDirection? ?? GrainDirection.Unknown, Money("Price per sheet"), d.Stock?.Machines);
        var equipment = new EquipmentProfile(fields["Equipment name"].Text, Number("Minimum sheet width · mm"), Number("Minimum sheet height · mm"), Number("Maximum sheet width · mm"), Number("Maximum sheet height · mm"),
            Number("Unprintable left · mm"), Number("Unprintable right · mm"), Number("Unprintable top · mm"), Number("Unprintable bottom · mm"), Number("Minimum weight · gsm"), Number("Maximum weight · gsm"), duplex.IsChecked == true,
            Number("Maximum stitch thickness · mm"), Number("Maximum cut stack height · mm"), Number("Maximum fold width · mm"), Number("Maximum fold height · mm"));
        // FormColours is carried over from the existing costs, so the record comparison below sees
        // no change when only other fields are re-saved with the same values.
        var costs = new RunCosts(Whole("Quantity · finished units"), Whole("Finished units per complete form run"), Whole("Make-ready sheets per run"), Number("Waste · %"), Whole("Colour sides per run"),
            Money("Mono click"), Money("Colour click"), Money("Plate cost"), Whole("Plate count"), Money("Labour per hour"),
            Number("Setup · min"), Number("Cutting · min"), Number("Folding · min"), Number("Other · min"), fields["Currency"].Text.Trim()) { FormColours = d.Costs?.FormColours };
        // Changed stock or costs withdraw the reviewed quotation, as applying finishing times does.
        Keep(d with { Stock = stock, Equipment = equipment, Costs = costs, Quotation = stock == d.Stock && costs == d.Costs ? d.Quotation : null }, "Save stock, equipment and costs");
        // Refresh drops any held estimate, because its costs basis may have changed.
        Refresh(); status.Text = "Stock, equipment and costs saved in this job.";
    }

    void ApplyPolicy()
    {
        // Index 1 stores new(false), index 2 stores new(true), and index 0 stores no policy,
        // matching the mapping in LoadFields.
        Keep(Details() with { ReleasePolicy = policy.SelectedIndex switch { 1 => new(false), 2 => new(true), _ => null } }, "Apply production release policy");
        Refresh(); status.Text = "Production release policy applied: " + policy.SelectedItem;
    }

    async Task ApplyCalibration(bool enabled)
    {
        var layout = host.CurrentLayout();
        // Side reads the five fields whose labels start with the side name, for example "Front:
        // error right · mm".
        AlignmentSide Side(string side) => AlignmentSide.FromMeasurements(Number(side + ": error right · mm"), Number(side + ": error down · mm"), Number(side + ": clockwise error · °"), Number(side + ": printed 100 mm across · mm"), Number(side + ": printed 100 mm down · mm"));
        // Enabling builds a new calibration from the fields, stamped with the UTC time; disabling
        // keeps the existing measurements and only clears Enabled, so they can be switched on
        // again.
        var calibration = enabled ? new PrinterCalibration(fields["Calibration name"].Text, fields["Machine"].Text, fields["Calibration stock"].Text, fields["Feed"].Text, DateTime.UtcNow, Side("Front"), Side("Back"), true)
            : layout.Calibration with { Enabled = false };
        // The host applies the changed layout, labelled by the action, and the awaited call runs
        // before the status is updated.
        await host.ApplyProductionLayout(layout with { Calibration = calibration }, enabled ? "Apply printer calibration" : "Turn printer calibration off");
        Refresh(); status.Text = enabled ? "Calibration applied to the layout. Print the calibration sheet again and measure before production." : "Calibration turned off.";
    }

    /// <summary>
    /// Every job action that needs production details throws this message when none exist; Buttons
    /// shows it as the status.
    /// </summary>
    ProductionDetails Details() => host.productionDetails ?? throw new LayoutException("Enter the job's production details first.");

    /// <summary>
    /// The imposition is rebuilt from the job's pages and the current layout on every call, never
    /// cached.
    /// </summary>
    LayoutPlan Plan() => Imposer.Create(host.RequireJob().Pages, host.CurrentLayout());

    /// <summary>Null when per-form charges can be used (or none are set); otherwise the problem and the remedy.</summary>
    string? FormProblem(RunCosts costs, LayoutPlan plan)
    {
        // Without a per-form colour map there is nothing to check, and the whole-run colour count
        // applies.
        if (costs.FormColours is not { } map) return null;
        if (map.ArtworkSha256 == null) return "Saved form colours are not tied to exact artwork. Review form charges to classify the current forms again.";
        // The map is stale when the layout's form fingerprint or the artwork hash differs; the
        // hashes are compared ignoring case.
        if (map.PlanFingerprint != ProductionMath.DescribeForms(plan).PlanFingerprint || !map.ArtworkSha256.Equals(host.RequireJob().Sha256, StringComparison.OrdinalIgnoreCase))
            return "The layout or artwork changed since the forms were classified. Review form charges to classify the current forms, or use the whole-run colour count.";
        return null;
    }

    /// <summary>
    /// When there is no job or layout the basis is an empty string, which differs from any stored
    /// basis and so drops a held estimate.
    /// </summary>
    string Basis() { try { return host.RequireJob().Sha256 + ProductionPackage.LayoutHash(host.CurrentLayout()) + JsonSerializer.Serialize(host.productionDetails?.Costs); } catch (LayoutException) { return ""; } }

    /// <summary>
    /// Runs only while an estimate is held, so reading the properties does no work when nothing has
    /// been calculated.
    /// </summary>
    void Current() { if (basis != null && basis != Basis()) Refresh(); }

    void Refresh()
    {
        // Refresh always drops the estimate; only Calculate sets it again.
        estimate = null; basis = null; summary.Text = "";
        try
        {
            var costs = Details().Costs ?? throw new LayoutException("Enter run costs in the job details first.");
            formStatus.Text = FormProblem(costs, Plan()) ?? (costs.FormColours == null ? "Colour is charged by the whole-run colour count." : "Per-form colour charges are current.");
        }
        catch (Exception ex) { formStatus.Text = ex.Message; }
        // The review is loaded in its own try so that an error in form status does not hide it,
        // and the reverse.
        try { review.Text = host.ProductionReview(); } catch (Exception ex) { review.Text = ex.Message; }
    }

    void Calculate()
    {
        // Calling Refresh first means that a failure later in this method leaves no earlier
        // estimate on show.
        Refresh();
        var details = Details(); var plan = Plan();
        var costs = details.Costs ?? throw new LayoutException("Enter run costs in the job details first.");
        // A stale per-form colour map stops the calculation and shows the remedy instead of
        // pricing with stale charges.
        if (FormProblem(costs, plan) is { } problem) { formStatus.Text = problem; return; }
        var estimate = ProductionMath.Estimate(plan, details.Stock ?? throw new LayoutException("Choose the stock in the job details first."), costs, host.RequireJob().Sha256);
        // The basis is taken when the estimate is stored; any later change to the artwork, layout
        // or costs makes Current drop the estimate.
        this.estimate = estimate; basis = Basis();
        summary.Text = JsonSerializer.Serialize(estimate, new JsonSerializerOptions { WriteIndented = true });
        // For example, 4 runs with 1000 good and 80 waste sheets totalling 512.5 in EUR shows "4
        // runs · 1000 good + 80 waste sheets · total 512.50 EUR".
        formStatus.Text = $"{estimate.Runs} runs · {estimate.GoodSheets} good + {estimate.WasteSheets} waste sheets · total {estimate.Total:0.00} {costs.Currency}" +
            (costs.FormColours != null ? ". Per-form colour charges apply; the retained whole-run colour count is ignored." : ".");
    }

    void WholeRun()
    {
        var details = Details();
        // Only FormColours is cleared; the retained whole-run colour count in the other cost
        // fields becomes the charge basis again.
        host.productionDetails = details with { Costs = (details.Costs ?? throw new LayoutException("Enter run costs first.")) with { FormColours = null } };
        host.CommitProductionDetails("Use whole-run colour count");
        Refresh();
    }

    internal void SaveCostData(string path)
    {
        // LastCostEstimate checks staleness first, so an estimate from inputs that have since
        // changed cannot be saved.
        var estimate = LastCostEstimate ?? throw new LayoutException("Calculate the production cost first.");
        host.ProtectSource(path);
        // The file holds the production details and the estimate as one indented JSON object.
        File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(new { Details = Details(), Estimate = estimate }, new JsonSerializerOptions { WriteIndented = true }));
    }

    FinishingEstimateCapture EstimateCapture()
    {
        var d = Details();
        // Each missing piece of the capture throws its own message naming what to enter first.
        return new(host.RequireJob(), Plan(), d.Stock ?? throw new LayoutException("Choose the stock first."), d.Equipment ?? throw new LayoutException("Choose the equipment first."), d.Costs ?? throw new LayoutException("Enter run costs first."));
    }

    /// <summary>
    /// Setting the details and committing them under one label makes each change a single Undo
    /// step.
    /// </summary>
    void Keep(ProductionDetails details, string label) { host.productionDetails = details; host.CommitProductionDetails(label); }

    internal FormCostWindow CreateFormCostWindow() => new(this, host, Details().Costs ?? throw new LayoutException("Enter run costs first."), host.ApplyFormColours);

    /// <summary>
    /// EstimateCapture is passed as a method group, so the window takes a fresh capture each time
    /// it asks; applying reviewed finishing times replaces the costs and withdraws the quotation.
    /// </summary>
    internal FinishingEstimateWindow CreateFinishingEstimateWindow() =>
        new(host, this, EstimateCapture, estimate => Keep(Details() with { Costs = estimate.ProposedCosts, Quotation = null }, "Apply reviewed finishing times"));

    /// <summary>
    /// The title includes the job number only when it is non-empty; a null guide from the window
    /// removes the finishing plan.
    /// </summary>
    internal FinishingRehearsalWindow CreateFinishingWindow() =>
        new(host, this, () => new FinishingCapture(host.RequireJob(), Plan(), Details().Stock ?? throw new LayoutException("Choose the stock first."),
            Details().JobNumber is { Length: > 0 } number ? "Finishing rehearsal · " + number : "Finishing rehearsal"),
            () => Details().Finishing!, guide => Keep(Details() with { Finishing = guide == null ? null : FinishingRetention.Create(guide) }, guide == null ? "Remove finishing plan" : "Keep finishing plan"));

    internal ProductionConnectionWindow CreateProductionConnectionWindow() => new(host, this, EstimateCapture, () => Details().JobNumber);

    /// <summary>
    /// The quotation gets its own fresh estimate, with the artwork hash and layout hash, rather
    /// than the estimate displayed here.
    /// </summary>
    internal QuotationWindow CreateQuotationWindow() => new(host, this, () =>
    {
        var d = Details(); var plan = Plan(); var stock = d.Stock ?? throw new LayoutException("Choose the stock first."); var costs = d.Costs ?? throw new LayoutException("Enter run costs first.");
        return new QuotationCapture(ProductionMath.Estimate(plan, stock, costs, host.RequireJob().Sha256), costs, stock, d.Equipment ?? throw new LayoutException("Choose the equipment first."), host.RequireJob().Sha256, ProductionPackage.LayoutHash(host.CurrentLayout()));
    }, quote => Keep(Details() with { Quotation = quote }, "Keep reviewed quotation"));
}
