/*
 * The view of ColourInspectionWindow: the page/form list, evidence text, exact preview with
 * navigator and zoom, acknowledgement and the save / use actions. Inspection starts at once.
 */
using System.Windows.Controls;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed partial class ColourInspectionWindow
{
    /// <summary>With a layout the inspection runs per prepared printing form; use receives a reviewed suggestion.</summary>
    internal ColourInspectionWindow(MainWindow host, Window owner, PdfJob source, LayoutSettings? layout, Action<PdfFormColourSuggestion>? use)
    {
        // The layout and use callback may both be null. With no layout, the window inspects the
        // PDF's pages; with one, it inspects the printing forms.
        this.host = host; this.source = source; this.layout = layout; this.use = use;
        // The layout hash is computed once here and stays null when no layout is given.
        layoutHash = layout == null ? null : ProductionPackage.LayoutHash(layout);
        // The window's owner is the owner argument, which may differ from host. The title depends
        // on whether a layout was given.
        Owner = owner; Title = layout == null ? "Inspect PDF colour" : "Detect colour per printing form"; Width = 1200; Height = 820; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        image = new Image { Stretch = System.Windows.Media.Stretch.Uniform };
        // The heading copies Title, so it must come after Title is set above.
        title = new TextBlock { Text = Title, FontSize = 22, FontWeight = FontWeights.SemiBold };
        status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
        dimensions = new TextBlock { TextWrapping = TextWrapping.Wrap };
        detail = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MinHeight = 140 };
        // Save, the review checkbox and Use (below) all start disabled; nothing in this
        // constructor enables them.
        save = new Button { Content = "Save inspection report…", MinHeight = 32, IsEnabled = false, Padding = new Thickness(8, 2, 8, 2) };
        reviewed = new CheckBox { Content = "I reviewed these findings and my printer's charging rules", IsEnabled = false, Margin = new Thickness(0, 6, 0, 6) };
        list = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single, MinHeight = 200 };
        // Bindings name ColourRow properties through nameof, so renaming a property changes its
        // binding with it.
        list.Columns.Add(new DataGridTextColumn { Header = "#", Binding = new System.Windows.Data.Binding(nameof(ColourRow.Number)) });
        // The description column takes a star width and wraps, so it uses whatever width the
        // number and charge columns leave.
        list.Columns.Add(new DataGridTextColumn { Header = "Page / form", Binding = new System.Windows.Data.Binding(nameof(ColourRow.Description)), ElementStyle = Wrapped(), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        list.Columns.Add(new DataGridTextColumn { Header = "Suggested", Binding = new System.Windows.Data.Binding(nameof(ColourRow.Charge)) });
        // PreviewZoom is given the image created above, so the image must exist before this line.
        Navigator = new PageNavigator(); Zoom = new PreviewZoom(image);
        UseButton = new Button { Content = "Use suggested charges", MinHeight = 32, IsEnabled = false, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
        // Docking order matters: top, bottom and the 430-wide left column are added first, and the
        // preview view, added last, fills the centre.
        var root = new DockPanel { Margin = new Thickness(14) }; Content = root;
        var top = new StackPanel(); DockPanel.SetDock(top, Dock.Top); root.Children.Add(top); top.Children.Add(title); top.Children.Add(status);
        var bottom = new StackPanel(); DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        bottom.Children.Add(reviewed); var actions = new WrapPanel(); bottom.Children.Add(actions); actions.Children.Add(save); actions.Children.Add(UseButton);
        var close = new Button { Content = "Close", MinHeight = 32, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2) }; actions.Children.Add(close);
        var left = new DockPanel { Width = 430, Margin = new Thickness(0, 0, 12, 0) }; DockPanel.SetDock(left, Dock.Left); root.Children.Add(left);
        // In the left column the detail box is docked bottom and the list, added last, fills the
        // remaining height.
        DockPanel.SetDock(detail, Dock.Bottom); left.Children.Add(detail); left.Children.Add(list);
        var view = new DockPanel(); root.Children.Add(view);
        var nav = new StackPanel { Orientation = Orientation.Horizontal }; nav.Children.Add(Navigator); DockPanel.SetDock(nav, Dock.Top); view.Children.Add(nav);
        DockPanel.SetDock(dimensions, Dock.Bottom); view.Children.Add(dimensions);
        view.Children.Add(Zoom);
        Navigator.Changed += Select;
        // The list index is zero-based and the navigator is one-based, so row 0 selects page or
        // form 1. A cleared selection (index -1) is ignored.
        list.SelectionChanged += (_, _) => { if (list.SelectedIndex >= 0) Select(list.SelectedIndex + 1); };
        // Checking and unchecking both call UpdateActions.
        reviewed.Checked += (_, _) => UpdateActions(); reviewed.Unchecked += (_, _) => UpdateActions();
        // The report is saved only when the dialog returns true. Cancelling returns false, and no
        // file is written.
        save.Click += (_, _) => Guard(() => { var dialog = new SaveFileDialog { Filter = "JSON|*.json", FileName = "colour-inspection.json" }; if (dialog.ShowDialog(this) == true) SaveReport(dialog.FileName); });
        UseButton.Click += (_, _) => Guard(UseSuggestion);
        close.Click += (_, _) => Close();
        Closing += ClosingWindow;
        // The returned task is discarded, so the constructor returns before loading finishes.
        // Every handler above is already attached by then.
        _ = LoadAsync();
    }
}
