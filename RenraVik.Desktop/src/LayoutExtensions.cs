/*
 * The small layout chain OcrWordsWindow builds its view with: End docks an element at the bottom
 * of a DockPanel, Fill stacks the rest (text rows auto-sized, other rows sharing the space), With
 * adds children to a panel, and Bind adds a column to a DataGrid.
 */
namespace RenraVik.App;

internal static class LayoutExtensions
{
    internal static DockPanel End(this DockPanel panel, UIElement element)
    {
        DockPanel.SetDock(element, Dock.Bottom);
        panel.Children.Add(element);
        return panel;
    }

    internal static DockPanel Fill(this DockPanel panel, params UIElement[] elements)
    {
        var grid = new Grid();
        foreach (var element in elements)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = element is TextBlock ? GridLength.Auto : new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(element, grid.RowDefinitions.Count - 1);
            grid.Children.Add(element);
        }
        panel.Children.Add(grid);
        return panel;
    }

    internal static T With<T>(this T panel, params UIElement[] elements) where T : Panel
    {
        foreach (var element in elements) panel.Children.Add(element);
        return panel;
    }

    /// <summary>Adds the column to the grid; the collapsed element returned holds its place in the panel being built.</summary>
    internal static UIElement Bind(this DataGridColumn column, DataGrid grid)
    {
        grid.Columns.Add(column);
        return new Border { Visibility = Visibility.Collapsed };
    }
}
