/*
 * The view of InkInspectionWindow, built in code: renderer and profile settings on the left,
 * plates and readouts below them, the rendered page on the right; the pointer over the image
 * reads the retained plate values.
 */
using System.Globalization;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed partial class InkInspectionWindow
{
    private static Button Button(string caption, bool accent = false) => new()
    {
        Content = caption, Margin = new Thickness(0, 4, 0, 4), Padding = new Thickness(8, 5, 8, 5),
        FontWeight = accent ? FontWeights.SemiBold : FontWeights.Normal
    };

    internal InkInspectionWindow(MainWindow host, Window owner, PdfJob source)
    {
        this.host = host; this.source = source;
        Owner = owner; Title = "Ink inspection · separated plates and TAC"; Width = 1180; Height = 860;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        page.ItemsSource = Enumerable.Range(1, source.Pages.Count).ToArray(); page.SelectedIndex = 0;
        intent.ItemsSource = new[] { "Perceptual", "Relative colorimetric", "Saturation", "Absolute colorimetric" };
        display.ItemsSource = new[] { "Approximate colour", "Selected plates", "Selected plates (inverted)" }; display.SelectedIndex = 0;
        var engineFound = GhostscriptInkProof.FindInstalledEngine() ?? "";
        SetOptions(new InkProofOptions(engineFound, engineFound.Length == 0 ? "" : GhostscriptInkProof.SuggestedProfile(engineFound)));
        void Field(string label, FrameworkElement input) { settings.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 2) }); settings.Children.Add(input); }
        Field("Ghostscript engine", engine); Field("CMYK output profile (ICC)", profile); Field("Page", page);
        Field("Resolution (DPI)", dpi); Field("TAC threshold %", threshold); Field("Rendering intent", intent);
        settings.Children.Add(overprint); settings.Children.Add(embedded);
        var left = new StackPanel { Width = 300, Margin = new Thickness(0, 0, 14, 0) };
        foreach (UIElement element in new UIElement[] { settings, render, new TextBlock { Text = "Display" }, display, plates, save, saveView, pointer, detail })
            left.Children.Add(element);
        var root = new DockPanel { Margin = new Thickness(16) };
        var leftScroll = new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(leftScroll, Dock.Left); DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(leftScroll); root.Children.Add(status);
        root.Children.Add(new ScrollViewer { Content = image, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;

        foreach (var box in new[] { engine, profile, dpi, threshold }) box.TextChanged += (_, _) => Invalidate();
        page.SelectionChanged += (_, _) => Invalidate(); intent.SelectionChanged += (_, _) => Invalidate();
        overprint.Checked += (_, _) => Invalidate(); overprint.Unchecked += (_, _) => Invalidate();
        embedded.Checked += (_, _) => Invalidate(); embedded.Unchecked += (_, _) => Invalidate();
        display.SelectionChanged += (_, _) => RefreshImage();
        render.Click += (_, _) => LastRender = RenderAsync();
        save.Click += (_, _) => Guard(() =>
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Ink report (*.json)|*.json", FileName = "ink-report.json" };
            if (dialog.ShowDialog(this) == true) SaveReport(dialog.FileName);
        });
        saveView.Click += (_, _) => Guard(() =>
        {
            if (image.Source is not BitmapSource bitmap) throw new LayoutException("Render the captured page first.");
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "PNG image (*.png)|*.png", FileName = "ink-view.png" };
            if (dialog.ShowDialog(this) != true) return;
            host.ProtectSource(dialog.FileName);
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = new FileStream(dialog.FileName, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            encoder.Save(stream);
        });
        image.MouseMove += (_, e) => Guard(() =>
        {
            if (Result is null || image.Source is not BitmapSource bitmap || image.ActualWidth <= 0) return;
            var point = e.GetPosition(image);
            Probe((int)Math.Clamp(point.X * bitmap.PixelWidth / image.ActualWidth, 0, bitmap.PixelWidth - 1),
                  (int)Math.Clamp(point.Y * bitmap.PixelHeight / image.ActualHeight, 0, bitmap.PixelHeight - 1));
        });
        Closing += ClosingWindow; Closed += (_, _) => { closed = true; cancellation.Dispose(); };
    }
}
