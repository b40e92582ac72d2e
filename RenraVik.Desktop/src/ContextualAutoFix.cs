/*
 * Adds an Auto Fix button above the content of tool windows that trace back to the main window,
 * and builds the dialog that button opens. Attach rewraps the window's content, Actions gathers
 * the choices and ContextFixWindow lists them. A chosen action runs only after the dialog has
 * closed.
 */
using SharedDesktop;
using System.Text.RegularExpressions;
namespace RenraVik.App;
internal static class ContextualAutoFix
{
    internal static void Attach(Window window)
    {
        // The host, the fix windows and the manual never receive a button of their own.
        if (window is MainWindow or OfficeFixWindow or AutoFixWindow or AutoSizeWindow or ContextFixWindow or ManualWindow) return;
        if (window.Content is not UIElement content || (window.Width < 600 && window is not MaskingWindow)) return;
        // Climbs Owner links so a tool opened from another tool still finds the main window; a
        // chain with no MainWindow leaves the tool unchanged.
        Window? owner = window.Owner; while (owner != null && owner is not MainWindow) owner = owner.Owner;
        if (owner is not MainWindow host) return;
        DockPanel panel = new() { Background = window.Background }; DockPanel bar = new() { Margin = new(8,4,8,0) }; DockPanel.SetDock(bar, Dock.Top); panel.Children.Add(bar);
        Button fix = new() { Content = "Auto _Fix…", HorizontalAlignment = HorizontalAlignment.Left, ToolTip = "Inspect this tool, choose a supported correction, or see what information is missing." };
        bar.Children.Add(fix);
        fix.Click += (_, _) => new ContextFixWindow(host, window).ShowDialog();
        // Content is cleared before the panel adopts it because a WPF element can have only one
        // logical parent, and adding it while it is still the window's content throws.
        window.Content = null; panel.Children.Add(content); window.Content = panel;
    }
    /// <summary>
    /// The list order is the dialog order: the tool's own fixes, then up to six inspection buttons,
    /// then the source-PDF check (omitted for ImportWindow), then the reference page.
    /// </summary>
    internal static IReadOnlyList<ContextFix> Actions(MainWindow host, Window tool)
    {
        List<ContextFix> actions = [];
        if (tool is IContextualFix local) actions.AddRange(local.Fixes());
        Button[] checks = MouseMenus.Walk<Button>(tool).Where(b => b.IsVisible && b.IsEnabled && b.Content is string text && IsInspection(text)).Take(6).ToArray();
        for (int index = 0; index < checks.Length; index++) { Button button = checks[index]; string label = button.Content.ToString()!;
            // Raising Click runs the button's handlers with the tool's current settings; the
            // lambda captures this iteration's button, so each entry triggers its own check.
            actions.Add(new(label, "Run this tool's own check or preview with its current settings. It will identify missing inputs and present its supported repair choices; applying a change remains a separate action.", () => { button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); return Task.CompletedTask; })); }
        if (tool is not ImportWindow) actions.Add(new("Check source PDF and repair findings…", "Inspect the current PDF, explain what is missing, and choose a supported repair with before/after preview and Undo.", () => { host.ShowContextChecks(tool); return Task.CompletedTask; }));
        actions.Add(new("Open this tool's reference", "Read the required inputs, limits and workflow for this tool.", () => { host.OpenManual(tool.Title); return Task.CompletedTask; }));
        return actions;
    }
    private static bool IsInspection(string label)
    {
        // Example: "_2 · Check fonts" loses the underscore and the "2 · " prefix, leaving "Check
        // fonts", which passes; "Preview and apply" starts with an allowed verb but fails because
        // it contains "apply".
        string text = Regex.Replace(label.Replace("_", "").Trim(), @"^\d+\s*[·.\-:]\s*", "");
        string[] safe = ["Inspect", "Check", "Preview", "Analyse", "Analyze", "Detect", "Calculate", "Suggest", "Validate", "Build map", "Create report"];
        return safe.Any(v => text.StartsWith(v, StringComparison.OrdinalIgnoreCase)) && !text.Contains("save", StringComparison.OrdinalIgnoreCase) && !text.Contains("apply", StringComparison.OrdinalIgnoreCase);
    }
}
internal sealed class ContextFixWindow : Window
{
    internal ContextFixWindow(MainWindow host, Window tool) { Owner = tool; Title = "Auto Fix · " + tool.Title; Width = 680; Height = 650; Background = Brushes.White;
        StackPanel panel = new() { Margin = new(20) }; ScrollViewer scroll = new() { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; Content = scroll;
        panel.Children.Add(new TextBlock { Text = "Auto Fix · " + tool.Title, FontSize = 22, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "Choose how to proceed. Corrections with different results are listed separately. Required files, measurements, profiles and review choices must come from the job; Auto Fix explains gaps instead of guessing them.", TextWrapping = TextWrapping.Wrap, Margin = new(0,10,0,14) });
        foreach (var fix in ContextualAutoFix.Actions(host, tool)) { Button button = new() { Content = new TextBlock { Text = fix.Label, TextWrapping = TextWrapping.Wrap }, HorizontalContentAlignment = HorizontalAlignment.Left }; panel.Children.Add(button); panel.Children.Add(new TextBlock { Text = fix.Explanation, TextWrapping = TextWrapping.Wrap, Margin = new(6,0,6,14) });
            // The dialog closes before the action runs, so any error message is owned by the tool
            // window, which is still open.
            button.Click += async (_, _) => { Close(); try { await fix.Run(); } catch (Exception exception) { System.Windows.MessageBox.Show(tool, exception.Message, "Auto Fix · needs attention"); } }; }
    }
}
