/*
 * Builds a modal dialog that pairs each side of a layout plan with a typed name. On save it
 * packages the names, the source hash and the plan's structure into a NamedSheetSet exposed
 * through Result. Stored names are applied by position. When they no longer match the plan, saving
 * also requires a confirmation tick.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using RenraVik.Core;

namespace RenraVik.App;
internal sealed class SheetNameRow { public string Side { get; set; } = ""; public string Name { get; set; } = ""; }
internal sealed class SheetNamesWindow : Window {
    internal NamedSheetSet? Result { get; private set; } internal SheetNameRow[] Rows { get; }
    /// <summary>
    /// The names count as stale only when some were stored before and no longer Match this hash and
    /// plan. With no stored names there is nothing to confirm.
    /// </summary>
    internal SheetNamesWindow(Window owner, string sourceSha, LayoutPlan plan) { Owner = owner; Title = "Name press sheets / spreads"; Width = 760; Height = 620; Background = Brushes.White; var p = new DockPanel { Margin = new Thickness(20), Background = Brushes.White }; Content = p; bool stale = plan.Settings.SheetNames != null && !plan.Settings.SheetNames.Matches(sourceSha, plan);
        var help = new TextBlock { Text = "Names appear in the viewer and exported PDF page labels. They do not paint text onto the artwork." + (stale ? "\nThe PDF or page arrangement changed. Stored names are held until you match them to the current sides and confirm below." : ""), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) }; DockPanel.SetDock(help, Dock.Top); p.Children.Add(help);
        // Sides are numbered from 1 and source pages are shown one-based. For example, a side
        // labelled Front with placements at source indexes 2 and null reads "1 · Front · pages
        // 3,blank". Sides beyond the stored list start with no name.
        Rows = plan.Sheets.Select((s, i) => new SheetNameRow { Side = $"{i + 1} · {s.Label} · pages " + string.Join(",", s.Placements.Select(p => p.SourceIndex is null ? "blank" : (p.SourceIndex + 1).ToString())), Name = plan.Settings.SheetNames?.Names.ElementAtOrDefault(i) ?? "" }).ToArray();
        var buttons = new StackPanel(); DockPanel.SetDock(buttons, Dock.Bottom); p.Children.Add(buttons); var confirm = new CheckBox { Content = "I matched these stored names to the current revised PDF and sheet order", Visibility = stale ? Visibility.Visible : Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 8) }; buttons.Children.Add(confirm);
        var grid = new DataGrid { ItemsSource = Rows, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, SelectionMode = DataGridSelectionMode.Single }; grid.Columns.Add(new DataGridTextColumn { Header = "Current renravik / spread", Binding = new Binding(nameof(SheetNameRow.Side)), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) }); grid.Columns.Add(new DataGridTextColumn { Header = "Your name", Binding = new Binding(nameof(SheetNameRow.Name)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 220 });
        // The empty entry becomes the clear button. Rows raise no change notifications, so the
        // grid is refreshed by hand after a name is assigned.
        var wrap = new WrapPanel(); buttons.Children.Add(wrap); foreach (string name in new[]{"Cover outside","Cover inside","Body front","Body back",""}) { var b = new Button { Content = name.Length == 0 ? "Clear selected" : name }; b.Click += (_, _) => { if (grid.SelectedItem is SheetNameRow r) { r.Name = name; grid.Items.Refresh(); } }; wrap.Children.Add(b); }
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap }; buttons.Children.Add(status);
        // CommitEdit moves a cell still being edited into its row before the names are read. Any
        // failure, including the confirmation check, keeps the dialog open and shows the message
        // in the status line.
        var save = new Button { Content = "Save sheet names", IsDefault = true }; buttons.Children.Add(save); save.Click += (_, _) => { try { grid.CommitEdit(); if (stale && confirm.IsChecked != true) throw new LayoutException("Match names to the revised sides and confirm before saving."); var names = new NamedSheetSet(sourceSha, NamedSheetSet.Structure(plan), Rows.Select(r => r.Name.Trim()).ToArray()); names.Validate(); Result = names; DialogResult = true; } catch (Exception x) { status.Text = x.Message; } };
        // The grid is added last so it fills the space between the help text and the bottom
        // controls.
        p.Children.Add(grid);
    }
}
