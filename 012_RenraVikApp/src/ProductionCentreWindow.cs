/*
 * Production centre: one window with a tab per production task on the current job — cost & waste
 * (estimate from the stock, costs and per-form colour charges), finishing times, finishing guide,
 * production connection, quotation and the production history kept in the ProductionStore. Each
 * tab opens the existing specialist window with captures taken from the host at that moment.
 */
using System.Text.Json;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed class ProductionCentreWindow : Window
{
    readonly MainWindow host;
    readonly TextBlock formStatus = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
    readonly TextBox summary = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MinHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    CostEstimate? estimate;
    string? basis;

    /// <summary>The displayed estimate, dropped as soon as the artwork, layout or costs it was calculated from change.</summary>
    internal CostEstimate? LastCostEstimate { get { Current(); return estimate; } }
    internal string FormStatus { get { Current(); return formStatus.Text; } }

    internal ProductionCentreWindow(MainWindow host)
    {
        this.host = host; Owner = host; Title = "Production centre"; Width = 900; Height = 640; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var tabs = new TabControl { Margin = new Thickness(10) }; Content = tabs;
        var cost = Tab(tabs, "Cost & waste");
        cost.Children.Add(formStatus);
        Buttons(cost, ("Calculate production cost", Calculate), ("Review form colour charges…", () => CreateFormCostWindow().Show()),
            ("Use whole-run colour count instead", WholeRun), ("Save cost data…", () => { var save = new SaveFileDialog { Filter = "JSON|*.json", FileName = "production-cost.json" }; if (save.ShowDialog(this) == true) SaveCostData(save.FileName); }));
        cost.Children.Add(summary);
        Buttons(Tab(tabs, "Finishing time"), ("Estimate finishing time…", () => CreateFinishingEstimateWindow().Show()));
        Buttons(Tab(tabs, "Finishing guide"), ("Open finishing guide…", () => CreateFinishingWindow().Show()));
        Buttons(Tab(tabs, "Production connection"), ("Prepare production exchange…", () => CreateProductionConnectionWindow().Show()));
        Buttons(Tab(tabs, "Quotation"), ("Prepare quotation…", () => CreateQuotationWindow().Show()));
        var history = Tab(tabs, "History"); var events = new ListBox { MinHeight = 300 }; history.Children.Add(events);
        tabs.SelectionChanged += (_, e) =>
        {
            if (e.OriginalSource != tabs) return;
            if (tabs.SelectedIndex == 0) Refresh();
            if (tabs.SelectedItem is TabItem { Header: "History" }) events.ItemsSource = host.productionStore.History().Reverse().Select(h => $"{h.Utc:u} · {h.Action} · {h.JobNumber} · {h.Detail}");
        };
        Refresh();
    }

    static StackPanel Tab(TabControl tabs, string header)
    {
        var panel = new StackPanel { Margin = new Thickness(12) };
        tabs.Items.Add(new TabItem { Header = header, Content = new ScrollViewer { Content = panel } });
        return panel;
    }

    void Buttons(Panel panel, params (string Text, Action Action)[] buttons)
    {
        var row = new WrapPanel(); panel.Children.Add(row);
        foreach (var (text, action) in buttons)
        {
            var button = new Button { Content = text, MinHeight = 32, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(10, 2, 10, 2) };
            button.Click += (_, _) => { try { action(); } catch (Exception ex) { formStatus.Text = ex.Message; } };
            row.Children.Add(button);
        }
    }

    ProductionDetails Details() => host.productionDetails ?? throw new LayoutException("Enter the job's production details first.");

    LayoutPlan Plan() => Imposer.Create(host.RequireJob().Pages, host.CurrentLayout());

    /// <summary>Null when per-form charges can be used (or none are set); otherwise the problem and the remedy.</summary>
    string? FormProblem(RunCosts costs, LayoutPlan plan)
    {
        if (costs.FormColours is not { } map) return null;
        if (map.ArtworkSha256 == null) return "Saved form colours are not tied to exact artwork. Review form charges to classify the current forms again.";
        if (map.PlanFingerprint != ProductionMath.DescribeForms(plan).PlanFingerprint || !map.ArtworkSha256.Equals(host.RequireJob().Sha256, StringComparison.OrdinalIgnoreCase))
            return "The layout or artwork changed since the forms were classified. Review form charges to classify the current forms, or use the whole-run colour count.";
        return null;
    }

    string Basis() { try { return host.RequireJob().Sha256 + ProductionPackage.LayoutHash(host.CurrentLayout()) + JsonSerializer.Serialize(host.productionDetails?.Costs); } catch (LayoutException) { return ""; } }

    void Current() { if (basis != null && basis != Basis()) Refresh(); }

    void Refresh()
    {
        estimate = null; basis = null; summary.Text = "";
        try
        {
            var costs = Details().Costs ?? throw new LayoutException("Enter run costs in the job details first.");
            formStatus.Text = FormProblem(costs, Plan()) ?? (costs.FormColours == null ? "Colour is charged by the whole-run colour count." : "Per-form colour charges are current.");
        }
        catch (Exception ex) { formStatus.Text = ex.Message; }
    }

    void Calculate()
    {
        Refresh();
        var details = Details(); var plan = Plan();
        var costs = details.Costs ?? throw new LayoutException("Enter run costs in the job details first.");
        if (FormProblem(costs, plan) is { } problem) { formStatus.Text = problem; return; }
        var estimate = ProductionMath.Estimate(plan, details.Stock ?? throw new LayoutException("Choose the stock in the job details first."), costs, host.RequireJob().Sha256);
        this.estimate = estimate; basis = Basis();
        summary.Text = JsonSerializer.Serialize(estimate, new JsonSerializerOptions { WriteIndented = true });
        formStatus.Text = $"{estimate.Runs} runs · {estimate.GoodSheets} good + {estimate.WasteSheets} waste sheets · total {estimate.Total:0.00} {costs.Currency}" +
            (costs.FormColours != null ? ". Per-form colour charges apply; the retained whole-run colour count is ignored." : ".");
    }

    void WholeRun()
    {
        var details = Details();
        host.productionDetails = details with { Costs = (details.Costs ?? throw new LayoutException("Enter run costs first.")) with { FormColours = null } };
        host.CommitProductionDetails("Use whole-run colour count");
        Refresh();
    }

    internal void SaveCostData(string path)
    {
        var estimate = LastCostEstimate ?? throw new LayoutException("Calculate the production cost first.");
        host.ProtectSource(path);
        File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(new { Details = Details(), Estimate = estimate }, new JsonSerializerOptions { WriteIndented = true }));
    }

    FinishingEstimateCapture EstimateCapture()
    {
        var d = Details();
        return new(host.RequireJob(), Plan(), d.Stock ?? throw new LayoutException("Choose the stock first."), d.Equipment ?? throw new LayoutException("Choose the equipment first."), d.Costs ?? throw new LayoutException("Enter run costs first."));
    }

    void Keep(ProductionDetails details, string label) { host.productionDetails = details; host.CommitProductionDetails(label); }

    internal FormCostWindow CreateFormCostWindow() => new(this, host, Details().Costs ?? throw new LayoutException("Enter run costs first."), host.ApplyFormColours);

    internal FinishingEstimateWindow CreateFinishingEstimateWindow() =>
        new(host, this, EstimateCapture, estimate => Keep(Details() with { Costs = estimate.ProposedCosts, Quotation = null }, "Apply reviewed finishing times"));

    internal FinishingRehearsalWindow CreateFinishingWindow() =>
        new(host, this, () => new FinishingCapture(host.RequireJob(), Plan(), Details().Stock ?? throw new LayoutException("Choose the stock first."), Details().JobNumber),
            () => Details().Finishing!, guide => Keep(Details() with { Finishing = guide == null ? null : FinishingRetention.Create(guide) }, guide == null ? "Remove finishing plan" : "Keep finishing plan"));

    internal ProductionConnectionWindow CreateProductionConnectionWindow() => new(host, this, EstimateCapture, () => Details().JobNumber);

    internal QuotationWindow CreateQuotationWindow() => new(host, this, () =>
    {
        var d = Details(); var plan = Plan(); var stock = d.Stock ?? throw new LayoutException("Choose the stock first."); var costs = d.Costs ?? throw new LayoutException("Enter run costs first.");
        return new QuotationCapture(ProductionMath.Estimate(plan, stock, costs, host.RequireJob().Sha256), costs, stock, d.Equipment ?? throw new LayoutException("Choose the equipment first."), host.RequireJob().Sha256, ProductionPackage.LayoutHash(host.CurrentLayout()));
    }, quote => Keep(Details() with { Quotation = quote }, "Keep reviewed quotation"));
}
