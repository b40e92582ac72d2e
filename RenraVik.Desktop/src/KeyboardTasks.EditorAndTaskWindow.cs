/*
 * Lets users edit shortcut assignments in a grid and runs a shortcut's saved task as a previewed,
 * reviewable change to the open job. ShortcutEditor turns its rows into ShortcutBinding values
 * through KeyboardTasks.Validate, and records the SHA-256 of a chosen task file in the row.
 * SavedTaskWindow takes one binding and reads the file again, refusing it unless the hash still
 * matches. It then plays the recipe on the current job away from the UI thread and renders one
 * page or sheet at a time. PrepareAsync must finish before ApplyAsync, and Ready completes once
 * preparation ends, whether it succeeded or failed.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed class ShortcutEditor : DockPanel
{
    private readonly Window owner;
    private readonly ObservableCollection<Row> rows = [];
    private readonly DataGrid grid = new();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    internal ShortcutEditor(Window owner, ShortcutBinding[] bindings)
    {
        this.owner = owner;
        StackPanel actions = new();
        SetDock(actions, Dock.Bottom);
        Children.Add(actions);
        WrapPanel row = new(); actions.Children.Add(row);
        void Command(string caption, Action run)
        {
            Button b = new() { Content = caption };
            // Any exception from a command becomes the status text instead of escaping the click
            // handler.
            b.Click += (_, _) => { try { run(); } catch (Exception ex) { status.Text = ex.Message; } };
            row.Children.Add(b);
        }
        Command("Add assignment", () => rows.Add(new Row()));
        Command("Remove", () => { if (grid.SelectedItem is Row r) rows.Remove(r); });
        Command("Choose task file…", ChooseTask);
        Command("Restore supplied shortcuts", () => Load(null));
        Command("Check conflicts", () => { Read(); status.Text = "Assignments are valid. Save preferences to apply."; });
        actions.Children.Add(status);
        grid.ItemsSource = rows; grid.AutoGenerateColumns = false;
        grid.CanUserAddRows = false; grid.CanUserDeleteRows = false; grid.MinHeight = 310;
        // Offers the available actions plus any action already used by the incoming bindings but
        // missing from AvailableActions, so existing assignments still show a title.
        grid.Columns.Add(new DataGridComboBoxColumn
        {
            Header = "Action / task",
            ItemsSource = KeyboardTasks.AvailableActions.Concat(KeyboardTasks.Actions.Where(a => (bindings ?? []).Any(b => b.Action == a.Id) && !KeyboardTasks.AvailableActions.Contains(a))).ToArray(),
            DisplayMemberPath = "Title",
            SelectedValuePath = "Id",
            SelectedValueBinding = new Binding(nameof(Row.Action)),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });
        grid.Columns.Add(new DataGridTextColumn { Header = "Shortcut", Binding = new Binding(nameof(Row.Gesture)), Width = 125 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Saved task", Binding = new Binding(nameof(Row.TaskFile)), IsReadOnly = true, Width = 160 });
        Children.Add(grid); Load(bindings);
    }
    internal void Load(ShortcutBinding[]? bindings)
    {
        // Pending edits are cancelled before clearing, so a half-typed cell is not committed into
        // a row that is being discarded.
        grid.CancelEdit(DataGridEditingUnit.Cell); grid.CancelEdit(DataGridEditingUnit.Row);
        rows.Clear();
        // A null argument loads KeyboardTasks.Defaults(), which is how the restore button resets
        // the grid.
        foreach (ShortcutBinding binding in bindings ?? KeyboardTasks.Defaults()) rows.Add(new Row { Action = binding.Action, Gesture = binding.Gesture, TaskFile = binding.TaskFile, TaskSha256 = binding.TaskSha256 });
    }
    internal ShortcutBinding[] Read()
    {
        // Edits are committed first so a gesture still being typed is part of the result; a failed
        // commit stops the read instead of validating stale values.
        if (!grid.CommitEdit(DataGridEditingUnit.Cell, true) || !grid.CommitEdit(DataGridEditingUnit.Row, true)) throw new LayoutException("Complete the shortcut cell edit first.");
        return KeyboardTasks.Validate(rows.Select(r => new ShortcutBinding(r.Action, r.Gesture, r.TaskFile, r.TaskSha256)).ToArray());
    }
    private void ChooseTask()
    {
        if (grid.SelectedItem is not Row row) throw new LayoutException("Select an assignment row first.");
        OpenFileDialog dialog = new() { Filter = "Saved RenraVik task / sequence|*.renravikseq" };
        if (dialog.ShowDialog(owner) != true) return;
        // The file is read before the row changes, so a file that fails to read leaves the row
        // untouched and its error reaches the status line.
        RecipeFiles.Read(dialog.FileName);
        row.Action = "task"; row.TaskFile = dialog.FileName;
        // PrepareAsync compares against this hex digest using the same Convert.ToHexString form,
        // so any later change to the file's bytes makes the shortcut refuse to run.
        row.TaskSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(dialog.FileName)));
        // Refresh is needed because Row raises no change notifications, so the grid would
        // otherwise keep showing the old values.
        grid.Items.Refresh(); status.Text = "Task captured. The shortcut opens a preview; changed task files require reassignment.";
    }
    internal sealed class Row
    {
        /// <summary>
        /// New rows start on this action until the user picks another.
        /// </summary>
        public string Action { get; set; } = "tool:autofix";
        public string Gesture { get; set; } = "";
        public string TaskFile { get; set; } = "";
        public string TaskSha256 { get; set; } = "";
    }
}

internal sealed class SavedTaskWindow : Window
{
    private readonly MainWindow host; private readonly ShortcutBinding binding;
    /// <summary>
    /// state is a snapshot of host.AutoFixState() taken when the window opens; ApplyAsync refuses
    /// to apply if it has changed since.
    /// </summary>
    private readonly PdfJob input; private readonly string state;
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly System.Windows.Controls.Image image = new();
    private readonly PageNavigator navigator = new();
    private readonly Button apply = new() { Content = "_Apply task", IsEnabled = false };
    /// <summary>
    /// True while preparing or applying; it blocks closing the window and a second apply.
    /// </summary>
    private bool working;
    private Recipe? recipe; private PdfJob? result;
    /// <summary>
    /// Completed in the Loaded handler's finally block, so anyone awaiting Ready resumes even when
    /// preparation throws.
    /// </summary>
    private readonly TaskCompletionSource ready = new();
    internal Task Ready => ready.Task;
    internal PdfJob? Prepared => result;
    internal SavedTaskWindow(MainWindow host, ShortcutBinding binding)
    {
        this.host = host; this.binding = binding;
        input = host.RequireJob(); state = host.AutoFixState();
        Owner = host; Title = "Saved task · review before applying"; Width = 930; Height = 800; Background = System.Windows.Media.Brushes.White;
        DockPanel root = new() { Margin = new Thickness(20), Background = System.Windows.Media.Brushes.White }; Content = root;
        StackPanel bottom = new(); DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        bottom.Children.Add(status); bottom.Children.Add(apply);
        DockPanel.SetDock(navigator, Dock.Top); root.Children.Add(navigator); root.Children.Add(new PreviewZoom(image));
        Loaded += async (_, _) => { try { await PrepareAsync(); } catch (Exception ex) { status.Text = ex.Message; } finally { ready.TrySetResult(); } };
        // A failed render disables Apply, so a page that could not be shown cannot be applied.
        navigator.Changed += async _ => { try { await RenderAsync(); } catch (Exception ex) { status.Text = ex.Message; apply.IsEnabled = false; } };
        apply.Click += async (_, _) => { try { await ApplyAsync(); Close(); } catch (Exception ex) { status.Text = ex.Message; } };
        Closing += (_, e) => { if (working) { e.Cancel = true; status.Text = "Wait for task preparation to finish."; } };
    }
    internal async Task ApplyAsync()
    {
        // Apply needs a prepared result and a rendered image, and RenderAsync enables the button
        // only after the current page has been shown.
        if (working || result is null || recipe is null || image.Source is null || !apply.IsEnabled) throw new LayoutException("Prepare and review the task first.");
        if (host.AutoFixState() != state) throw new LayoutException("The job changed. Reopen and review the task.");
        working = true; apply.IsEnabled = false;
        // Steps of kind "sheet-edits-v1" are left out of the recorded steps. The layout is the
        // host's current one in the office product and the recipe's layout otherwise. Clearing
        // result afterwards makes a second apply fail the first check.
        try { await host.AcceptReviewedDocumentAsync(input, result, "Saved task: " + recipe.Name, recipe.Steps.Where(s => s.Kind != "sheet-edits-v1").ToArray(), applySettings: false, sheetLayout: ProductContext.IsOffice ? host.CurrentLayout() : recipe.Layout); result = null; } finally { working = false; }
    }
    internal async Task PrepareAsync()
    {
        working = true; apply.IsEnabled = false;
        try
        {
            // The checks run in order: the file must exist, be at most 8 × 1024 × 1024 = 8,388,608
            // bytes, and match the stored hash before it is parsed.
            if (!File.Exists(binding.TaskFile)) throw new LayoutException("The mapped task file is missing. Choose its current location in Settings > Keyboard & tasks.");
            if (new FileInfo(binding.TaskFile).Length > 8 * 1024 * 1024) throw new LayoutException("The mapped task exceeds the supported sequence size.");
            byte[] bytes = await File.ReadAllBytesAsync(binding.TaskFile);
            if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)) != binding.TaskSha256) throw new LayoutException("The mapped task changed. Review it and use Choose task file in Settings before running this revision.");
            recipe = JsonSerializer.Deserialize<Recipe>(bytes) ?? throw new LayoutException("The saved task is empty.");
            // Every step's tool kind must pass Licensing.RequireTool before anything is played.
            RecipeFiles.Validate(recipe); foreach (ToolRequest step in recipe.Steps) Licensing.RequireTool(step.Kind);
            result = await Task.Run(() => ProductRecipes.Play(input, recipe));
            // The navigator counts output pages in the office product; otherwise it counts the
            // imposed sheets for the recipe's layout.
            navigator.SetRange(ProductContext.IsOffice ? result.Pages.Count : Imposer.Create(result.Pages, recipe.Layout).Sheets.Count, null);
            await RenderAsync(); status.Text = $"{recipe.Name} · {recipe.Steps.Length} steps · {input.Pages.Count} → {result.Pages.Count} source pages. Review every output side. Apply is one Undo step.";
        }
        finally { working = false; }
    }
    private async Task RenderAsync()
    {
        if (result is null || recipe is null) return; apply.IsEnabled = false;
        // The navigator is 1-based, so value 1 renders index 0.
        int page = navigator.Value - 1;
        var bitmap = ProductContext.IsOffice ? await host.ToolBitmapAsync(result, page, 750u) : await host.PreviewLayoutPageAsync(result, Imposer.Create(result.Pages, recipe.Layout), page);
        // If the user moved to another page while this render was running, the bitmap is dropped
        // and Apply stays disabled until the current page finishes rendering.
        if (page == navigator.Value - 1) { image.Source = bitmap; apply.IsEnabled = true; }
    }
}
