/*
 * Shows a searchable guide of seven fixed topics with a selectable text size. The constructor
 * builds the layout and then calls SetLanguage. SetLanguage rebuilds every topic from English keys
 * translated through SizeSplitText and reapplies the search. Filter hides each panel whose
 * combined title and body text lacks the search string. Size choices restyle the topic area and
 * are passed to the caller's callback.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;

namespace RenraVik.App;

internal sealed class SizeSplitHelpWindow : Window
{
    /// <summary>
    /// These are English topic bodies, in the same order as the titles in SetLanguage. Each string
    /// is also the lookup key for its translation, so a body without a matching resource row is
    /// shown in English.
    /// </summary>
    internal static readonly string[] Bodies = [
        "For office staff and anyone sharing large PDFs. DG001 extends RenraVik: measure, review and save consecutive PDF parts. The original and unsaved work remain unchanged.",
        "Split a board pack for an attachment limit. Choose the 24-page example, prepare and review page ranges and bytes. Expect several parts. Leave room for email encoding and total message size; nothing is sent.",
        "Split an archive for upload while retaining reading order. The 16-page example demonstrates rejection of an oversized page. Raise the limit or use a separately reviewed compressed copy. No automatic quality reduction or upload.",
        "Enter MiB, prepare, review, then choose a parent folder. A uniquely named subfolder is created automatically. Limits: 1–2,000 pages, 0.001–256 MiB per part, 512 MiB prepared total. CSV/JSON manifests record ranges, bytes and hashes. Minimum part count is not guaranteed. Review navigation, forms, tags and signatures after extraction; manifests are not complete backups.",
        "Two isolated synthetic vector PDFs: 24 uneven pages for successful splitting and 16 for rejecting a low limit. Test drawings, not real documents. Selection never replaces the host document. Return using Current open document. Source or limit changes require a new review. Numeric entry follows Windows settings; the unit remains MiB.",
        "Cancellation prevents publication. Interrupted folders have a .partial suffix; handled errors also write INCOMPLETE.txt. Never use them as final output. After a crash, prepare again into a new folder. Module settings are separate under RenraVik, saved automatically or explicitly. Reset backs up previous settings without touching documents or licences. Old previews are never restored automatically.",
        "Saving uses the existing RenraVik licence check. Opening starts no trial. Intended policy: seven deliberately started days, then thirty fresh days after registration; paid rights are preserved. This help does not certify live activation. A development build does not prove commercial gating. Use MCP only through explicitly supported host functions; no files are sent automatically."];

    private readonly TextBox search = new() { MinWidth = 180, Margin = new Thickness(6) };
    private readonly ComboBox sizes = new() { ItemsSource = new[] { 16d, 18d, 22d, 28d }, MinWidth = 80, Margin = new Thickness(6) };
    private readonly TextBlock searchLabel = new(), sizeLabel = new(), notice = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6) };
    private readonly StackPanel topics = new();
    /// <summary>
    /// This block is shown only when no topic matches. It sits among the topics but is not a
    /// StackPanel, so Filter never treats it as a topic.
    /// </summary>
    private readonly TextBlock empty = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6) };
    private string language;
    private readonly Action<double> changed;

    internal SizeSplitHelpWindow(Window owner, string language, double textSize, Action<double> changed)
    {
        Owner = owner;
        this.language = language;
        this.changed = changed;
        Width = 760;
        Height = 660;
        MinWidth = 420;
        MinHeight = 350;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var p = new DockPanel { Margin = new Thickness(12) };
        Content = p;

        var tools = new WrapPanel();
        DockPanel.SetDock(tools, Dock.Top);
        p.Children.Add(tools);
        tools.Children.Add(searchLabel);
        tools.Children.Add(search);
        tools.Children.Add(sizeLabel);
        tools.Children.Add(sizes);
        // The selection handler is attached later, so this initial selection does not call
        // changed. The font size is applied explicitly below instead.
        sizes.SelectedItem = textSize;

        DockPanel.SetDock(notice, Dock.Bottom);
        p.Children.Add(notice);
        p.Children.Add(new ScrollViewer { Content = topics, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // FontSize is inherited, so every title and body TextBlock under topics takes this size.
        TextElement.SetFontSize(topics, textSize);
        search.TextChanged += (_, _) => Filter();
        sizes.SelectionChanged += (_, _) => { if (sizes.SelectedItem is double v) { TextElement.SetFontSize(topics, v); changed(v); } };
        SetLanguage(language);
    }

    internal void SetLanguage(string value)
    {
        // This reads the field at call time, so every call after the assignment below already uses
        // the new language.
        string T(string key) => SizeSplitText.Get(language, key);
        language = value;
        Title = T("Size split — operator guide");
        searchLabel.Text = T("Search help");
        sizeLabel.Text = T("Text size");
        AutomationProperties.SetName(search, T("Search help"));
        AutomationProperties.SetName(sizes, T("Text size"));
        notice.Text = T("Machine-assisted translations; native linguistic review pending.");
        search.ToolTip = T("Type a word to filter this guide. Clear it to restore every topic.");
        sizes.ToolTip = T("Choose a comfortable help text size; the split window remains usable.");
        empty.Text = T("No matching topics. Clear the search to show all help.");
        // All panels are rebuilt from scratch. The empty notice goes first so it appears above any
        // topics.
        topics.Children.Clear();
        topics.Children.Add(empty);
        string[] titles = ["DG001 — audience and purpose", "Scenario 1 — board pack", "Scenario 2 — scanned archive", "Workflow and file limits", "Examples and expected results", "Recovery and settings", "Registration and automation"];
        int bodyIndex = 0;
        foreach (string title in titles)
        {
            var panel = new StackPanel { Margin = new Thickness(6, 10, 6, 10) };
            panel.Children.Add(new TextBlock { Text = T(title), FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
            // Titles and Bodies are walked in parallel, and both hold seven entries.
            panel.Children.Add(new TextBlock { Text = T(Bodies[bodyIndex++]), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
            topics.Children.Add(panel);
        }
        // The current search text is reapplied, so switching language keeps the filter in place.
        Filter();
    }

    private void Filter()
    {
        foreach (var child in topics.Children.OfType<StackPanel>())
            child.Visibility = string.Join(" ", child.Children.OfType<TextBlock>().Select(t => t.Text)).Contains(search.Text, StringComparison.CurrentCultureIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
        empty.Visibility = topics.Children.OfType<StackPanel>().Any(p => p.Visibility == Visibility.Visible) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Setting Text raises TextChanged, which filters synchronously, so the count already reflects
    /// the new term.
    /// </summary>
    internal int SearchForCheck(string value) { search.Text = value; return topics.Children.OfType<StackPanel>().Count(p => p.Visibility == Visibility.Visible); }
    /// <summary>
    /// A null argument only reads the current size. Selecting an offered size first runs the
    /// selection handler, which applies and reports it.
    /// </summary>
    internal double SizeForCheck(double? value) { if (value != null) sizes.SelectedItem = value.Value; return TextElement.GetFontSize(topics); }
}
