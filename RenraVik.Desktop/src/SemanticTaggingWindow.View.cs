/*
 * The view of SemanticTaggingWindow, built in code: title, language and the block grid (role,
 * order, table cell, alternate text) on the left, before/after pages (through AddPreview) and the
 * proposed structure on the right, review and Apply below.
 */
using System.Windows.Data;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

sealed partial class SemanticTaggingWindow
{
    internal SemanticTaggingWindow(MainWindow host)
    {
        this.host = host; source = host.RequireJob();
        Owner = host; Title = "Semantic tagging · reading order and roles"; Width = 1240; Height = 880;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Pages = new PageNavigator(); Pages.SetRange(source.Pages.Count);
        DataGridTextColumn Column(string header, string path, bool readOnly = false) =>
            new() { Header = header, Binding = new Binding(path) { Mode = readOnly ? BindingMode.OneWay : BindingMode.TwoWay }, IsReadOnly = readOnly };
        Blocks.Columns.Add(Column("Page", nameof(Row.Page), true));
        Blocks.Columns.Add(Column("Kind", nameof(Row.Kind), true));
        Blocks.Columns.Add(new DataGridComboBoxColumn { Header = "Role", ItemsSource = Enum.GetValues<SemanticRole>(), SelectedItemBinding = new Binding(nameof(Row.Role)) });
        Blocks.Columns.Add(Column("Table", nameof(Row.Table)));
        Blocks.Columns.Add(Column("Row", nameof(Row.RowNumber)));
        Blocks.Columns.Add(Column("Column", nameof(Row.Column)));
        Blocks.Columns.Add(Column("Alternate text", nameof(Row.Alt)));
        Blocks.Columns.Add(new DataGridTextColumn { Header = "Text", Binding = new Binding(nameof(Row.Text)) { Mode = BindingMode.OneWay }, IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        var meta = new WrapPanel();
        meta.Children.Add(new TextBlock { Text = "Document title ", VerticalAlignment = VerticalAlignment.Center }); TitleInput.MinWidth = 260; meta.Children.Add(TitleInput);
        meta.Children.Add(new TextBlock { Text = "  Language ", VerticalAlignment = VerticalAlignment.Center }); meta.Children.Add(LanguageInput);
        var order = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 6, 0, 6) }; order.Children.Add(up); order.Children.Add(down);
        var left = new StackPanel { Width = 560, Margin = new(0, 0, 14, 0) };
        foreach (UIElement element in new UIElement[] { meta, Decorative, Blocks, order, structure }) left.Children.Add(element);
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition()); body.ColumnDefinitions.Add(new ColumnDefinition());
        AddPreview("Before · source", before, 0, body); AddPreview("After · tagged candidate", after, 1, body);
        var right = new DockPanel();
        var top = new StackPanel { Orientation = Orientation.Horizontal }; top.Children.Add(Pages); top.Children.Add(dimensions);
        DockPanel.SetDock(top, Dock.Top); right.Children.Add(top); right.Children.Add(body);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 6, 0, 6) };
        PrepareButton.Margin = new(0, 0, 8, 0); actions.Children.Add(PrepareButton); actions.Children.Add(ApplyButton);
        var footer = new StackPanel(); footer.Children.Add(Reviewed); footer.Children.Add(actions); footer.Children.Add(status);
        var root = new DockPanel { Margin = new(16) };
        var leftScroll = new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(footer, Dock.Bottom); DockPanel.SetDock(leftScroll, Dock.Left);
        root.Children.Add(footer); root.Children.Add(leftScroll); root.Children.Add(right);
        Content = root;

        TitleInput.TextChanged += TitleChanged; LanguageInput.TextChanged += LanguageChanged;
        Decorative.Checked += DecorativeChecked; Decorative.Unchecked += DecorativeUnchecked;
        Reviewed.Checked += ReviewedChecked; Reviewed.Unchecked += ReviewedUnchecked;
        Blocks.CellEditEnding += CellEditEnding; Blocks.SelectionChanged += BlockSelected;
        up.Click += MoveEarlier; down.Click += MoveLater; Pages.Changed += PageChanged;
        PrepareButton.Click += PrepareClicked; ApplyButton.Click += ApplyClicked;
        Loaded += WindowLoaded; Closing += WindowClosing; Closed += WindowClosed;
    }
}
