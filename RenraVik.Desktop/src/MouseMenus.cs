/*
 * Builds right-click menus for text boxes, dropdowns and windows, and clears and refills each menu
 * every time it opens so its items match the control's current state. Initialize registers
 * class-wide Loaded handlers, so every TextBox and ComboBox gets one menu, tracked in a weak
 * table. After loading, images are passed to PreviewZoom. Numeric stores a range and step rule for
 * a text box in a second weak table. The text menu reads that rule when it opens, and StepFor
 * reads it too. WindowActions walks a window's visual tree and turns its buttons, tabs and
 * checkboxes into menu items.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace RenraVik.App;
using Control = System.Windows.Controls.Control;

internal static class MouseMenus
{
    /// <summary>
    /// Replaces the content template with a TextBlock bound to the content itself, so any content
    /// is shown as text in the given brush.
    /// </summary>
    internal static void ColouredLabel(ContentControl control, Brush colour)
    {
        var label = new FrameworkElementFactory(typeof(TextBlock));
        label.SetBinding(TextBlock.TextProperty, new Binding());
        label.SetValue(TextBlock.ForegroundProperty, colour);
        control.ContentTemplate = new DataTemplate { VisualTree = label };
    }

    /// <summary>
    /// ConditionalWeakTable.Add throws on an existing key, so removing first lets a later call
    /// replace an earlier rule.
    /// </summary>
    internal static void Numeric(TextBox input, double min, double max, double? step)
    {
        numbers.Remove(input);
        numbers.Add(input, new NumberRule(min, max, step));
    }

    /// <summary>
    /// A registered rule whose Step is null falls back to NumericInput.Step, not to the fallback
    /// argument, which only applies to unregistered boxes.
    /// </summary>
    internal static double StepFor(TextBox input, double? fallback)
    {
        return numbers.TryGetValue(input, out NumberRule? rule) ? rule.Step ?? NumericInput.Step : fallback ?? NumericInput.Step;
    }

    internal static MenuItem Group(ItemsControl menu, string title)
    {
        MenuItem group = new() { Header = title };
        menu.Items.Add(group);
        return group;
    }

    /// <summary>
    /// Marking the Click handled stops it from bubbling to the menu items that contain this one.
    /// </summary>
    internal static MenuItem Action(ItemsControl menu, string title, Action run, bool enabled = true)
    {
        MenuItem item = new() { Header = title, IsEnabled = enabled };
        item.Click += delegate(object _, RoutedEventArgs e) { e.Handled = true; run(); };
        menu.Items.Add(item);
        return item;
    }

    internal static void Initialize()
    {
        // Class handlers run on every Loaded, including repeats, which is why the attach methods
        // check the attached table first.
        EventManager.RegisterClassHandler(typeof(TextBox), FrameworkElement.LoadedEvent, new RoutedEventHandler((s, _) => AttachText((TextBox)s)));
        EventManager.RegisterClassHandler(typeof(ComboBox), FrameworkElement.LoadedEvent, new RoutedEventHandler((s, _) => AttachChoice((ComboBox)s)));
        // BeginInvoke queues the attach on the dispatcher, so it runs after the Loaded handler
        // returns instead of inside it.
        EventManager.RegisterClassHandler(typeof(Image), FrameworkElement.LoadedEvent, new RoutedEventHandler((s, _) =>
            ((Image)s).Dispatcher.BeginInvoke(() => PreviewZoom.Attach((Image)s))));
    }

    private static void AttachText(TextBox input)
    {
        // One menu per box even if Loaded fires again. The weak table does not keep the box alive.
        if (!attached.TryGetValue(input, out _)) attached.Add(input, new object());
        else return;
        // The text at attach time, refreshed each time the box gains keyboard focus, is what
        // "Restore value" writes back.
        string entry = input.Text;
        input.GotKeyboardFocus += delegate { entry = input.Text; };
        ContextMenu menu = new();
        input.ContextMenu = menu;
        menu.Opened += delegate
        {
            // Rebuilding on every open picks up the current rule, step, enabled state and tooltip.
            menu.Items.Clear();
            MenuItem edit = Group(menu, "Edit text");
            void Command(string title, RoutedCommand command)
            {
                // CommandTarget makes the command act on this box rather than on whatever has
                // focus.
                edit.Items.Add(new MenuItem { Header = title, Command = command, CommandTarget = input });
            }

            Command("Undo typing", ApplicationCommands.Undo);
            Command("Redo typing", ApplicationCommands.Redo);
            Command("Cut", ApplicationCommands.Cut);
            Command("Copy", ApplicationCommands.Copy);
            Command("Paste", ApplicationCommands.Paste);
            Command("Select all", ApplicationCommands.SelectAll);
            if (numbers.TryGetValue(input, out var rule))
            {
                void Adjust(double delta)
                {
                    // Unparsable text leaves the field unchanged. Rounding to six places removes
                    // float drift: 0.1 + 0.2 gives 0.30000000000000004, which becomes 0.3, is then
                    // clamped, and is printed without trailing zeros.
                    if (double.TryParse(input.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double current))
                        input.Text = Math.Clamp(Math.Round(current + delta, 6), rule.Min, rule.Max)
                            .ToString("0.######", CultureInfo.CurrentCulture);
                }

                // Computed once per open, so all adjust items share the state the box had when the
                // menu opened.
                bool writable = !input.IsReadOnly && input.IsEnabled;
                MenuItem adjust = Group(menu, "Adjust value");
                double step = rule.Step ?? NumericInput.Step;
                Action(adjust, $"Increase by {step}", () => Adjust(step), writable);
                Action(adjust, $"Decrease by {step}", () => Adjust(-step), writable);
                Action(adjust, "Restore value from when this field was entered", () => input.Text = entry, writable);
                // Offered only when zero lies inside the allowed range.
                if (rule.Min <= 0 && rule.Max >= 0) Action(adjust, "Set to zero", () => input.Text = "0", writable);
                // Shown only for a null or fractional step. Picking an option writes into the
                // shared rule, which changes the next Increase or Decrease and StepFor. The check
                // uses exact equality, so a step of 0.2 leaves no option checked.
                if (!rule.Step.HasValue || rule.Step < 1)
                {
                    MenuItem mouse = Group(menu, "Mouse step");
                    foreach (double option in new double[] { .1, .25, .5, 1, 5, 10 })
                    {
                        MenuItem item = Action(mouse, option.ToString(CultureInfo.CurrentCulture),
                            () => rule.Step = option, writable);
                        item.IsCheckable = true;
                        item.IsChecked = step == option;
                    }
                }
                MenuItem information = Group(menu, "Field information");
                // Disabled items act as read-only text lines.
                information.Items.Add(new MenuItem { Header = $"Allowed input: {rule.Min} to {rule.Max}", IsEnabled = false });
                information.Items.Add(new MenuItem { Header = "Job checks may impose tighter limits", IsEnabled = false });
            }
            // Any tooltip object is shown through ToString, wrapped at 390 units.
            if (input.ToolTip is { } help)
            {
                ItemCollection helpItems = Group(menu, "Help for this input").Items;
                helpItems.Add(new MenuItem
                {
                    Header = new TextBlock { Text = help.ToString(), TextWrapping = TextWrapping.Wrap, MaxWidth = 390 },
                    IsEnabled = false
                });
            }
        };
    }

    /// <summary>
    /// Fields are mutable so the mouse-step menu can change Step on the stored instance.
    /// </summary>
    internal sealed class NumberRule(double min, double max, double? step)
    {
        public double Min = min, Max = max;
        public double? Step = step;
    }
    /// <summary>
    /// Weak keys, so registering a rule never keeps a text box alive.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBox, NumberRule> numbers = [];

    private static void AttachChoice(ComboBox choice)
    {
        if (attached.TryGetValue(choice, out _)) return;
        attached.Add(choice, new object());
        ContextMenu menu = new();
        choice.ContextMenu = menu;
        menu.Opened += delegate
        {
            menu.Items.Clear();
            MenuItem available = Group(menu, "Choose an option");
            // Lists at most the first 100 items. Each entry selects the exact object it was built
            // from.
            foreach (object item in choice.Items.Cast<object>().Take(100))
            {
                object captured = item;
                // A ComboBoxItem shows its Content and any other item its ToString. Null becomes
                // an empty header.
                string title = item is ComboBoxItem named ? named.Content?.ToString() ?? "" : item.ToString() ?? "";
                MenuItem entry = Action(available, title, () => choice.SelectedItem = captured, choice.IsEnabled);
                entry.IsCheckable = true;
                entry.IsChecked = Equals(choice.SelectedItem, captured);
            }
            MenuItem move = Group(menu, "Move selection");
            // When nothing is selected (index -1), Previous is disabled and Next selects index 0.
            Action(move, "Previous option", () => choice.SelectedIndex--,
                choice.IsEnabled && choice.SelectedIndex > 0);
            Action(move, "Next option", () => choice.SelectedIndex++,
                choice.IsEnabled && choice.SelectedIndex + 1 < choice.Items.Count);
        };
    }

    /// <summary>
    /// Lazy depth-first pre-order walk that includes the root, recursing one iterator per tree
    /// level.
    /// </summary>
    internal static IEnumerable<T> Walk<T>(this DependencyObject root) where T : DependencyObject
    {
        if (root is T match) yield return match;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (T found in Walk<T>(VisualTreeHelper.GetChild(root, i))) yield return found;
    }

    internal static void WindowActions(Window window)
    {
        // MainWindow builds its own menus, so it is handed off here.
        if (window is MainWindow formatter) { formatter.AttachMouseMenus(); return; }
        // An existing context menu is left untouched, which also stops a second call from adding
        // another.
        if (window.ContextMenu is not null) return;
        ContextMenu menu = new();
        window.ContextMenu = menu;
        menu.Opened += delegate
        {
            menu.Items.Clear();
            Dictionary<string, MenuItem> groups = [];
            // Only visible buttons with text content are mirrored, and buttons inside a
            // PreviewZoom are skipped.
            Button[] buttons = Walk<Button>(window)
                .Where(button => button.IsVisible && button.Content is string && !InsideZoom(button))
                .ToArray();
            foreach (Button button in buttons)
            {
                string title = button.Content.ToString()!;
                // The first matching test wins, checked in order. "Save and close" goes to Window,
                // and "Check file" goes to Files & delivery because "file" is tested before
                // "check". Only "Extract PDF text" is matched case-sensitively.
                string group = title.Contains("Close", StringComparison.OrdinalIgnoreCase)
                                || title.Contains("cancel", StringComparison.OrdinalIgnoreCase) ? "Window"
                               : title.Contains("Save", StringComparison.OrdinalIgnoreCase)
                                || title.Contains("file", StringComparison.OrdinalIgnoreCase)
                                || title.Contains("export", StringComparison.OrdinalIgnoreCase) ? "Files & delivery"
                               : title.Contains("preview", StringComparison.OrdinalIgnoreCase)
                                || title.Contains("check", StringComparison.OrdinalIgnoreCase)
                                || title.Contains("Extract PDF text") ? "Preview & inspect"
                               : "Actions for this window";
                // Groups are created on demand, in the order their first button is found.
                if (!groups.TryGetValue(group, out MenuItem? menuGroup)) groups[group] = menuGroup = Group(menu, group);
                // Raising ClickEvent runs the button's Click handlers from the menu. Each item's
                // enabled state copies the button's.
                Action(menuGroup, title, () => button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)), button.IsEnabled);
            }
            // Only the first TabControl found is used, and its items are cast to TabItem.
            if (Walk<TabControl>(window).FirstOrDefault() is { } tabs)
            {
                MenuItem go = Group(menu, "Show section");
                foreach (TabItem page in tabs.Items.Cast<TabItem>())
                {
                    TabItem captured = page;
                    Action(go, page.Header?.ToString() ?? "Section", () => tabs.SelectedItem = captured);
                }
            }
            CheckBox[] checkboxes = Walk<CheckBox>(window).Where(c => c.IsVisible && c.Content is string).ToArray();
            if (checkboxes.Length > 0)
            {
                MenuItem options = Group(menu, "Options");
                foreach (CheckBox option in checkboxes)
                {
                    // Toggles the checkbox. An indeterminate (null) state counts as unchecked, so
                    // it becomes checked.
                    MenuItem item = Action(options, option.Content.ToString()!,
                        () => option.IsChecked = !option.IsChecked.GetValueOrDefault(), option.IsEnabled);
                    item.IsCheckable = true;
                    item.IsChecked = option.IsChecked.GetValueOrDefault();
                }
            }
            // Ensures the menu never opens empty by offering Close.
            if (menu.Items.Count == 0) Action(Group(menu, "Window"), "Close", window.Close);
        };
    }

    /// <summary>
    /// Climbs visual parents up to the root, so any PreviewZoom ancestor counts.
    /// </summary>
    private static bool InsideZoom(DependencyObject node)
    {
        for (DependencyObject? parent = VisualTreeHelper.GetParent(node); parent is not null; parent = VisualTreeHelper.GetParent(parent))
            if (parent is PreviewZoom) return true;
        return false;
    }

    /// <summary>
    /// Shared by text boxes and dropdowns to mark controls that already have a menu, without
    /// keeping them alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, object> attached = [];
}

/// <summary>
/// Editable row pairing a name with page text, defaulting to "part" and "1".
/// </summary>
internal sealed class NamedExtractionRow
{
    public string Name { get; set; } = "part";
    public string Pages { get; set; } = "1";
}
