/*
 * Lets an operator edit one object on one page of the host's current job and hand the reviewed
 * result back to the host. The flow is: inspect the page (on load or on page change), pick an
 * object and enter values, prepare a candidate edit, tick the review box, then apply. Inspection
 * and preparation run on a background thread and render their bitmaps through the host. A shared
 * generation counter lets late async results be dropped once they are out of date. Any input
 * change calls Invalidate, which throws away the candidate and clears the review tick.
 */
using RenraVik.Core;
using RenraVik.Pdf;
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace RenraVik.App;

internal sealed class PdfObjectEditingWindow : Window
{
    private readonly MainWindow host;
    private readonly PdfJob source;
    private readonly PageNavigator pages = new();
    private readonly ListBox objects = new() { DisplayMemberPath = nameof(EditablePdfObject.Description), Height = 190 };
    private readonly TextBox right = new() { Text = "0" }, down = new() { Text = "0" }, scale = new() { Text = "100" }, text = new();
    private readonly CheckBox replace = new() { Content = "Replace the selected text string" }, reviewed = new()
    {
        Content = "I reviewed this revision and will renew the proof approval"
    };
    private readonly Image before = new() { Stretch = Stretch.Uniform }, after = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock detail = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button prepare = new() { Content = "Build exact before / after" }, apply = new()
    {
        Content = "Apply reviewed edit",
        IsEnabled = false
    };
    private PdfObjectReview? inspection;
    private PdfObjectEditResult? candidate;
    /// <summary>
    /// Raised by Invalidate and on close. Preparation saves the value before it awaits and
    /// drops its result if the value has changed since.
    /// </summary>
    private int generation;
    private int inspections;
    private bool closed, working;
    /// <summary>
    /// Completed after the first inspection on Loaded, even if that inspection fails, so callers
    /// awaiting Ready never hang.
    /// </summary>
    private readonly TaskCompletionSource ready = new();
    internal Task Ready => ready.Task;
    internal bool HasPreview => before.Source is not null && after.Source is not null;
    internal PdfObjectEditResult? Prepared => candidate;
    internal int InspectedPage => inspection?.Page ?? 0;
    /// <summary>
    /// Sets the page with refresh off so the Changed handler does not start a second inspection,
    /// then inspects directly.
    /// </summary>
    internal Task InspectPageForCheck(int page)
    {
        pages.Set(page, notify: false);
        return InspectAsync();
    }
    public PdfObjectEditingWindow(MainWindow host)
    {
        this.host = host;
        // The job is captured once here, and every inspection and edit in this window runs against
        // it.
        source = host.RequireJob();
        Owner = host; Title = "Edit PDF objects · source pages"; Width = 1200; Height = 850; Background = Brushes.White;
        var root = new DockPanel { Margin = new Thickness(20) }; Content = root;
        var header = new StackPanel(); DockPanel.SetDock(header, Dock.Top);
        header.Children.Add(new TextBlock { Text = "Edit text and placed objects", FontSize = 25, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock
        {
            Text = ("Move or scale direct text objects with one absolute text matrix, and individual image/Form placements. " +
                "Replace one simple-font Tj string using printable ASCII only when the glyph codes are already present in that font. " +
                "Existing clipping remains fixed. Form internals, complex text positioning, marked-content properties and inline images are held. " +
                "Editing does not securely remove prior content or metadata; use a redaction tool for confidential material."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 12)
        });
        header.Children.Add(pages); pages.SetRange(source.Pages.Count);
        pages.Changed += async page => await InspectAsync();
        root.Children.Add(header);
        var foot = new StackPanel(); DockPanel.SetDock(foot, Dock.Bottom);
        foot.Children.Add(status); foot.Children.Add(reviewed);
        var actions = new WrapPanel(); foot.Children.Add(actions); actions.Children.Add(prepare); actions.Children.Add(apply);
        root.Children.Add(foot);
        var body = new Grid(); body.ColumnDefinitions.Add(new() { Width = new(320) }); body.ColumnDefinitions.Add(new());
        root.Children.Add(body);
        var form = new StackPanel { Margin = new Thickness(0, 0, 15, 0) }; body.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        form.Children.Add(objects); form.Children.Add(detail);
        Row("Move right · mm", right); Row("Move down · mm", down); Row("Scale around object origin · %", scale);
        form.Children.Add(replace); Row("Replacement text · existing glyphs only", text);
        replace.Checked += (_, _) => Invalidate(); replace.Unchecked += (_, _) => Invalidate();
        // Apply is enabled only while a candidate exists and the box is ticked. Invalidate clears
        // the tick, so any input change forces a new review.
        reviewed.Checked += (_, _) => apply.IsEnabled = candidate is not null; reviewed.Unchecked += (_, _) => apply.IsEnabled = false;
        objects.SelectionChanged += (_, _) =>
        {
            // Invalidate runs before the new object's values are loaded. Resetting the replace box
            // and the text then fires Invalidate again, which only raises the generation once
            // more.
            Invalidate();
            if (objects.SelectedItem is EditablePdfObject o)
            {
                detail.Text = o.Note;
                replace.IsEnabled = o.CanReplaceText;
                replace.IsChecked = false;
                text.Text = o.Text ?? "";
                text.IsEnabled = o.CanReplaceText;
            }
        };
        var visual = new Grid(); visual.ColumnDefinitions.Add(new()); visual.ColumnDefinitions.Add(new());
        body.Children.Add(visual); Grid.SetColumn(visual, 1);
        for (var i = 0; i < 2; i++)
        {
            var panel = new DockPanel { Margin = new Thickness(6), Background = Brushes.WhiteSmoke };
            var label = new TextBlock { Text = i == 0 ? "BEFORE · captured source" : "AFTER · exact candidate", Margin = new Thickness(8) };
            DockPanel.SetDock(label, Dock.Top); panel.Children.Add(label); panel.Children.Add(i == 0 ? before : after);
            Grid.SetColumn(panel, i); visual.Children.Add(panel);
        }
        prepare.Click += async (_, _) => await PrepareAsync();
        // The window closes only if ApplyAsync succeeds. Any failure, including the missing-review
        // exception, stays visible in the status line.
        apply.Click += async (_, _) => { try { await ApplyAsync(); Close(); } catch (Exception e) { status.Text = e.Message; } };
        Loaded += async (_, _) => { try { await InspectAsync(); } finally { ready.TrySetResult(); } };
        // Raising the generation makes pending inspections and preparations drop their results
        // once they resume.
        Closed += (_, _) => { closed = true; generation++; };
        // Closing is refused while PrepareAsync is running, so its result never lands on a window
        // that is gone.
        Closing += (_, e) => { if (working) { e.Cancel = true; status.Text = "Finishing the current preview before closing…"; } };

        void Row(string name, TextBox input)
        {
            form.Children.Add(new TextBlock { Text = name, Margin = new Thickness(0, 10, 0, 0) });
            form.Children.Add(input); input.TextChanged += (_, _) => Invalidate();
        }
    }
    /// <summary>
    /// Clears everything derived from the current inputs. The before preview and the inspection are
    /// kept, because they depend only on the page.
    /// </summary>
    private void Invalidate()
    {
        generation++; candidate = null; after.Source = null; apply.IsEnabled = false; reviewed.IsChecked = false;
    }
    private async Task InspectAsync()
    {
        // Everything is cleared before the await, so the old page's objects can never be edited
        // while the new page loads.
        Invalidate(); inspection = null; before.Source = null; objects.ItemsSource = null; prepare.IsEnabled = false;
        var token = ++inspections; var page = pages.Value;
        try
        {
            var review = await Task.Run(() => PdfObjectEditing.Inspect(source, page));
            // Drops the result if the window closed, another inspection started, or the operator moved
            // to another page while the inspection ran.
            if (closed || inspections != token || pages.Value != page) return;
            inspection = review;
            objects.ItemsSource = review.Objects;
            status.Text = $"{review.Objects.Length} supported objects. " + string.Join("\n", review.Holds);
            // Selecting the first item fires SelectionChanged, which raises the generation. For
            // that reason the check after the render compares the page and the inspection object
            // instead of the token.
            if (review.Objects.Length > 0) objects.SelectedIndex = 0;
            // The navigator counts pages from 1 and the renderer from 0, so page 3 renders index
            // 2.
            var pixels = await host.ToolBitmapAsync(source, page - 1, 750);
            if (closed || pages.Value != page || inspection != review) return;
            before.Source = pixels;
            prepare.IsEnabled = true;
        }
        catch (Exception e) { status.Text = e.Message; }
    }
    internal async Task PrepareAsync()
    {
        // Quietly does nothing unless an inspection and its before bitmap are complete and an
        // object is selected.
        if (inspection is null || before.Source is null || objects.SelectedItem is not EditablePdfObject selected) return;
        // The page navigator and object list are locked during preparation. The text fields are
        // not locked, but typing in them raises the generation, so the result is dropped at the
        // check below.
        Invalidate(); var token = generation; working = true; prepare.IsEnabled = false; pages.IsEnabled = false; objects.IsEnabled = false;
        try
        {
            // Double throws on empty or non-numeric text, and the catch shows that message.
            // Replacement text is sent only while the replace box is ticked; otherwise null is
            // sent.
            var request = new PdfObjectChange(selected.Id, Double(right), Double(down), Double(scale), replace.IsChecked == true ? text.Text : null);
            // Uses the page and fingerprint saved by the inspection, not the navigator's current
            // value.
            var result = await Task.Run(() => PdfObjectEditing.Apply(source, inspection.Page, inspection.Fingerprint, request));
            var pixels = await host.ToolBitmapAsync(result.Document, inspection.Page - 1, 750);
            if (closed || generation != token) return;
            candidate = result; after.Source = pixels;
            // Shows the first twelve characters of each document hash so the operator can tell the
            // source and the result apart.
            status.Text = $"Prepared page {inspection.Page}. Source {source.Sha256[..12]} → result {result.Document.Sha256[..12]}. Review before Apply. This ordinary edit is not secure redaction.";
        }
        catch (Exception e) { status.Text = e.Message; } finally { working = false; prepare.IsEnabled = true; pages.IsEnabled = true; objects.IsEnabled = true; }
    }

    /// <summary>
    /// Writes values in the invariant culture so that Double reads them back exactly. Each
    /// assignment fires TextChanged, which calls Invalidate.
    /// </summary>
    internal void SetTestChange(double x, double y, double percent, string? replacement = null)
    {
        right.Text = x.ToString(CultureInfo.InvariantCulture);
        down.Text = y.ToString(CultureInfo.InvariantCulture);
        scale.Text = percent.ToString(CultureInfo.InvariantCulture);
        replace.IsChecked = replacement is not null;
        if (replacement is not null) text.Text = replacement;
    }
    /// <summary>
    /// Whenever a candidate exists, an inspection exists too, because InspectAsync clears the
    /// candidate before it clears the inspection. That is what makes the null-forgiving access
    /// below hold.
    /// </summary>
    internal async Task ApplyAsync()
    {
        if (candidate is null || reviewed.IsChecked != true) throw new LayoutException("Build and review the exact result first.");
        // Passes the untouched source, the edited document, a label and one request that carries
        // the page number and the edit journal.
        await host.AcceptReviewedDocumentAsync(source, candidate.Document, "Edit PDF object", new[]
        {
            new ToolRequest("objectedit", inspection!.Page.ToString(), 0,0,0,0, candidate.Journal,"",0)
        }, false, null);
    }

    /// <summary>
    /// Ticking the box fires Checked, which enables Apply only if a candidate is already prepared.
    /// </summary>
    internal void Acknowledge() => reviewed.IsChecked = true;
    /// <summary>
    /// Always reads the decimal point as '.', whatever the system locale is.
    /// </summary>
    internal static double Double(TextBox box) => double.Parse(box.Text, CultureInfo.InvariantCulture);
}
