/*
 * Builds a modal dialog that turns preflight findings into one checkbox row per outcome-and-code
 * pair, then produces a narrowed workflow policy from the ticked rows. The constructor groups the
 * non-passing findings and adds rows for codes the policy already allows but the sample lacks. It
 * then sorts the rows and wires selection so that picking a row, or toggling its checkbox,
 * refreshes the detail pane through ShowRule. Apply calls BuildPolicy, which reads the checkbox
 * states and may throw. Every button action catches exceptions into the status line, so a rejected
 * apply keeps the dialog open.
 */
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.Workflow;
using System.Text.Json;
using MW = System.Windows;
using MWC = System.Windows.Controls;
using MWM = System.Windows.Media;

namespace RenraVik.App;

sealed class WorkflowPolicyWindow : MW.Window
{
    /// <summary>
    /// Built once in the constructor; each rule's checkbox holds the operator's decision, and
    /// BuildPolicy reads those checkboxes directly.
    /// </summary>
    internal Rule[] Rules { get; }
    /// <summary>
    /// Assigned only when Apply succeeds; Cancel, closing the window or a thrown BuildPolicy leave
    /// it unassigned.
    /// </summary>
    internal Workflow.WorkflowPolicy Result { get; private set; }
    readonly WorkflowFinding[] findings;
    readonly MWC.ListBox list = new() { HorizontalContentAlignment = MW.HorizontalAlignment.Stretch };
    readonly MWC.TextBox detail = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = MW.TextWrapping.Wrap, VerticalScrollBarVisibility = MWC.ScrollBarVisibility.Auto };
    readonly MWC.TextBox reason = new() { MinHeight = 55, AcceptsReturn = true, TextWrapping = MW.TextWrapping.Wrap };
    readonly MWC.TextBlock status = new() { TextWrapping = MW.TextWrapping.Wrap, Foreground = MWM.Brushes.DarkRed };
    internal MWC.TextBox ReasonInput => reason;

    internal WorkflowPolicyWindow(MW.Window owner, Workflow.WorkflowPolicy policy, WorkflowFinding[] findings, string context)
    {
        this.findings = findings; Owner = owner; Title = "Workflow checks · explained decisions"; Width = 1110; Height = 820; MinWidth = 880; MinHeight = 650; WindowStartupLocation = MW.WindowStartupLocation.CenterOwner; Background = new MWM.SolidColorBrush(MWM.Color.FromRgb(243, 247, 249));
        var root = new MWC.Grid { Margin = new MW.Thickness(20), Background = Background }; Content = root;
        root.RowDefinitions.Add(new() { Height = MW.GridLength.Auto }); root.RowDefinitions.Add(new()); root.RowDefinitions.Add(new() { Height = MW.GridLength.Auto });
        var header = new MWC.StackPanel(); root.Children.Add(header);
        header.Children.Add(Text("Choose exactly which checks this workflow may accept", 23));
        header.Children.Add(Text(context, 12));
        header.Children.Add(Text("Tick a named warning or unperformed check only after reviewing its explanation. Each selected check applies to every matching page and future job in this saved workflow. It does not fix the PDF or approve printing. Errors always block; new check names remain held.", 12));
        // Shown because BuildPolicy returns only named codes, so ticking nothing under a broad
        // profile would drop that broad acceptance.
        if (policy.AllowAllWarnings || policy.AllowAllNotChecked) header.Children.Add(Text("This profile currently has broad acceptance. Applying this list REPLACES it with only the selected named checks.", 14));
        int passed = findings.Count(f => f.Outcome == CheckOutcome.Passed);
        header.Children.Add(Text($"{passed} passed findings · {findings.Count(f => f.Outcome == CheckOutcome.Error)} errors · {findings.Count(f => f.Outcome == CheckOutcome.Warning)} warnings · {findings.Count(f => f.Outcome == CheckOutcome.NotChecked)} not checked. Matching findings are grouped below.", 12));

        // Collapses findings sharing outcome and code into one rule; for example, three Warning
        // findings with the same code become one row listing three findings. The initial tick
        // comes from the policy, using either its allow-all flag or its named list. Since && binds
        // tighter than ||, errors always start unticked.
        var knownRules = findings.Where(f => f.Outcome != CheckOutcome.Passed)
            .GroupBy(f => (f.Outcome, f.Code))
            .Select(g => new Rule(g.Key.Outcome, g.Key.Code, g.ToArray(), g.Key.Outcome == CheckOutcome.Warning && (policy.AllowAllWarnings || policy.AllowedWarningCodes?.Contains(g.Key.Code) == true) || g.Key.Outcome == CheckOutcome.NotChecked && (policy.AllowAllNotChecked || policy.AllowedNotCheckedCodes?.Contains(g.Key.Code) == true)))
            .ToList();
        // Codes already allowed by the policy but absent from these findings still get a ticked
        // row with no findings, so applying keeps them unless the operator unticks them. Null
        // lists count as empty.
        foreach (var stored in new[] { (CheckOutcome.Warning, policy.AllowedWarningCodes ?? Array.Empty<string>()), (CheckOutcome.NotChecked, policy.AllowedNotCheckedCodes ?? Array.Empty<string>()) })
            foreach (var code in stored.Item2)
                if (!knownRules.Any(r => r.Outcome == stored.Item1 && r.Code == code))
                    knownRules.Add(new(stored.Item1, code, [], true));
        // Errors come first, then warnings, then not-checked rules, each group ordered by code.
        Rules = [.. knownRules.OrderBy(r => r.Outcome == CheckOutcome.Error ? 0 : r.Outcome == CheckOutcome.Warning ? 1 : 2).ThenBy(r => r.Code)];

        var grid = new MWC.Grid { Margin = new MW.Thickness(0, 10, 0, 10) };
        grid.ColumnDefinitions.Add(new() { Width = new MW.GridLength(420) });
        grid.ColumnDefinitions.Add(new()); MWC.Grid.SetRow(grid, 1); root.Children.Add(grid);
        list.Margin = new MW.Thickness(0, 0, 12, 0);
        MWC.ScrollViewer.SetHorizontalScrollBarVisibility(list, MWC.ScrollBarVisibility.Disabled);
        grid.Children.Add(list); MWC.Grid.SetColumn(detail, 1); grid.Children.Add(detail);
        foreach (var rule in Rules)
        {
            var panel = new MWC.DockPanel { Margin = new MW.Thickness(5) };
            // The checkbox is docked left so the label fills the remaining width.
            MWC.DockPanel.SetDock(rule.Choice, MWC.Dock.Left); panel.Children.Add(rule.Choice);
            rule.Choice.ToolTip = rule.Outcome == CheckOutcome.Error ? "This is an error. Repair it; a policy cannot accept it." : "Accept only this named check for the saved workflow. The finding remains visible in reports.";
            var label = Text($"{(rule.Outcome == CheckOutcome.NotChecked ? "Not checked" : rule.Outcome.ToString())}{(rule.Outcome == CheckOutcome.Error ? " · MUST FIX" : "")}\n{Scope(rule)}\n{rule.Findings.FirstOrDefault()?.Problem ?? "Previously accepted check, absent from this sample"}\n{(rule.Findings.Length == 0 ? rule.Code : $"{rule.Findings.Length} finding(s)")}", 12);
            label.Foreground = rule.Outcome == CheckOutcome.Error ? MWM.Brushes.Firebrick : rule.Outcome == CheckOutcome.Warning ? MWM.Brushes.DarkGoldenrod : MWM.Brushes.DarkSlateBlue; panel.Children.Add(label);
            var item = new MWC.ListBoxItem { Content = panel, Tag = rule, HorizontalContentAlignment = MW.HorizontalAlignment.Stretch };
            list.Items.Add(item);
            // Toggling a checkbox selects its row, so the detail pane always explains the check
            // just changed.
            rule.Choice.Checked += (_, _) => list.SelectedItem = item;
            rule.Choice.Unchecked += (_, _) => list.SelectedItem = item;
        }
        // Subscribed after the rows exist; setting SelectedIndex below then fires it and fills the
        // detail pane for the first row.
        list.SelectionChanged += (_, _) => ShowRule();
        var footer = new MWC.StackPanel(); MWC.Grid.SetRow(footer, 2); root.Children.Add(footer);
        footer.Children.Add(Text("Reason for the selected exceptions · at least eight characters", 12));
        reason.Text = policy.AcceptanceReason; footer.Children.Add(reason);
        var buttons = new MWC.WrapPanel { Margin = new MW.Thickness(0, 10, 0, 0) };
        // The try/catch routes any failure, including BuildPolicy's validation exception, into the
        // status text instead of closing the dialog.
        void Button(string label, Action action) { var b = new MWC.Button { Content = label, Padding = new MW.Thickness(12, 7, 12, 7), Margin = new MW.Thickness(0, 0, 8, 0) }; b.Click += (_, _) => { try { action(); } catch (Exception ex) { status.Text = ex.Message; } }; buttons.Children.Add(b); }
        Button("Hold every warning / unperformed check", () => { foreach (var r in Rules) r.Choice.IsChecked = false; });
        // Writes the context and every finding, passed ones included, but not the operator's ticks
        // or reason.
        Button("Save full review…", () => { var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Check review (*.json)|*.json", FileName = "workflow-check-review.json" }; if (dialog.ShowDialog(this) == true) ProductionStore.Write(dialog.FileName, JsonSerializer.Serialize(new { Context = context, Findings = this.findings }, Workflow.ProductionWorkflow.JsonOptions)); });
        // If BuildPolicy throws, neither Result nor DialogResult is set and the window stays open.
        Button("Apply named decisions to setup", () => { Result = BuildPolicy(); DialogResult = true; });
        Button("Cancel", () => DialogResult = false);
        footer.Children.Add(buttons); footer.Children.Add(status);
        // With no non-passing findings and no stored codes the list is empty, so the pane shows a
        // fixed explanation instead.
        if (list.Items.Count > 0) list.SelectedIndex = 0;
        else detail.Text = "No non-passing findings were reported in this sample. Future jobs are checked individually; unfamiliar findings remain held.";
    }
    static MWC.TextBlock Text(string text, double size = 12) => new() { Text = text, FontSize = size, TextWrapping = MW.TextWrapping.Wrap, Margin = new MW.Thickness(0, 4, 0, 4) };
    static string Scope(Rule rule)
    {
        var problem = rule.Findings.FirstOrDefault()?.Problem;
        // When the code ends with "/" plus the first problem text, that suffix is stripped and the
        // prefix is relabelled. For example, code "output/fonts/Missing" with problem "Missing"
        // gives "Printer PDF · fonts".
        if (problem != null && rule.Code.EndsWith("/" + problem, StringComparison.Ordinal)) return rule.Code[..^(problem.Length + 1)].Replace("source/", "Artwork · ").Replace("output/", "Printer PDF · ");
        // Otherwise, including rules without findings, the scope comes from the code's leading
        // segment only.
        return rule.Code.StartsWith("equipment/") ? "Equipment" : rule.Code.StartsWith("layout/") ? "Layout" : rule.Code.StartsWith("intake/") ? "Document assembly" : "Saved check";
    }
    void ShowRule()
    {
        if (list.SelectedItem is not MWC.ListBoxItem { Tag: Rule rule }) return;
        // Findings without a page are skipped; the page numbers are deduplicated and sorted
        // ascending.
        var pages = rule.Findings.Where(f => f.Page.HasValue).Select(f => f.Page!.Value).Distinct().Order().ToArray();
        // Identical problem and fix pairs appear once, so repeated findings on many pages do not
        // repeat their text.
        var detailText = string.Join("\n\n", rule.Findings.Select(f => f.Problem + "\nSuggested action / limit: " + f.SuggestedFix).Distinct());
        // Caps the pane at 24,000 characters; the saved review file keeps the full list.
        if (detailText.Length > 24000) detailText = detailText[..24000] + "\n[More detail is available through Save full review.]";
        detail.Text = $"{rule.Outcome}" + (rule.Outcome == CheckOutcome.Error ? " — cannot be accepted; repair the cause." : " — acceptance acknowledges this named check; it does not change the finding into a pass.") + "\n\n" + (pages.Length > 0 ? "Affected pages: " + string.Join(", ", pages) + "\n\n" : "") + (rule.Findings.Length > 0 ? detailText : "This exception was loaded from the existing policy but did not occur in this sample. Untick it to remove it, or retain it deliberately for future matching findings.") + "\n\nSaved check name: " + rule.Code;
    }
    internal Workflow.WorkflowPolicy BuildPolicy()
    {
        // Only ticked rules count; a null IsChecked counts as unticked. Errors can never appear
        // here because only Warning and NotChecked are requested. Distinct drops duplicate codes.
        string[] Codes(CheckOutcome outcome) => Rules.Where(r => r.Outcome == outcome && r.Choice.IsChecked == true).Select(r => r.Code).Distinct().ToArray();
        var warningCodes = Codes(CheckOutcome.Warning); var notCheckedCodes = Codes(CheckOutcome.NotChecked);
        // A reason is required only when something is accepted; holding every check applies even
        // with an empty reason.
        if ((warningCodes.Length > 0 || notCheckedCodes.Length > 0) && reason.Text.Trim().Length < 8)
            throw new LayoutException("Explain why these specific checks may be accepted for this workflow (at least eight characters). Nothing has been applied.");
        // The reason is stored trimmed, matching the length test above.
        return new(warningCodes, notCheckedCodes, false, false, reason.Text.Trim());
    }
    internal sealed class Rule
    {
        /// <summary>
        /// Error checkboxes are disabled, and their accepted value is always false from the
        /// constructor, so an error can never be ticked or carried into BuildPolicy.
        /// </summary>
        public Rule(CheckOutcome outcome, string code, WorkflowFinding[] findings, bool accepted) { Outcome = outcome; Code = code; Findings = findings; Choice = new() { IsChecked = accepted, IsEnabled = outcome == CheckOutcome.Warning || outcome == CheckOutcome.NotChecked, VerticalAlignment = MW.VerticalAlignment.Top, Margin = new(3, 0, 10, 0) }; }
        internal CheckOutcome Outcome { get; }
        internal string Code { get; }
        internal WorkflowFinding[] Findings { get; }
        internal MWC.CheckBox Choice { get; }
    }
}
