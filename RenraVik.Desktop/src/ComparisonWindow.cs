/*
 * Imposes two jobs, each with its own settings, and shows the matching renravik of each side by
 * side, rendered through the host window's preview method. One page navigator drives both panes,
 * and every change re-renders both sheets. A generation counter shared by the handlers discards
 * results from renders that were overtaken or that finished after the window closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

/// <summary>
/// Side-by-side rendering of two layouts.
/// </summary>
internal sealed class ComparisonWindow : Window
{
    public ComparisonWindow(MainWindow host, PdfJob old, LayoutSettings oldSettings,
        PdfJob current, LayoutSettings currentSettings)
    {
        Owner = host;
        Title = "Before / after · rendered PDF sheets";
        Width = 1150;
        Height = 790;
        Background = Brushes.White;
        var oldPlan = Imposer.Create(old.Pages, oldSettings);
        var currentPlan = Imposer.Create(current.Pages, currentSettings);

        var root = new DockPanel { Margin = new Thickness(20), Background = Brushes.White };
        Content = root;

        var navigation = new PageNavigator();
        // The navigator spans the longer layout, so every sheet of either side can be reached.
        navigation.SetRange(Math.Max(oldPlan.Sheets.Count, currentPlan.Sheets.Count));
        DockPanel.SetDock(navigation, Dock.Top);
        root.Children.Add(navigation);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new());
        grid.ColumnDefinitions.Add(new());
        root.Children.Add(grid);

        // Index 0 is always the before pane and index 1 the after pane, matching the grid columns.
        var images = new Image[2];
        var labels = new TextBlock[2];
        for (int i = 0; i < 2; i++)
        {
            var panel = new DockPanel { Margin = new Thickness(8) };
            labels[i] = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12) };
            DockPanel.SetDock(labels[i], Dock.Top);
            panel.Children.Add(labels[i]);
            images[i] = new() { Stretch = Stretch.Uniform };
            panel.Children.Add(images[i]);
            Grid.SetColumn(panel, i);
            grid.Children.Add(panel);
        }

        // Every render and the window's closing bump generation; a render writes to the controls
        // only if its token is still the latest.
        int generation = 0;
        bool closed = false;
        navigation.Changed += async page => await RenderAsync();
        Loaded += async (_, _) => await RenderAsync();
        // Bumping generation here also keeps a render still in flight from reporting its error
        // into the closed window.
        Closed += (_, _) => { closed = true; generation++; };

        async Task RenderAsync()
        {
            int token = ++generation;
            // Navigator values are one-based; sheet indexes are zero-based.
            int index = navigation.Value - 1;
            try
            {
                // Clamping keeps the shorter layout on its last sheet: with 3 before sheets and 5
                // after sheets, page 5 gives index 4 for after and index 2 for before.
                int beforeIndex = Math.Min(index, oldPlan.Sheets.Count - 1);
                int afterIndex = Math.Min(index, currentPlan.Sheets.Count - 1);
                // The two previews are awaited one after the other, and the check below runs only
                // after both, so the panes are always updated together.
                var before = await host.PreviewLayoutPageAsync(old, oldPlan, beforeIndex);
                var after = await host.PreviewLayoutPageAsync(current, currentPlan, afterIndex);
                if (closed || token != generation) return;
                images[0].Source = before;
                images[1].Source = after;
                labels[0].Text = $"BEFORE · page {beforeIndex + 1} / {oldPlan.Sheets.Count}\n{oldSettings.SheetWidth:0.###} × {oldSettings.SheetHeight:0.###} mm";
                labels[1].Text = $"AFTER · page {afterIndex + 1} / {currentPlan.Sheets.Count}\n{currentSettings.SheetWidth:0.###} × {currentSettings.SheetHeight:0.###} mm";
                status.Text = oldPlan.Sheets.Count == currentPlan.Sheets.Count
                    ? "Actual rendered press sheets. Original artwork remains in the job."
                    : "The layouts have different page counts. The shorter side stays on its last page.";
            }
            catch (Exception ex) { if (token == generation) status.Text = ex.Message; }
        }
    }
}
