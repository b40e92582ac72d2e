/*
 * The view of SheetEditingWindow, built in code: the recorded sheet steps and the step editor
 * (target, sides, operation and its numbers) on the left, before/after sheets (through Preview)
 * on the right, review and Apply below. For the Source pages target the editor offers the
 * source-page tools instead.
 */
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed partial class SheetEditingWindow
{
    internal SheetEditingWindow(MainWindow host, Func<SheetEditingState> capture, Func<SheetEditingPrepared, Task> commit, int? sourcePage)
    {
        this.host = host; this.capture = capture; this.commit = commit; this.sourcePage = sourcePage;
        Title = "Edit sheet artwork and marks"; Width = 1240; Height = 900; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        original = capture();
        var left = new StackPanel { Width = 320, Margin = new(0, 0, 14, 0) };
        Label(left, "Recorded sheet steps"); left.Children.Add(steps);
        var order = new WrapPanel();
        Button(order, "New step", NewStep); Button(order, "↑", () => MoveSelected(-1)); Button(order, "↓", () => MoveSelected(1));
        Button(order, "Remove", RemoveSelected); Button(order, "Reload from job", RefreshCurrent);
        left.Children.Add(order);
        Label(left, "Change"); left.Children.Add(target); left.Children.Add(targetNote);
        Button(sourceTools, "Draw source page + bleed…", () => { host.CreateDrawPageWindow(this, InitialSourcePage()).ShowDialog(); RefreshCurrent(); });
        Button(sourceTools, "Standardise source pages…", () => { host.CreateStandardisePagesWindow(this).ShowDialog(); RefreshCurrent(); });
        left.Children.Add(sourceTools);
        Label(sheetControls, "Sides"); sheetControls.Children.Add(scope);
        Label(sheetControls, "Sides range"); sheetControls.Children.Add(RangeInput);
        Label(sheetControls, "Placed slots"); sheetControls.Children.Add(SlotsInput);
        Label(sheetControls, "Operation"); sheetControls.Children.Add(operation); sheetControls.Children.Add(operationNote);
        var inputs = new[] { AInput, BInput, CInput, DInput };
        for (var i = 0; i < 4; i++)
        {
            var field = new StackPanel(); field.Children.Add(labels[i]); field.Children.Add(inputs[i]);
            numberFields[i] = field; sheetControls.Children.Add(field);
        }
        Label(sheetControls, "Text"); sheetControls.Children.Add(TextValueInput); sheetControls.Children.Add(TypeSizeInput);
        var record = new WrapPanel(); record.Children.Add(add); record.Children.Add(replace);
        sheetControls.Children.Add(record);
        left.Children.Add(sheetControls);
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition()); body.ColumnDefinitions.Add(new ColumnDefinition());
        Preview("Before · current sheet", beforeImage, beforeSize, body, 0); Preview("After · reviewed steps", afterImage, afterSize, body, 1);
        var right = new DockPanel();
        var top = new StackPanel(); top.Children.Add(Navigator); top.Children.Add(placements);
        DockPanel.SetDock(top, Dock.Top); right.Children.Add(top); right.Children.Add(body);
        var footer = new StackPanel();
        var actions = new WrapPanel(); actions.Children.Add(prepare); actions.Children.Add(apply);
        footer.Children.Add(reviewed); footer.Children.Add(actions); footer.Children.Add(status);
        var root = new DockPanel { Margin = new(16) };
        var leftScroll = new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(footer, Dock.Bottom); DockPanel.SetDock(leftScroll, Dock.Left);
        root.Children.Add(footer); root.Children.Add(leftScroll); root.Children.Add(right);
        Content = root;

        target.SelectionChanged += (_, _) => { if (syncing) return; ConfigureOperationList(); FieldChanged(); };
        operation.SelectionChanged += (_, _) => { if (syncing) return; ResetNumbers(); FieldChanged(); };
        scope.SelectionChanged += (_, _) => FieldChanged();
        foreach (var input in new[] { RangeInput, SlotsInput, AInput, BInput, CInput, DInput, TextValueInput, TypeSizeInput }) input.TextChanged += (_, _) => FieldChanged();
        steps.SelectionChanged += (_, _) => { if (!syncing && steps.SelectedIndex >= 0) LoadStep(draft[steps.SelectedIndex]); UpdateActions(); };
        add.Click += (_, _) => Try(AddStep); replace.Click += (_, _) => Try(ReplaceSelected);
        prepare.Click += async (_, _) => await PrepareAsync();
        apply.Click += async (_, _) => { try { await ApplyAsync(); } catch (Exception exception) { status.Text = exception.Message; } };
        reviewed.Checked += (_, _) => UpdateActions(); reviewed.Unchecked += (_, _) => UpdateActions();
        Navigator.Changed += page => { desired = page - 1; LastRender = RenderAsync(); };
        Closing += OnClosing;
        ConfigureOperationList(); NewStep();
        Ready = Task.CompletedTask;
        Loaded += (_, _) => RefreshCurrent();
    }
}
