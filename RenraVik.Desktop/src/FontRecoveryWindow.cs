/*
 * Runs the font-recovery review for one PDF job. On load it asks FontRecovery.Inspect for the
 * missing fonts on a background thread, gathers embeddable installed TrueType fonts and proposes a
 * mapping for each supported missing font. The combo box, the file picker and Suggest all write
 * into the shared choices map, and each such change discards any prepared result. PrepareAsync
 * builds a replaced document from the current choices, and ShowPages renders the selected page
 * before and after the swap. Apply is enabled only after a preview succeeds, and it hands that
 * exact previewed document to the host. Two generation counters let late results from superseded
 * or closed work be dropped.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using RenraVik.Pdf;

namespace RenraVik.App;

sealed class FontRecoveryWindow : Window
{
    private readonly MainWindow host;
    /// <summary>
    /// Captured once in the constructor; every inspection, render, replacement and acceptance
    /// record below uses this job.
    /// </summary>
    private readonly PdfJob source;
    private readonly ListBox missing = new() { DisplayMemberPath = nameof(MissingFont.Name) };
    private readonly ComboBox replacement = new() { IsTextSearchEnabled = true };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock explanation = new() { TextWrapping = TextWrapping.Wrap };
    private readonly System.Windows.Controls.Image before = new() { Stretch = System.Windows.Media.Stretch.Uniform };
    private readonly System.Windows.Controls.Image after = new() { Stretch = System.Windows.Media.Stretch.Uniform };
    private readonly PageNavigator navigator = new();
    /// <summary>
    /// Maps a missing font's Id to a chosen TTF path, and entries persist while other fonts are
    /// selected; PrepareAsync sends only the entries whose font is still listed and supported.
    /// </summary>
    private readonly Dictionary<string, string> choices = [];
    private readonly Button apply = new() { Content = "Apply reviewed replacements", IsEnabled = false };
    /// <summary>
    /// The last successful preview result, reset to null whenever a choice changes so that Apply
    /// stays disabled until the new choices have been previewed.
    /// </summary>
    private FontRecoveryResult? prepared;
    private MissingFont[] fonts = [];
    private FontChoice[] available = [];
    /// <summary>
    /// selecting suppresses the combo box handler while code sets its selection, generation
    /// invalidates in-flight PrepareAsync calls, and renderGeneration invalidates in-flight
    /// ShowPages calls.
    /// </summary>
    private bool selecting; private int generation, renderGeneration; private bool closed;
    /// <summary>
    /// The exact requests that produced prepared; Apply records these rather than the live choices
    /// map.
    /// </summary>
    private FontReplacement[] reviewed = [];
    private readonly TextBlock dimensions = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Completed in the Loaded handler's finally block, so Ready finishes even when inspection
    /// fails.
    /// </summary>
    private readonly TaskCompletionSource ready = new();
    internal Task Ready => ready.Task;
    /// <summary>
    /// The after image is set only when a prepared result exists, so this is true only after a
    /// successful preview has rendered.
    /// </summary>
    internal bool HasPreview => before.Source != null && after.Source != null;

    public FontRecoveryWindow(MainWindow host)
    {
        this.host = host;
        source = host.RequireJob();
        Owner = host;
        Title = "Recover missing fonts · reproof required";
        Width = 1200; Height = 840; Background = System.Windows.Media.Brushes.White;
        DockPanel root = new() { Margin = new Thickness(22), Background = System.Windows.Media.Brushes.White };
        Content = root;
        StackPanel header = new();
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);

        header.Children.Add(new TextBlock
        {
            Text = "Recover missing fonts", FontSize = 26, FontWeight = FontWeights.SemiBold
        });
        header.Children.Add(new TextBlock
        {
            Text = "Find an installed original, suggest a similar font, or choose a TTF manually. Every replacement stays vector text with an embedded font. Review all affected pages: matching a name does not prove identical glyphs or spacing.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 14)
        });

        StackPanel actions = new() { };
        DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
        actions.Children.Add(status);

        WrapPanel footer = new();
        actions.Children.Add(footer);
        Button preview = new() { Content = "Preview selected replacements" };
        footer.Children.Add(preview);
        footer.Children.Add(apply);
        Button close = new() { Content = "Close" };
        close.Click += (_, _) => Close(); footer.Children.Add(close);

        Grid body = new() { };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
        body.ColumnDefinitions.Add(new ColumnDefinition());
        root.Children.Add(body);
        StackPanel left = new() { Margin = new Thickness(0, 0, 18, 0) };
        body.Children.Add(new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        left.Children.Add(new TextBlock { Text = "Missing font resources" });
        missing.Height = 160; left.Children.Add(missing);
        left.Children.Add(explanation);
        left.Children.Add(new TextBlock { Text = "Replacement for selected font", Margin = new Thickness(0, 12, 0, 0) });
        left.Children.Add(replacement);
        Button browse = new() { Content = "Choose a TrueType font file…" };
        left.Children.Add(browse);
        Button suggest = new() { Content = "Find exact / similar replacements" };
        left.Children.Add(suggest);
        left.Children.Add(new TextBlock
        {
            Text = "Suggestions compare font names and common sans/serif/monospace families. Similar is not identical. Unsupported character encodings or absent replacement glyphs block that replacement with an explanation. Only embeddable static TTF outlines are accepted.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0)
        });

        DockPanel previewPanel = new();
        Grid.SetColumn(previewPanel, 1); body.Children.Add(previewPanel);
        DockPanel.SetDock(navigator, Dock.Top); previewPanel.Children.Add(navigator);
        DockPanel.SetDock(dimensions, Dock.Bottom); previewPanel.Children.Add(dimensions);
        Grid images = new();
        images.ColumnDefinitions.Add(new ColumnDefinition());
        images.ColumnDefinitions.Add(new ColumnDefinition());
        previewPanel.Children.Add(images);
        for (int i = 0; i < 2; i++)
        {
            DockPanel panel = new() { Margin = new Thickness(8) };
            TextBlock label = new() { Text = i == 0 ? "BEFORE · viewer fallback" : "AFTER · embedded replacement", TextWrapping = TextWrapping.Wrap };
            DockPanel.SetDock(label, Dock.Top); panel.Children.Add(label); panel.Children.Add(i == 0 ? before : after);
            Grid.SetColumn(panel, i); images.Children.Add(panel);
        }
        navigator.SetRange(source.Pages.Count);
        // Any page change re-renders both sides using whatever prepared result is current at that
        // moment.
        navigator.Changed += async value => await ShowPages();
        missing.SelectionChanged += (_, _) =>
        {
            // Setting replacement.SelectedItem below would otherwise run the replacement handler
            // and count as a new user choice.
            selecting = true;
            if (missing.SelectedItem is MissingFont font)
            {
                explanation.Text = font.Explanation;
                replacement.IsEnabled = font.Supported;
                // Shows the stored path for this font; when no choice is stored, nothing matches
                // and the combo box is cleared.
                replacement.SelectedItem = available.FirstOrDefault(x => choices.GetValueOrDefault(font.Id) == x.Path);
            }
            selecting = false;
        };
        replacement.SelectionChanged += (_, _) =>
        {
            if (!selecting && missing.SelectedItem is MissingFont font && replacement.SelectedItem is FontChoice choice)
            {
                // Bumping generation makes any preview still running discard its result instead of
                // publishing it.
                generation++;
                choices[font.Id] = choice.Path; prepared = null; apply.IsEnabled = false;
                status.Text = $"Selected {choice.Name} for {font.Name}. Preview before applying.";
            }
        };
        browse.Click += (_, _) =>
        {
            try
            {
                Microsoft.Win32.OpenFileDialog picker = new() { Filter = "TrueType font (*.ttf)|*.ttf" };
                if (picker.ShowDialog(this) != true) return;
                TrueTypeFont loaded = new(picker.FileName);
                // Throwing routes the reason into the status text through the catch below.
                if (!loaded.CanEmbed) throw new Exception("This font's flags prohibit outline embedding.");
                FontChoice choice = new(loaded.Name, loaded.Family, loaded.Path);
                // Picking a file already in the list keeps a single entry, because duplicates are
                // removed by path before re-sorting by name.
                available = available.Append(choice).DistinctBy(f => f.Path).OrderBy(f => f.Name).ToArray();
                replacement.ItemsSource = available;
                // This selection runs the replacement handler, which stores the file as the choice
                // for the currently selected missing font, if one is selected.
                replacement.SelectedItem = available.First(x => x.Path == choice.Path);
            }
            catch (Exception reason) { status.Text = reason.Message; }
        };
        suggest.Click += (_, _) => Suggest();

        preview.Click += async (_, _) => { preview.IsEnabled = false; try { await PrepareAsync(); } finally { preview.IsEnabled = true; } };
        apply.Click += async (_, _) =>
        {
            if (prepared == null) return;
            apply.IsEnabled = false;
            try
            {
                // Writes one record per reviewed replacement; each record carries the source and
                // result hashes, the font Id and the font path, which ties it to this specific
                // preview.
                await host.AcceptReviewedDocumentAsync(source, prepared.Document, "Recover missing fonts", reviewed.Select(p => new ToolRequest(
                    "fontrepairreviewed", "all", 0, 0, 0, 0,
                    JsonSerializer.Serialize(new { SourceSha256 = source.Sha256, FontId = p.Id, ResultSha256 = prepared.Document.Sha256 }), p.FontPath)).ToArray());
                Close();
            }
            catch (Exception reason) { status.Text = reason.Message; apply.IsEnabled = true; }
        };
        Loaded += async (_, _) =>
        {
            try
            {
                status.Text = "Inspecting missing fonts and installed replacement fonts…";
                // Inspection and font enumeration run off the UI thread, and their results are
                // assigned only after each await returns.
                fonts = (await Task.Run(() => FontRecovery.Inspect(source))).ToArray();
                var installedFonts = await Task.Run(InstalledFonts); available = installedFonts;
                // Suggest runs before the first font is selected so that the combo box opens on
                // the suggested mapping.
                missing.ItemsSource = fonts; replacement.ItemsSource = available; Suggest();
                if (fonts.Length != 0) missing.SelectedIndex = 0; await ShowPages();
                status.Text = fonts.Length == 0 ? "All inspected font resources contain font programs. No replacements are needed." :
                    $"{fonts.Length} missing font resources. {choices.Count} suggested mappings; review and preview before Apply.";
            }
            catch (Exception reason) { status.Text = reason.Message; }
            finally { ready.TrySetResult(); }
        };
        // Bumping both counters makes any preview or render still in flight drop its result.
        Closed += (_, _) => { closed = true; generation++; renderGeneration++; };
    }

    private static string Key(string text)
    {
        // Drops a six-capital-letter plus prefix, then non-alphanumerics, and lowercases the rest;
        // for example, "ABCDEF+Times-Bold" becomes "timesbold".
        string tag = Regex.Replace(text, "^[A-Z]{6}\\+", "");
        return Regex.Replace(tag, "[^A-Za-z0-9]", "").ToLowerInvariant();
    }

    private void Suggest()
    {
        // Invalidates any running preview, because the mappings may be about to change.
        generation++;
        foreach (var font in fonts.Where(x => x.Supported))
        {
            string name = Key(font.Name);
            FontChoice? exact = available.FirstOrDefault(a => Key(a.Name) == name);
            // Name tests run in this order: "dejavusansmono" matches mono and maps to couriernew,
            // while "microsoftsansserif" matches sans before serif and maps to arial; names that
            // match nothing also fall back to arial.
            string family = name.Contains("courier") || name.Contains("mono") ? "couriernew" :
                name.Contains("sans") ? "arial" : name.Contains("times") || name.Contains("serif") || name.Contains("garamond") ? "timesnewroman" : "arial";
            // A family match must also agree on bold and on italic/oblique; for example,
            // "timesbold" takes a bold, non-italic face whose family key is "timesnewroman".
            exact ??= available.FirstOrDefault(a => Key(a.Family) == family && Key(a.Name).Contains("bold") == name.Contains("bold") &&
                    (Key(a.Name).Contains("italic") || Key(a.Name).Contains("oblique")) == (name.Contains("italic") || name.Contains("oblique")));
            // This is the last resort, which is usually the bundled NotoSans-Regular.ttf when that
            // file loads.
            exact ??= available.FirstOrDefault(a => a.Name.Contains("NotoSans", StringComparison.OrdinalIgnoreCase));
            // A found match overwrites any earlier entry for this font, including a choice made by
            // hand; fonts without any match keep their previous entry.
            if (exact != null) choices[font.Id] = exact.Path;
        }
        // Clearing and restoring the selection re-runs the missing-list handler so that the combo
        // box shows the updated mapping.
        int selected = missing.SelectedIndex; missing.SelectedIndex = -1; missing.SelectedIndex = selected;
        prepared = null; apply.IsEnabled = false;
        status.Text = $"Suggested {choices.Count} mappings. Preview them; exact-looking names still need a visual proof.";
    }

    private static FontChoice[] InstalledFonts()
    {
        // Only *.ttf files from the system Fonts folder are scanned, plus the bundled NotoSans
        // file.
        IEnumerable<string> paths = Directory.EnumerateFiles(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "*.ttf")
            .Append(Path.Combine(AppContext.BaseDirectory, "Fonts", "NotoSans-Regular.ttf"));
        List<FontChoice> result = [];
        // Files that fail to load are skipped, and fonts whose flags prohibit embedding are left
        // out.
        foreach (string path in paths) try
        { var font = new TrueTypeFont(path); if (font.CanEmbed) result.Add(new(font.Name, font.Family, font.Path)); }
        catch { }
        return result.DistinctBy(f => f.Path).OrderBy(f => f.Name).ToArray();
    }

    internal async Task PrepareAsync()
    {
        // The token is compared with generation after each await; any choice change, Suggest,
        // newer preview or Close makes it stale.
        int token = ++generation;
        apply.IsEnabled = false; prepared = null;
        // Ignores choices for fonts that are unsupported or no longer listed.
        FontReplacement[] requests = choices.Where(p => fonts.Any(f => f.Id == p.Key && f.Supported)).Select(p => new FontReplacement(p.Key, p.Value)).ToArray();
        try
        {
            FontRecoveryResult result = await Task.Run(() => FontRecovery.Replace(source, requests));
            // Stale results are dropped before they touch prepared, and the check repeats after
            // rendering because the choices may change during that await too.
            if (closed || token != generation) return; prepared = result; reviewed = requests; await ShowPages();
            if (closed || token != generation || prepared != result) return;
            // Apply is enabled only here, after a current result and its rendering have both
            // completed.
            status.Text = string.Join("\n", result.Changes); apply.IsEnabled = true;
        }
        catch (Exception reason) { if (closed || token != generation) return; prepared = null; status.Text = "Not applied: " + reason.Message; }
    }

    private async Task ShowPages()
    {
        // Each call takes a new token, so only the most recently started render may publish its
        // bitmaps.
        int token = ++renderGeneration;
        // The result is captured before the awaits so the after image can be checked against the
        // prepared result that is still current.
        FontRecoveryResult? result = prepared;
        try
        {
            // The navigator is 1-based, while pages here are 0-based.
            int page = navigator.Value - 1;
            var original = await host.ToolBitmapAsync(source, page);
            var changed = result == null ? null : await host.ToolBitmapAsync(result.Document, page);
            // Old generations must not publish whatever bitmaps happened to arrive last.
            if (closed || token != renderGeneration || result != prepared) return;
            before.Source = original; after.Source = changed;
            (double width, double height) = source.Pages[page].Size();
            dimensions.Text = $"Before: {width:0.###} × {height:0.###} mm   |   After: {width:0.###} × {height:0.###} mm · page {page + 1}";
        }
        catch (Exception reason)
        {
            if (token == renderGeneration && !closed)
            {
                status.Text = reason.Message;
                if (result != null && result == prepared) { prepared = null; apply.IsEnabled = false; }
            }
        }
    }
}
