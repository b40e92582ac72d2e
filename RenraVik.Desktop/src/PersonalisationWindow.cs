/*
 * Builds a tabbed settings dialog entirely in code and keeps a draft of preferences that is only
 * applied when the user saves, or after a 650 ms pause when automatic saving is ticked. Build
 * creates one tab per category from the `basis` record and registers every input in `fields`.
 * ReadDraft reads those inputs back, along with the page-name table, the favourites list and the
 * shortcut editor, and layers them over `basis`. Edits, list changes and focus changes all go
 * through ScheduleAutomatic to restart a shared timer, and the `building` flag mutes that timer
 * while controls are being filled. Import and export wrap the preferences in a small versioned
 * JSON envelope.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.Workflow;

namespace RenraVik.App;
using Control = System.Windows.Controls.Control;

/// <summary>Simple Beginner → Standard → Advanced personalisation for desktop users.</summary>
internal sealed class PersonalisationWindow : Window, IContextualFix
{
    /// <summary>
    /// The owning window; every save, capture, workspace and factory-restore action goes through
    /// it.
    /// </summary>
    private readonly MainWindow host;
    /// <summary>
    /// True while Build or a test restore is filling controls, so the change events this raises do
    /// not start an automatic save.
    /// </summary>
    private bool building;
    /// <summary>
    /// The preferences record the draft starts from. ReadDraft copies it with `with`, so any value
    /// without a control here (for example StartupWorkspace) passes through unchanged.
    /// </summary>
    private MainWindow.Preferences basis;
    /// <summary>
    /// Debounce timer: each ScheduleAutomatic call stops and restarts it, so a save runs only after
    /// 650 ms with no further change. DispatcherTimer ticks on the UI thread, so the Tick handler
    /// can read controls directly.
    /// </summary>
    private readonly DispatcherTimer automaticTimer = new() { Interval = TimeSpan.FromMilliseconds(650) };
    private readonly Dictionary<string, Control> fields = [];
    /// <summary>
    /// Search text per tab (title, keywords and explanation) that Filter matches against.
    /// </summary>
    private readonly Dictionary<TabItem, string> keywords = [];
    internal readonly TextBox Search = new()
    {
        ToolTip = "Search settings: thumbnails, names, favourites, output, recovery…",
    };
    internal readonly TabControl Tabs = new() { TabStripPlacement = Dock.Left };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 6) };
    /// <summary>
    /// Rows shown in the page-name grid. Build clears and refills this same collection rather than
    /// replacing it, so the CollectionChanged handler attached in the constructor keeps working.
    /// </summary>
    internal readonly ObservableCollection<NameRow> Names = [];
    /// <summary>
    /// Assigned by Build, which the constructor calls before any button can use it.
    /// </summary>
    private DataGrid nameGrid = null!;
    private readonly ObservableCollection<ToolSpec> selectedTools = [];
    private ShortcutEditor shortcutEditor = null!;
    /// <summary>
    /// Editable row for the page-name grid; ReadDraft turns each row into a PageNamePreset in table
    /// order.
    /// </summary>
    public sealed class NameRow { public string Name { get; set; } = "New name"; public string Group { get; set; } = "General"; public bool Enabled { get; set; } = true; }

    /// <summary>
    /// `category` picks which tab opens first by matching a tab header; an unknown name falls back
    /// to the first tab.
    /// </summary>
    public PersonalisationWindow(MainWindow owner, MainWindow.Preferences initial, string category)
    {
        host = owner;
        basis = initial;
        Owner = owner;
        Title = "Program settings & preferences";
        Width = 940; Height = 760; MinWidth = 780; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;

        var panel = new DockPanel { Margin = new Thickness(20), Background = Brushes.White };
        Content = panel;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        header.Children.Add(new TextBlock { Text = "Settings & preferences", FontSize = 24, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock
        {
            // AUTOSETTINGS-USER-CHOICE-20260808: this is a ruleset, not implicit hidden automation.
            Text = "Automatic saving is optional and separate from document recovery. With it off, Save preferences applies the draft; Cancel discards it. With it on, valid accepted changes are saved after a short pause. Closing does not undo already saved changes.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 12),
        });
        header.Children.Add(new TextBlock { Text = "Search settings", Margin = new Thickness(0, 0, 0, 3) });
        header.Children.Add(Search);

        var footer = new StackPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(footer);
        footer.Children.Add(status);
        var buttons = new WrapPanel();
        footer.Children.Add(buttons);
        // Buttons made by the Button helper show any exception as red status text instead of
        // letting it escape the click.
        Button(buttons, "Restore this category", () => ResetCategory());
        Button(buttons, "Import…", Import);
        Button(buttons, "Export…", Export);
        // If ReadDraft or AcceptPreferences throws, DialogResult is never set, so the dialog stays
        // open and the error appears in the status line.
        var save = Button(buttons, "Save preferences", () => { host.AcceptPreferences(ReadDraft()); DialogResult = true; });
        save.IsDefault = true;
        // IsCancel closes with a false result and discards the draft, but anything already saved
        // automatically stays saved.
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        buttons.Children.Add(cancel);
        panel.Children.Add(Tabs);
        // Build must run before the handlers below are attached, because ScheduleAutomatic and the
        // Tick handler read the AutoSavePreferences checkbox from `fields`.
        Build(category);
        Search.TextChanged += (_, _) => Filter();
        automaticTimer.Tick += (_, _) =>
        {
            // Stopping first makes each pause produce at most one save; a later edit starts the
            // timer again.
            automaticTimer.Stop();
            // The checkbox is checked again at tick time, because it may have been unticked after
            // the timer started.
            if (building || !B("AutoSavePreferences")) return;
            try
            {
                // ReadDraft validates before anything is applied, so an invalid entry lands in the
                // catch and the previously accepted preferences stay in force.
                host.AcceptPreferences(ReadDraft());
                status.Text = "Settings saved automatically. Closing does not undo saved changes.";
                status.Foreground = Brushes.DarkGreen;
            }
            catch (Exception exception)
            {
                status.Text = "Not saved: " + exception.Message;
                status.Foreground = Brushes.Firebrick;
            }
        };
        // UX-AP-20260711-03I-AUTOSAVE-20260713: edits in controls that do not
        // raise a typed changed event still update the debounce timer.
        AddHandler(Keyboard.LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler((_, _) => ScheduleAutomatic()));
        // Adding, removing or moving page names and favourites raises no control event, so these
        // collection changes schedule the save.
        Names.CollectionChanged += (_, _) => ScheduleAutomatic();
        selectedTools.CollectionChanged += (_, _) => ScheduleAutomatic();
        // Stops a pending tick so no automatic save runs against a window that is closing.
        Closing += (_, _) => automaticTimer.Stop();
    }

    /// <summary>
    /// Creates a button and adds it to `panel`, returning it so callers can set extra properties
    /// such as IsDefault.
    /// </summary>
    private Button Button(Panel panel, string caption, Action action)
    {
        var button = new Button { Content = caption };
        button.Click += (_, _) =>
        {
            try { action(); }
            catch (Exception exception) { status.Text = exception.Message; status.Foreground = Brushes.Firebrick; }
        };
        panel.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Adds a scrollable tab with a heading and explanation, records its search text, and returns
    /// the inner panel that fields are appended to.
    /// </summary>
    private StackPanel Category(string title, string words, string explanation)
    {
        var panel = new StackPanel { Margin = new Thickness(18, 5, 12, 18) };
        var item = new TabItem { Header = title, Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        Tabs.Items.Add(item);
        keywords[item] = title + " " + words + " " + explanation;
        panel.Children.Add(new TextBlock { Text = title, FontSize = 21, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = explanation, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 10) });
        return panel;
    }

    /// <summary>
    /// Restarts the debounce only when automatic saving is on and no rebuild is running. The
    /// ContainsKey guard prevents B from throwing if the checkbox has not been registered yet.
    /// </summary>
    private void ScheduleAutomatic()
    {
        // AUTOSETTINGS-USER-CHOICE-20260808: automatic saving is conditional.
        if (building || !fields.ContainsKey("AutoSavePreferences") || !B("AutoSavePreferences"))
            return;
        // Stop then Start resets the interval, so steady typing keeps postponing the save.
        automaticTimer.Stop();
        automaticTimer.Start();
    }

    /// <summary>
    /// Registers `control` under `key`, hooks its change events to the debounce, and then, unless
    /// the key is hidden, adds a label and the control to `panel`.
    /// </summary>
    private void Field(Panel panel, string key, string label, Control control)
    {
        fields[key] = control;
        if (control is CheckBox checkBox)
        {
            // Click fires only for user clicks or raised click events, not when IsChecked is set
            // in code, so filling controls from Build or ResetCategory does not pass through here.
            checkBox.Click += (_, _) =>
            {
                // The saving mode is applied to the host straight away rather than waiting for
                // Save preferences.
                if (key == "AutoSavePreferences")
                {
                    // Apply the automatic saving mode immediately.
                    try
                    {
                        host.SetPreferenceSavingMode(checkBox.IsChecked ?? false);
                        // The mode is also copied into `basis`, so a later rebuild or reset shows
                        // the mode just saved instead of the mode the dialog opened with.
                        basis = basis with { AutoSavePreferences = checkBox.IsChecked ?? false };
                        status.Text = "Automatic saving mode saved.";
                        // Unticking cancels a pending tick so no draft is saved after the user has
                        // turned automatic saving off.
                        if (!(checkBox.IsChecked ?? false)) automaticTimer.Stop();
                    }
                    catch (Exception exception)
                    {
                        // On failure the checkbox goes back to the host's current mode and the
                        // method returns without scheduling a save.
                        checkBox.IsChecked = host.CurrentDesktopPreferences.AutoSavePreferences;
                        status.Text = exception.Message;
                        return;
                    }
                }
                ScheduleAutomatic();
            };
        }
        // TextBoxes get no handler here; their edits reach the debounce through the window-wide
        // LostKeyboardFocus handler.
        if (control is ComboBox combo) combo.SelectionChanged += (_, _) => ScheduleAutomatic();
        // Office has only document output. Keep printer checks/layout fields in
        // the hidden model so a shared settings file does not erase PrintShop
        // settings—but do not present controls that can never affect this app.
        if (ProductContext.IsOffice && key is "ProofDpi" or "ProofDensity" or "CaptureChecks" or "ClearChecks" or "CaptureLayout" or "ClearLayout") return;
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 10, 0, 3), FontWeight = FontWeights.SemiBold });
        panel.Children.Add(control);
    }
    private void Text(Panel p, string key, string label, object value) => Field(p, key, label, new TextBox { Text = Convert.ToString(value, CultureInfo.CurrentCulture) ?? "" });
    private void Choice(Panel p, string key, string label, string[] values, string value) => Field(p, key, label, new ComboBox { ItemsSource = values, SelectedItem = value });
    /// <summary>
    /// The label becomes the checkbox content, so the separate caption is passed as empty.
    /// </summary>
    private void Check(Panel p, string key, string label, bool value) => Field(p, key, "", new CheckBox { Content = label, IsChecked = value });
    private string T(string key) => ((TextBox)fields[key]).Text;
    private bool B(string key) => ((CheckBox)fields[key]).IsChecked == true;
    private string C(string key) => ((ComboBox)fields[key]).SelectedItem?.ToString() ?? "";
    /// <summary>
    /// Parses with the current culture and NumberStyles.Float, so a comma-decimal culture expects
    /// "2,5" and exponent forms such as "1e2" are accepted; unparsable text raises a
    /// LayoutException naming the key.
    /// </summary>
    private double N(string key) { if (!double.TryParse(T(key), NumberStyles.Float, CultureInfo.CurrentCulture, out var value)) throw new LayoutException("Enter a number for " + key + "."); return value; }
    /// <summary>
    /// Requires a finite whole number within int range: "72" gives 72, "1e3" gives 1000, and "12.5"
    /// or "NaN" is rejected.
    /// </summary>
    private int I(string key) { if (!double.IsFinite(N(key)) || N(key) != Math.Truncate(N(key)) || N(key) is < int.MinValue or > int.MaxValue) throw new LayoutException("Enter a whole number for " + key + "."); return (int)N(key); }

    /// <summary>
    /// Rebuilds every tab and control from `basis`; used on open and after anything that replaces
    /// `basis` (workspace actions, factory restore, import). Any unsaved edits on the form are
    /// lost.
    /// </summary>
    private void Build(string category)
    {
        // `building` stays true until the end, so clearing and refilling collections and controls
        // cannot schedule a save.
        building = true;
        automaticTimer.Stop();
        fields.Clear(); keywords.Clear(); Tabs.Items.Clear();
        var p = basis;
        var workspace = Category("Workspace", "appearance panels widths thumbnail size zoom startup guidance hover spinner millimetres", "Panel sizes, thumbnails, hints and numeric step apply when saved. Startup choices apply next time you start this application.");
        Check(workspace, "AutoSavePreferences", "Automatically save settings and preferences", p.AutoSavePreferences);
        workspace.Children.Add(new TextBlock { Text = host.DesktopWorkspaceDescription, TextWrapping = TextWrapping.Wrap });
        var workspaceButtons = new WrapPanel();
        workspace.Children.Add(workspaceButtons);
        Button(workspaceButtons, "Save workspace", () => host.SaveDesktopWorkspace(false));
        Button(workspaceButtons, "Save workspace as…", () => host.SaveDesktopWorkspace(true));
        // After a host-side workspace change, `basis` is refreshed from the host and the form
        // rebuilt so the dialog shows what the host now holds.
        Button(workspaceButtons, "Open workspace…", () => { host.OpenDesktopWorkspace(); basis = host.CurrentDesktopPreferences; Build("Workspace"); });
        Button(workspaceButtons, "Set as default workspace", () => { host.SetDesktopWorkspaceDefault(); basis = host.CurrentDesktopPreferences; Build("Workspace"); });
        Button(workspaceButtons, "Restore supplied default workspace", () => { host.RestoreDesktopWorkspaceDefault(); basis = host.CurrentDesktopPreferences; Build("Workspace"); });
        Button(workspaceButtons, "Restore factory settings…", () =>
        {
            // SETTINGS-FACTORY-RESTORE-20260818: a backup is written first;
            // operational credentials and licence/trial state are preserved.
            if (MessageBox.Show(this, "Restore supplied program settings and workspace defaults? A settings backup will be kept. Documents, assets, history, credentials and licence/trial state are preserved. Unsaved settings drafts will be discarded.",
                "Restore factory settings", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // The host returns the backup location, which is shown so the user can import it
            // later.
            string backup = host.RestoreFactoryPreferences();
            basis = host.CurrentDesktopPreferences;
            Build("Workspace");
            status.Text = "Factory settings restored. Import this backup to restore: " + backup;
        });
        // Out-of-range stored levels are clamped, so -1 shows "Beginner" and 5 shows "Advanced".
        Choice(workspace, "Level", "Startup guidance level", ["Beginner", "Standard", "Advanced"], new[] { "Beginner", "Standard", "Advanced" }[Math.Clamp(p.Level, 0, 2)]);
        Choice(workspace, "StartupView", "Startup viewer", ProductContext.IsOffice ? ["Source page"] : ["Renravik", "Source page"], ProductContext.IsOffice || p.StartupView == 1 ? "Source page" : "Renravik");
        // When ProductContext.IsOffice is true, a stored "Layout" or "Monitor" tab is not in the
        // list, so "Toolbox" is shown in its place.
        Choice(workspace, "StartupTab", "Startup right-hand tab", ProductContext.IsOffice ? ["Toolbox", "Favourites"] : ["Layout", "Toolbox", "Favourites", "Monitor"], ProductContext.IsOffice && p.StartupTab is "Layout" or "Monitor" ? "Toolbox" : p.StartupTab);
        Check(workspace, "Hints", "Show hover explanations", p.Hints);
        Check(workspace, "ShowPagePanel", "Show source-page sidebar", p.ShowPagePanel);
        Check(workspace, "FitOnOpen", "Fit the page when opening a document", p.FitOnOpen);
        Text(workspace, "PagePanelWidth", "Source sidebar width · 190–360 pixels", p.PagePanelWidth);
        Text(workspace, "InspectorWidth", "Right-hand panel width · 260–480 pixels", p.InspectorWidth);
        Text(workspace, "ThumbnailHeight", "Thumbnail height · 60–180 pixels", p.ThumbnailHeight);
        // Formatted with the invariant culture so a step of 0.1 matches the "0.1" item in any
        // locale; ReadDraft parses it back the same way.
        Choice(workspace, "NumberStep", "Millimetre adjustment step", ["1", "0.1", "0.01"], p.NumberStep.ToString(CultureInfo.InvariantCulture));
        // Capture and clear options always start unticked; they act only on the draft being read,
        // not as stored values.
        Check(workspace, "CaptureLayout", "Use current sheet/layout as my startup default", false);
        Check(workspace, "ClearLayout", "Clear my saved startup layout", false);

        var names = Category("Page names", "data table names common presets context menu covers rename", "Choose names from the source-page context menu. Table order controls menu order within each group. Editing presets never renames existing pages. Names are labels, not printed artwork.");
        Names.Clear();
        // A null stored list falls back to the supplied default page names.
        foreach (var name in p.PageNames ?? MainWindow.DefaultPageNames())
            Names.Add(new NameRow { Name = name.Name, Group = name.Group, Enabled = name.Enabled });
        nameGrid = new DataGrid
        {
            ItemsSource = Names,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            CanUserSortColumns = false,
            SelectionMode = DataGridSelectionMode.Single,
            MinHeight = 300,
            MaxHeight = 400,
            Margin = new Thickness(0, 10, 0, 8),
        };
        nameGrid.Columns.Add(new DataGridTextColumn { Header = "Name", Binding = new System.Windows.Data.Binding("Name"), Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        nameGrid.Columns.Add(new DataGridTextColumn { Header = "Group", Binding = new System.Windows.Data.Binding("Group"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        nameGrid.Columns.Add(new DataGridCheckBoxColumn { Header = "In menu", Binding = new System.Windows.Data.Binding("Enabled"), Width = 75 });
        names.Children.Add(nameGrid);
        var nameButtons = new WrapPanel();
        names.Children.Add(nameButtons);
        // Any open cell edit is committed before the list changes. New rows are numbered from the
        // row count, so with 4 rows the new row is "New name 5".
        Button(nameButtons, "Add", () => { CommitNames(); var row = new NameRow { Name = "New name " + (Names.Count + 1) }; Names.Add(row); nameGrid.SelectedItem = row; nameGrid.ScrollIntoView(row); });
        Button(nameButtons, "Remove", () => { CommitNames(); if (nameGrid.SelectedItem is NameRow row) Names.Remove(row); });
        Button(nameButtons, "Move up", () => MoveName(-1));
        Button(nameButtons, "Move down", () => MoveName(1));

        var tools = Category("Favourites", "favorite favourite starred shortcuts tools order", "Your ordered list appears in the right-hand Favourites tab. You can also star any tool directly in the Toolbox. Changes here apply when saved.");
        selectedTools.Clear();
        // Stored ids are resolved against the tool catalogue in order; unknown ids are dropped and
        // repeated ids are added once.
        foreach (var id in p.Favourites ?? Array.Empty<string>()) if (ToolCatalog.Available.FirstOrDefault(t => t.Id == id) is { } tool && !selectedTools.Contains(tool)) selectedTools.Add(tool);
        var available = new ComboBox { ItemsSource = ToolCatalog.Available.OrderBy(t => t.Title).ToArray(), DisplayMemberPath = "Title", SelectedIndex = 0 };
        tools.Children.Add(available);
        var list = new ListBox { ItemsSource = selectedTools, DisplayMemberPath = "Title", Height = 310, Margin = new Thickness(0, 8, 0, 8) };
        tools.Children.Add(list);
        var toolButtons = new WrapPanel();
        tools.Children.Add(toolButtons);
        Button(toolButtons, "Add selected tool", () => { if (available.SelectedItem is ToolSpec tool && !selectedTools.Contains(tool)) { selectedTools.Add(tool); list.SelectedItem = tool; } });
        Button(toolButtons, "Remove", () => { if (list.SelectedItem is ToolSpec tool) selectedTools.Remove(tool); });
        // Moves the selected favourite one place and keeps it selected; with nothing selected
        // (index -1) or at either end, it does nothing.
        void MoveTool(int direction) { var index = list.SelectedIndex; var target = index + direction; if (index >= 0 && target >= 0 && target < selectedTools.Count) { selectedTools.Move(index, target); list.SelectedIndex = target; } }
        Button(toolButtons, "Move up", () => MoveTool(-1));
        Button(toolButtons, "Move down", () => MoveTool(1));

        var keyboard = Category("Keyboard & tasks", "accelerators shortcut keys mapping tasks sequences commands conflicts", "Scope: main workspace, outside text editors and tables. Ctrl+C/X/V/A and Delete retain page/text editing behaviour. F1 stays Help. Alt+underlined button letters operate the current dialog. Saved task shortcuts prepare a review before Apply.");
        shortcutEditor = new ShortcutEditor(this, p.Shortcuts);
        keyboard.Children.Add(shortcutEditor);

        var output = Category("Output defaults", "export folder file naming printer suffix proof dpi density watermark", "Defaults apply when opening a new output form. They do not change saved documents. The filename suffix applies to new PDF output.");
        Text(output, "OutputFolder", "Preferred export / saved-job folder · blank uses the dialog's usual location", p.OutputFolder);
        var folderButtons = new WrapPanel(); output.Children.Add(folderButtons);
        Button(folderButtons, "Choose folder…", () => { var dialog = new OpenFolderDialog { Title = "Preferred output folder" }; if (dialog.ShowDialog(this) == true) ((TextBox)fields["OutputFolder"]).Text = dialog.FolderName; });
        Text(output, "PrintFileSuffix", ProductContext.IsOffice ? "Document PDF filename suffix" : "Printer PDF filename suffix", p.PrintFileSuffix);
        Text(output, "ProofDpi", "Customer proof default DPI · 48–96", p.ProofDpi);
        Text(output, "ProofDensity", "PROOF watermark density · 15–65%", p.ProofDensity);

        var checks = Category("Checks & recovery", "check profiles thresholds autosave backup recovery interval", "Check defaults are for new sessions. Existing jobs and active queues keep their checks. Recovery retains the latest valid draft; its interval applies after saving preferences.");
        Check(checks, "CaptureChecks", "Save the currently selected print checks and thresholds as my defaults", false);
        Check(checks, "ClearChecks", "Use supplied check defaults on future starts", false);
        Text(checks, "RecoverySeconds", "Draft recovery interval · 15–600 seconds", p.RecoverySeconds);

        // Selection is restored by header text, which is why callers pass category titles such as
        // "Workspace".
        Tabs.SelectedItem = Tabs.Items.OfType<TabItem>().FirstOrDefault(t => t.Header?.ToString() == category) ?? Tabs.Items[0];
        // Reapplies any search text already typed, since the tabs were just recreated.
        Filter();
        building = false;
    }

    /// <summary>Exercise the same debounce and apply path used by user interaction.</summary>
    internal async Task VerifyAutomaticAsync(Action<bool, string> check)
    {
        var prior = host.CurrentDesktopPreferences;
        var automatic = (CheckBox)fields["AutoSavePreferences"];
        var height = (TextBox)fields["ThumbnailHeight"];
        var originalHeight = height.Text;
        try
        {
            automatic.IsChecked = true;
            // Setting IsChecked does not raise Click, so the click is raised explicitly to run the
            // checkbox handler that saves the mode.
            automatic.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            height.Text = "111";
            ScheduleAutomatic();
            // 900 ms is longer than the 650 ms debounce, so the tick has had time to run before
            // the check.
            await Task.Delay(900);
            check(host.CurrentDesktopPreferences.AutoSavePreferences && host.CurrentDesktopPreferences.ThumbnailHeight == 111,
                "Automatic mode applies valid accepted settings after debounce");
            height.Text = "invalid";
            ScheduleAutomatic();
            await Task.Delay(900);
            // The invalid value makes ReadDraft throw inside Tick, so the height applied earlier
            // must still be 111.
            check(host.CurrentDesktopPreferences.ThumbnailHeight == 111, "Invalid automatic draft preserves previous good settings");
            automatic.IsChecked = false;
            automatic.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            height.Text = "112";
            ScheduleAutomatic();
            await Task.Delay(900);
            // With the mode off, ScheduleAutomatic returns early, so 112 must not reach the host.
            check(!host.CurrentDesktopPreferences.AutoSavePreferences && host.CurrentDesktopPreferences.ThumbnailHeight == 111,
                "Turning automatic saving off leaves later edits staged");
        }
        finally
        {
            automaticTimer.Stop();
            // The restore below changes controls, so `building` is set first to keep it from
            // scheduling another save.
            building = true;
            automatic.IsChecked = prior.AutoSavePreferences;
            height.Text = originalHeight;
            basis = basis with { AutoSavePreferences = prior.AutoSavePreferences };
            host.AcceptPreferences(prior);
            building = false;
        }
    }

    /// <summary>
    /// Commits the cell and then the row; the row commit is attempted only if the cell commit
    /// succeeded. A failure throws, so callers never work on a half-edited table.
    /// </summary>
    private void CommitNames()
    {
        if (!nameGrid.CommitEdit(DataGridEditingUnit.Cell, true) || !nameGrid.CommitEdit(DataGridEditingUnit.Row, true)) throw new LayoutException("Complete the page-name table edit first.");
    }

    private void MoveName(int delta)
    {
        // Commits first so an open edit is not lost when the row moves.
        CommitNames();
        int index = nameGrid.SelectedIndex, target = index + delta;
        if (index >= 0 && target >= 0 && target < Names.Count) { Names.Move(index, target); nameGrid.SelectedIndex = target; }
    }

    /// <summary>
    /// Builds and validates a full preferences record from the form without applying it. It throws
    /// a LayoutException for a pending table edit, conflicting capture/clear options or bad
    /// numbers.
    /// </summary>
    internal MainWindow.Preferences ReadDraft()
    {
        CommitNames();
        // Ticking both capture and clear is rejected, so the Checks and StartupLayout choices
        // below never have to pick between them.
        if (B("CaptureLayout") && B("ClearLayout")) throw new LayoutException("Choose either capture or clear startup layout.");
        if (B("CaptureChecks") && B("ClearChecks")) throw new LayoutException("Choose either capture or clear check defaults.");
        // Unlisted members keep their `basis` values. Checks and StartupLayout become null when
        // clear is ticked, a fresh host capture when capture is ticked, and otherwise keep the
        // basis value.
        return MainWindow.ValidatePreferences(basis with
        {
            AutoSavePreferences = B("AutoSavePreferences"),
            Shortcuts = shortcutEditor.Read(),
            Level = Array.IndexOf(new[] { "Beginner", "Standard", "Advanced" }, C("Level")),
            Hints = B("Hints"),
            Favourites = selectedTools.Select(t => t.Id).ToArray(),
            NumberStep = double.Parse(C("NumberStep"), CultureInfo.InvariantCulture),
            ProofDpi = I("ProofDpi"),
            ProofDensity = N("ProofDensity"),
            PageNames = Names.Select(n => new PageNamePreset(n.Name, n.Group, n.Enabled)).ToArray(),
            ShowPagePanel = B("ShowPagePanel"), PagePanelWidth = N("PagePanelWidth"), InspectorWidth = N("InspectorWidth"), ThumbnailHeight = N("ThumbnailHeight"),
            StartupView = C("StartupView") == "Source page" ? 1 : 0,
            StartupTab = C("StartupTab"), FitOnOpen = B("FitOnOpen"), OutputFolder = T("OutputFolder"),
            PrintFileSuffix = T("PrintFileSuffix"), RecoverySeconds = I("RecoverySeconds"),
            Checks = B("ClearChecks") ? null : B("CaptureChecks") ? host.CaptureCheckDefaults() : basis.Checks,
            StartupLayout = B("ClearLayout") ? null : B("CaptureLayout") ? host.CaptureStartupLayout() : basis.StartupLayout,
        }, true);
    }

    /// <summary>
    /// Offers two contextual actions: the first only runs ReadDraft so any validation error
    /// surfaces, without applying anything; the second resets the selected category in the draft.
    /// </summary>
    public IReadOnlyList<ContextFix> Fixes() => [new("Validate these settings", "Check numeric ranges, page-name rules and keyboard conflicts. Invalid or missing values are explained before settings are saved.", () => { ReadDraft(); status.Text = "Settings are valid. Save preferences to apply."; return Task.CompletedTask; }),
        new("Restore this category's defaults", "Reset the selected settings category to supplied defaults. This only changes the draft until you save.", () => { ResetCategory(); return Task.CompletedTask; })];

    /// <summary>
    /// Shows only tabs whose search text contains the trimmed query, ignoring case; an empty query
    /// matches every tab, so clearing the box shows all categories again.
    /// </summary>
    private void Filter()
    {
        string query = Search.Text.Trim();
        foreach (var item in keywords) item.Key.Visibility = item.Value.Contains(query, StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
        // If the current tab was hidden, selection moves to the first visible tab, or to none when
        // nothing matches.
        if (Tabs.SelectedItem is not TabItem current || current.Visibility != Visibility.Visible) Tabs.SelectedItem = keywords.Keys.FirstOrDefault(t => t.Visibility == Visibility.Visible);
        status.Text = keywords.Keys.All(t => t.Visibility != Visibility.Visible) ? "No matching settings. Clear the search to see every category." : "";
    }

    /// <summary>
    /// Resets only the controls of the selected tab, falling back to Workspace when no tab is
    /// selected. Nothing is applied until the draft is saved.
    /// </summary>
    private void ResetCategory()
    {
        var selected = Tabs.SelectedItem as TabItem;
        // Positional defaults record; only the members read below are used for resetting.
        var defaults = new MainWindow.Preferences(0, true, null!, 1, 72, 30, null, null, null!, true, 240, 306, 118, 0, "Layout", true, "", "-PRINTER", 35, null!, false, "");
        switch (selected?.Header?.ToString() ?? "Workspace")
        {
            case "Workspace":
                Field("Level", "Beginner"); Field("Hints", defaults.Hints); Field("NumberStep", "1");
                Field("ShowPagePanel", defaults.ShowPagePanel); Field("PagePanelWidth", defaults.PagePanelWidth);
                Field("InspectorWidth", defaults.InspectorWidth); Field("ThumbnailHeight", defaults.ThumbnailHeight);
                Field("StartupView", "Renravik"); Field("StartupTab", defaults.StartupTab); Field("FitOnOpen", defaults.FitOnOpen);
                // Ticking ClearLayout means the next saved draft has a null StartupLayout.
                Field("CaptureLayout", false); Field("ClearLayout", true);
                break;
            case "Page names":
                // Pending grid edits are cancelled rather than committed, because the rows are
                // about to be replaced anyway.
                nameGrid.CancelEdit(DataGridEditingUnit.Cell); nameGrid.CancelEdit(DataGridEditingUnit.Row);
                Names.Clear(); foreach (var name in MainWindow.DefaultPageNames()) Names.Add(new NameRow { Name = name.Name, Group = name.Group, Enabled = name.Enabled });
                break;
            case "Favourites":
                selectedTools.Clear(); // Empty selection is the supplied default.
                break;
            case "Keyboard & tasks":
                shortcutEditor.Load(null!); break;
            case "Output defaults":
                Field("OutputFolder", defaults.OutputFolder); Field("PrintFileSuffix", defaults.PrintFileSuffix);
                Field("ProofDpi", defaults.ProofDpi); Field("ProofDensity", defaults.ProofDensity);
                break;
            case "Checks & recovery":
                // As with the layout, ticking ClearChecks makes the next saved draft have null
                // Checks.
                Field("CaptureChecks", false); Field("ClearChecks", true); Field("RecoverySeconds", defaults.RecoverySeconds);
                break;
        }
        status.Text = "Supplied defaults restored for this category. Save preferences to apply, or Cancel to discard.";
    }

    /// <summary>
    /// Sets a registered control from a plain value: text via current-culture formatting,
    /// checkboxes from a bool, combo boxes by selecting the matching item. Other control types are
    /// ignored.
    /// </summary>
    private void Field(string key, object value)
    {
        var control = fields[key];
        switch (control)
        {
            case TextBox text: text.Text = Convert.ToString(value, CultureInfo.CurrentCulture) ?? ""; break;
            case CheckBox check: check.IsChecked = (bool)value; break;
            case ComboBox choice: choice.SelectedItem = value; break;
        }
    }

    internal static MainWindow.Preferences ReadPortable(string path)
    {
        // The size is checked before reading, so an oversized file is rejected without being
        // loaded into memory.
        if (new FileInfo(path).Length > 1_048_576) throw new LayoutException("Settings file exceeds 1 MB.");
        var file = JsonSerializer.Deserialize<PortableSettings>(File.ReadAllText(path)) ?? throw new LayoutException("Settings file is empty.");
        // Only the exact format string with Version 1 and a non-null Preferences object is
        // accepted.
        if (file.Format != "RenraVik preferences" || file.Version != 1 || file.Preferences is null) throw new LayoutException("This is not a supported RenraVik settings file.");
        return MainWindow.ValidatePreferences(file.Preferences, true);
    }

    internal static void WritePortable(string path, MainWindow.Preferences p)
    {
        // Creates the target folder first so the temporary file can be written next to the
        // destination.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Validate before replacing an existing backup/export.
        var data = new PortableSettings("RenraVik preferences", 1, MainWindow.ValidatePreferences(p, false));
        // A random suffix keeps the temporary name from clashing with another file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
            // The destination is overwritten only after the full text has been written, so a
            // failed write never leaves a partial settings file at `path`.
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Versioned envelope written to and read from settings files; ReadPortable checks Format and
    /// Version before using Preferences.
    /// </summary>
    private sealed record PortableSettings(string Format, int Version, MainWindow.Preferences Preferences);

    private void Import()
    {
        var picker = new OpenFileDialog { Filter = "RenraVik settings|*.renraviksettings|JSON|*.json" };
        if (picker.ShowDialog(this) != true) return;
        // An import replaces only the draft basis and rebuilds the form; the host's active
        // preferences do not change until the draft is saved.
        basis = ReadPortable(picker.FileName);
        Build("Workspace"); status.Text = "Imported into this draft. Review the categories, then Save preferences to apply.";
    }

    private void Export()
    {
        // The draft is read and validated before the save dialog opens, so an invalid form fails
        // without asking for a file name.
        var draft = ReadDraft();
        var picker = new SaveFileDialog { Filter = "RenraVik settings|*.renraviksettings", FileName = "My-RenraVik.renraviksettings" };
        // StartupWorkspace is cleared in the exported copy only; the draft itself is not changed.
        if (picker.ShowDialog(this) == true) { WritePortable(picker.FileName, draft with { StartupWorkspace = "" }); status.Text = "Settings exported. This does not change your active preferences."; }
    }
}
