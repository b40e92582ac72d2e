/*
 * Builds a dialog that collects settings for a numbered proof PDF and passes them to the owning
 * MainWindow. The constructor creates every control in code and hooks their change events to
 * Refresh. Refresh toggles the fold options, rewrites the labels and fills Info with a summary,
 * and for folds it also resets the page count. The Create button parses the inputs and applies the
 * beginner size rule. It then awaits the host's panel or ordinary sample method and closes on
 * success, or shows the error in Info.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed class SampleWindow : Window
{
    /// <summary>
    /// These defaults are shown at first, but Refresh overwrites CountInput.Text whenever a folding
    /// sample is selected.
    /// </summary>
    internal readonly TextBox CountInput = new() { Text = "8" }, WidthInput = new() { Text = "210" }, HeightInput = new() { Text = "297" }, TuckInput = new() { Text = "0" };
    internal readonly Button CreateButton = new() { Content = "Create sample and open it" };
    internal readonly ComboBox Paper = new(), SampleKind = new();
    internal readonly ComboBox Orientation = new() { ItemsSource = new[] { "Portrait", "Landscape" }, SelectedIndex = 0 };
    internal readonly ComboBox PanelOutput = new() { ItemsSource = new[] { "Separate input panels - one PDF page per numbered panel", "Composed flat faces - outside then inside" }, SelectedIndex = 0 };
    internal readonly TextBlock Info = new()
    { TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.DarkSlateGray, Margin = new Thickness(0, 12, 0, 12) };
    /// <summary>
    /// Holds the user's ordinary page count while a fold is selected, because Refresh replaces
    /// CountInput.Text with the fold's fixed count.
    /// </summary>
    private string ordinaryCount = "8";

    /// <summary>
    /// Null for the "Ordinary numbered pages" entry, whose Definition is null, so null means plain
    /// pages throughout the window.
    /// </summary>
    internal FoldDefinition? SelectedFold => (SampleKind.SelectedItem as SampleChoice)?.Definition;
    private sealed record SampleChoice(string Name, FoldDefinition? Definition);
    private StackPanel panel = default!;
    private StackPanel panelOptions = default!, tuckRow = default!;
    private FrameworkElement countControl = default!;
    private TextBlock countLabel = default!, sizeLabel = default!;
    /// <summary>
    /// Refresh writes CountInput.Text, which raises TextChanged and would call Refresh again; this
    /// flag stops that recursion.
    /// </summary>
    private bool refreshing;

    /// <summary>
    /// Throws LayoutException with no fold, and double.Parse throws on text that is not a number.
    /// Tuck is parsed only when the fold supports it and is otherwise 0, so a bad tuck entry is
    /// ignored for other folds.
    /// </summary>
    internal FoldSettings ReadFoldSettings() => new((SelectedFold
        ?? throw new LayoutException("Choose a folding sample first.")).Scheme,
        PanelOutput.SelectedIndex == 0 ? FoldInput.SeparatePages : FoldInput.ComposedFace,
        double.Parse(WidthInput.Text), double.Parse(HeightInput.Text),
        SelectedFold?.SupportsTuck == true ? double.Parse(TuckInput.Text) : 0, true);

    public SampleWindow(MainWindow host)
    {
        Owner = host;
        Title = "Create a numbered sample PDF"; Width = 650; Height = 835; Background = System.Windows.Media.Brushes.White;
        panel = new StackPanel { Margin = new Thickness(24), Background = System.Windows.Media.Brushes.White };
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(new TextBlock { Text = "Build a numbered proof", FontSize = 23, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = "Choose ordinary pages or a folding panel sample. Folding sizes describe the COMPLETE UNFOLDED face. Create opens a new working sample; Undo restores the previous job.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 14) });
        SampleKind.DisplayMemberPath = "Name";
        // The ordinary choice comes first, so SelectedIndex 0 means plain pages and catalogue
        // folds follow in catalogue order.
        SampleKind.ItemsSource = new[] { new SampleChoice("Ordinary numbered pages", null) }
            .Concat(Folding.Catalogue.Select(d => new SampleChoice(d.Name, d))).ToArray();
        SampleKind.SelectedIndex = 0;
        Row("Sample template", SampleKind);
        panelOptions = new StackPanel();
        panelOptions.Children.Add(new TextBlock { Text = "Folding artwork format" });
        panelOptions.Children.Add(PanelOutput);
        tuckRow = new StackPanel();
        tuckRow.Children.Add(new TextBlock { Text = "Tuck / gate clearance - mm - confirm with stock dummy" });
        tuckRow.Children.Add(NumericInput.Wrap(TuckInput, 0, 10, 0.1));
        panelOptions.Children.Add(tuckRow);
        panel.Children.Add(panelOptions);
        countLabel = new TextBlock { Text = "Number of pages - 1-2,000" };
        panel.Children.Add(countLabel); countControl = NumericInput.Wrap(CountInput, 1, 2000, 1); panel.Children.Add(countControl);
        // Beginners get a reduced paper list from PaperPolicy, with "Custom" always appended. A4
        // is selected before the SelectionChanged handler is attached, so the 210 x 297 defaults
        // stay as typed.
        Paper.ItemsSource = PaperPolicy.Available(host.Beginner).Select(p => p.Key).Append("Custom").ToArray(); Paper.SelectedItem = "A4";
        sizeLabel = new TextBlock(); panel.Children.Add(sizeLabel); panel.Children.Add(Paper);
        Row("Orientation", Orientation);
        // The 50-450 mm beginner range here matches the check the Create handler repeats on the
        // parsed values.
        Row("Width - mm", NumericInput.Wrap(WidthInput, host.Beginner ? 50 : 20, host.Beginner ? 450 : 2000));
        Row("Height - mm", NumericInput.Wrap(HeightInput, host.Beginner ? 50 : 20, host.Beginner ? 450 : 2000));
        panel.Children.Add(Info);
        Paper.SelectionChanged += (_, __) => Paper_SelectionChanged();
        // With Custom, flipping orientation just swaps the typed width and height. With a named
        // paper, its size is reloaded from the table for the new orientation.
        Orientation.SelectionChanged += (_, __) => { if (Paper.SelectedItem?.ToString() == "Custom") (WidthInput.Text, HeightInput.Text) = (HeightInput.Text, WidthInput.Text); else Paper_SelectionChanged(); Refresh(); };
        SampleKind.SelectionChanged += (_, e) =>
        {
            // RemovedItems holds the previous selection, or nothing on the first selection.
            var oldChoice = e.RemovedItems.Count > 0 ? e.RemovedItems[0] as SampleChoice : null;
            // The count is saved only when leaving ordinary pages, so moving from fold to fold
            // keeps it. For example, typing 24 and choosing a fold saves 24; returning to ordinary
            // pages restores 24.
            if (oldChoice?.Definition is null) ordinaryCount = CountInput.Text;
            if (SelectedFold is null) CountInput.Text = ordinaryCount;
            Refresh();
        };
        PanelOutput.SelectionChanged += (_, __) => Refresh();
        foreach (var field in new TextBox[] { CountInput, WidthInput, HeightInput, TuckInput }) field.TextChanged += (_, __) => Refresh();
        // Fills Info before the window is first shown.
        Refresh();
        CreateButton.Click += async (_, __) =>
        {
            // Disabled so a second click cannot start another creation while awaiting. It is
            // re-enabled only on failure, since success closes the window.
            CreateButton.IsEnabled = false;
            // Any exception, including parse errors and range failures from CheckedInt, ends here
            // and its message replaces the summary.
            try
            {
                var width = double.Parse(WidthInput.Text); var height = double.Parse(HeightInput.Text);
                if (host.Beginner && !PaperPolicy.BeginnerSize(width, height)) throw new LayoutException("Beginner sample dimensions must be 50-450 mm. Switch workspace level for larger pages.");
                if (SelectedFold is not null) await host.CreatePanelSampleAsync(ReadFoldSettings());
                else await host.CreateSampleAsync(DocumentTools.CheckedInt(double.Parse(CountInput.Text), 1, 2000, "sample pages"), width, height);
                Close();
            }
            catch (Exception e) { Info.Text = e.Message; CreateButton.IsEnabled = true; }
        };
        panel.Children.Add(CreateButton);
        // The production shortcut appears only outside the office context, and it closes this
        // dialog before opening the gang tool.
        if (!ProductContext.IsOffice)
        {
            panel.Children.Add(new TextBlock { Text = "Production samples: A7–A4 NCR pads, business cards, tent cards, postcards, bookmarks, tickets and more.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 18, 0, 4) });
            GangUi.Button(panel, "Production samples / gang on a sheet…", () => { Close(); host.OpenEasyProduction(null); });
        }
    }

    /// <summary>
    /// Appends the label and then the control, so the order of calls sets the on-screen order.
    /// </summary>
    void Row(string label, UIElement child) { panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 5, 0, 0) }); panel.Children.Add(child); }

    void Paper_SelectionChanged()
    {
        // Item1 is the portrait width and Item2 the portrait height, and landscape swaps them. A
        // name not found in Imposer.Papers, or no selection, leaves the typed sizes unchanged.
        if (Imposer.Papers.TryGetValue(Paper.SelectedItem?.ToString() ?? "", out var p)) { WidthInput.Text = (Orientation.SelectedIndex == 0 ? p.Item1 : p.Item2).ToString(); HeightInput.Text = (Orientation.SelectedIndex == 0 ? p.Item2 : p.Item1).ToString(); }
        Refresh();
    }

    /// <summary>
    /// Single throws unless exactly one catalogue entry has this scheme. The ordinary entry's null
    /// Definition never matches.
    /// </summary>
    internal void SelectFold(FoldScheme scheme) =>
        SampleKind.SelectedItem = SampleKind.Items.OfType<SampleChoice>()
            .Single(c => c.Definition?.Scheme == scheme);

    void Refresh()
    {
        // Stops re-entry from the TextChanged events that this method causes itself.
        if (refreshing) return; refreshing = true;
        // An error from parsing or from Folding.Template shows as its message plus a note that
        // nothing was created.
        try
        {
            var folded = SelectedFold is not null;
            panelOptions.Visibility = folded ? Visibility.Visible : Visibility.Collapsed;
            tuckRow.IsEnabled = SelectedFold?.SupportsTuck == true;
            countControl.IsEnabled = !folded;
            countLabel.Text = folded ? "Generated PDF pages - fixed by fold and artwork format"
                : "Number of pages - 1-2,000";
            sizeLabel.Text = folded ? "COMPLETE UNFOLDED face size" : "Page size";
            // Ordinary mode ends here and shows the raw field text without parsing it.
            if (!folded) { Info.Text = $"{CountInput.Text} numbered pages - {WidthInput.Text} x {HeightInput.Text} mm\nBooklets pad to multiples of four during imposition. A sample has embedded fonts."; return; }
            var settings = ReadFoldSettings(); var template = Folding.Template(settings);
            // Separate panels give one PDF page per input panel from the definition, while
            // composed faces always give 2 pages, outside and inside. This write re-enters
            // Refresh, which the guard ignores.
            CountInput.Text = (settings.Input == FoldInput.SeparatePages ? template.Definition.InputPageCount : 2).ToString();
            Info.Text = $"{template.Definition.Name} - {CountInput.Text} PDF pages - flat {settings.FlatWidth:0.###} x {settings.FlatHeight:0.###} mm\n{template.Convention}\n\n"
                + string.Join("\n", template.Instructions) + "\n\nOrange dashed edges identify panel boundaries. Every panel has its input number and TOP arrow. Print a duplex proof at 100%, check both faces, then fold physically; printer flip settings depend on the machine. Labels need panels at least 30 x 40 mm. No bleed is invented.";
        }
        catch (Exception e) { Info.Text = $"{e.Message} No sample has been created."; }
        finally { refreshing = false; }
    }
}
