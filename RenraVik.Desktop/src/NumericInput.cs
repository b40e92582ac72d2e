/*
 * Wraps a numeric TextBox in a two-column grid with repeating up and down buttons and Up/Down key
 * stepping. Wrap registers the box with MouseMenus.Numeric and builds the spinner. Buttons and
 * arrow keys all go through one local Step routine, which parses the text, adds the step from
 * MouseMenus.StepFor, rounds, clamps and writes the text back. Attach swaps the box for that
 * wrapper at the same position in its parent panel.
 */
namespace RenraVik.App;

using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

/// <summary>Large physical up/down targets complement mouse-wheel and arrow-key editing.</summary>
internal static class NumericInput
{
    public static double Step { get; set; } = 1;

    public static FrameworkElement Wrap(TextBox input, double minimum = -2000, double maximum = 2000,
        double? step = null)
    {
        MouseMenus.Numeric(input, minimum, maximum, step);
        Grid grid = new()
        {
            ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = new GridLength(25) } }
        };
        grid.Children.Add(input);
        StackPanel spinner = new() { Margin = new Thickness(0, 3, 0, 8) };
        Grid.SetColumn(spinner, 1);
        grid.Children.Add(spinner);
        foreach ((string symbol, double direction) in new[] { ("▲", 1.0), ("▼", -1.0) })
        {
            RepeatButton button = new()
            {
                Content = symbol, Padding = new Thickness(0), Margin = new Thickness(0),
                FontSize = 8, Height = 16, Focusable = false,
                ToolTip = (direction > 0 ? "Increase" : "Decrease") +
                    " value. Hold to repeat; Up/Down also work."
            };
            // The binding makes the arrows follow the input's IsEnabled, so disabling the box
            // later also disables them.
            button.SetBinding(UIElement.IsEnabledProperty, new Binding("IsEnabled") { Source = input });
            // Step here means the local function below, not the static property with the same
            // name.
            button.Click += (_, _) => Step(direction);
            spinner.Children.Add(button);
        }
        input.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is Key.Up or Key.Down)
            {
                Step(e.Key is Key.Up ? 1 : -1);
                // Marking the key as handled stops the TextBox from also acting on the same key
                // press.
                e.Handled = true;
            }
        };
        return grid;

        void Step(double direction)
        {
            if (!input.IsEnabled || input.IsReadOnly) return;
            // The current culture is tried first and the invariant culture second, so "1.5" still
            // parses under a comma-decimal culture. Text that parses in neither leaves the box
            // unchanged.
            if (!double.TryParse(input.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value) &&
                !double.TryParse(input.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return;
            // For example, text 2.5 with step 1 and maximum 3 gives 3.5, which is clamped to 3 and
            // shown as "3". Rounding to six places removes binary drift such as
            // 0.30000000000000004.
            input.Text = Math.Clamp(Math.Round(value + direction * MouseMenus.StepFor(input, step), 6), minimum, maximum)
                .ToString("0.######", CultureInfo.CurrentCulture);
        }
    }

    /// <summary>Replaces a numeric TextBox in its existing panel with an input plus arrows.</summary>
    public static void Attach(TextBox input, double min = -2000, double max = 2000, double? step = null)
    {
        // Boxes whose parent is not a Panel are left where they are, unwrapped.
        if (input.Parent is not Panel panel) return;
        int index = panel.Children.IndexOf(input);
        // The index is taken before removal, and the box must leave the panel before the grid can
        // adopt it as a child.
        panel.Children.Remove(input);
        panel.Children.Insert(index, Wrap(input, min, max, step));
    }
}
