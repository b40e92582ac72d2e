/*
 * Provides a floating panel that stages, lists and commits masking rectangles, and a ruler element
 * that draws millimetre ticks along a page view. MaskingWindow keeps no tape state of its own. Its
 * buttons call host methods, and the host pushes pending pieces and feedback back in through
 * UpdateDrafts, ShowStroke and Message. The apply button turns the scope choice into a string,
 * awaits the host, and shows any exception message in the status line. MetricRuler receives the
 * page origin, on-screen length and physical length through Track, and repaints only when one of
 * these changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenraVik.Core;

namespace RenraVik.App;

internal sealed class MaskingWindow : Window, IContextualFix
{
    private readonly MainWindow host;
    /// <summary>
    /// The item order matters because the apply handler maps by index: 1 is all, 2 is odd, 3 is
    /// even, 4 uses the range text, and any other index means current.
    /// </summary>
    private readonly ComboBox scope = new() { ItemsSource = new[] { "Current source page", "All pages", "Odd pages", "Even pages", "Custom range" }, SelectedIndex = 0 };
    private readonly TextBox range = new() { Text = "1..4", IsEnabled = false };
    private readonly TextBlock count = new() { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly ListBox list = new() { Height = 150 };
    private readonly Button apply;
    /// <summary>
    /// This is true when the pending pieces lie on more than one page; while it is true, both the
    /// scope and range controls stay disabled.
    /// </summary>
    private bool multiple;

    internal MaskingWindow(MainWindow host)
    {
        this.host = host;
        Owner = host;
        Title = "Masking tape · drag directly on the source page";
        Width = 370;
        Height = 600;
        MinWidth = 330;
        MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // This places the panel near the host's right edge. For example, Left 100 and ActualWidth
        // 1200 give 100 + 1200 - 370 - 25 = 905; Math.Max keeps the result from going negative.
        Left = Math.Max(0, host.Left + host.ActualWidth - Width - 25);
        Top = Math.Max(0, host.Top + 110);
        Background = Brushes.White;
        var panel = new StackPanel { Margin = new Thickness(18), Background = Brushes.White };
        panel.Children.Add(new TextBlock { Text = "Masking tape", FontSize = 24, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = "Drag across the source page to cover an area. Draw several pieces, then apply them together. Alt + drag pans; Escape cancels a stroke.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 12) });
        panel.Children.Add(new TextBlock { Text = "Apply these positions to" });
        panel.Children.Add(scope);
        panel.Children.Add(range);
        // The range box is enabled only for Custom range and only while the drafts stay on one
        // page; UpdateDrafts applies the same rule so the two paths agree.
        scope.SelectionChanged += (_, _) => range.IsEnabled = scope.SelectedIndex == 4 && !multiple;
        panel.Children.Add(count);
        panel.Children.Add(list);
        var buttons = new WrapPanel();
        Button(buttons, "Undo drawing", host.UndoTape);
        Button(buttons, "Redo drawing", host.RedoTape);
        Button(buttons, "Last tape", host.RecallTape);
        Button(buttons, "Clear pending", host.ClearTape);
        panel.Children.Add(buttons);
        apply = new Button { Content = "Apply tape to job", Background = new SolidColorBrush(Color.FromRgb(188, 229, 215)) };
        apply.Click += async (_, _) =>
        {
            // Disabling the button while awaiting stops a second click from starting another
            // apply; the finally block re-enables it even when the host throws.
            apply.IsEnabled = false;
            try { await host.ApplyMaskingTapeAsync(scope.SelectedIndex switch { 1 => "all", 2 => "odd", 3 => "even", 4 => range.Text, _ => "current" }); }
            catch (Exception exception) { Message(exception.Message); }
            finally { apply.IsEnabled = true; }
        };
        panel.Children.Add(apply);
        var close = new Button { Content = "Done" };
        close.Click += (_, _) => Close();
        panel.Children.Add(close);
        panel.Children.Add(status);
        panel.Children.Add(new TextBlock { Text = "White tape is a removable visual cover; underlying PDF content remains. The red outline does not print.", FontSize = 11, Foreground = Brushes.SlateGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
        scope.ToolTip = "Reuse these physical positions on the chosen pages. Drawing on several pages keeps each piece on its own page.";
        range.ToolTip = "Examples: 1..4, 1,3,5, odd or even. All pieces must fit every target page.";
        apply.ToolTip = "Commit the white covers as one undoable change to the working PDF.";
        Content = new ScrollViewer { Content = panel, Background = Brushes.White, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// Both fixes wrap synchronous host calls and return a completed task to fit the ContextFix
    /// delegate.
    /// </summary>
    public IReadOnlyList<ContextFix> Fixes() =>
    [
        new ContextFix("Undo the last pending rectangle", "Remove the most recent staged mask. Redo drawing restores it; no PDF change is applied.", () => { host.UndoTape(); return Task.CompletedTask; }),
        new ContextFix("Clear pending rectangles", "Clear the staged mask positions so you can draw them again. Undo drawing restores the pending arrangement.", () => { host.ClearTape(); return Task.CompletedTask; })
    ];

    internal void UpdateDrafts(TapeDraft[] pending)
    {
        // For example, pieces on pages 0, 0 and 2 give two distinct pages, so multiple becomes
        // true.
        multiple = pending.Select(t => t.Page).Distinct().Count() > 1;
        scope.IsEnabled = !multiple;
        range.IsEnabled = !multiple && scope.SelectedIndex == 4;
        count.Text = $"{pending.Length} pending piece(s)" + (multiple ? " · drawn on multiple pages; each stays on its own page" : "");
        // Page indexes are zero-based and shown one-based; coordinates show at most one decimal,
        // so 12.34 appears as 12.3.
        list.ItemsSource = pending.Select((t, i) => $"{i + 1}. Page {t.Page + 1}: {t.Rectangle.X:0.#}, {t.Rectangle.Y:0.#} mm\n    {t.Rectangle.Width:0.#} × {t.Rectangle.Height:0.#} mm").ToArray();
    }

    internal void ShowStroke(PageRectangle r) => Message($"Drawing: {r.Width:0.0} × {r.Height:0.0} mm\nx {r.X:0.0}, y {r.Y:0.0} mm");
    internal void Message(string text) => status.Text = text;
    /// <summary>
    /// The tooltip is picked by matching the label text, so any label not listed receives the Clear
    /// pending wording.
    /// </summary>
    private static void Button(Panel row, string text, Action action)
    {
        var button = new Button { Content = text, Padding = new Thickness(7, 5, 7, 5) };
        button.ToolTip = text switch
        {
            "Undo drawing" => "Remove the last pending rectangle; applied tape uses the main Undo button.",
            "Redo drawing" => "Restore the pending rectangle you just undid.",
            "Last tape" => "Recall the last applied arrangement on the current source page.",
            _ => "Remove the pending rectangles. This drawing change can be undone."
        };
        button.Click += (_, _) => action();
        row.Children.Add(button);
    }
}

internal sealed class MetricRuler : FrameworkElement
{
    /// <summary>
    /// start is the pixel offset of the page's zero millimetre, pixels is the page's on-screen
    /// length, and millimetres is its physical length.
    /// </summary>
    private double start, pixels, millimetres;
    private bool active;
    private double? pointer;
    internal bool Vertical { get; init; }
    internal double Origin => start;
    /// <summary>
    /// Returning 0 for a non-positive length avoids division by zero and makes OnRender skip the
    /// ticks.
    /// </summary>
    internal double PixelsPerMm => millimetres <= 0d ? 0d : pixels / millimetres;
    internal double? Pointer
    {
        get => pointer;
        set
        {
            // Equal values return early so that repeated pointer updates do not force a repaint.
            if (pointer == value) return;
            pointer = value;
            InvalidateVisual();
        }
    }
    internal void Track(double origin, double length, double mm, bool show)
    {
        // The small tolerances ignore sub-pixel jitter, so scrolling that barely moves the page
        // does not trigger a redraw.
        if (Math.Abs(start - origin) < .01 && Math.Abs(pixels - length) < .01 && Math.Abs(millimetres - mm) < .001 && active == show) return;
        (start, pixels, millimetres, active) = (origin, length, mm, show);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(240, 244, 247)), null, new Rect(0, 0, ActualWidth, ActualHeight));
        if (!active || PixelsPerMm <= 0) return;
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));
        var pen = new Pen(Brushes.SlateGray, 1);
        var available = Vertical ? ActualHeight : ActualWidth;
        // This picks the smallest interval whose ticks sit at least 7 px apart, falling back to
        // 500. At 3 px/mm, 1 mm gives 3 px and 2 mm gives 6 px, so 5 mm (15 px) is chosen.
        double intervalMm = new[] { .1, .2, .5, 1, 2, 5, 10, 20, 50, 100, 200, 500 }.FirstOrDefault(x => x * PixelsPerMm >= 7, 500);
        // When the page is scrolled before the ruler start, this skips the hidden ticks. With
        // start -150, 3 px/mm and a 5 mm interval, floor(10) = 10, so the first tick is at 50 mm
        // and offset 0.
        int first = Math.Max(0, (int)Math.Floor(-start / PixelsPerMm / intervalMm));
        // The last tick is whichever ends first, the page or the visible ruler length.
        int last = Math.Min((int)Math.Ceiling(millimetres / intervalMm), (int)Math.Ceiling((available - start) / PixelsPerMm / intervalMm));
        // The 2000-tick cap bounds the loop even if the scale values are extreme.
        for (int i = first; i <= last && i - first < 2000; i++)
        {
            double mm = i * intervalMm;
            if (mm > millimetres + .001) break;
            double offset = start + mm * PixelsPerMm;
            // Every fifth tick is longer and labelled; with a 5 mm interval, labels appear at 0,
            // 25, 50 and so on.
            bool major = i % 5 == 0;
            if (Vertical) dc.DrawLine(pen, new(ActualWidth - (major ? 12 : 6), offset), new(ActualWidth, offset));
            else dc.DrawLine(pen, new(offset, ActualHeight - (major ? 12 : 6)), new(offset, ActualHeight));
            if (major)
            {
                var text = new FormattedText(mm.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, Brushes.DarkSlateGray, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                if (Vertical)
                {
                    // The label is rotated about its own anchor so it runs along the vertical
                    // ruler; the following Pop removes only this transform.
                    dc.PushTransform(new RotateTransform(-90, 4, offset - 2));
                    dc.DrawText(text, new(4, offset - 2));
                    dc.Pop();
                }
                else dc.DrawText(text, new(offset + 2, 1));
            }
        }
        // The pink cue is drawn only while the pointer lies within the ruler's length.
        if (pointer is { } value && value >= 0 && value <= available) { var cue = new Pen(Brushes.DeepPink, 1); if (Vertical) dc.DrawLine(cue, new(0, value), new(ActualWidth, value)); else dc.DrawLine(cue, new(value, 0), new(value, ActualHeight)); }
        // This pops the clip pushed before the ticks; the early return happens before that push,
        // so the pushes and pops stay balanced.
        dc.Pop();
    }
}
