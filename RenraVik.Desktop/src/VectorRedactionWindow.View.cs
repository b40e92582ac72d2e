/*
 * The view of VectorRedactionWindow, built in code: the text blocks and chosen fields on the left
 * (through Add, so clicks share its guard), before/after previews (through Preview) on the right,
 * acknowledgements and actions below.
 */
using RenraVik.Pdf;

namespace RenraVik.App;

sealed partial class VectorRedactionWindow
{
    internal VectorRedactionWindow(MainWindow host)
    {
        // The job is taken from the host before any control is built, because the navigator's page
        // range further down is set from its page count.
        this.host = host; original = host.RequireJob();
        Owner = host; Title = "Vector redaction · remove text under chosen fields"; Width = 1200; Height = 860;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The starting texts pair with the labels below, giving a first field whose corner is at
        // 10 mm, 10 mm and which is 50 mm wide and 10 mm tall.
        XInput = Input("10"); YInput = Input("10"); WidthInput = Input("50"); HeightInput = Input("10");
        beforeImage = new Image { Stretch = Stretch.Uniform }; afterImage = new Image { Stretch = Stretch.Uniform };
        status = Text(); dimensions = Text();
        blocks = new ListBox { Height = 180 }; selections = new ListBox { Height = 140 };
        fields = new List<VectorRedactionField>();
        prepare = new Button { Content = "Prepare redacted candidate", Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 4, 6, 4) };
        // Apply and Save start disabled while Prepare starts enabled; nothing in this constructor
        // enables them, so that is left to the handlers attached at the end.
        apply = new Button { Content = "Apply to the job", Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 4, 6, 4), IsEnabled = false };
        save = new Button { Content = "Save recipient PDF…", Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 4, 6, 4), IsEnabled = false };
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 4, 6, 4) };
        losses = new CheckBox { Content = "I understand the removed text, images and annotations under these fields cannot be recovered from the recipient copy" };
        // The loss acknowledgement starts enabled but the review acknowledgement does not;
        // enabling it is left to the handlers attached below.
        reviewed = new CheckBox { Content = "I reviewed every recipient page", IsEnabled = false };
        // The navigator covers every page of the job, one step per page.
        Navigator = new PageNavigator(); Navigator.SetRange(original.Pages.Count);

        var geometry = new WrapPanel();
        // Each label is added just before its input, so every caption sits directly left of its
        // own box in the wrap panel.
        foreach (var (label, input) in new[] { ("X mm", XInput), ("Y mm", YInput), ("Width mm", WidthInput), ("Height mm", HeightInput) })
        { geometry.Children.Add(new TextBlock { Text = label, Margin = new Thickness(6, 0, 3, 0), VerticalAlignment = VerticalAlignment.Center }); geometry.Children.Add(input); }
        var fieldButtons = new WrapPanel();
        Add(fieldButtons, "Use selected text block", SelectRowField); Add(fieldButtons, "Add field", AddField);
        Add(fieldButtons, "Remove selected field", RemoveSelectedField); Add(fieldButtons, "Clear fields", ClearFields);
        var left = new StackPanel { Width = 380, Margin = new Thickness(0, 0, 14, 0) };
        foreach (UIElement element in new UIElement[] { new TextBlock { Text = "Text blocks on this page" }, blocks, geometry, fieldButtons, new TextBlock { Text = "Fields to redact" }, selections })
            left.Children.Add(element);
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition()); body.ColumnDefinitions.Add(new ColumnDefinition());
        // Column 0 shows the original and column 1 the recipient copy, so the two previews sit
        // side by side in the same order as the captions.
        Preview(body, 0, "Before · original", beforeImage); Preview(body, 1, "After · recipient copy", afterImage);
        var right = new DockPanel();
        var top = new StackPanel { Orientation = Orientation.Horizontal }; top.Children.Add(Navigator); top.Children.Add(dimensions);
        // The body is added after the docked top strip and is not docked itself, so as the last
        // child it fills the space left under the navigator.
        DockPanel.SetDock(top, Dock.Top); right.Children.Add(top); right.Children.Add(body);
        var actions = new WrapPanel();
        // Buttons appear in this order, with Save placed before Apply.
        foreach (var button in new[] { prepare, save, apply, cancel }) actions.Children.Add(button);
        var footer = new StackPanel();
        foreach (UIElement element in new UIElement[] { losses, reviewed, actions, status }) footer.Children.Add(element);
        var root = new DockPanel { Margin = new Thickness(16) };
        var leftScroll = new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The footer is added first, so it takes the full width at the bottom; the left scroller
        // then takes the left of what remains, and the right panel, added last, fills the rest.
        DockPanel.SetDock(footer, Dock.Bottom); DockPanel.SetDock(leftScroll, Dock.Left);
        root.Children.Add(footer); root.Children.Add(leftScroll); root.Children.Add(right);
        Content = root;

        // Each input gets its starting text when it is created, before this subscription, so those
        // first values do not raise OnInputChanged; all four inputs share one handler.
        foreach (var input in new[] { XInput, YInput, WidthInput, HeightInput }) input.TextChanged += OnInputChanged;
        Navigator.Changed += OnPageChanged;
        prepare.Click += OnPrepare; apply.Click += OnApply; save.Click += OnSave; cancel.Click += OnCancel;
        // Both checkboxes handle checking and unchecking separately, so clearing an
        // acknowledgement is seen as well as giving it.
        losses.Checked += OnLossesChecked; losses.Unchecked += OnLossesUnchecked;
        reviewed.Checked += OnReviewedChecked; reviewed.Unchecked += OnReviewedUnchecked;
        // Load and close handlers are attached last, after every control exists and is placed.
        Loaded += OnLoaded; Closing += OnClosing;
    }
}
