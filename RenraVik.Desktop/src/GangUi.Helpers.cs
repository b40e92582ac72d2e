/*
 * GangUi: the labelled-input helpers the gang, easy-production and box-marks dialogs stack into
 * their panels. Each helper adds its label (where it has one) and then its control to the panel
 * and returns the control; millimetre values are shown and read with invariant digits.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using RenraVik.Core;

namespace RenraVik.App;

/// <summary>
/// Labelled-input helpers that the gang, easy-production and box-marks dialogs use to fill their
/// panels. Each one adds its label, when there is one, and then its control to the panel, and
/// returns the control. The label is kept in the control's Tag, so Number, Int and Long can name
/// the field when they reject its text. Numbers are formatted and parsed with invariant culture.
/// </summary>
internal static class GangUi
{
    static void Label(Panel panel, string label)
    {
        // An empty label adds nothing, so the control follows directly.
        if (label.Length > 0) panel.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 2) });
    }

    internal static ScrollViewer Scroll(UIElement content) => new() { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    internal static Button Button(Panel panel, string caption, Action click)
    {
        var button = new Button { Content = caption, Margin = new(3), Padding = new(8, 4, 8, 4) };
        button.Click += (_, _) => click();
        panel.Children.Add(button);
        return button;
    }

    internal static CheckBox Check(Panel panel, string label, bool value)
    {
        var check = new CheckBox { Content = label, IsChecked = value, Margin = new(0, 4, 0, 4), VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(check);
        return check;
    }

    internal static ComboBox Choice(Panel panel, string label, IEnumerable<string> options, int selected = 0)
    {
        Label(panel, label);
        // Options are copied into an array; Tag holds the label for error messages.
        var choice = new ComboBox { ItemsSource = options.ToArray(), SelectedIndex = selected, Tag = label };
        panel.Children.Add(choice);
        return choice;
    }

    internal static TextBox Text(Panel panel, string label, string value)
    {
        Label(panel, label);
        var text = new TextBox { Text = value, Tag = label };
        panel.Children.Add(text);
        return text;
    }

    /// <summary>
    /// At most three decimals without trailing zeros: 12.5 → "12.5", 1/3 → "0.333", 4 → "4".
    /// </summary>
    internal static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// A comma decimal such as "12,5" fails under invariant culture, and NaN or infinity is
    /// rejected as well.
    /// </summary>
    internal static double Number(TextBox field) =>
        double.TryParse(field.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
            ? value : throw new LayoutException($"{Name(field)} must be a number, using a dot decimal.");

    /// <summary>
    /// Only whole numbers pass: "3.0" fails and "-2" passes.
    /// </summary>
    internal static int Int(TextBox field) =>
        int.TryParse(field.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value : throw new LayoutException($"{Name(field)} must be a whole number.");

    internal static long Long(TextBox field) =>
        long.TryParse(field.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value : throw new LayoutException($"{Name(field)} must be a whole number.");

    /// <summary>
    /// Error messages name the field by Tag, then by ToolTip, and fall back to "Value".
    /// </summary>
    static string Name(TextBox field) => field.Tag as string ?? field.ToolTip as string ?? "Value";
}
