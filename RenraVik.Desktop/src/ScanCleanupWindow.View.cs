/*
 * The view of ScanCleanupWindow, built in code: the adjustment row (through Section), the
 * before/after columns (through Column), the loss explanation with its consents and Apply.
 */
using Pdf = RenraVik.Pdf;

namespace RenraVik.App;

internal sealed partial class ScanCleanupWindow
{
    internal ScanCleanupWindow(MainWindow host)
    {
        this.host = host; source = host.RequireJob();
        Owner = host; Title = "Scan cleanup · deskew, levels and threshold"; Width = 1200; Height = 860;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Pages = new PageNavigator(); Pages.SetRange(source.Pages.Count);
        Range = new TextBox { Text = "1", Width = 90 }; Angle = new TextBox { Text = "0", Width = 60 };
        Brightness = new TextBox { Text = "0", Width = 60 }; Contrast = new TextBox { Text = "0", Width = 60 };
        Threshold = new TextBox { Text = "150", Width = 60 }; Dpi = new TextBox { Text = "300", Width = 60 };
        Mono = new CheckBox { Content = "Black and white", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(7, 0, 0, 0) };
        RasterConsent = new CheckBox { Content = "I understand the selected pages are rebuilt as images at this DPI" };
        FlattenConsent = new CheckBox { Content = "I understand transparency, layers and form fields on these pages are flattened", Visibility = Visibility.Collapsed };
        EstimateButton = new Button { Content = "Estimate skew", Margin = new Thickness(7, 0, 0, 0) };
        PreviewButton = new Button { Content = "Build preview", Margin = new Thickness(7, 0, 0, 0) };
        ApplyButton = new Button { Content = "Apply cleanup", IsEnabled = false, Margin = new Thickness(0, 6, 0, 0) };
        Status = new TextBlock { TextWrapping = TextWrapping.Wrap }; Loss = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Dimensions = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };

        var target = (controls: new WrapPanel(), grid: new Grid());
        target.controls.Children.Add(Pages); target.controls.Children.Add(Dimensions);
        Section("Pages", Range, 1, source.Pages.Count, 1, "Pages to rebuild, for example 1-3,5", ref target);
        var current = new Button { Content = "This page", Margin = new Thickness(3, 0, 0, 0) }; target.controls.Children.Add(current);
        Section("Angle °", Angle, -45, 45, 0.1, "Clockwise correction in degrees", ref target);
        Section("Brightness", Brightness, -100, 100, 1, "Brightness change", ref target);
        Section("Contrast", Contrast, -100, 100, 1, "Contrast change", ref target);
        target.controls.Children.Add(Mono);
        Section("Threshold", Threshold, 1, 254, 1, "Black/white threshold", ref target);
        Section("DPI", Dpi, 150, 600, 50, "Rebuild resolution", ref target);
        var reset = new Button { Content = "Reset", Margin = new Thickness(7, 0, 0, 0) };
        foreach (var button in new[] { reset, EstimateButton, PreviewButton }) target.controls.Children.Add(button);
        target.grid.ColumnDefinitions.Add(new ColumnDefinition()); target.grid.ColumnDefinitions.Add(new ColumnDefinition());
        Column(before, "Before", 0, ref target); Column(after, "After", 1, ref target);
        settings = new StackPanel(); settings.Children.Add(target.controls);
        var footer = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        foreach (UIElement element in new UIElement[] { Loss, RasterConsent, FlattenConsent, ApplyButton, Status }) footer.Children.Add(element);
        var root = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(settings, Dock.Top); DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(settings); root.Children.Add(footer); root.Children.Add(target.grid);
        Content = root;

        foreach (var box in new[] { Range, Angle, Brightness, Contrast, Threshold, Dpi }) box.TextChanged += Changed;
        Mono.Checked += MonoChanged; Mono.Unchecked += MonoChanged;
        reset.Click += ResetControls; current.Click += ResetRange;
        Pages.Changed += ShowPage; EstimateButton.Click += EstimateClick; PreviewButton.Click += BuildClick; ApplyButton.Click += ApplyClick;
        Loaded += WindowLoaded; Closing += WindowClosing; Closed += WindowClosed;
    }
}
