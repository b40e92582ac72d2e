/*
 * The missing halves of three MainWindow helper classes whose actions are written elsewhere:
 * SequenceEditor (the sequence dialog: the recipe loader MainWindow.SequenceActionsAndCheckHelpers.cs uses, and its
 * builder), FeedbackSpeechCheckLease (the feedback window check, MainWindow.SelfCheckLeases.cs) and
 * EasyProductionCheck (MainWindow.SequenceActionsAndCheckHelpers.cs).
 */
using System.Windows.Threading;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

public partial class MainWindow
{
    // The sequence dialog's actions are in MainWindow.SequenceActionsAndCheckHelpers.cs; the state and view half is
    // SequenceEditor (MainWindow.Workspace.cs).
    private sealed partial class SequenceEditor
    {
        /// <summary>
        /// The count is read only after LoadRecipe returns, so it reports the draft as it stands
        /// after loading. For example, a recipe named "Booklet" that leaves four steps in the draft
        /// shows "Loaded sequence 'Booklet' with 4 steps."
        /// </summary>
        void LoadAndReport(Recipe recipe)
        {
            LoadRecipe(recipe);
            status.Text = $"Loaded sequence '{recipe.Name}' with {draft.Count} steps.";
        }
    }

    /// <summary>
    /// Builds the sequence dialog around one SequenceEditor: name and page limits, the step list
    /// with the selected step's detail and the final layout, and the buttons that run its actions.
    /// </summary>
    private Window BuildSequenceWindow()
    {
        // The dialog is owned by MainWindow, and its background brush is reused by the root panel
        // so both have the same colour.
        var window = new Window { Owner = this, Title = "Sequences · record, edit, replay and batch", Width = 1060, Height = 780, Background = new SolidColorBrush(Color.FromRgb(241, 246, 248)) };
        var root = new DockPanel { Margin = new Thickness(22), Background = window.Background };
        var header = new StackPanel(); DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        header.Children.Add(new TextBlock { Text = "Reusable sequences", FontSize = 26, FontWeight = FontWeights.SemiBold });
        // The step picker lists reverse, evenodd, join, stripinfo and unimpose even when they have
        // no fields. It also lists any other tool with at least one field, except sample and
        // split, because && binds tighter than ||. The draft starts from the window's commands
        // with every sheet-edits-v1 command left out, and the layout starts from ReadSettings.
        var editor = new SequenceEditor
        {
            owner = this, window = window, name = new TextBox { Text = "My sequence", Width = 300 }, minimum = new TextBox { Text = "1", Width = 65 }, maximum = new TextBox { Text = "2000", Width = 65 },
            status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) }, list = new ListBox { MinHeight = 180 },
            detail = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(18), FontSize = 14 }, layoutInfo = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(18), Foreground = Brushes.DarkSlateGray },
            add = new ComboBox { Width = 230, DisplayMemberPath = "Title", ItemsSource = ToolCatalog.Available.Where(t => t.Id is "reverse" or "evenodd" or "join" or "stripinfo" or "unimpose" || t.Fields.Length > 0 && t.Id is not ("sample" or "split")).ToArray(), SelectedIndex = 0 },
            draft = commands.Where(c => c.Kind != "sheet-edits-v1").ToList(), layout = ReadSettings()
        };
        var top = new WrapPanel();
        // Each tuple pairs a caption with its input, so each caption is added directly before its
        // text box in the same wrap panel.
        foreach (var (label, input) in new (string, TextBox)[] { ("Name", editor.name), ("Input pages: from", editor.minimum), ("to", editor.maximum) })
        { top.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 8, 0) }); top.Children.Add(input); }
        header.Children.Add(top);
        // The status line is added after the action row, so messages appear below the buttons in
        // the header.
        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 10) }; header.Children.Add(actions); header.Children.Add(editor.status);
        editor.AddButton(actions, "New sequence", editor.StartNew);
        editor.AddButton(actions, "Capture current job", editor.CaptureCurrent);
        editor.AddButton(actions, "Import…", editor.ImportSequence);
        // Office builds leave out recording from an imposed PDF, as they also leave out "Use
        // current layout" below.
        if (!ProductContext.IsOffice) editor.AddButton(actions, "From imposed PDF…", editor.RecordFromImposedPdf);
        editor.AddButton(actions, "Save sequence…", editor.SaveSequence);
        editor.AddButton(actions, "Play", editor.PlayOnCurrentFileAsync);
        editor.AddButton(actions, "Batch PDFs…", editor.ProcessBatchAsync);
        // The step toolbar is docked before the grid is added. The grid is the panel's last child,
        // so it takes the space left between the header and this toolbar.
        var steps = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) }; DockPanel.SetDock(steps, Dock.Bottom); root.Children.Add(steps);
        steps.Children.Add(editor.add);
        editor.AddButton(steps, "Add step…", editor.AddStep);
        editor.AddButton(steps, "Edit…", editor.EditStep);
        editor.AddButton(steps, "↑", editor.MoveUp);
        editor.AddButton(steps, "↓", editor.MoveDown);
        editor.AddButton(steps, "Remove step", editor.Remove);
        if (!ProductContext.IsOffice) editor.AddButton(steps, "Use current layout", editor.EditFinalSettings);
        // The star widths split the space 3:2. For example, 1000 pixels give the list 600 and the
        // detail card 400, before the card's margin is taken off.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        // The list sets no column, so it stays in column 0 and only the card is moved to column 1.
        grid.Children.Add(editor.list);
        var panel = new StackPanel(); panel.Children.Add(editor.detail); panel.Children.Add(editor.layoutInfo);
        var card = new Border { Child = panel, Background = Brushes.White, Margin = new Thickness(12, 0, 0, 0) }; Grid.SetColumn(card, 1); grid.Children.Add(card);
        root.Children.Add(grid);
        // The handler is attached before Refresh runs, so any selection that Refresh makes also
        // updates the detail panel.
        editor.list.SelectionChanged += editor.ShowSelectedStep;
        editor.Refresh();
        window.Content = root;
        return window;
    }

    private sealed partial class FeedbackSpeechCheckLease
    {
        /// <summary>
        /// The null! fields are assigned by the code that creates the lease, not by a constructor.
        /// </summary>
        internal MainWindow owner = null!;
        internal DispatcherTimer timer = null!;
        internal string output = "";
        internal Exception? feedbackError;
        /// <summary>
        /// This list records only the expectations that passed, in the order they were checked.
        /// </summary>
        internal List<string> checks = [];

        /// <summary>
        /// The first failed expectation throws with its own message and stops the checks after it.
        /// A passing one only appends its message to checks.
        /// </summary>
        void Expect(bool ok, string message) { if (!ok) throw new InvalidOperationException(message); checks.Add(message); }
    }

    private sealed partial class EasyProductionCheck
    {
        /// <summary>The input placed after the label with this exact text (GangUi adds the label, then its control).</summary>
        static T InputAfterLabel<T>(DependencyObject root, string label) where T : UIElement
        {
            // First throws if no TextBlock has exactly this text. If several match, the first one
            // in logical order wins.
            var text = LogicalDescendants(root).OfType<TextBlock>().First(t => t.Text == label);
            // The label's parent must be a Panel, or the cast throws. SkipWhile drops the siblings
            // before the label, so the first T at or after it is returned. For example, the
            // children [TextBlock "Width", TextBox] give the TextBox.
            return ((Panel)text.Parent).Children.OfType<UIElement>().SkipWhile(e => e != text).OfType<T>().First();
        }
    }
}
