/*
 * Hosts the routing setup window, where a draft router is assembled from imported hot-folder
 * profiles and rules, and running routing sessions are monitored. Each button runs through one
 * busy-guarded wrapper, so only one action runs at a time and any exception is shown in the status
 * line instead of escaping. Test, save and start all call CaptureAsync first, which builds a
 * definition from the fields and remembers the result as the retained capture passed to the next
 * capture. A one-second timer rebuilds the session list and the record list from the host's
 * sessions, keeping the current selections. Closing while an action runs is postponed until that
 * action finishes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using RenraVik.Core;
using RenraVik.Pdf;
using Microsoft.Win32;

namespace RenraVik.App;

/// <summary>
/// A code-built window: every control is a field, laid out in the constructor, and read back into a
/// RoutingDefinition on demand.
/// </summary>
internal sealed class RoutingWindow : Window
{
    /// <summary>
    /// Owns the running routing sessions and the start and stop calls; it is also set as this
    /// window's owner.
    /// </summary>
    private readonly MainWindow host;
    private readonly TextBox name = new() { Text = "Production routing" };
    private readonly TextBox revision = new() { Text = "1" };
    private readonly TextBox input = new();
    private readonly TextBox output = new();
    private readonly TextBox attention = new();
    private readonly TextBox stable = new() { Text = "5" };
    private readonly TextBox reason = new() { TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, MinHeight = 40 };
    private readonly CheckBox warnings = new() { Content = "Hold warnings", IsChecked = true };
    private readonly CheckBox uncheckedItems = new() { Content = "Hold checks marked NotChecked", IsChecked = true };
    private readonly TextBox ruleName = new() { Text = "Booklets" };
    private readonly TextBox pattern = new() { Text = "booklet-*.pdf" };
    private readonly TextBox minimum = new();
    private readonly TextBox maximum = new();
    private readonly CheckBox sizeCondition = new() { Content = "Require every page to match this size" };
    private readonly CheckBox enabled = new() { Content = "Rule enabled", IsChecked = true };
    private readonly TextBox width = new() { Text = "210" };
    private readonly TextBox height = new() { Text = "297" };
    private readonly TextBox tolerance = new() { Text = "0.5" };
    /// <summary>
    /// Only these three boundaries can be chosen; SaveRule casts the selected item straight to
    /// BoxKind.
    /// </summary>
    private readonly ComboBox box = new() { ItemsSource = new[] { BoxKind.TrimBox, BoxKind.MediaBox, BoxKind.CropBox }, SelectedIndex = 0 };
    private readonly ComboBox orientation = new() { ItemsSource = Enum.GetValues<RoutingOrientation>(), SelectedIndex = 0 };
    /// <summary>
    /// Items are ListBoxItems tagged with a RoutingTarget, filled by RefreshTargets, not plain
    /// profiles.
    /// </summary>
    private readonly ComboBox target = new();
    /// <summary>
    /// Draft profiles and rules; rules refer to profiles by RoutingTarget.Id, so removing or
    /// reloading targets changes how rule labels resolve.
    /// </summary>
    private readonly List<RoutingTarget> targets = [];
    private readonly List<RoutingRule> rules = [];
    private readonly ListBox ruleList = new() { MinHeight = 100, MaxHeight = 180, HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly ComboBox sessions = new();
    private readonly ListBox jobs = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly TextBlock status = Text("Load tested hot-folder profiles, define nonoverlapping conditions, then test representative PDFs before starting.");
    private readonly TextBlock detail = Text("Select a queue record to see the exact decision and every rule result.");
    private readonly TextBlock captureSummary = Text("No captured router yet.");
    /// <summary>
    /// Drives Refresh once per second while the window is loaded; Refresh returns early while an
    /// action is busy or closing.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly Grid body = new();
    /// <summary>
    /// Every button made by Button is registered here so SetBusy can disable them all together.
    /// </summary>
    private readonly List<Button> actions = [];
    /// <summary>
    /// Last captured profile, from a capture or a load; it is handed to the next
    /// RoutingProfiles.Capture call as the previous capture.
    /// </summary>
    private CapturedRoutingProfile? retained;
    /// <summary>
    /// New windows get a fresh 32-hex-digit identity; LoadCapture replaces it with the loaded
    /// router's id, so a loaded router keeps its identity across revisions.
    /// </summary>
    private string routerId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Id of the rule being edited; null makes the next SaveRule create a rule with a new GUID.
    /// </summary>
    private string? selectedRule;
    /// <summary>
    /// Session whose records are listed; set by start, by the sessions combo box, or by Refresh
    /// defaulting to the first host session.
    /// </summary>
    private RoutingSession? selected;
    private bool busy;
    /// <summary>
    /// Set when a close was requested during an action; it disables the controls and stops refresh
    /// and post-await UI updates.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Lets the deferred Close in Button's finally block pass OnClosing without being cancelled
    /// again.
    /// </summary>
    private bool allowClose;
    /// <summary>
    /// True while Refresh rebuilds the sessions combo box, so its SelectionChanged handler ignores
    /// the clear and re-add.
    /// </summary>
    private bool refreshing;
    internal bool IsBusy => busy;
    internal string Status => status.Text;
    internal int RuleCount => rules.Count;
    internal string DecisionText => detail.Text;
    internal string CapturedSummary => captureSummary.Text;
    internal int VisibleRecordCount => jobs.Items.Count;
    internal RoutingSession? SelectedSession => selected;
    /// <summary>
    /// Internal hooks that drive the same paths as the controls without opening dialogs.
    /// </summary>
    internal void SetRevisionForCheck(int value) => revision.Text = value.ToString(CultureInfo.InvariantCulture);
    internal void SetRuleForCheck(RoutingRule value) => LoadRule(value);
    internal void RefreshForCheck() => Refresh();
    /// <summary>
    /// Matches by record Id among the listed items; when nothing matches the selection becomes
    /// null.
    /// </summary>
    internal void SelectRecordForCheck(string id) => jobs.SelectedItem = jobs.Items.Cast<ListBoxItem>().FirstOrDefault(x => ((RoutingRecord)x.Tag).Id == id);
    private static TextBlock Text(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 7) };
    /// <summary>
    /// Text shown by the setup instructions button through MainWindow.TextWindow.
    /// </summary>
    internal const string Help =
        "ROUTING — SETUP AND OPERATION\n\n1. Test and save each workflow in Hot folders as a .renravikhot profile. Confirm layout, checks, proof/security and linked assets with representative PDFs.\n\n2. Create a new local Input / Output / Attention folder set. First registration requires an empty Input. A router and an ordinary queue cannot watch the same Input. Network-server and Windows-account choices belong to your installation; network/service qualification remains separate.\n\n3. Add tested profiles. Define conditions: booklet-*.pdf, a page range such as 8–64, or every page at explicit A5 TrimBox. All conditions in one rule must match. Rule order is not precedence. Unknown facts, no match, or multiple matches go to Attention with every reason.\n\n4. Test representative matching, nonmatching and overlapping examples with Test a PDF. This only reads and explains. Save captured router stores rules, settings and exact linked assets together in .renravikroutes. It excludes passwords; protected delivery needs credentials under the worker account.\n\n5. Start, then deliver files to Input. The producer should finish writing filename.part and rename it to filename.pdf. Original inputs remain. The queue captures source bytes and rules before processing, verifies output, and writes durable decision records. Delivery never means the document was physically printed.\n\n6. Stop finishes active work. Closing this window or the current job leaves routing active. Exit RenraVik drains and stops desktop queues. A separately launched worker is independent; use the worker routing commands documented in CONDITIONAL-ROUTING.md. No service or account is installed automatically.\n\n7. Retry exact decision uses the old captured source, assets, policy and decision. To change rules, stop, load the saved package, increase Revision, edit, test, save and start. Existing records retain their old decisions. Select a held record and Review with current rules to see and explicitly accept a replacement decision. Completed deliveries are never reinterpreted or automatically duplicated.\n\nLIMITS\nIndividual PDFs only, up to 256 MiB and 2,000 pages; 50 rules and 20 profiles. Filename * and ? only. Supported size facts are explicit MediaBox, CropBox or TrimBox with PDF rotation/UserUnit included; every page must match. Input, Output and Attention must be separate local folders. Keep space for source snapshots, captured assets and reports. This does not merge grouped orders or automatically send notifications, print jobs or customer files.";
    internal RoutingWindow(MainWindow host)
    {
        // The window is owned by the host, so it stays tied to the main window; the sizes set a
        // fixed minimum for the two-column layout.
        this.host = host; Owner = host; Title = "Hot-folder routing · rules, test and queue"; Width = 1400; Height = 950; MinWidth = 1100; MinHeight = 740; Background = Brushes.White;
        var root = new DockPanel { Margin = new Thickness(18), Background = Brushes.White }; Content = root;
        var heading = new StackPanel { }; DockPanel.SetDock(heading, Dock.Top); root.Children.Add(heading);
        heading.Children.Add(new TextBlock { Text = "Route each PDF to a tested workflow", FontSize = 25, FontWeight = FontWeights.SemiBold });
        heading.Children.Add(Text("Input → inspect filename, page count and size → exactly one matching rule → captured workflow → checks → Output or Attention. Unknown, unmatched or overlapping rules are held with an explanation."));
        var actionsPanel = new StackPanel(); DockPanel.SetDock(actionsPanel, Dock.Bottom); root.Children.Add(actionsPanel);
        var actionRow = new WrapPanel(); actionsPanel.Children.Add(actionRow);
        Button(actionRow, "Test a PDF…", TestFileAsync, "Reads the selected PDF and explains each rule. It does not submit the PDF to a queue or create output.");
        Button(actionRow, "Save captured router…", SaveAsync, "Save rules, tested profiles and exact linked assets together in a .renravikroutes package. Passwords are never included.");
        Button(actionRow, "Load captured router…", LoadAsync, "Load and verify a saved router with its captured assets; no watcher starts automatically.");
        // Captures the current draft first, so a draft that fails to build or capture never
        // starts; the returned session becomes the selected one that the record list shows.
        Button(actionRow, "Start this router", async () => { var profile = await CaptureAsync(); selected = await host.StartRoutingAsync(profile); status.Text = "Watching Input. Closing this window or the current job leaves the queue running. Exit RenraVik drains and stops it."; }, "Explicitly starts processing ready PDFs already waiting in Input. First registration requires a new empty Input; test setup before adding jobs.");
        Button(actionRow, "Setup instructions & examples", () => { MainWindow.TextWindow(this, "Routing · setup and operation", Help).Show(); return Task.CompletedTask; }, "Examples, exact retry versus reviewed re-evaluation, setup limits and worker operation.");
        actionsPanel.Children.Add(status);
        // Left column is the fixed-width setup form in a scroll viewer; the remaining width holds
        // sessions, records and decision details.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(420) });
        body.ColumnDefinitions.Add(new ColumnDefinition());
        root.Children.Add(body);
        var setup = new StackPanel { Margin = new Thickness(0, 0, 18, 0) }; body.Children.Add(new ScrollViewer { Content = setup, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Row("Router name", name, "Operator-facing name. Router identity remains stable across explicit numbered revisions.");
        Row("Revision", revision, "Increase for changed rules, policy, profiles or folder choices. Old queued decisions remain attached to their captured revision.");
        NumericInput.Attach(revision, 1, 1_000_000);
        // One label, field and browse button per root, in the order Input, Output, Attention.
        foreach (var (caption, field) in new[] { ("Input", input), ("Output", output), ("Attention", attention) })
        {
            Row($"{caption} folder", field, "Choose a separate local folder. The three roots must not overlap. The deployment account/server remains your choice; network shares are not qualified in this build.");
            // The lambda captures this iteration's field, so each browse button fills its own text
            // box.
            Button(setup, $"Browse {caption}…", () => { var d = new OpenFolderDialog { Title = $"Choose router {caption}" }; if (d.ShowDialog(this) == true) field.Text = d.FolderName; return Task.CompletedTask; }, "Choose an existing folder.");
        }
        // Makes a folder named with the first 8 hex digits of a new GUID under the chosen parent,
        // creates Input, Output and Attention inside it after canonicalising each path, then fills
        // the three fields in that order.
        Button(setup, "Create a new folder set…", () => { var d = new OpenFolderDialog { Title = "Choose a parent for a new, uniquely named routing folder set" }; if (d.ShowDialog(this) == true) { var root = Path.Combine(d.FolderName, "RenraVik-Router-" + Guid.NewGuid().ToString("N")[..8]); var paths = new[] { "Input", "Output", "Attention" }.Select(n => HotFolderQueue.CanonicalFolder(Path.Combine(root, n))).ToArray(); foreach (var p in paths) Directory.CreateDirectory(p); input.Text = paths[0]; output.Text = paths[1]; attention.Text = paths[2]; } return Task.CompletedTask; }, "Creates only a new local folder set beneath the parent you select.");
        Row("Readiness · unchanged for seconds", stable, "Use producer filename.part → filename.pdf rename after writing. Stable size alone does not prove that writing is complete."); NumericInput.Attach(stable, 2, 120);
        setup.Children.Add(warnings); setup.Children.Add(uncheckedItems); Row("Reason if accepting warnings or unperformed checks", reason, "An acknowledgement records a production decision; it does not turn an unavailable check into a pass.");
        setup.Children.Add(Text("Captured workflow profiles"));
        Button(setup, "Add a tested hot-folder profile…", ImportTargetAsync, "Load .renravikhot settings tested in Hot folders. Its Input/Output/Attention are provenance only; this router owns delivery folders. No child watcher starts.");
        Row("Profile used by this rule", target, "The exact settings and linked assets are captured when you test, save or start this router.");
        Row("Rule name", ruleName, "A useful description appears in the decision report.");
        Row("Filename pattern · optional", pattern, "Use * for any sequence or ? for one character, for example booklet-*.pdf. No paths or regular expressions. Leave blank when matching another condition.");
        Row("Minimum pages · optional", minimum, "1–2,000; leave blank for no explicit minimum."); NumericInput.Attach(minimum, 1, 2_000); Row("Maximum pages · optional", maximum, "1–2,000; leave blank for no explicit maximum."); NumericInput.Attach(maximum, 1, 2_000);
        setup.Children.Add(sizeCondition);
        Row("Page boundary", box, "CropBox and TrimBox must exist explicitly. A missing box is unknown, never silently replaced with MediaBox.");
        Row("Width · mm", width, "Upright physical page size, including PDF rotation and UserUnit."); NumericInput.Attach(width, .01, 10_000);
        Row("Height · mm", height, "Every page must match. Mixed sizes fail this rule."); NumericInput.Attach(height, .01, 10_000);
        Row("Orientation", orientation, "Either allows the dimensions to swap. Portrait/Landscape require that upright orientation and the entered width and height.");
        // The extra .1 argument is passed to NumericInput alongside the 0–2 bounds.
        Row("Size tolerance · mm", tolerance, "0–2 mm on each dimension."); NumericInput.Attach(tolerance, 0, 2, .1);
        setup.Children.Add(enabled);
        var ruleActions = new WrapPanel(); setup.Children.Add(ruleActions);
        Button(ruleActions, "Add / update rule", () => { SaveRule(); return Task.CompletedTask; }, "Conditions within a rule all apply. Rule order is not precedence: two matching rules hold the PDF.");
        // Clearing selectedRule means the next Add / update creates a separate rule instead of
        // overwriting the one that was loaded.
        Button(ruleActions, "New rule", () => { selectedRule = null; ruleList.SelectedItem = null; ruleName.Text = "New rule"; return Task.CompletedTask; }, "Create another rule with a new identity.");
        // Removes by id from the draft only; nothing captured or running changes until the next
        // capture.
        Button(ruleActions, "Remove selected rule", () => { if (selectedRule is not null) rules.RemoveAll(x => x.Id == selectedRule); selectedRule = null; RefreshRules(); return Task.CompletedTask; }, "Removes the rule only from this draft. Running queues use their captured rules.");
        setup.Children.Add(ruleList);
        setup.Children.Add(captureSummary);
        // Choosing a rule in the list copies it into the edit fields; clearing the selection
        // leaves the fields as they are.
        ruleList.SelectionChanged += (_, _) => { if (ruleList.SelectedItem is ListBoxItem { Tag: RoutingRule x }) LoadRule(x); };
        var side = new DockPanel { Margin = new Thickness(12, 0, 0, 0) }; Grid.SetColumn(side, 1); body.Children.Add(side);
        var queueTop = new StackPanel(); DockPanel.SetDock(queueTop, Dock.Top); side.Children.Add(queueTop);
        queueTop.Children.Add(Text("Running routers and durable records"));
        queueTop.Children.Add(sessions);
        var queueActions = new WrapPanel(); queueTop.Children.Add(queueActions);
        // Does nothing when no session is selected; the host performs the stop.
        Button(queueActions, "Stop selected router", async () => { if (selected is not null) await host.StopRoutingAsync(selected); }, "Finish the active item before releasing Input. Waiting PDFs remain available for restart.");
        // Selection throws unless the selected session is running and a record is selected; the
        // message then appears in the status line.
        Button(queueActions, "Retry exact decision", async () => { var (session, record) = Selection(); await session.Queue.RetryAsync(record.Id); }, "Retry the captured source and original captured routing decision. It does not reinterpret new rules or process a completed delivery twice.");
        Button(queueActions, "Review with current rules…", ReevaluateAsync, "Preview a new decision for a held record using this running router's captured revision. Explicit acknowledgement is required before replacing the old decision.");
        var details = new ScrollViewer { Content = detail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 260 }; DockPanel.SetDock(details, Dock.Bottom); side.Children.Add(details);
        side.Children.Add(jobs);
        // Ignored during Refresh so rebuilding the list does not overwrite the selected session; a
        // user choice switches the record list at once.
        sessions.SelectionChanged += (_, _) => { if (!refreshing && sessions.SelectedItem is RoutingSession s) { selected = s; RefreshJobs(); } };
        // Shows the full decision text of the chosen record; the selection is kept across timer
        // rebuilds by RefreshJobs.
        jobs.SelectionChanged += (_, _) => { if (jobs.SelectedItem is ListBoxItem { Tag: RoutingRecord x }) detail.Text = Describe(x); };
        timer.Tick += (_, _) => Refresh();
        // The timer runs only between Loaded and Closed; OnClosing can postpone a close while an
        // action is still running.
        Loaded += (_, _) => timer.Start(); Closed += (_, _) => timer.Stop(); Closing += OnClosing;
        Refresh();

        // Local helper adding a caption, then the control with its hint as tooltip, to the setup
        // column.
        void Row(string label, FrameworkElement control, string hint)
        {
            setup.Children.Add(Text(label)); control.ToolTip = hint; setup.Children.Add(control);
        }
    }
    /// <summary>
    /// Wraps every action: a click while busy is dropped, exceptions become a status message, and
    /// the finally block always clears busy and refreshes before completing a close that was
    /// postponed.
    /// </summary>
    private void Button(Panel parent, string caption, Func<Task> action, string hint)
    {
        var button = new Button { Content = caption, ToolTip = hint }; actions.Add(button); parent.Children.Add(button);
        button.Click += async (_, _) =>
        {
            // busy is set before the first await, so a second click arriving during the action
            // returns at once.
            if (busy) return; busy = true; SetBusy();
            try { await action(); }
            catch (Exception ex) { status.Text = "Could not complete this action: " + ex.Message; }
            finally { busy = false; SetBusy(); Refresh(); if (closing) { allowClose = true; Dispatcher.BeginInvoke(Close); } }
        };
    }
    /// <summary>
    /// Disables the whole setup and queue area plus every action button while busy or closing; the
    /// status line stays visible.
    /// </summary>
    private void SetBusy() { body.IsEnabled = !busy && !closing; foreach (var b in actions) b.IsEnabled = !busy && !closing; }
    /// <summary>
    /// When not busy the close proceeds normally; when busy it is cancelled, marked closing, and
    /// completed later by Button's finally block.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (allowClose) return;
        if (busy) { closing = true; e.Cancel = true; status.Text = "Finishing the current queue or capture operation before closing this window…"; SetBusy(); }
    }
    /// <summary>
    /// Blank means no condition; any other text must parse as an int in the current culture,
    /// otherwise a LayoutException reaches the status line.
    /// </summary>
    private static int? OptionalInt(TextBox field)
    {
        if (string.IsNullOrWhiteSpace(field.Text)) return null;
        if (!int.TryParse(field.Text, out var value)) throw new LayoutException("Enter a whole page count, or leave the condition blank.");
        return value;
    }
    /// <summary>
    /// Parses with the invariant culture, so "0.5" reads the same on every machine; NaN and
    /// infinities are rejected even though they parse.
    /// </summary>
    private static double Number(TextBox field)
    {
        if (!double.TryParse(field.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
            throw new LayoutException("Enter a finite size or tolerance in millimetres.");
        return value;
    }
    /// <summary>
    /// Builds a rule from the fields, validates the whole definition with that rule in place, and
    /// only then changes the draft, so a rejected rule leaves the list unchanged.
    /// </summary>
    private void SaveRule()
    {
        // The combo box holds ListBoxItems tagged with targets; with none selected no rule can be
        // created.
        if (target.SelectedItem is not ListBoxItem { Tag: RoutingTarget selected })
            throw new LayoutException("Add a tested profile and select it before adding a rule.");
        // Reuses selectedRule as the id when editing, so an update replaces the rule rather than
        // adding a duplicate; the size fields are parsed only when the size box is checked.
        var rule = new RoutingRule(
            selectedRule ?? Guid.NewGuid().ToString("N"),
            ruleName.Text,
            selected.Id,
            string.IsNullOrWhiteSpace(pattern.Text) ? null : pattern.Text.Trim(),
            OptionalInt(minimum),
            OptionalInt(maximum),
            sizeCondition.IsChecked == true ? new RoutingSizeRule((BoxKind)box.SelectedItem, Number(width), Number(height), (RoutingOrientation)orientation.SelectedItem, Number(tolerance)) : null,
            enabled.IsChecked == true);
        // Candidate list: every other rule plus the new one, so validation sees the same set the
        // draft will hold after the save.
        var updated = rules.Where(x => x.Id != rule.Id).Append(rule).ToArray();
        RoutingProfiles.Validate(Definition(updated));
        rules.RemoveAll(x => x.Id == rule.Id);
        rules.Add(rule);
        selectedRule = rule.Id;
        RefreshRules();
        status.Text = "Rule saved in this draft. Test overlapping and unmatched examples before starting.";
    }
    /// <summary>
    /// Copies a rule into the fields and makes it the edit target; without a size condition the
    /// size fields keep their earlier values and only the checkbox is cleared.
    /// </summary>
    private void LoadRule(RoutingRule rule)
    {
        selectedRule = rule.Id;
        ruleName.Text = rule.Name;
        pattern.Text = rule.FilenamePattern ?? "";
        minimum.Text = rule.MinimumPages?.ToString() ?? "";
        maximum.Text = rule.MaximumPages?.ToString() ?? "";
        enabled.IsChecked = rule.Enabled;
        sizeCondition.IsChecked = rule.Size is not null;
        if (rule.Size is { } size)
        {
            width.Text = size.WidthMm.ToString(CultureInfo.InvariantCulture);
            height.Text = size.HeightMm.ToString(CultureInfo.InvariantCulture);
            tolerance.Text = size.ToleranceMm.ToString(CultureInfo.InvariantCulture);
            box.SelectedItem = size.Box;
            orientation.SelectedItem = size.Orientation;
        }
        // If the rule's profile is no longer among the targets, the profile selection becomes null
        // and SaveRule will refuse the rule.
        target.SelectedItem = target.Items.Cast<ListBoxItem>().FirstOrDefault(x => ((RoutingTarget)x.Tag).Id == rule.ProfileId);
    }
    private void RefreshRules()
    {
        ruleList.Items.Clear();
        // Rule labels resolve the profile name by id; an unknown profile leaves the text after the
        // arrow blank.
        foreach (var rule in rules) ruleList.Items.Add(new ListBoxItem { Tag = rule, Content = Text((rule.Enabled ? "✓ " : "Paused · ") + rule.Name + " → " + targets.FirstOrDefault(x => x.Id == rule.ProfileId)?.Profile.Name) });
    }
    /// <summary>
    /// Reads every field into a definition; SaveRule passes a candidate rule array, other callers
    /// use the current draft rules.
    /// </summary>
    private RoutingDefinition Definition(RoutingRule[]? chosen = null)
    {
        // Revision and readiness must both parse as whole numbers, or nothing is built.
        if (!int.TryParse(revision.Text, out var value) || !int.TryParse(stable.Text, out var seconds))
            throw new LayoutException("Enter whole revision and readiness values.");
        // The rule and target arrays are copies, so later edits to the draft do not change a
        // definition already built.
        return new RoutingDefinition(routerId, value, name.Text, input.Text, output.Text, attention.Text, chosen ?? rules.ToArray(),
            targets.ToArray(), seconds, warnings.IsChecked == true, uncheckedItems.IsChecked == true, reason.Text.Trim());
    }
    /// <summary>
    /// The definition is read on the UI thread because it reads the text boxes; only the capture
    /// itself runs in the background.
    /// </summary>
    internal async Task<CapturedRoutingProfile> CaptureAsync()
    {
        var definition = Definition();
        var previous = retained;
        var captured = await Task.Run(() => RoutingProfiles.Capture(definition, previous));
        // If the window started closing during the capture, the result is still returned but
        // neither retained nor the summary is updated.
        if (closing) return captured;
        retained = captured;
        captureSummary.Text = $"Captured revision {captured.Definition.Revision} · {captured.Definition.Rules.Length} rules · {captured.Definition.Profiles.Length} profiles\nSHA-256 {captured.Fingerprint}";
        return captured;
    }
    /// <summary>
    /// Reads and validates a .renravikhot file off the UI thread and adds it as a new target with
    /// a fresh id, so importing the same file twice yields two separate targets.
    /// </summary>
    private async Task ImportTargetAsync()
    {
        var dialog = new OpenFileDialog { Filter = "Tested hot-folder profile (*.renravikhot)|*.renravikhot" };
        if (dialog.ShowDialog(this) != true) return;
        var path = dialog.FileName;
        var profile = await Task.Run(() =>
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Accepts 2 to 8,388,608 bytes (8 × 1024 × 1024); the whole file is then read into
            // memory at once.
            if (stream.Length is < 2 or > 8_388_608) throw new LayoutException("Profile must be within 8 MiB.");
            var bytes = new byte[(int)stream.Length]; stream.ReadExactly(bytes);
            var decoded = System.Text.Json.JsonSerializer.Deserialize<HotFolderProfile>(bytes) ?? throw new LayoutException("Unreadable hot-folder profile.");
            HotFolderQueue.Validate(decoded); return decoded;
        });
        if (closing) return;
        var target = new RoutingTarget(Guid.NewGuid().ToString("N"), profile);
        targets.Add(target); RefreshTargets(target.Id);
        status.Text = "Profile added. Its watcher folders will not run; this router captures the recipe, checks and delivery settings.";
    }
    /// <summary>
    /// Rebuilds the profile list and selects the target whose id equals chosen, otherwise the first
    /// one, or nothing when the list is empty.
    /// </summary>
    private void RefreshTargets(string? chosen = null)
    {
        target.Items.Clear();
        foreach (var item in targets) target.Items.Add(new ListBoxItem { Tag = item, Content = $"{item.Profile.Name} · {item.Profile.Recipe.Layout.Mode}" });
        target.SelectedItem = target.Items.Cast<ListBoxItem>().FirstOrDefault(x => ((RoutingTarget)x.Tag).Id == chosen) ?? target.Items.Cast<ListBoxItem>().FirstOrDefault();
    }
    private async Task TestFileAsync()
    {
        var dialog = new OpenFileDialog { Filter = "PDF (*.pdf)|*.pdf", Title = "Test routing without queueing or exporting" };
        if (dialog.ShowDialog(this) != true) return;
        await TestPathAsync(dialog.FileName);
    }
    /// <summary>
    /// Captures the current draft first, so the test uses exactly what a save or start would
    /// capture, then inspects the PDF bytes in the background.
    /// </summary>
    internal async Task<RoutingDecision> TestPathAsync(string path)
    {
        var profile = await CaptureAsync();
        var decision = await Task.Run(() =>
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Accepts 1 to 268,435,456 bytes (256 × 1024 × 1024), which also keeps the int cast on
            // the next line in range.
            if (stream.Length is < 1 or > 256L * 1024 * 1024) throw new LayoutException("Test PDF exceeds the 256 MiB input bound.");
            var bytes = new byte[(int)stream.Length]; stream.ReadExactly(bytes);
            return RoutingRules.Inspect(profile, bytes, Path.GetFileName(path));
        });
        // The decision is returned even while closing; only the window text is left untouched.
        if (!closing) { detail.Text = Describe(decision); status.Text = $"Read-only routing test: {decision.State}. No job was queued or delivered."; }
        return decision;
    }
    private async Task SaveAsync()
    {
        var dialog = new SaveFileDialog { Filter = "Captured router (*.renravikroutes)|*.renravikroutes", FileName = "production.renravikroutes" };
        if (dialog.ShowDialog(this) != true) return;
        await SaveToPathAsync(dialog.FileName);
    }
    /// <summary>
    /// Captures and then writes the package in the background; the status line changes only if the
    /// window is not closing.
    /// </summary>
    internal async Task SaveToPathAsync(string path)
    {
        var profile = await CaptureAsync();
        await Task.Run(() => RoutingProfiles.Save(path, profile));
        if (!closing) status.Text = "Captured router saved with exact linked assets. Start is a separate action.";
    }
    private async Task LoadAsync()
    {
        var dialog = new OpenFileDialog { Filter = "Captured router (*.renravikroutes)|*.renravikroutes" };
        if (dialog.ShowDialog(this) != true) return;
        await LoadFromPathAsync(dialog.FileName);
    }
    /// <summary>
    /// The file is read in the background; the result is applied to the form only if the window is
    /// not closing.
    /// </summary>
    internal async Task LoadFromPathAsync(string path)
    {
        var profile = await Task.Run(() => RoutingProfiles.Read(path));
        if (!closing) LoadCapture(profile);
    }
    /// <summary>
    /// Replaces the whole draft with the loaded definition, including router identity, targets and
    /// rules, and keeps the loaded profile as the retained capture.
    /// </summary>
    internal void LoadCapture(CapturedRoutingProfile value)
    {
        retained = value;
        var definition = value.Definition;
        routerId = definition.RouterId;
        revision.Text = definition.Revision.ToString(); name.Text = definition.Name;
        input.Text = definition.Input; output.Text = definition.Output; attention.Text = definition.Attention;
        stable.Text = definition.StableSeconds.ToString();
        warnings.IsChecked = definition.HoldWarnings; uncheckedItems.IsChecked = definition.HoldNotChecked; reason.Text = definition.PolicyReason;
        targets.Clear(); targets.AddRange(definition.Profiles);
        rules.Clear(); rules.AddRange(definition.Rules);
        // The edit target is cleared so the next rule save creates a new rule; RefreshTargets
        // selects the first profile.
        selectedRule = null; RefreshTargets(); RefreshRules();
        captureSummary.Text = $"Captured revision {definition.Revision} · SHA-256 {value.Fingerprint}";
        status.Text = "Loaded and verified. To revise rules, increment Revision, edit, test and save. No watcher started.";
    }
    /// <summary>
    /// Shared guard for retry and review: needs a selected, running session and a selected record,
    /// otherwise it throws for the status line.
    /// </summary>
    private (RoutingSession Session, RoutingRecord Record) Selection()
    {
        if (selected is null || !selected.Running) throw new LayoutException("Select a running router first.");
        if (jobs.SelectedItem is not ListBoxItem { Tag: RoutingRecord record }) throw new LayoutException("Select a held record first.");
        return (selected, record);
    }
    /// <summary>
    /// Previews a new decision for the selected record and replaces the held one only after the
    /// user ticks the confirmation and presses apply.
    /// </summary>
    private async Task ReevaluateAsync()
    {
        var (session, record) = Selection();
        var review = await session.Queue.PreviewReevaluationAsync(record.Id);
        if (closing) return;
        var window = new Window { Owner = this, Title = "Review a new routing decision", Width = 730, Height = 690, Background = Brushes.White, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var root = new DockPanel { Margin = new Thickness(20), Background = Brushes.White }; window.Content = root;
        var footer = new StackPanel(); DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        var confirm = new CheckBox { Content = "I reviewed this new decision for the captured source and current running rules" };
        footer.Children.Add(confirm);
        var apply = new Button { Content = "Replace held decision with this reviewed decision", IsEnabled = false };
        footer.Children.Add(apply);
        // The apply button is enabled only while the confirmation box is ticked.
        confirm.Checked += (_, _) => apply.IsEnabled = true; confirm.Unchecked += (_, _) => apply.IsEnabled = false;
        // Setting DialogResult closes the modal window and makes ShowDialog return true; any other
        // way of closing leaves the old decision in place.
        apply.Click += (_, _) => window.DialogResult = true;
        root.Children.Add(new ScrollViewer { Content = Text("Original decision\n" + Describe(record) + "\n\nProposed decision\n" + Describe(review.Decision) + "\n\nReview SHA-256 " + review.Fingerprint), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // The fingerprint of the previewed review is passed back with the apply call, tying the
        // replacement to what was shown.
        if (window.ShowDialog() == true) { await session.Queue.ApplyReevaluationAsync(record.Id, review.Fingerprint, true); status.Text = "Reviewed decision applied to the held record. Completed deliveries are never reinterpreted."; }
    }
    /// <summary>
    /// Header with state, message and both hashes, then one block per rule result separated by
    /// blank lines.
    /// </summary>
    private static string Describe(RoutingDecision decision) => $"{decision.State} · {decision.Message}\nSource SHA-256 {decision.SourceSha256}\nDecision SHA-256 {decision.Fingerprint}\n\n" + string.Join("\n\n", decision.Rules.Select(r => $"{r.Name} · {r.Outcome}\n{r.Message}"));
    /// <summary>
    /// Records without a decision show a fixed note in place of the rule details.
    /// </summary>
    private static string Describe(RoutingRecord record) => $"{record.SourceName} · {record.State} · attempt {record.Attempt}\n{record.Message}\n{record.OutputPath}\n\n" + (record.Decision is null ? "No routing decision was recorded." : Describe(record.Decision));
    /// <summary>
    /// Rebuilds the session list from the host while refreshing suppresses its selection handler,
    /// then defaults to the first session when none is selected.
    /// </summary>
    private void Refresh()
    {
        if (busy || closing) return;
        refreshing = true;
        sessions.Items.Clear(); foreach (var session in host.RoutingSessions) sessions.Items.Add(session);
        selected ??= host.RoutingSessions.FirstOrDefault();
        sessions.SelectedItem = selected;
        refreshing = false;
        RefreshJobs();
    }
    private void RefreshJobs()
    {
        // Remembers the selected record's id before the list is cleared, so the same record is
        // reselected after the rebuild.
        var chosen = (jobs.SelectedItem as ListBoxItem)?.Tag as RoutingRecord; var id = chosen?.Id;
        jobs.Items.Clear(); if (selected is null) return;
        // Lists at most 300 records of the selected session, in the order the session returns
        // them.
        foreach (var record in selected.Records.Take(300))
        {
            var item = new ListBoxItem { Tag = record, Content = Text($"{record.State} · {record.SourceName}\n{record.Message}") }; jobs.Items.Add(item); if (record.Id == id) jobs.SelectedItem = item;
        }
    }
}
