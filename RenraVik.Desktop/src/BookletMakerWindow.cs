/*
 * Hosts a code-built WPF window that turns one PDF source into a folded-booklet proof using
 * BookletMaker, then saves the proof PDF, an editable job or a page-map report. Every button runs
 * through Add, and long work runs through Run, which locks the controls, reports progress and
 * routes failures into the status line. Any settings edit goes through Changed, which discards the
 * prepared review, so Prepare must run again before SavePdf or ExportMap. Reviewed then checks
 * that the review still matches the current fields and the source hash. Preferences are kept as
 * JSON next to the product data and are loaded once during construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DesktopInterchange;
using SharedDesktop;

namespace RenraVik.App;

/// <summary>
/// Exposes one contextual fix through Fixes, which proposes a sheet size large enough for the
/// widest and tallest source pages.
/// </summary>
internal sealed class BookletMakerWindow : Window, IContextualFix
{
    /// <summary>
    /// Shape of the JSON preferences file: the booklet options plus window size and the auto-save
    /// choice; it is written by SavePreferences and read only in the constructor.
    /// </summary>
    private sealed record BookletPreferences(RenraVik.Pdf.BookletMaker.Options Options, double Width, double Height, bool Automatic);

    /// <summary>
    /// Shown untranslated at the end of the help text; its blank-line breaks also split it into
    /// separately searchable paragraphs.
    /// </summary>
    const string Technical = "Technical detail (English fallback)\n\nThe existing RenraVik Imposer and PDF renderer perform the work. Each physical leaf has two PDF forms (front/back), each with two page slots. Source counts are padded to multiples of four within each signature. Blank slots are explicit; flat-form order is deliberately different from reader order. Right binding reverses each pair. Signature size 0 means one gathered booklet; 16 creates separate 16-page signatures.\n\nCreep is maximum inward content movement on the innermost leaf. The outer leaf remains at zero and intermediate leaves progress linearly. Trim cells remain fixed; content is clipped at the trim edge. The chosen value depends on stock and finishing; the program does not measure paper thickness. Make a physical folded proof. Fixed 10 mm margins reserve room for crop marks and registration targets. All artwork stays at 100%; an undersized sheet is rejected. Auto Fix offers a reviewed larger sheet without changing artwork scale.\n\nThis guided module handles one captured PDF up to 64 MiB, single booklet spread per side, standard press work style, MediaBox pages and optional crop/registration/label marks. More complex repeat forms, bleed, calibrated printers, timelines, editing commands or sheet edits remain in the full host. Such advanced saved jobs are held here to avoid silently discarding their features. Saved jobs use the actual embedded .renravikjob format and reopen without the original file path. The module writes a new job filename; existing jobs and PDF outputs are never overwritten.\n\nPreview displays the exact retained PDF bytes later saved. Capturing a host PDF binds review to its hash; a later host change blocks output. Opening a local PDF creates a frozen snapshot and does not follow later disk edits. Reopening an embedded job uses its verified embedded source. Originals remain unchanged. PDF reconstruction can alter document-level tags, bookmarks, annotations, links, metadata and signatures; inspect outputs. This is not PDF/X certification or evidence certification.\n\nCSV and Excel export the reviewed page map only: Form, Slot, SourcePage, Blank, ContentShiftMm. Blank means an empty imposed slot; SourcePage is one-based. The report is not an editable PDF or an import format. Excel uses the Data worksheet, literal values and no macros/formulas. There is no Word, PowerPoint, Access or Project conversion.\n\nLong work runs in the background. Cancel is checked between native engine stages; the existing PDF export call itself is not interruptible midway. Cancellation before publication leaves no completed output. Failed writes retain existing destination files; retry with a fresh writable name. User-selected preference saving stores options and window size; factory reset affects preferences only and preserves documents and licences. Existing host registration remains 7 initial days followed by a fresh 30 on registration.\n\nShared MCP jobs.plan/configure/export use the same existing imposition engine, expected revisions and retained artifact reads; no second booklet-specific transport is needed. Native language, microphone, external DPI and physical-printer qualifications remain separate. Primary controls, audience and scenarios are translated in six languages; technical details/status/errors currently fall back to English.";
    /// <summary>
    /// Translated paragraphs shown first in help; LanguageForCheck requires each one to differ from
    /// its English text in any language other than "en".
    /// </summary>
    static readonly string[] Introduction =
    {
        "Audience: school, club and office print staff making folded booklets from finished PDF pages. This is an imposition tool, not a text editor or a printer calibration certificate.",
        "Scenario 1: choose the 15-page school example. Prepare the proof, confirm one added blank page and inspect all eight fronts/backs. Save the PDF under a new name, print at 100% and fold a physical proof before production.",
        "Scenario 2: choose the 47-page right-bound archive, using 16-page signatures and 0.8 mm maximum creep. Review mirrored pairs, all three signatures and the final blank. Save the editable job, reopen it, change creep and prepare again. Export the page map for the operator."
    };
    /// <summary>
    /// Re-invoked by Reviewed and SavePdf when the source came from the host, so the hash compared
    /// is the host's current one, not the captured copy's.
    /// </summary>
    readonly Func<RenraVik.Pdf.PdfJob> capture;
    /// <summary>
    /// Renders the given form index of a PdfJob; Draw always passes a job rebuilt from the review's
    /// retained bytes.
    /// </summary>
    readonly Func<RenraVik.Pdf.PdfJob, int, Task<System.Windows.Media.Imaging.BitmapSource>> render;
    RenraVik.Pdf.PdfJob? source;
    /// <summary>
    /// loading mutes field and example change handlers during programmatic updates; constructing
    /// blocks auto-save until the constructor finishes; busy is true only inside Run.
    /// </summary>
    bool fromHost, busy, dirty, loading, constructing;
    /// <summary>
    /// Set only for the duration of Run; the Cancel button and window closing signal it.
    /// </summary>
    CancellationTokenSource? stop;
    /// <summary>
    /// Null whenever settings or source change; SavePdf and ExportMap refuse to proceed without it.
    /// </summary>
    RenraVik.Pdf.BookletMaker.Review? review;
    /// <summary>
    /// error keeps the last failure so ErrorForCheck can read it; help holds the single open help
    /// window.
    /// </summary>
    Window? help; Exception? error;
    /// <summary>
    /// Keyed by the exact label text passed to Field, so Options and LoadOptions must use the same
    /// strings.
    /// </summary>
    readonly Dictionary<string, TextBox> fields = new();
    /// <summary>
    /// Each button's Tag keeps its untranslated label so LanguageForCheck can compare it with the
    /// shown content.
    /// </summary>
    readonly List<Button> buttons = new();
    readonly ComboBox examples = new() { Width = 320, SelectedIndex = -1 }, side = new() { MinWidth = 180 };
    readonly CheckBox right = new() { Content = "Right-hand binding" }, marks = new() { Content = "Crop marks, registration targets and labels", IsChecked = true }, automatic = new() { Content = "Save settings automatically" };
    readonly TextBlock summary = new() { TextWrapping = TextWrapping.Wrap }, status = new() { TextWrapping = TextWrapping.Wrap };
    readonly ProgressBar progress = new() { Height = 12, Minimum = 0, Maximum = 100 };
    readonly Image picture = new() { Stretch = Stretch.Uniform };
    readonly DataGrid table = new() { IsReadOnly = true, AutoGenerateColumns = true, CanUserAddRows = false, MinHeight = 120 };
    /// <summary>
    /// testing is true when any command-line argument starts with "--verify-"; it suppresses
    /// message boxes and all preference file reads and writes.
    /// </summary>
    readonly string prefs; readonly bool testing;
    /// <summary>
    /// Assigned in the constructor; Add compares against it so Cancel stays clickable while busy.
    /// </summary>
    Button cancel = default!;

    /// <summary>
    /// Reapplies translated text after a language change; the previous loading value is restored
    /// rather than cleared so a call made during another load keeps that load's suppression.
    /// </summary>
    void TranslateChoices()
    {
        var wasLoading = loading; loading = true;
        try
        {
            Title = DesktopLanguage.Translate("Automatic Booklet Maker — DG099");
            // Resetting ItemsSource drops the selection, so it is saved and restored; loading
            // keeps that restore from starting an example load.
            var selected = examples.SelectedIndex;
            examples.ItemsSource = RenraVik.Pdf.BookletMaker.Examples.Select(DesktopLanguage.Translate).ToArray();
            examples.SelectedIndex = selected;
            // An open help window is rebuilt instead of updated so its paragraphs come out in the
            // new language.
            if (help is { } open) { open.Close(); Help(); }
        }
        finally { loading = wasLoading; }
    }

    /// <summary>
    /// Opens a single non-modal help window, or brings the existing one forward; Closed clears the
    /// field so the next call builds a fresh one.
    /// </summary>
    void Help()
    {
        if (help is not null) { help.Activate(); return; }
        help = new() { Owner = this, Title = DesktopLanguage.Translate("Booklet Maker — Help"), Width = 850, Height = 720 };
        var root = new DockPanel { Margin = new Thickness(12) };
        var query = new TextBox { ToolTip = "Search help" };
        var search = SpeechDraft.WithButton(query, "help search", null);
        DockPanel.SetDock(search, Dock.Top);
        root.Children.Add(search);
        var zoom = new Slider { Minimum = 12, Maximum = 28, Value = 17 };
        DockPanel.SetDock(zoom, Dock.Top); root.Children.Add(zoom);
        var text = string.Join("\n\n", Introduction.Select(DesktopLanguage.Translate)) + "\n\n" + Technical;
        var body = new TextBox { Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontSize = 17 };
        zoom.ValueChanged += (_, _) => body.FontSize = zoom.Value;
        // Filters whole paragraphs, case-insensitively; an empty query matches every paragraph, so
        // clearing the box restores the full text.
        query.TextChanged += (_, _) => body.Text = string.Join("\n\n", text.Split("\n\n").Where(p => p.Contains(query.Text, StringComparison.OrdinalIgnoreCase)));
        root.Children.Add(body);
        help.Content = root; help.Closed += (_, _) => help = null; help.Show();
    }

    /// <summary>
    /// Switches language and returns true only if every button shows the translation of its Tag,
    /// every introduction paragraph changed (except for "en"), and the first example item matches
    /// its translation.
    /// </summary>
    internal bool LanguageForCheck(string code)
    {
        DesktopLanguage.Set(code, false); UpdateLayout();
        return buttons.All(b => b.Content?.ToString() == DesktopLanguage.Translate(b.Tag?.ToString() ?? ""))
            && Introduction.All(s => code == "en" || DesktopLanguage.Translate(s) != s)
            && examples.Items[0]!.ToString() == DesktopLanguage.Translate(RenraVik.Pdf.BookletMaker.Examples[0]);
    }

    /// <summary>
    /// Builds the whole layout in code; the options must be loaded before the preferences file so
    /// that a missing or bad file leaves usable defaults.
    /// </summary>
    internal BookletMakerWindow(Window owner, Func<RenraVik.Pdf.PdfJob> capture, Func<RenraVik.Pdf.PdfJob, int, Task<System.Windows.Media.Imaging.BitmapSource>> render, bool auto)
    {
        // Stays true until the end so that LoadOptions, through Changed, does not auto-save the
        // defaults over the saved preferences.
        constructing = true;
        prefs = Path.Combine(ProductContext.DataRoot, "booklet-maker-settings.json");
        testing = Environment.GetCommandLineArgs().Any(a => a.StartsWith("--verify-"));
        Owner = owner; this.capture = capture; this.render = render; Width = 1100; Height = 840;
        MinWidth = 800; MinHeight = 660; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        automatic.IsChecked = auto; Title = "Automatic Booklet Maker — DG099";
        var panel = new DockPanel { Margin = new Thickness(12) }; Content = panel;
        var controls = new StackPanel(); var controlsHost = new ScrollViewer { Content = controls, MaxHeight = 340, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(controlsHost, Dock.Top); panel.Children.Add(controlsHost);
        var menu = new Menu(); menu.Items.Add(SharedDesktop.DesktopLanguage.Menu(this));
        controls.Children.Add(menu);
        controls.Children.Add(new TextBlock { Text = "Choose a source, review blanks and creep, then inspect every front and back before printing.", TextWrapping = TextWrapping.Wrap });
        var actions = new WrapPanel(); controls.Children.Add(actions);
        // Keeps the current field values as the options for the captured host copy; if the fields
        // fail to parse, Options throws and Add shows the message.
        Add(actions, "Capture current PDF", () => { if (MayReplace()) Replace(capture(), Options(), true); return Task.CompletedTask; }, "Capture an immutable copy of the host artwork. Later host changes invalidate output.");
        Add(actions, "Open PDF…", OpenPdf, "Load a PDF snapshot; originals remain unchanged.");
        Add(actions, "Open booklet job…", OpenJob, "Open the existing .renravikjob archive with embedded source pages and guided settings. Advanced jobs remain in the full host.");
        var examplePanel = new StackPanel(); examplePanel.Children.Add(new TextBlock { Text = "Choose a booklet example" });
        examplePanel.Children.Add(examples); actions.Children.Add(examplePanel);
        Hint(examples, "Three substantial examples: 15, 32 and 47 pages, with blanks, signatures and binding directions.");
        var settings = new WrapPanel(); controls.Children.Add(settings);
        Field(settings, "Sheet width mm", "450"); Field(settings, "Sheet height mm", "320");
        Field(settings, "Signature pages", "0"); Field(settings, "Maximum creep mm", "1");
        settings.Children.Add(right); settings.Children.Add(marks);
        Hint(right, "Swap each imposed pair for right-to-left binding."); Hint(marks, "Draw crop marks, registration targets and sheet labels in the output PDF.");
        var work = new WrapPanel(); controls.Children.Add(work);
        Add(work, "Prepare booklet proof", Prepare, "Calculate page order and retain actual imposed output; no source changes.");
        Add(work, "Save reviewed PDF…", SavePdf, "Save the exact retained proof under a new name; never overwrite source or existing output.");
        Add(work, "Save booklet job…", SaveJob, "Save source pages and editable booklet settings in a new .renravikjob archive.");
        Add(work, "Export page map…", ExportMap, "Export the reviewed form/slot/source/creep map as CSV or literal-value Excel. It is a report, not editable page artwork.");
        Add(work, "Help / F1", () => { Help(); return Task.CompletedTask; }, "Audience, operating scenarios, folding proof and limitations.");
        // The only button left enabled by Run; it just signals the token, and the running stage
        // decides when to stop.
        cancel = Add(work, "Cancel operation", () => { stop?.Cancel(); return Task.CompletedTask; }, "Cancellation is checked between engine stages; one PDF export cannot be interrupted midway.");
        cancel.IsEnabled = false;
        work.Children.Add(automatic);
        Hint(automatic, "Opt in to saving settings when chosen. Source documents are not reopened automatically.");
        Add(work, "Save settings", () => { SavePreferences(); return Task.CompletedTask; }, "Save module options and window size.");
        // Copies the current preferences file to a timestamped ".bak" first, then writes defaults
        // whether or not auto-save is on.
        Add(work, "Factory settings", () => {
            if (File.Exists(prefs) && !testing) File.Copy(prefs, prefs + ".reset-" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".bak");
            LoadOptions(new RenraVik.Pdf.BookletMaker.Options(450, 320, 0, 1, false, true));
            Width = 1100; Height = 840; automatic.IsChecked = false; SavePreferences(); return Task.CompletedTask;
        }, "Reset module preferences only; documents, saved jobs and licences are retained.");
        controls.Children.Add(summary);
        var footer = new StackPanel(); DockPanel.SetDock(footer, Dock.Bottom); panel.Children.Add(footer);
        footer.Children.Add(progress); footer.Children.Add(status);
        var grid = new Grid(); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) }); panel.Children.Add(grid);
        grid.Children.Add(table);
        var preview = new DockPanel { Margin = new Thickness(8) }; Grid.SetColumn(preview, 1); grid.Children.Add(preview);
        DockPanel.SetDock(side, Dock.Top); preview.Children.Add(side); preview.Children.Add(picture);
        Hint(side, "Select each front/back form. Preview renders the exact retained output bytes.");
        Hint(table, "Each row records a sheet-side slot, source page or blank and content creep in millimetres.");
        // Ignored while loading, so TranslateChoices restoring the index does not reload the
        // example, and ignored while busy.
        examples.SelectionChanged += async (_, _) => { if (!loading && !busy && examples.SelectedIndex >= 0) await Example(examples.SelectedIndex); };
        // Ignored while busy because Prepare sets the first form itself and then draws explicitly.
        side.SelectionChanged += async (_, _) => { if (!busy) await Draw(); };
        // Clicking the auto-save box saves immediately, so turning it off is persisted as well.
        right.Click += (_, _) => Changed(); marks.Click += (_, _) => Changed(); automatic.Click += (_, _) => SavePreferences();
        PreviewKeyDown += (_, e) => { if (e.Key == Key.F1) { Help(); e.Handled = true; } };
        Closing += (_, e) =>
        {
            // Closing is refused while work runs; the user has to close again once the engine
            // stage stops.
            if (busy) { stop?.Cancel(); e.Cancel = true; status.Text = "Cancellation requested; close after the engine stage finishes."; return; }
            if (dirty && !testing && MessageBox.Show(this, "Close without saving changed booklet settings?", "Unsaved booklet", MessageBoxButton.YesNo) != MessageBoxResult.Yes) e.Cancel = true;
        };
        // The language event is reached through the type itself, so it would still reference this
        // window after closing unless the handler is removed.
        Closed += (_, _) => { help?.Close(); DesktopLanguage.Changed -= TranslateChoices; };
        DesktopLanguage.Changed += TranslateChoices;
        Loaded += (_, _) => TranslateChoices();
        // Startup must always be immediately editable: load null/invalid
        // preferences only after the friendly fixed fallback has been applied
        // and without writing while still constructing.
        LoadOptions(new RenraVik.Pdf.BookletMaker.Options(450, 320, 0, 1, false, true));
        if (!testing && File.Exists(prefs))
        {
            try
            {
                // Files over 16384 bytes are rejected without being read.
                if (new FileInfo(prefs).Length > 16384) throw new RenraVik.Core.LayoutException("Oversized preferences.");
                // A file containing JSON null deserializes to null, so reading p.Options throws
                // and ends up in the catch like any other bad content.
                var p = JsonSerializer.Deserialize<BookletPreferences>(File.ReadAllText(prefs))!;
                // Clamps the restored size, e.g. a saved width of 3000 becomes 2400 and a height
                // of 500 becomes 660.
                LoadOptions(p.Options); Width = Math.Clamp(p.Width, 800, 2400); Height = Math.Clamp(p.Height, 660, 2000); automatic.IsChecked = p.Automatic;
            }
            catch (Exception exception) { status.Text = "Preferences retained but not loaded: " + exception.Message; }
        }
        // LoadOptions marked the draft dirty, so it is cleared here; the fresh defaults or loaded
        // preferences are not unsaved work.
        dirty = false; constructing = false; TranslateChoices();
    }
    /// <summary>
    /// Creates a labelled text box and registers it under its label; a repeated label would make
    /// Dictionary.Add throw.
    /// </summary>
    void Field(Panel panel, string name, string initial)
    {
        var stack = new StackPanel { Margin = new Thickness(4) };
        stack.Children.Add(new TextBlock { Text = name });
        var box = new TextBox { Text = initial, Width = 130, MinHeight = 28 }; fields.Add(name, box); stack.Children.Add(box);
        Hint(box, $"{name}. Use finite dot-decimal millimetres; signature pages must be whole multiples of four, or zero for one booklet.");
        panel.Children.Add(stack); box.TextChanged += (_, _) => { if (!loading) Changed(); };
    }
    /// <summary>
    /// Wraps an action so any exception becomes a "How to fix:" status message; clicks other than
    /// Cancel are ignored while busy.
    /// </summary>
    Button Add(Panel panel, string label, Func<Task> action, string tip)
    {
        var b = new Button { Content = label, Tag = label, Margin = new Thickness(4), Padding = new Thickness(8, 5, 8, 5) };
        Hint(b, tip); b.Click += async (_, _) => { if (busy && b != cancel) return; try { await action(); } catch (Exception exception) { error = exception; status.Text = "How to fix: " + exception.Message; } };
        buttons.Add(b);
        panel.Children.Add(b);
        return b;
    }
    /// <summary>
    /// Tooltips also show on disabled controls, so hints stay readable while Run has the controls
    /// locked.
    /// </summary>
    void Hint(FrameworkElement e, string text)
    {
        e.ToolTip = text; ToolTipService.SetShowOnDisabled(e, true);
        System.Windows.Automation.AutomationProperties.SetHelpText(e, text);
        // Text boxes keep their built-in edit menu instead of getting the help menu.
        if (e is TextBox) return;
        var menu = new ContextMenu(); var item = new MenuItem { Header = "Help / F1" }; item.Click += (_, _) => Help();
        menu.Items.Add(item); e.ContextMenu = menu;
    }
    /// <summary>
    /// Parses the fields with the invariant culture and float style, which has no thousands
    /// separator, so "0,8" fails and "0.8" or "8e-1" pass; "NaN" parses but is rejected by
    /// IsFinite.
    /// </summary>
    RenraVik.Pdf.BookletMaker.Options Options()
    {
        double D(string key) => double.TryParse(fields[key].Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)
            && double.IsFinite(v) ? v : throw new RenraVik.Core.LayoutException(key + " must be finite, using a dot decimal.");
        if (!int.TryParse(fields["Signature pages"].Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var signature))
            throw new RenraVik.Core.LayoutException("Signature pages must be a whole multiple of four or zero.");
        var o = new RenraVik.Pdf.BookletMaker.Options(D("Sheet width mm"), D("Sheet height mm"), signature, D("Maximum creep mm"), right.IsChecked == true, marks.IsChecked == true);
        // The built options are passed to BookletMaker.Settings before being returned; any
        // exception it raises reaches the caller.
        RenraVik.Pdf.BookletMaker.Settings(o);
        return o;
    }
    /// <summary>
    /// Writes all fields with the invariant culture so Options can parse them back, muting each
    /// field's TextChanged and then calling Changed exactly once.
    /// </summary>
    void LoadOptions(RenraVik.Pdf.BookletMaker.Options o)
    {
        loading = true;
        try
        {
            fields["Sheet width mm"].Text = o.SheetWidth.ToString(System.Globalization.CultureInfo.InvariantCulture);
            fields["Sheet height mm"].Text = o.SheetHeight.ToString(System.Globalization.CultureInfo.InvariantCulture);
            fields["Signature pages"].Text = o.SignaturePages.ToString(System.Globalization.CultureInfo.InvariantCulture);
            fields["Maximum creep mm"].Text = o.Creep.ToString(System.Globalization.CultureInfo.InvariantCulture);
            right.IsChecked = o.RightBinding; marks.IsChecked = o.Marks;
        }
        finally { loading = false; }
        Changed();
    }
    /// <summary>
    /// Any edit discards the prepared proof, so the preview, table and save actions need a new
    /// Prepare.
    /// </summary>
    void Changed()
    {
        review = null; picture.Source = null; table.ItemsSource = null; dirty = true;
        summary.Text = "Draft changed; prepare a fresh booklet proof.";
        if (automatic.IsChecked == true && !testing && !constructing) SavePreferences();
    }
    /// <summary>
    /// Asks only when there are unsaved changes; in testing mode it always allows the replace.
    /// </summary>
    bool MayReplace() => !dirty || testing || MessageBox.Show(this, "Replace the changed booklet draft?", "Review replacement", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
    /// <summary>
    /// Sets the source and its origin, then loads the options, which marks the draft dirty; OpenJob
    /// clears dirty afterwards because the draft matches the file.
    /// </summary>
    void Replace(RenraVik.Pdf.PdfJob document, RenraVik.Pdf.BookletMaker.Options options, bool host)
    {
        source = document; fromHost = host; LoadOptions(options);
        summary.Text = $"Source: {Path.GetFileName(source.SourcePath)} · {source.Pages.Count} pages · {source.Sha256}";
    }
    /// <summary>
    /// Runs one operation at a time: it locks the controls, enables only Cancel, and restores
    /// everything in finally even after a failure.
    /// </summary>
    async Task Run(Func<CancellationToken, IProgress<int>, Task> operation)
    {
        if (busy) return; busy = true; error = null; using var cts = new CancellationTokenSource(); stop = cts;
        foreach (var b in buttons) b.IsEnabled = b == cancel;
        foreach (var argument in fields.Values) argument.IsEnabled = false;
        examples.IsEnabled = side.IsEnabled = right.IsEnabled = marks.IsEnabled = automatic.IsEnabled = false;
        progress.IsIndeterminate = true;
        try
        {
            // The bar is capped at 99 until the operation returns, e.g. a report of 100 shows 99%;
            // the busy check drops reports that arrive after Run has finished.
            await operation(cts.Token, new Progress<int>(v => { if (busy) { progress.IsIndeterminate = false; progress.Value = Math.Min(v, 99); status.Text = Math.Min(v, 99) + "% — engine stage in progress"; } }));
            progress.Value = 100;
        }
        catch (Exception exception) { error = exception; status.Text = exception is OperationCanceledException ? "Cancelled; no completed output published." : "How to fix: " + exception.Message; }
        finally { busy = false; stop = null; foreach (var b in buttons) b.IsEnabled = b != cancel; foreach (var argument in fields.Values) argument.IsEnabled = true; examples.IsEnabled = side.IsEnabled = right.IsEnabled = marks.IsEnabled = automatic.IsEnabled = true; progress.IsIndeterminate = false; }
    }
    async Task OpenPdf()
    {
        if (!MayReplace()) return;
        var d = new Microsoft.Win32.OpenFileDialog { Filter = "PDF|*.pdf" };
        if (d.ShowDialog(this) != true) return;
        // The continuation resumes on the UI thread, so Replace and Options touch the controls
        // safely; the cancellation check keeps a late-finishing open from replacing the source.
        await Run(async (t, _) => { var document = await Task.Run(() => RenraVik.Pdf.PdfJob.Open(d.FileName), t); t.ThrowIfCancellationRequested(); Replace(document, Options(), false); });
    }
    async Task Example(int n)
    {
        if (!MayReplace()) return;
        // Item1 is the example document and Item2 the options that come with it; both replace the
        // current draft.
        await Run(async (t, _) => { var exact = await Task.Run(() => RenraVik.Pdf.BookletMaker.Example(n), t); t.ThrowIfCancellationRequested(); Replace(exact.Item1, exact.Item2, false); });
    }
    /// <summary>
    /// Reads the options before Run so that invalid fields fail before the controls are locked.
    /// </summary>
    async Task Prepare()
    {
        var input = source ?? throw new RenraVik.Core.LayoutException("Capture or open a PDF, or choose an example first.");
        var options = Options(); review = null;
        await Run(async (t, p) =>
        {
            var result = await Task.Run(() => RenraVik.Pdf.BookletMaker.Prepare(input, options, t, p), t); t.ThrowIfCancellationRequested(); review = result;
            // One table row per placement, taken from the same Map used for export, so the preview
            // and report agree.
            table.ItemsSource = Map(result).Rows.Select(row => new { Form = row[0], Slot = row[1], SourcePage = row[2], Blank = row[3], ContentShiftMm = row[4] }).ToArray();
            // One "Form n" entry per sheet; setting the index here does not draw because busy is
            // still true, hence the explicit Draw below.
            side.ItemsSource = Enumerable.Range(1, result.Plan.Sheets.Count).Select(n => "Form " + n).ToArray(); side.SelectedIndex = 0;
            summary.Text = $"{input.Pages.Count} source pages · {result.PaddedPages} padded pages · {result.Plan.BlankCount} blanks · {result.Plan.Sheets.Count} front/back forms · {result.Bytes} PDF bytes\n" + string.Join(" ", result.Plan.Warnings);
            await Draw(); status.Text = "100% — exact booklet PDF prepared. Inspect all fronts and backs.";
        });
    }
    /// <summary>
    /// Renders the selected form from the review's retained PDF bytes; the result is kept only if
    /// neither the review nor the selection changed during the await.
    /// </summary>
    async Task Draw()
    {
        if (review is not { } reviewed || side.SelectedIndex < 0) return;
        var selected = side.SelectedIndex;
        try
        {
            var image = await render(RenraVik.Pdf.PdfJob.FromBytes(reviewed.ReadPdf(), "booklet-proof.pdf"), selected);
            if (ReferenceEquals(review, reviewed) && side.SelectedIndex == selected) picture.Source = image;
        }
        catch (Exception exception) { error = exception; status.Text = "Preview unavailable: " + exception.Message; }
    }
    /// <summary>
    /// Returns the review only if it exists, its options equal the current fields (record value
    /// equality) and BookletMaker.RequireCurrent accepts the current source hash.
    /// </summary>
    RenraVik.Pdf.BookletMaker.Review Reviewed()
    {
        var reviewed = review ?? throw new RenraVik.Core.LayoutException("Prepare and review first.");
        // Options() can throw here too, so unparseable fields stop a save before any dialog opens.
        if (reviewed.Options != Options()) throw new RenraVik.Core.LayoutException("Settings changed; prepare again.");
        RenraVik.Pdf.BookletMaker.RequireCurrent(reviewed, fromHost ? capture().Sha256 : source!.Sha256);
        return reviewed;
    }
    async Task SavePdf()
    {
        var reviewed = Reviewed();
        var d = new Microsoft.Win32.SaveFileDialog { Filter = "PDF|*.pdf", FileName = "Booklet-imposed.pdf" };
        if (d.ShowDialog(this) != true) return;
        // The hash is taken again inside Run, so a host change made while the dialog was open is
        // still passed to SavePdf.
        await Run(async (t, _) => { var hash = fromHost ? capture().Sha256 : source!.Sha256; await Task.Run(() => RenraVik.Pdf.BookletMaker.SavePdf(reviewed, hash, d.FileName, t), t); status.Text = "100% — exact reviewed PDF saved."; });
    }
    /// <summary>
    /// Needs a source but no prepared review; saving clears dirty because the draft now matches the
    /// saved file.
    /// </summary>
    async Task SaveJob()
    {
        var input = source ?? throw new RenraVik.Core.LayoutException("Open source pages first.");
        var options = Options();
        var d = new Microsoft.Win32.SaveFileDialog { Filter = "RenraVik editable job|*.renravikjob", FileName = "Booklet.renravikjob" };
        if (d.ShowDialog(this) != true) return;
        await Run(async (t, _) => { await Task.Run(() => RenraVik.Pdf.BookletMaker.SaveJob(d.FileName, input, options, t), t); dirty = false; status.Text = "100% — embedded editable job saved."; });
    }
    async Task OpenJob()
    {
        if (!MayReplace()) return;
        var d = new Microsoft.Win32.OpenFileDialog { Filter = "RenraVik editable job|*.renravikjob" };
        if (d.ShowDialog(this) != true) return;
        await Run(async (t, _) => { var exact = await Task.Run(() => RenraVik.Pdf.BookletMaker.OpenJob(d.FileName), t); t.ThrowIfCancellationRequested(); Replace(exact.Item1, exact.Item2, false); dirty = false; });
    }
    /// <summary>
    /// Flattens every sheet's placements into text rows with one-based form and slot; e.g. sheet
    /// Index 0, Slot 1, SourceIndex 14 gives "1","2","15","False", while a blank slot has an empty
    /// SourcePage and Blank "True".
    /// </summary>
    internal static Table Map(RenraVik.Pdf.BookletMaker.Review r) => new(
        new[] { "Form", "Slot", "SourcePage", "Blank", "ContentShiftMm" },
        r.Plan.Sheets.SelectMany(s => s.Placements.Select(p => new[] { (s.Index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), (p.Slot + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
            p.SourceIndex is { } n ? (n + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) : "", (p.SourceIndex is null).ToString(), p.ContentShiftX.ToString("R", System.Globalization.CultureInfo.InvariantCulture) })).ToList());
    /// <summary>
    /// Checks the chosen path after the dialog because a typed name can point to the source file or
    /// use any extension.
    /// </summary>
    async Task ExportMap()
    {
        var reviewed = Reviewed();
        var d = new Microsoft.Win32.SaveFileDialog { Filter = "CSV|*.csv|Excel|*.xlsx", FileName = "Booklet-page-map.csv" };
        if (d.ShowDialog(this) != true) return;
        if (source is not null && Path.GetFullPath(d.FileName).Equals(Path.GetFullPath(source.SourcePath), StringComparison.OrdinalIgnoreCase)) throw new RenraVik.Core.LayoutException("Choose a report path separate from source artwork.");
        var extension = Path.GetExtension(d.FileName).ToLowerInvariant(); if (extension != ".csv" && extension != ".xlsx") throw new RenraVik.Core.LayoutException("Choose CSV or XLSX.");
        // Map is rebuilt on the worker from the same review that Reviewed checked.
        await Run(async (t, p) => { await Task.Run(() => { if (extension == ".xlsx") Tabular.WriteXlsx(d.FileName, Map(reviewed), t, p); else Tabular.WriteCsv(d.FileName, Map(reviewed), true, t, p); }, t); status.Text = "100% — page map report saved."; });
    }
    /// <summary>
    /// Saves the options, window size and auto-save flag; invalid fields make Options throw, which
    /// becomes a status message instead of an error.
    /// </summary>
    void SavePreferences()
    {
        if (testing) return;
        try
        {
            var value = new BookletPreferences(Options(), Width, Height, automatic.IsChecked == true);
            Directory.CreateDirectory(Path.GetDirectoryName(prefs)!);
            Tabular.AtomicWrite(prefs, s => JsonSerializer.Serialize(s, value), CancellationToken.None);
        }
        catch (Exception exception) { status.Text = "Preferences not saved; previous file retained. " + exception.Message; }
    }
    /// <summary>
    /// Width is the widest page times two plus 20 and height the tallest page plus 20; e.g. 210 ×
    /// 297 pages give 440 × 317, while signature, creep, binding and marks stay the same.
    /// </summary>
    public IReadOnlyList<ContextFix> Fixes() => new[] { new ContextFix("Fit sheet to booklet at 100%", "Review a larger sheet proposal that retains page size, margins, marks and creep.", () =>
    {
        var document = source ?? throw new RenraVik.Core.LayoutException("Open source pages first.");
        var o = Options(); var width = document.Pages.Max(p => p.Size(RenraVik.Core.BoxKind.Media, 0).Item1) * 2 + 20;
        var height = document.Pages.Max(p => p.Size(RenraVik.Core.BoxKind.Media, 0).Item2) + 20;
        // Accepting goes through LoadOptions, so the new sheet size also discards any prepared
        // review.
        if (testing || MessageBox.Show(this, $"Set sheet to {width:0.##} × {height:0.##} mm? Artwork remains at 100%.", "Review sheet fit", MessageBoxButton.YesNo) == MessageBoxResult.Yes) LoadOptions(o with { SheetWidth = width, SheetHeight = height });
        return Task.CompletedTask;
    }) };
    /// <summary>
    /// Test hooks that call the same private paths the buttons use, so checks run the same code as
    /// the user interface.
    /// </summary>
    internal Task ExampleForCheck(int n) => Example(n);
    internal Task PrepareForCheck() => Prepare();
    internal RenraVik.Pdf.BookletMaker.Review? Prepared => review;
    internal Exception? ErrorForCheck => error;
    internal bool RenderedForCheck => picture.Source is not null;
    internal void LoadForCheck(RenraVik.Pdf.PdfJob p, RenraVik.Pdf.BookletMaker.Options o) => Replace(p, o, false);
    internal void HelpForCheck() => Help();
}
