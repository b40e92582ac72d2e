/*
 * Builds a two-column editor that shows the job's bookmarks and page labels as text, then turns
 * the checked sections into a NavigationChanges value. Both buttons go through Changes() and then
 * DocumentNavigation.Apply on a worker thread. Apply passes the result to the host as a reviewed
 * document along with a serialized tool request. Export writes the edited bytes to a new file the
 * user picks. Every exception, including parse errors, is shown in the status text instead of
 * escaping.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using Brushes = System.Windows.Media.Brushes;

namespace RenraVik.App;

internal sealed class DocumentNavigationWindow : Window
{
    private readonly MainWindow host;
    private readonly PdfJob source;
    private readonly CheckBox replaceBookmarks = new() { Content = "Replace the bookmark tree (including unsupported entries)" };
    private readonly TextBox bookmarks = new() { AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly CheckBox replaceLabels = new() { Content = "Replace page labels · one line per physical page" };
    private readonly TextBox labels = new() { AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };

    public DocumentNavigationWindow(MainWindow host)
    {
        this.host = host;
        source = host.RequireJob();
        string[] originalLabels;
        // If reading labels throws LayoutException, plain numbering is shown instead; a 3-page job
        // gets "1", "2", "3".
        try { originalLabels = PageNames.Read(source); }
        catch (LayoutException) { originalLabels = Enumerable.Range(1, source.Pages.Count).Select(n => n.ToString()).ToArray(); }
        // Only the supported entries become text rows, while unsupported ones appear only as a
        // count, so replacing the tree keeps none of them.
        var (entries, unsupported) = DocumentNavigation.ReadBookmarks(source);
        Owner = host;
        Title = "Bookmarks & page labels";
        Width = 950; Height = 740; Background = Brushes.White;
        var root = new DockPanel { Margin = new Thickness(22), Background = Brushes.White };
        Content = root;
        var instructions = new TextBlock { Text = $"Page bookmarks found: {entries.Length}; unsupported named/action destinations: {unsupported}. Select only the sections you intend to replace. Bookmark rows use physical page | title | level (0 is top-level). Labels do not change page order or the number printed on artwork. These features do not add accessibility tags or establish reading order.", TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(instructions, Dock.Top); root.Children.Add(instructions);
        var footer = new StackPanel();
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        footer.Children.Add(status);
        var actions = new WrapPanel();
        footer.Children.Add(actions);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new()); grid.ColumnDefinitions.Add(new());
        root.Children.Add(grid);
        // Rows are written in the same page | title | level form that Changes parses, so unedited
        // text parses back unchanged.
        bookmarks.Text = string.Join("\n", entries.Select(b => $"{b.Page} | {b.Title} | {b.Level}"));
        labels.Text = string.Join("\n", originalLabels);
        // Index 0 builds the bookmark column and index 1 the label column; each toggle docks on
        // top and its text box fills the rest.
        for (int i = 0; i < 2; i++)
        {
            var panel = new DockPanel { Margin = new Thickness(0, 15, 15, 15) };
            var toggle = i == 0 ? replaceBookmarks : replaceLabels;
            DockPanel.SetDock(toggle, Dock.Top); panel.Children.Add(toggle);
            panel.Children.Add(i == 0 ? bookmarks : labels);
            Grid.SetColumn(panel, i); grid.Children.Add(panel);
        }
        var apply = new Button { Content = "Apply to working PDF" };
        apply.Click += Apply; actions.Children.Add(apply);
        var export = new Button { Content = "Save a navigation-edited vector copy…" };
        // The lambda awaits a method that catches its own exceptions, so nothing escapes into the
        // click handler.
        export.Click += async (_, _) => await ExportNavigationCopyAsync();
        actions.Children.Add(export);
    }

    /// <summary>
    /// A null section means "leave unchanged"; if neither box is checked, this throws rather than
    /// returning an empty change.
    /// </summary>
    private NavigationChanges Changes()
    {
        BookmarkEntry[]? entries = replaceBookmarks.IsChecked == true
            ? bookmarks.Text.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line =>
            {
                // Parts are trimmed, so "2 | Methods" gives page 2, title "Methods", level 0,
                // while "x | T | 0" or a title containing '|' is rejected.
                var parts = line.Split('|', StringSplitOptions.TrimEntries);
                if (parts.Length is < 2 or > 3 || !int.TryParse(parts[0], out int page) || parts.Length == 3 && !int.TryParse(parts[2], out _)) throw new LayoutException("Use page | title | level, for example: 1 | Introduction | 0");
                return new BookmarkEntry(page, parts[1], parts.Length == 3 ? int.Parse(parts[2]) : 0);
            }).ToArray()
            : null;
        // Empty entries are kept here, unlike bookmarks, so each line, blank or not, becomes one
        // label in order.
        string[]? newLabels = replaceLabels.IsChecked == true
            ? labels.Text.Replace("\r", "").Split('\n')
            : null;
        if (entries == null && newLabels == null) throw new LayoutException("Select a section to replace.");
        return new(entries, newLabels);
    }
    /// <summary>
    /// This is an async void handler, so the catch-all below is the only thing that stops failures
    /// from reaching the dispatcher.
    /// </summary>
    private async void Apply(object? sender, RoutedEventArgs e)
    {
        try
        {
            var changes = Changes();
            // The source job itself is not modified here; the host decides whether the edited copy
            // replaces it.
            var edited = await Task.Run(() => DocumentNavigation.Apply(source, changes));
            // The chosen changes are stored as JSON in the request so the step records exactly
            // what was applied.
            await host.AcceptReviewedDocumentAsync(source, edited, "Update document navigation",
                new[] { new ToolRequest("navigation", "all", 0, 0, 0, 0, System.Text.Json.JsonSerializer.Serialize(changes), "", 0) });
            status.Text = "Applied. Export a vector reading-order PDF to retain supported page bookmarks and these labels. Imposed press forms use production page order.";
        } catch (Exception ex) { status.Text = ex.Message; }
    }
    private async Task ExportNavigationCopyAsync()
    {
        try
        {
            var changes = Changes();
            // Changes are parsed and applied before the dialog opens, so bad rows are reported
            // before any file prompt.
            var navigationJob = await Task.Run(() => DocumentNavigation.Apply(source, changes));
            var savePdf = new SaveFileDialog { Filter = "PDF file|*.pdf", FileName = Path.GetFileNameWithoutExtension(source.SourcePath) + "-navigation.pdf" };
            if (savePdf.ShowDialog(this) == true)
            {
                // If this check throws, the message is shown and nothing is written.
                host.ProtectSource(savePdf.FileName);
                // The edited job's bytes are saved through the source job, and the working
                // document stays as it was.
                source.SaveNew(savePdf.FileName, navigationJob.SourceBytes(), true);
                status.Text = "Saved vector copy with the chosen navigation changes.";
            }
        } catch (Exception ex) { status.Text = ex.Message; }
    }
}
