/*
 * Shows bundled help topics in a window that stays usable alongside its owner. Reload reads
 * index.json and every topic's Markdown from docs/manuals beside the executable into memory, so
 * search and display never touch disk again. Typing in the search box calls Filter, which rebuilds
 * the topic list and selects its first entry. Each selection change triggers ShowTopic, which
 * turns that topic's Markdown into a FlowDocument. Hyperlinks in a topic call Follow, which either
 * opens a web address or finds the target topic and selects it through Navigate.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace RenraVik.App;

/// <summary>
/// Read from index.json with case-insensitive property names, so JSON keys of any casing bind to
/// these parameters.
/// </summary>
internal record ManualIndex(string Version, ManualTopic[] Topics, string[] ToolIds, string[] ApiNames);

internal sealed class ManualWindow : Window
{
    internal readonly TextBox Search = new() { Margin = new Thickness(0, 0, 0, 8), ToolTip = "Search titles and full manual text" };
    internal readonly ListBox Topics = new() { DisplayMemberPath = "Title" };
    internal readonly CheckBox Pin = new() { Content = "Stay on top", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) };
    private readonly RichTextBox article = new() { IsReadOnly = true, IsDocumentEnabled = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, BorderThickness = new Thickness(0), Background = Brushes.White };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6) };
    /// <summary>
    /// Topic Markdown keyed by topic Id, filled by Reload; a duplicate Id makes Add throw, and then
    /// the whole load fails.
    /// </summary>
    private readonly Dictionary<string, string> content = [];
    private readonly string folder;
    internal ManualIndex? Index { get; private set; }
    /// <summary>
    /// Empty string when nothing is selected; Reload treats that as "open the user topic".
    /// </summary>
    internal string CurrentId => (Topics.SelectedItem as ManualTopic)?.Id ?? "";

    public ManualWindow(MainWindow owner)
    {
        Owner = owner;
        Title = $"{ProductContext.Name} manuals · {MainWindow.BuildVersion}";
        Width = 1100; Height = 800; MinWidth = 760; MinHeight = 450; Background = Brushes.White; ShowInTaskbar = false;
        folder = Path.Combine(AppContext.BaseDirectory, "docs", "manuals");
        var dock = new DockPanel { Margin = new Thickness(14), Background = Brushes.White }; Content = dock;
        var bar = new WrapPanel { Background = new SolidColorBrush(Color.FromRgb(235, 243, 247)) }; DockPanel.SetDock(bar, Dock.Top); dock.Children.Add(bar);
        Button(bar, "Contents", () => Navigate("user"));
        Button(bar, "Print this topic…", Print);
        Button(bar, "Reload manuals", Reload);
        // The shell opens the folder; if it is missing, the button wrapper shows the exception
        // text in the status line.
        Button(bar, "Manuals folder", () => Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true }));
        bar.Children.Add(Pin);
        Pin.Checked += (_, _) => Topmost = true; Pin.Unchecked += (_, _) => Topmost = false;
        DockPanel.SetDock(status, Dock.Bottom); dock.Children.Add(status);
        var grid = new Grid(); grid.ColumnDefinitions.Add(new() { Width = new GridLength(280) }); grid.ColumnDefinitions.Add(new() { Width = new GridLength(8) }); grid.ColumnDefinitions.Add(new()); dock.Children.Add(grid);
        var left = new DockPanel(); var heading = new TextBlock { Text = "Search manuals", Margin = new Thickness(0, 8, 0, 4), FontWeight = FontWeights.SemiBold }; DockPanel.SetDock(heading, Dock.Top); left.Children.Add(heading); DockPanel.SetDock(Search, Dock.Top); left.Children.Add(Search); left.Children.Add(Topics); grid.Children.Add(left);
        Grid.SetColumn(article, 2); grid.Children.Add(article);
        Search.TextChanged += (_, _) => Filter(); Topics.SelectionChanged += (_, _) => ShowTopic();
        // Ctrl+F is handled in the preview phase, so it reaches the search box even while the
        // article or list has focus.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control) { Search.Focus(); Search.SelectAll(); e.Handled = true; } };
        Reload();
    }

    /// <summary>
    /// Resolves a path relative to the manuals folder and rejects any result outside it.
    /// </summary>
    private string Local(string relative)
    {
        string f = Path.GetFullPath(Path.Combine(folder, relative));
        // The trailing separator makes a sibling such as "manuals2" fail the check, and the folder
        // itself fails too; the comparison ignores case.
        if (!f.StartsWith(Path.GetFullPath(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Manual link leaves its documentation folder.");
        return f;
    }

    internal void Reload()
    {
        // The selected Id is saved before clearing so the same topic can be reopened after the
        // reload.
        string current = CurrentId; content.Clear(); Index = null;
        try {
            // Index files above 4 MiB are refused before they are read.
            string f = Local("index.json"); if (new FileInfo(f).Length > 4194304) throw new IOException("Manual index is too large.");
            Index = JsonSerializer.Deserialize<ManualIndex>(File.ReadAllText(f), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new IOException("Manual index is empty.");
            if (Index.Topics.Length > 3000) throw new IOException("Too many manual topics.");
            // Every topic must be a ".md" file of at most 2 MiB. The extension test is
            // case-sensitive, so ".MD" is rejected. A single bad topic aborts the whole load.
            foreach (var t in Index.Topics) { string file = Local(t.File); if (Path.GetExtension(file) != ".md" || new FileInfo(file).Length > 2097152) throw new IOException("Unsupported or oversized manual topic."); content.Add(t.Id, File.ReadAllText(file)); }
            // Filter fills the list first, because Navigate can only select topics that the list
            // already shows.
            Filter(); Navigate(string.IsNullOrEmpty(current) ? "user" : current);
            // The warning is appended only when the index version differs from
            // ProductContext.SharedVersion.
            status.Text = $"Manuals {Index.Version} · Application {MainWindow.BuildVersion} · {Index.Topics.Length} searchable topics. This window leaves the application usable. Manuals describe the focused RenraVik interface." + (Index.Version == ProductContext.SharedVersion ? "" : " VERSION MISMATCH: install documentation for this application version.");
        } catch (Exception e) { Topics.ItemsSource = null; article.Document = new FlowDocument(); status.Text = "Cannot load manuals: " + e.Message + " Use the docs/manuals folder from the matching release."; }
    }

    private void Filter()
    {
        // An empty query after trimming lists every topic.
        string q = Search.Text.Trim();
        // Matches the query in a title or in the full topic text, ignoring case.
        Topics.ItemsSource = Index?.Topics.Where(t => q.Length == 0 || t.Title.Contains(q, StringComparison.OrdinalIgnoreCase) || content.GetValueOrDefault(t.Id, "").Contains(q, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Selecting index 0 fires SelectionChanged, so the first match is displayed at once.
        if (Topics.Items.Count > 0) Topics.SelectedIndex = 0;
    }

    internal void Navigate(string id)
    {
        // Clearing the search restores the full list, so the target can be selected.
        Search.Text = "";
        // An exact match on Id, file path or title wins. Otherwise a partial title match in either
        // direction is used, so "print" finds a topic titled "Printing sheets". An empty id
        // matches the first topic.
        var item = Index?.Topics.FirstOrDefault(t => t.Id == id || t.File == id || t.Title.Equals(id, StringComparison.OrdinalIgnoreCase)) ?? Index?.Topics.FirstOrDefault(t => id.Contains(t.Title, StringComparison.OrdinalIgnoreCase) || t.Title.Contains(id, StringComparison.OrdinalIgnoreCase));
        // When no topic matches, the id becomes the search text, and that runs a full-text search
        // for it.
        if (item is not null) { Topics.SelectedItem = item; Topics.ScrollIntoView(item); } else Search.Text = id;
    }

    private void Follow(string target)
    {
        // Only http and https addresses go to the default browser; any other target is treated as
        // a topic file.
        if (Uri.TryCreate(target, UriKind.Absolute, out var absolute) && absolute.Scheme is "http" or "https") { Process.Start(new ProcessStartInfo(absolute.AbsoluteUri) { UseShellExecute = true }); return; }
        // The fragment is dropped, and a bare file name is enough: "../guide/setup.md#margins"
        // matches a topic whose file is "setup.md".
        string file = target.Split('#')[0]; var item = Index?.Topics.FirstOrDefault(t => t.File == file || Path.GetFileName(t.File) == Path.GetFileName(file));
        if (item is not null) Navigate(item.Id); else status.Text = "Topic not included in this manual package: " + target;
    }

    private void ShowTopic()
    {
        // With no selection the previous article stays on screen.
        if (Topics.SelectedItem is not ManualTopic topic || !content.TryGetValue(topic.Id, out string? markdown)) return;
        var doc = new FlowDocument { FontFamily = new FontFamily("Segoe UI"), FontSize = 14, PagePadding = new Thickness(24), ColumnWidth = double.PositiveInfinity };
        bool code = false;
        foreach (string original in markdown.Replace("\r", "").Split('\n')) {
            // A line starting with ``` toggles code mode and is not itself shown.
            if (original.StartsWith("```")) { code = !code; continue; }
            // Blank lines are dropped, including those inside code blocks.
            if (string.IsNullOrWhiteSpace(original)) continue;
            string line = original; var p = new Paragraph { Margin = new Thickness(0, 0, 0, 9), LineHeight = 21 };
            if (code) { p.FontFamily = new FontFamily("Consolas"); p.FontSize = 12; p.Background = new SolidColorBrush(Color.FromRgb(240, 244, 246)); p.Inlines.Add(new Run(line)); }
            else {
                int level = line.TakeWhile(c => c == '#').Count();
                // One, two and three or more #'s give 26, 20 and 16 point headings.
                if (level > 0) { line = line[level..].TrimStart(); p.FontSize = level == 1 ? 26 : level == 2 ? 20 : 16; p.FontWeight = FontWeights.SemiBold; p.Margin = new Thickness(0, level > 1 ? 14 : 0, 0, 10); }
                // Bold and backtick markers are stripped before link parsing, so they also vanish
                // from link text.
                if (line.StartsWith("- ")) line = "• " + line[2..]; line = line.Replace("**", "").Replace("`", "");
                // Each [text](target) becomes a hyperlink. The text before it is added as plain
                // text, and at moves past the match.
                int at = 0; foreach (Match m in Regex.Matches(line, @"\[([^\]]+)\]\(([^)]+)\)")) { p.Inlines.Add(line[at..m.Index]); var h = new Hyperlink(new Run(m.Groups[1].Value)); string target = m.Groups[2].Value; h.Click += (_, _) => { try { Follow(target); } catch (Exception e) { status.Text = e.Message; } }; p.Inlines.Add(h); at = m.Index + m.Length; }
                // Adds whatever follows the last link, or the whole line when it has no links.
                p.Inlines.Add(line[at..]);
            }
            doc.Blocks.Add(p);
        }
        article.Document = doc; article.ScrollToHome();
    }

    /// <summary>
    /// Each toolbar action runs inside a handler that shows any exception in the status line
    /// instead of letting it escape.
    /// </summary>
    private void Button(Panel bar, string title, Action action) { var b = new Button { Content = title }; b.Click += (_, _) => { try { action(); } catch (Exception e) { status.Text = e.Message; } }; bar.Children.Add(b); }
    /// <summary>
    /// Prints the displayed document and names the print job after the selected topic's title.
    /// </summary>
    private void Print() { var d = new PrintDialog(); if (d.ShowDialog() == true) d.PrintDocument(((IDocumentPaginatorSource)article.Document).DocumentPaginator, ProductContext.Name + " · " + ((Topics.SelectedItem as ManualTopic)?.Title ?? "Manual")); }
}
