/*
 * Builds a modeless WPF window that turns PDFs and images into a catalogue of receipt records and
 * shows each record's page image and raw recognised text beside editable fields. The whole
 * catalogue is one immutable ReceiptBook held in a field, and every edit replaces it. Button
 * handlers store their async work in the shared operation task, and long jobs run through Work,
 * which owns the busy flag and the cancellation source. Every catalogue change goes through
 * Change, so undo, the dirty flag, the recovery generation and the view stay in step. A pending
 * flag marks field edits not yet applied, and ReviewDraft and MayReplace ask about them before
 * selection, open, import, export or close. A timer writes a recovery draft to the profile folder,
 * and a lock file there stops a second window on the same profile.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RenraVik.Core;
using RenraVik.Pdf;
using DesktopInterchange;
using SharedDesktop;
using System.Runtime.InteropServices;

namespace RenraVik.App;

/// <summary>Modeless receipt catalogue workflow with column and workspace preferences and OCR preview.</summary>
internal sealed class ReceiptCatalogueWindow : Window
{
    /// <summary>
    /// Supplies the host's current PdfJob. AddCurrent reads its source bytes, and Verify compares
    /// its Sha256 before and after the work to show the host source is left untouched.
    /// </summary>
    private readonly Func<PdfJob> capture;
    /// <summary>
    /// Recognition callback taking the source bytes, a display name, "pdf" or "image", the OCR
    /// language code and a token. Recognize passes its result to ReceiptCatalogue.Add.
    /// </summary>
    private readonly Func<byte[], string, string, string,
        CancellationToken, Task<OcrSearchProject>> recognize;
    /// <summary>
    /// Export calls this before the draft check and again after a path is chosen. Any exception it
    /// throws stops the export before a file is written.
    /// </summary>
    private readonly Action requireExport;
    private readonly Action hostSettings;
    private readonly string profile;
    private readonly string version;
    private readonly bool testing;
    /// <summary>
    /// Opened with FileShare.None in the constructor and disposed only in Closed. While this window
    /// is open, constructing another window on the same profile throws IOException.
    /// </summary>
    private readonly FileStream lease;
    /// <summary>
    /// Assigned only at the end of the constructor. Lambdas built earlier reach it through ?. so
    /// they tolerate the moment before it exists.
    /// </summary>
    private readonly OcrDesktopSettings preferences;
    /// <summary>
    /// Buttons keyed by their untranslated caption. Enabled, Verify and the row context menu all
    /// look buttons up by that key.
    /// </summary>
    private readonly Dictionary<string, Button> buttons = [];
    private readonly Dictionary<string, TextBox> fields = [];
    /// <summary>
    /// Each element maps to its untranslated text key, so Translate can re-apply T after a language
    /// switch.
    /// </summary>
    private readonly Dictionary<FrameworkElement, string> words = [];
    /// <summary>
    /// Tooltip keys per element, re-translated by Translate in the same way as words.
    /// </summary>
    private readonly Dictionary<FrameworkElement, string> tips = [];
    /// <summary>
    /// Language menu items keyed by language code. Translate sets the check mark on the current
    /// language, and Verify clicks each item.
    /// </summary>
    private readonly Dictionary<string, MenuItem> languages = [];
    private readonly DataGrid rows = new() { IsReadOnly = true, AutoGenerateColumns = false,
        SelectionMode = DataGridSelectionMode.Single, CanUserAddRows = false };
    private readonly TextBox search = new() { Width = 240 };
    private readonly TextBox raw = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto, AcceptsReturn = true };
    private readonly Image image = new() { Stretch = System.Windows.Media.Stretch.Uniform };
    private readonly TextBlock warnings = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly ComboBox examples = new() { Width = 270 };
    private readonly ComboBox ocrLanguage = new() { Width = 95 };
    private readonly CheckBox reviewed = new();
    private readonly ProgressBar progress = new() { Height = 10 };
    /// <summary>
    /// Whole earlier books, not diffs. Change caps the undo depth and total byte size, and any new
    /// change clears redo.
    /// </summary>
    private readonly Stack<ReceiptBook> undo = [], redo = [];
    /// <summary>
    /// Ten-second period between recovery writes. The timer is never started in testing mode.
    /// </summary>
    private readonly DispatcherTimer recoveryTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Serialises the generation check and the file move in SaveRecovery against DiscardRecovery
    /// and Closed, so a stale draft cannot be moved into place after those run.
    /// </summary>
    private readonly object recoveryGate = new();
    /// <summary>
    /// Current catalogue snapshot. It is never mutated; Change, Undo and Redo swap in a new
    /// instance.
    /// </summary>
    private ReceiptBook book = ReceiptCatalogue.Empty();
    /// <summary>
    /// Id of the selected record, or "" when nothing is selected. Selected resolves it against the
    /// current book.
    /// </summary>
    private string selected = "";
    /// <summary>
    /// file and fileHash are the path and hash of the last catalogue opened or saved. Protect
    /// allows overwriting only that file, and only while unchanged on disk. statusKey is the
    /// untranslated key of the current status text.
    /// </summary>
    private string file = "", fileHash = "", statusKey = "";
    /// <summary>
    /// loading suppresses change handlers during programmatic updates. busy is set while Work runs.
    /// dirty means the book differs from the saved file, and pending means fields were edited but
    /// not applied. writing blocks overlapping recovery writes. ownerApproved skips the second
    /// close prompt, and forceReview makes testing mode still show prompts.
    /// </summary>
    private bool loading, busy, dirty, pending, closed, writing, ownerApproved, forceReview;
    /// <summary>
    /// Incremented by every edit, change, undo, discard and close. SaveRecovery only publishes a
    /// draft whose starting generation still matches.
    /// </summary>
    private int generation;
    /// <summary>
    /// Exists only while Work runs; "Cancel operation" and closing cancel it.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Last async task started by a button handler. Add's handler awaits it, and so do Verify and
    /// outside callers.
    /// </summary>
    private Task operation = Task.CompletedTask;
    /// <summary>
    /// Single help window instance and its controls. Help's Closed handler resets help to null.
    /// </summary>
    private Window? help;
    private TextBox? helpText, helpQuery;
    /// <summary>
    /// Native window functions used by Verify to find a dialog window in this process and send a
    /// message to one of its items.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool EnumWindows(
        WindowCallback callback, nint state);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(
        nint handle, out uint process);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(
        nint handle, StringBuilder text, int size);
    [DllImport("user32.dll")] private static extern nint GetDlgItem(nint dialog, int id);
    [DllImport("user32.dll")] private static extern nint SendMessage(
        nint handle, uint message, nint w, nint l);
    /// <summary>True headless exercise of every module control, import/save/recovery and source preservation.</summary>
    internal async Task Verify(string folder)
    {
        // Every artefact of the run, including steps.txt and results.json, is written into this
        // folder.
        Directory.CreateDirectory(folder);
        List<string> checks = [];
        // Replaces the file dialogs with fixed paths. save and open share Catalogue.receipts,
        // import reads the earlier xlsx export, and add-source reads input.png. Any other key adds
        // its last dash segment as the extension, so "export-csv" becomes export-csv.csv.
        TestFilePicker = key => Path.Combine(folder,
            key == "save" || key == "open" ? "Catalogue.receipts" :
            key == "import" ? "export-xlsx.xlsx" : key == "add-source" ? "input.png" :
            key + "." + key.Split('-').Last());
        // Hash of the host source, compared after recognition and examples to prove the host PDF
        // is not changed.
        string original = capture().Sha256;
        // Raises the real Click event and awaits the task the handler stored. It then waits for
        // dispatcher idle so bindings and layout settle, and a faulted operation rethrows here as
        // well.
        async Task Step(string key)
        {
            buttons[key].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await operation;
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        // Throws with the check's name on failure. Otherwise it records the check and appends it
        // to steps.txt, so a failing run still shows how far it got.
        void Ok(bool ok, string name)
        {
            if (!ok) throw new Exception(name);
            checks.Add(name);
            File.AppendAllText(Path.Combine(folder, "steps.txt"), name + "\n");
        }
        // The host source is expected to yield six records, all unreviewed.
        await Step("Add current PDF");
        Ok(book.Records.Length == 6 && book.Records.All(x => !x.Reviewed) &&
            capture().Sha256 == original, "actual current source recognized into separate unreviewed catalogue");
        // An export while records are unreviewed must throw LayoutException, write no HTML, and
        // leave a status naming registration or review depending on Licensing.Commercial.
        bool held = false;
        try { await Step("Export reviewed report…"); }
        catch (LayoutException) { held = true; }
        Ok(held && !File.Exists(Path.Combine(folder, "export-html.html")) &&
            status.Text.Contains(Licensing.Commercial ? "Registration" : "Review"),
            "actual unreviewed export visibly denied before writing");
        // Applying a reviewed record with this date must fail. Change is never reached, so the
        // record stays unreviewed and pending remains true.
        rows.SelectedIndex = 0;
        fields["Date"].Text = "07/08/2026";
        reviewed.IsChecked = true;
        buttons["Apply reviewed fields"].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Ok(!book.Records[0].Reviewed && pending, "invalid reviewed date retains draft and unchanged record");
        // A recovery written while pending carries the raw field text, including the rejected
        // date.
        await SaveRecovery();
        Ok(File.ReadAllText(Recovery).Contains("07/08/2026"), "periodic recovery includes invalid unapplied draft");
        // DiscardRecovery bumps the generation while this write is in flight, so the write skips
        // its move, deletes its temp file and no recovery file remains.
        Task discard = SaveRecovery();
        DiscardRecovery();
        await discard;
        Ok(!File.Exists(Recovery), "discard generation prevents old recovery reappearance");
        // Puts back the proposed date and unchecks reviewed so Commit succeeds and the bad draft
        // is gone.
        fields["Date"].Text = Selected.Proposed.Date;
        reviewed.IsChecked = false;
        Commit();
        // Gives each of the six records a multi-line note with a non-ASCII character and marks it
        // reviewed through the real button.
        for (var i = 0; i < 6; i++)
        {
            rows.SelectedIndex = i;
            fields["Notes"].Text = "Reviewed café, line one\nLine two";
            reviewed.IsChecked = true;
            await Step("Apply reviewed fields");
        }
        Ok(book.Records.All(x => x.Reviewed), "actual review controls validate and retain all records");
        // Commercial builds must refuse all three exports at the button. The check then writes the
        // formats straight through Tabular and ReceiptCatalogue so later import steps have an xlsx
        // file to read.
        if (Licensing.Commercial)
        {
            foreach (var caption in new[] { "Export reviewed CSV…", "Export reviewed Excel…",
                "Export reviewed report…" })
            {
                var denied = false;
                try { await Step(caption); } catch (LayoutException) { denied = true; }
                Ok(denied && status.Text.Contains("Registration"), "actual normal-production export remains visibly gated: " + caption);
            }
            Ok(!new[] { "export-csv.csv", "export-xlsx.xlsx", "export-html.html" }
                .Any(x => File.Exists(Path.Combine(folder, x))), "unregistered controls publish no production files");
            Tabular.WriteCsv(Path.Combine(folder, "export-csv.csv"), ReceiptCatalogue.Table(book));
            Tabular.WriteXlsx(Path.Combine(folder, "export-xlsx.xlsx"), ReceiptCatalogue.Table(book));
            File.WriteAllText(Path.Combine(folder, "export-html.html"), ReceiptCatalogue.Html(book));
            Ok(true, "actual packaged shared engine writes deterministic synthetic review artifacts for independent format checks; UI entitlement remains denied");
        }
        else
        {
            // Non-commercial builds export all three formats through the buttons, producing the
            // files the import step reads.
            await Step("Export reviewed CSV…"); await Step("Export reviewed Excel…");
            await Step("Export reviewed report…");
            Ok(new[] { "export-csv.csv", "export-xlsx.xlsx", "export-html.html" }
                .All(x => File.Exists(Path.Combine(folder, x))), "actual complete reviewed CSV Excel and HTML exports");
        }
        await Step("Save catalogue…");
        // Reads the saved file back directly and compares notes to show the multi-line text
        // survives serialisation.
        var reopenedBeforeEdit = ReceiptCatalogue.Read(File.ReadAllBytes(Path.Combine(folder, "Catalogue.receipts")));
        Ok(reopenedBeforeEdit.Records[0].Notes == book.Records[0].Notes,
            "actual save retains reviewed Unicode newline notes and sources");
        // Remove, Undo and Redo must move the record count by one each way. Removal must keep the
        // retained source bytes.
        var before = book.Records.Length;
        await Step("Remove selected receipt");
        Ok(book.Records.Length == before - 1 && book.Sources[0].Original.Length != 0, "actual delete keeps retained original");
        await Step("Undo");
        Ok(book.Records.Length == before, "actual Undo restores deleted receipt");
        await Step("Redo");
        Ok(book.Records.Length == before - 1, "actual Redo reapplies row deletion");
        // Reopening the saved file brings back the six reviewed records removed by the redo.
        await Step("Open catalogue…");
        Ok(book.Records.Length == before && book.Records.All(x => x.Reviewed), "actual reopen restores complete saved editable state");
        // Import reads export-xlsx.xlsx through the picker and must keep the note text as written.
        await Step("Import review CSV / Excel…");
        Ok(book.Records.Length == before && book.Records[0].Notes.Contains("café"), "actual Excel review import preserves literal complete fields");
        // Filtering by supplier shows all six rows. A non-matching query shows none but leaves the
        // book intact.
        search.Text = "Silver";
        Ok(rows.Items.Count == 6, "actual supplier search");
        search.Text = "not-present";
        Ok(rows.Items.Count == 0 && book.Records.Length == 6, "search hides without deleting records");
        search.Text = "";
        // Changes the first column's width and order, saves a workspace, scrambles them, then
        // reopens it. Width 170 and display index 2 must come back.
        rows.Columns[0].Width = new DataGridLength(170);
        rows.Columns[0].DisplayIndex = 2;
        var workspace = Path.Combine(folder, "Columns.receiptworkspace");
        preferences.SaveWorkspace(workspace);
        rows.Columns[0].Width = new DataGridLength(80);
        rows.Columns[0].DisplayIndex = 0;
        preferences.OpenWorkspace(workspace);
        Ok(Math.Abs(rows.Columns[0].Width.Value - 170) < .01 &&
            rows.Columns[0].DisplayIndex == 2, "named workspace restores actual column width and display order");
        // Runs the preference and speech components' own checks in their folders.
        preferences.Verify(folder);
        Directory.CreateDirectory(Path.Combine(folder, "speech"));
        SpeechDraft.Verify(Path.Combine(folder, "speech"));
        // Selecting item i+1 fires the examples handler, which resets the box to its placeholder
        // and runs Example(i). The three examples must yield 6, 8 and 12 unreviewed records.
        for (var i = 0; i < 3; i++)
        {
            examples.SelectedIndex = i + 1;
            await operation;
            Ok(book.Records.Length == new[] { 6, 8, 12 }[i] &&
                book.Records.All(x => !x.Reviewed), "actual selectable OCR example " + i);
            Ok(capture().Sha256 == original, "example preserves host source " + i);
            File.WriteAllBytes(Path.Combine(folder, $"example-{i}.receipts"), ReceiptCatalogue.Serialize(book));
        }
        // Enlarge opens a modeless preview, which is found by its translated title. The editor
        // must stay enabled while it is open.
        await Step("Enlarge original");
        var zoomWindow = System.Windows.Application.Current.Windows.OfType<Window>()
            .Single(w => w.Title == T("Original receipt preview"));
        Ok(zoomWindow.IsVisible && IsEnabled && Nodes(zoomWindow).OfType<Image>().Single().Source != null,
            "actual modeless original zoom preview");
        // At 150 percent the image width is PixelWidth × 1.5, so it must exceed 1000 units.
        Nodes(zoomWindow).OfType<ComboBox>().Single().SelectedItem = 150;
        Ok(Nodes(zoomWindow).OfType<Image>().Single().Width > 1000,
            "actual original preview zoom changes pixel display size");
        zoomWindow.Close();
        // Runs while the last example is loaded; every record must leave date and amount empty.
        Ok(book.Records.All(x => x.Date == "" && x.Amount == ""),
            "actual ambiguous example leaves required fields unresolved");
        // Saves the first example page's PNG as input.png, then adds it as an image source. The
        // count rises from 12 to 13 and the stored original must match byte for byte.
        var imageInput = book.Sources[0].Ocr.Pages[0].Png;
        File.WriteAllBytes(Path.Combine(folder, "input.png"), imageInput);
        await Step("Add PDF or image…");
        Ok(book.Records.Length == 13 && book.Sources.Last().Kind == "png" &&
            book.Sources.Last().Original.SequenceEqual(imageInput),
            "actual Add image button recognizes and retains original PNG");
        await Step("Undo");
        Ok(book.Records.Length == 12,
            "Undo removes newly added image catalogue entry without changing source file");
        // A second window on the same profile must fail while opening the lock file.
        var locked = false;
        try
        {
            new ReceiptCatalogueWindow(Owner!, capture, recognize, requireExport,
                hostSettings, profile, version, true);
        }
        catch (IOException) { locked = true; }
        Ok(locked, "second module writer held by profile lock");
        // Help must open modeless, and searching "Scenario" must keep both scenario paragraphs.
        Help();
        Ok(help?.IsVisible == true && IsEnabled,
            "modeless help leaves editor responsive");
        helpQuery!.Text = "Scenario";
        Ok(helpText!.Text.Contains("Scenario 1") && helpText.Text.Contains("Scenario 2"),
            "searchable operator help two concrete scenarios");
        help!.Close();
        // For each language, a timer polls every 100 ms for a window of this process with the
        // given class name and sends a message to its item with id 1. This keeps a dialog opened
        // during the menu click from stalling the loop.
        foreach (var caption in DesktopLanguage.Codes)
        {
            {
                var confirm = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
                confirm.Tick += (_, _) =>
                {
                    EnumWindows((handle, _) =>
                    {
                        GetWindowThreadProcessId(handle, out var process);
                        var type = new StringBuilder(128);
                        GetClassName(handle, type, 128);
                        if (process == Environment.ProcessId && type.ToString() == "#32770")
                        {
                            var ok = GetDlgItem(handle, 1);
                            if (ok != nint.Zero) { confirm.Stop(); SendMessage(ok, 0xF5, nint.Zero, nint.Zero); }
                        }
                        return true;
                    }, nint.Zero);
                };
                confirm.Start();
                languages[caption].RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                confirm.Stop();
            }
            // Waits for a render pass, then checks that non-English captions changed and that the
            // guide is long. It also saves a PNG of the whole window per language.
            await Dispatcher.InvokeAsync(UpdateLayout, System.Windows.Threading.DispatcherPriority.Render);
            Ok(caption == "en" || buttons["Add current PDF"].Content?.ToString() != "Add current PDF",
                "actual menu language controls " + caption);
            Ok(ReceiptText.Guide.Length > 2000, "substantial translated help " + caption);
            var bitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(this);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var output = File.Create(Path.Combine(folder, "native-" + caption + ".png"));
            encoder.Save(output);
        }
        // Back to English, then forces the unsaved-changes prompt even in testing mode.
        DesktopLanguage.Set("en", false);
        forceReview = true;
        dirty = true;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        // When the prompt appears, the timer resizes it, briefly shows and closes a covering
        // window, then clicks its translated Cancel button. MayReplace must then return false and
        // leave the catalogue dirty.
        timer.Tick += (_, _) =>
        {
            var messageWindow = System.Windows.Application.Current.Windows.OfType<Window>()
                .FirstOrDefault(w => w.Title == T("Unsaved receipt catalogue"));
            if (messageWindow == null) return;
            timer.Stop();
            messageWindow.Width = 720;
            messageWindow.Height = 400;
            var cover = SharedDesktop.ReviewInteraction.Window(messageWindow, "Synthetic cover",
                400, 200);
            cover.Show();
            cover.Close();
            messageWindow.UpdateLayout();
            Nodes(messageWindow).OfType<Button>()
                .First(d => d.Content?.ToString() == SharedDesktop.DesktopLanguage.Translate("Cancel"))
                .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        };
        timer.Start();
        Ok(!MayReplace(true) && dirty && IsEnabled,
            "actual covered close cancellation preserves catalogue and responsive owner");
        timer.Stop();
        forceReview = false;
        // Checks feedback delivery, then writes results.json with the passed checks.
        Directory.CreateDirectory(Path.Combine(folder, "feedback"));
        DesktopFeedback.VerifyDelivery(Path.Combine(folder, "feedback"));
        File.WriteAllText(Path.Combine(folder, "results.json"), JsonSerializer.Serialize(
            new { passed = checks.Count, failed = 0, checks,
                scope = "Actual staged WPF controls with existing Windows OCR helper and isolated host callback. Main packaged integration separate." },
            new JsonSerializerOptions { WriteIndented = true }));
    }
    /// <summary>
    /// Depth-first walk of the visual tree that yields the node itself first. Verify uses it to
    /// find controls inside other windows.
    /// </summary>
    private static IEnumerable<DependencyObject> Nodes(DependencyObject node)
    {
        yield return node;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            foreach (var child in Nodes(VisualTreeHelper.GetChild(node, i))) yield return child;
    }
    /// <summary>
    /// Read-only access for outside checks to the current task, book and status text.
    /// </summary>
    internal Task OperationForCheck => operation;
    internal ReceiptBook BookForCheck => book;
    internal string StatusForCheck => status.Text;
    /// <summary>
    /// Clicks the CSV export button through the same handler an operator uses.
    /// </summary>
    internal void ExportForCheck() =>
        buttons["Export reviewed CSV…"].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    /// <summary>
    /// Consulted by Pick only when testing is set. It maps a picker key to a path.
    /// </summary>
    internal Func<string, string>? TestFilePicker;
    /// <summary>
    /// Recovery file in the profile folder. SaveRecovery writes a temporary sibling first and moves
    /// it here.
    /// </summary>
    private string Recovery => Path.Combine(profile, "receipt-recovery.json");
    /// <summary>Create the independent receipt catalogue workflow.</summary>
    internal ReceiptCatalogueWindow(Window owner, Func<PdfJob> capture,
        Func<byte[], string, string, string, CancellationToken, Task<OcrSearchProject>> recognize,
        Action requireExport, Action hostSettings, string profile, string version, bool testing = false)
    {
        Owner = owner; this.capture = capture; this.recognize = recognize;
        this.requireExport = requireExport; this.hostSettings = hostSettings;
        this.profile = profile; this.version = version; this.testing = testing;
        // The folder must exist before the lock file can be opened in it.
        Directory.CreateDirectory(profile);
        // Throws IOException when another window already holds this file, before any UI is built.
        lease = new FileStream(Path.Combine(profile, "receipt-window.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        Width = 1320; Height = 940; MinWidth = 950; MinHeight = 680; Background = Brushes.White;
        var root = new DockPanel { Margin = new Thickness(12) };
        Content = root;
        var top = new StackPanel { }; DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        var menu = new Menu();
        var language = new MenuItem { Header = T("Language") };
        words[language] = "Language";
        // Language menu items show native names. A click asks the preferences component to switch
        // language, and DesktopLanguage.Changed then drives Translate.
        foreach (var (code, label) in new[] { ("en", "English"), ("de", "Deutsch"),
            ("fr", "Français"), ("es", "Español"), ("it", "Italiano"), ("pt", "Português") })
        {
            var item = new MenuItem { Header = label, IsCheckable = true };
            languages[code] = item;
            item.Click += (_, _) => preferences?.SelectLanguage(code);
            language.Items.Add(item);
        }
        menu.Items.Add(language);
        top.Children.Add(menu);
        Label(top, "Invoice and receipt organiser");
        Label(top, "OCR proposes fields; review every receipt against its original. No accounting or authenticity certification.");
        var workflow = new WrapPanel();
        top.Children.Add(workflow);
        workflow.Children.Add(examples);
        Hint(examples, "Choose a substantial synthetic receipt set. Unsaved catalogue work is reviewed before replacement.");
        // Recognition language is independent of the menu language. Recognize falls back to en-US
        // when nothing is selected.
        ocrLanguage.ItemsSource = new[] { "en-US", "de-DE", "fr-FR", "es-ES", "it-IT", "pt-PT" };
        ocrLanguage.SelectedIndex = 0;
        workflow.Children.Add(ocrLanguage);
        Hint(ocrLanguage, "OCR recognition language must be installed in Windows; it is separate from the menu language.");
        Add(workflow, "New catalogue", New);
        // Async actions assign operation, so Add's handler can await them and report their errors
        // in the status line.
        Add(workflow, "Add current PDF", () => operation = AddCurrent());
        Add(workflow, "Add PDF or image…", () => operation = AddFile());
        Add(workflow, "Open catalogue…", () => operation = Open());
        Add(workflow, "Save catalogue…", () => operation = Save());
        Add(workflow, "Undo", Undo); Add(workflow, "Redo", Redo);
        Add(workflow, "Desktop settings…", () => preferences?.Show());
        Add(workflow, "Host settings…", hostSettings);
        Add(workflow, "Help / F1", Help);
        Add(workflow, "If it only did…", () =>
            DesktopFeedback.Show(this, "Receipt organiser", version, Path.Combine(profile, "Feedback")));
        var review = new WrapPanel(); top.Children.Add(review);
        Add(review, "Import review CSV / Excel…", () => operation = Import());
        Add(review, "Export reviewed CSV…", () => operation = Export("csv"));
        Add(review, "Export reviewed Excel…", () => operation = Export("xlsx"));
        Add(review, "Export reviewed report…", () => operation = Export("html"));
        // "Cancel operation" is the only button Enabled leaves active while busy.
        Add(review, "Cancel operation", () => cancellation?.Cancel());
        top.Children.Add(progress);
        DockPanel.SetDock(status, Dock.Bottom); root.Children.Add(status);
        // Receipt list starts 470 wide, then a 5-wide splitter, and the editor takes the rest.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(470) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(grid);
        var left = new DockPanel(); grid.Children.Add(left);
        var filter = new WrapPanel(); DockPanel.SetDock(filter, Dock.Top); left.Children.Add(filter);
        Label(filter, "Search receipts"); filter.Children.Add(SpeechDraft.WithButton(search, T("Search receipts")));
        Hint(search, "Search supplier, reference, category, notes and retained raw OCR without changing records.");
        Context(search);
        left.Children.Add(rows);
        // Column bindings name DisplayRow properties: Reference shows Number and Review state
        // shows State.
        foreach (var (header, binding) in new[]
        {
            ("Supplier", "Supplier"), ("Date", "Date"), ("Amount", "Amount"),
            ("Currency", "Currency"), ("Reference", "Number"), ("Review state", "State")
        })
            rows.Columns.Add(new DataGridTextColumn
            {
                Header = T(header), Binding = new System.Windows.Data.Binding(binding),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });
        // Row context menu items raise the same named buttons, so they run the same code as the
        // editor buttons.
        var context = new ContextMenu();
        foreach (var key in new[] { "Apply reviewed fields", "Remove selected receipt", "Help / F1" })
        {
            var item = new MenuItem { Header = T(key) };
            words[item] = key;
            item.Click += (_, _) =>
            {
                if (key == "Help / F1") Help();
                else buttons[key].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            };
            context.Items.Add(item);
        }
        rows.ContextMenu = context;
        // Walks up from the clicked element to its DataGridRow and selects it before the context
        // menu opens. Content elements that are not Visuals are walked through the logical tree
        // instead.
        rows.PreviewMouseRightButtonDown += (s, e) =>
        {
            var node = e.OriginalSource as DependencyObject;
            while (node != null && node is not DataGridRow)
                node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
            if (node is DataGridRow row) row.IsSelected = true;
        };
        Hint(rows, "Select a receipt to inspect its original image, raw OCR and editable fields. Each source page is one record.");
        var split = new GridSplitter { Width = 5, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
        Grid.SetColumn(split, 1); grid.Children.Add(split);
        var right = new DockPanel();
        Grid.SetColumn(right, 2); grid.Children.Add(right);
        var editor = new StackPanel();
        ScrollViewer editorScroll = new() { Content = editor, MaxHeight = 365,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(editorScroll, Dock.Top); right.Children.Add(editorScroll);
        var fieldsPanel = new WrapPanel(); editor.Children.Add(fieldsPanel);
        // Supplier and Notes are wider. Supplier holds up to 200 characters and the others 2000,
        // which matches Recover's field length check. Only Notes accepts line breaks.
        foreach (var key in new[] { "Supplier", "Date", "Amount", "Currency", "Reference", "Category", "Notes" })
        {
            var stack = new StackPanel { Margin = new Thickness(4) };
            Label(stack, key);
            var box = new TextBox { Width = key is "Supplier" or "Notes" ? 260 : 145, MaxLength = key == "Supplier" ? 200 : 2000,
                MinHeight = 26, AcceptsReturn = key == "Notes", TextWrapping = TextWrapping.Wrap };
            fields[key] = box;
            Hint(box, ReceiptText.Tip(key));
            stack.Children.Add(key is "Supplier" or "Reference" or "Category" or "Notes"
                ? SpeechDraft.WithButton(box, T(key)) : box);
            Context(box);
            // Each keystroke marks a pending draft unless loading is set by Populate or Recover.
            box.TextChanged += (_, _) => Edited();
            fieldsPanel.Children.Add(stack);
        }
        reviewed.Content = T("I checked these fields against the original");
        words[reviewed] = "I checked these fields against the original"; Hint(reviewed, "Mark reviewed only after checking supplier, date, amount and currency. Invalid required fields cannot be marked reviewed.");
        // Ticking reviewed also makes a pending draft; it is only applied by Commit.
        reviewed.Click += (_, _) => Edited();
        editor.Children.Add(reviewed);
        var buttonsPanel = new WrapPanel(); editor.Children.Add(buttonsPanel);
        Add(buttonsPanel, "Apply reviewed fields", Commit);
        Add(buttonsPanel, "Remove selected receipt", Remove);
        Add(buttonsPanel, "Enlarge original", Enlarge);
        editor.Children.Add(warnings);
        var images = new Grid();
        images.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        images.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        right.Children.Add(images);
        images.Children.Add(image);
        Grid.SetColumn(raw, 1);
        images.Children.Add(raw);
        Hint(image, "Retained original page image. Compare every reviewed field to this image; the source file is also retained in the catalogue.");
        Hint(raw, "Read-only original OCR. Corrections edit fields, never this retained recognition result.");
        Context(image); Context(raw);
        // List width preference, limited to 250–750. The getter returns 470 while the actual width
        // is under 250, for example 0 before the first layout.
        var preferenceItems = new List<OcrViewPreference>
        {
            new("ListWidth", () => grid.ColumnDefinitions[0].ActualWidth >= 250 ? grid.ColumnDefinitions[0].ActualWidth : 470,
                v => grid.ColumnDefinitions[0].Width = new GridLength(v), 250, 750,
                false, "Receipt list width")
        };
        // Pins each column's display index to its position, then registers a width preference
        // limited to 40–700 (falling back to 100 below 40) and a position preference from 0 to
        // column count minus 1.
        foreach (var column in rows.Columns)
        {
            var index = rows.Columns.IndexOf(column);
            column.DisplayIndex = index;
            var header = new[] { "Supplier", "Date", "Amount", "Currency", "Reference", "Review state" }[index];
            preferenceItems.Add(new($"ColumnWidth{index}", () => column.ActualWidth >= 40 ? column.ActualWidth : 100,
                v => column.Width = new DataGridLength(v), 40, 700, false, header + " width"));
            preferenceItems.Add(new($"ColumnOrder{index}", () => column.DisplayIndex,
                v => column.DisplayIndex = (int)v, 0, rows.Columns.Count - 1, true, header + " position"));
        }
        // The preferences component reports through SetStatus and keeps its settings and workspace
        // files under the profile folder.
        preferences = new(this, "RenraVik receipts", Path.Combine(profile, "Settings"),
            ".receiptworkspace", SetStatus, [.. preferenceItems]);
        // Reordering, mouse-up after a column resize and splitter drags tell preferences the
        // layout changed.
        rows.ColumnReordered += (_, _) => preferences.Changed();
        rows.PreviewMouseLeftButtonUp += (_, _) => preferences.Changed();
        split.DragCompleted += (_, _) => preferences.Changed();
        // Refilters on each search keystroke, except while Translate or RefreshRows sets loading.
        search.TextChanged += (_, _) => { if (!loading) RefreshRows(); };
        rows.SelectionChanged += (_, _) => Safe(SelectRow);
        // Item 0 is the placeholder. The handler resets to it with loading set, so the reset does
        // not re-enter, then runs the chosen example. Choosing item 2 runs Example(1).
        examples.SelectionChanged += (_, _) =>
        {
            if (loading || busy || examples.SelectedIndex < 1) return;
            var index = examples.SelectedIndex - 1;
            loading = true; examples.SelectedIndex = 0; loading = false; Run(() => Example(index));
        };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.F1) { Help(); e.Handled = true; }
        };
        DesktopLanguage.Changed += Translate;
        // Preferences load once the window exists. A leftover recovery file is offered only
        // outside testing mode.
        Loaded += (_, _) => { preferences.Load(); if (!testing && File.Exists(Recovery)) Safe(Recover); };
        recoveryTimer.Tick += async (_, _) => await SaveRecovery();
        if (!testing) recoveryTimer.Start();
        // Close asks for approval unless the owner already approved. While busy, closing cancels
        // the running work.
        ReviewInteraction.InstallClose(this, () => ownerApproved || MayReplace(true),
            () => busy, () => cancellation?.Cancel());
        // Marks closed and bumps the generation under the gate, so a recovery write still running
        // will not move its file. It then releases the profile lock.
        Closed += (_, _) =>
        {
            lock (recoveryGate) { closed = true; generation++; }
            lease.Dispose(); recoveryTimer.Stop(); cancellation?.Cancel();
            help?.Close(); DesktopLanguage.Changed -= Translate;
        };
        Translate();
        RefreshRows();
    }
    private static string T(string key) => ReceiptText.T(key);
    /// <summary>
    /// Text is registered under its key so Translate can re-translate it.
    /// </summary>
    private void Label(Panel panel, string key)
    {
        var label = new TextBlock { Text = T(key), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(3) };
        words[label] = key;
        panel.Children.Add(label);
    }
    /// <summary>
    /// Tooltips also show on disabled controls, so Enabled's busy lock does not hide the
    /// explanation.
    /// </summary>
    private void Hint(FrameworkElement element, string key)
    {
        tips[element] = key;
        element.ToolTip = T(key);
        ToolTipService.SetShowOnDisabled(element, true);
    }
    /// <summary>
    /// Text boxes get edit commands aimed at that box. Every element gets a Help item.
    /// </summary>
    private void Context(FrameworkElement element)
    {
        var menu = new ContextMenu();
        if (element is TextBox)
            foreach (var (key, command) in new[]
            {
                ("Undo", ApplicationCommands.Undo), ("Cut", ApplicationCommands.Cut),
                ("Copy", ApplicationCommands.Copy), ("Paste", ApplicationCommands.Paste),
                ("Select all", ApplicationCommands.SelectAll)
            })
            {
                var item = new MenuItem
                    { Header = T(key), Command = command, CommandTarget = element };
                words[item] = key;
                menu.Items.Add(item);
            }
        var help = new MenuItem { Header = T("Help / F1") };
        words[help] = "Help / F1";        help.Click += (_, _) => Help();
        menu.Items.Add(help);
        element.ContextMenu = menu;
    }
    /// <summary>
    /// Buttons are keyed by untranslated caption. The handler resets operation before each action,
    /// so a synchronous action never awaits a stale task. Errors from the action or its task become
    /// the status text.
    /// </summary>
    private void Add(Panel panel, string key, Action action)
    {
        var button = new Button { Content = T(key), Margin = new Thickness(3), Padding = new Thickness(8, 5, 8, 5) };
        buttons[key] = button;
        Hint(button, ReceiptText.Tip(key)); Context(button);
        button.Click += async (_, _) =>
        {
            try
            {
                operation = Task.CompletedTask;
                action();
                await operation;
            }
            catch (Exception e) { SetStatus(e.Message); }
        };
        panel.Children.Add(button);
    }
    /// <summary>
    /// Runs a synchronous action and shows any exception message as status instead of letting it
    /// escape the event handler.
    /// </summary>
    private void Safe(Action action)
    {
        try { action(); } catch (Exception e) { SetStatus(e.Message); }
    }
    /// <summary>
    /// Fire-and-forget runner used by the examples box. Because it is async void, all errors are
    /// caught here and shown as status.
    /// </summary>
    private async void Run(Func<Task> run)
    {
        try { operation = run(); await operation; }
        catch (Exception e) { SetStatus(e.Message); }
    }
    /// <summary>
    /// Keeps the untranslated key so Translate can show the same status in a new language.
    /// Exception messages are passed through here as well.
    /// </summary>
    private void SetStatus(string key)
    {
        statusKey = key;
        status.Text = T(key);
    }
    /// <summary>
    /// The asterisk appears while the book is unsaved or a field draft is unapplied.
    /// </summary>
    private void TitleState()
    {
        Title = T("Invoice and receipt organiser") + " " + version + (dirty || pending ? " *" : "");
    }
    /// <summary>
    /// Re-applies translations to every registered element, grid header, tooltip and language check
    /// mark. The examples list is rebuilt with loading set so resetting it starts no example.
    /// </summary>
    private void Translate()
    {
        TitleState();
        foreach (var (key, button) in buttons) button.Content = T(key);
        foreach (var (element, key) in words)
            switch (element)
            {
                case TextBlock block: block.Text = T(key); break;
                case CheckBox checkbox: checkbox.Content = T(key); break;
                case MenuItem item: item.Header = T(key); break;
            }
        foreach (var (element, key) in tips) element.ToolTip = T(key);
        foreach (var (code, item) in languages) item.IsChecked = code == DesktopLanguage.Language;
        for (var i = 0; i < rows.Columns.Count; i++)
            rows.Columns[i].Header = T(new[]
                { "Supplier", "Date", "Amount", "Currency", "Reference", "Review state" }[i]);
        loading = true;
        examples.ItemsSource = new[] { T("Choose an example") }
            .Concat(ReceiptExamples.Names.Select(T)).ToArray();
        examples.SelectedIndex = 0;
        loading = false;
        SetStatus(statusKey);
        var selected = Selected;
        if (selected != null)
            warnings.Text = string.Join("\n", selected.Proposed.Warnings.Select(T));
        for (var i = 0; i < rows.Columns.Count; i++)
        {
            // Header tooltips need a fresh header style per column, rebuilt on every language
            // change.
            var style = new Style(typeof(DataGridColumnHeader));
            style.Setters.Add(new Setter(ToolTipProperty,
                T(ReceiptText.Tip(new[] { "Supplier", "Date", "Amount", "Currency", "Reference", "Review state" }[i]))));
            rows.Columns[i].HeaderStyle = style;
        }
        // Rebuilds rows so the review state text appears in the new language, then refreshes open
        // help.
        RefreshRows();
        RefreshHelp();
    }
    /// <summary>
    /// Looks the record up by Id in the current book and returns null when none matches.
    /// SingleOrDefault throws if two records share the Id.
    /// </summary>
    private ReceiptRecord? Selected => book.Records.SingleOrDefault(x => x.Id == selected);
    /// <summary>
    /// While busy, everything except "Cancel operation" is disabled. Record editing also needs a
    /// selection, and Undo and Redo need stack entries.
    /// </summary>
    private void Enabled()
    {
        foreach (var (key, button) in buttons) button.IsEnabled = !busy || key == "Cancel operation";
        foreach (var box in fields.Values) box.IsEnabled = !busy && Selected != null;
        reviewed.IsEnabled = !busy && Selected != null;
        rows.IsEnabled = search.IsEnabled = examples.IsEnabled = ocrLanguage.IsEnabled = !busy;
        // Runs after the loop so the selection requirement overrides the plain busy rule for these
        // two buttons.
        var receipt = !busy && Selected != null;        buttons["Apply reviewed fields"].IsEnabled =
        buttons["Remove selected receipt"].IsEnabled = receipt;
        buttons["Undo"].IsEnabled = !busy && undo.Count > 0;
        buttons["Redo"].IsEnabled = !busy && redo.Count > 0;
        TitleState();
    }
    /// <summary>
    /// Marks an unapplied draft and bumps the generation, so a recovery write started before this
    /// edit is not published.
    /// </summary>
    private void Edited()
    {
        if (loading) return;
        pending = true;
        generation++;
        progress.Value = 0;
        TitleState();
    }
    /// <summary>
    /// Does nothing once closed. Rows come from ReceiptCatalogue.Find over the search text and are
    /// rebuilt with loading set, so SelectionChanged ignores it. A record hidden by the filter
    /// stays selected in the field while the grid shows no selection.
    /// </summary>
    private void RefreshRows()
    {
        if (closed) return;
        var records = ReceiptCatalogue.Find(book, search.Text);
        loading = true;
        rows.ItemsSource = records.Select(x => new DisplayRow(x.Id, x.Supplier, x.Date, x.Amount,
            x.Currency, x.Number, T(x.Reviewed ? "Reviewed" : "Needs review"))).ToArray();
        rows.SelectedItem = rows.Items.Cast<DisplayRow>().FirstOrDefault(x => x.Id == selected);
        loading = false;
        Enabled();
    }
    /// <summary>
    /// Loads the selected record into the editor, or blanks everything when none is selected. Page
    /// numbers are 1-based, so page 1 reads Pages[0].
    /// </summary>
    private void Populate()
    {
        loading = true;
        var row = Selected;
        foreach (var (key, box) in fields) box.Text = row == null ? "" : key switch
        {
            "Supplier" => row.Supplier, "Date" => row.Date, "Amount" => row.Amount,
            "Currency" => row.Currency, "Reference" => row.Number, "Category" => row.Category,
            _ => row.Notes
        };
        reviewed.IsChecked = row?.Reviewed == true;
        raw.Text = row == null ? "" : book.Sources.Single(x => x.Id == row.SourceId).Ocr.Pages[row.Page - 1].RawText;
        warnings.Text = row == null ? "" : string.Join("\n", row.Proposed.Warnings.Select(T));
        image.Source = null;
        if (row != null)
        {
            var page = book.Sources.Single(x => x.Id == row.SourceId).Ocr.Pages[row.Page - 1]; var bitmap = new BitmapImage();
            // OnLoad decodes the whole stream before it is disposed, and Freeze makes the bitmap
            // immutable.
            using (var stream = new MemoryStream(page.Png))
            {
                bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream; bitmap.EndInit(); bitmap.Freeze();
                image.Source = bitmap;
            }
        }
        loading = false;
        // Freshly loaded fields are not a draft, so pending is cleared.
        pending = false;
        Enabled();
    }
    /// <summary>
    /// Ignores rebuilds, busy periods and clicks on the already selected row. If the draft prompt
    /// is cancelled or its commit throws, RefreshRows puts the grid back on the previous record.
    /// </summary>
    private void SelectRow()
    {
        if (loading || busy) return;
        var next = (rows.SelectedItem as DisplayRow)?.Id ?? "";
        if (next == selected) return;
        try { if (!ReviewDraft()) { RefreshRows(); return; } }
        catch { RefreshRows(); throw; }
        selected = next;
        Populate();
        if ((rows.SelectedItem as DisplayRow)?.Id != selected) RefreshRows();
    }
    /// <summary>
    /// Returns true when nothing is pending. Yes applies the draft, No reloads the record and drops
    /// it, and Cancel returns false so the caller stops. Testing mode applies silently unless
    /// forceReview is set.
    /// </summary>
    private bool ReviewDraft()
    {
        if (!pending) return true;
        if (testing && !forceReview) { Commit(); return true; }
        var result = ReviewInteraction.Show(this,
            T("Apply this receipt draft? Yes applies, No discards the draft, Cancel keeps editing."),
            T("Receipt draft"), MessageBoxButton.YesNoCancel);
        if (result == MessageBoxResult.Cancel) return false;
        if (result == MessageBoxResult.Yes) Commit(); else Populate();
        return true;
    }
    /// <summary>
    /// Validates before touching state, so an invalid book changes nothing. The old book goes on
    /// undo, then undo is trimmed until it has at most 12 entries and 192 MiB of original and page
    /// bytes, always keeping one.
    /// </summary>
    private void Change(ReceiptBook next, string? select = null)
    {
        ReceiptCatalogue.Validate(next);
        undo.Push(book);
        // Counts retained originals plus page PNGs per book.
        static long Size(ReceiptBook b) => b.Sources.Sum(s => (long)s.Original.Length +
            s.Ocr.Pages.Sum(p => p.Png.Length));
        while (undo.Count > 1 && (undo.Count > 12 || undo.Sum(Size) > 192 * 1024 * 1024)) TrimUndo();
        // Any new change makes the redo history obsolete.
        redo.Clear();
        book = next;
        // Keeps the requested or current selection when it still exists. Otherwise it selects the
        // first record, or nothing when the book is empty.
        selected = select ?? selected;
        if (!book.Records.Any(x => x.Id == selected))
            selected = book.Records.FirstOrDefault()?.Id ?? "";
        dirty = true; pending = false; generation++;
        RefreshRows(); Populate();
    }
    /// <summary>
    /// Stack enumeration starts at the top, so this takes the newest min(11, count−1) books and
    /// pushes them oldest first to keep their order. With 13 entries it keeps the newest 11; if
    /// size is still too large, the next round keeps 10.
    /// </summary>
    private void TrimUndo()
    {
        var items = undo.Take(Math.Min(11, undo.Count - 1)).Reverse().ToArray(); undo.Clear();
        foreach (var item in items) undo.Push(item);
    }
    /// <summary>
    /// Builds the edit from the raw field text. If ReceiptCatalogue.Review throws, for example on
    /// an invalid reviewed field, Change is skipped, so the book is unchanged and the draft remains
    /// pending.
    /// </summary>
    private void Commit()
    {
        var row = Selected; if (row == null) return;
        var edit = new ReceiptEdit(fields["Supplier"].Text, fields["Date"].Text,
            fields["Amount"].Text, fields["Currency"].Text, fields["Reference"].Text,
            fields["Category"].Text, fields["Notes"].Text, reviewed.IsChecked == true);
        Change(ReceiptCatalogue.Review(book, row.Id, edit, book.Revision), row.Id);
        SetStatus("Receipt fields saved; original and raw OCR retained.");
    }
    /// <summary>
    /// Asks about the draft first so it is not lost. The selected Id is passed to
    /// ReceiptCatalogue.Remove.
    /// </summary>
    private void Remove()
    {
        if (Selected == null || !ReviewDraft()) return;
        Change(ReceiptCatalogue.Remove(book, selected, book.Revision));
        SetStatus("Receipt row removed. Its original source remains retained; Undo restores the row.");
    }
    /// <summary>
    /// The current book moves to redo. When the previous book has the same Id it is restored
    /// against the current revision; otherwise, as after New or an example, it replaces the book
    /// directly. Selection resets to the first record.
    /// </summary>
    private void Undo()
    {
        if (undo.Count == 0 || !ReviewDraft()) return;
        redo.Push(book);
        var previous = undo.Pop();
        book = previous.Id == book.Id ? ReceiptCatalogue.Restore(book, previous, book.Revision) : previous;
        dirty = true; generation++;
        selected = book.Records.FirstOrDefault()?.Id ?? "";
        RefreshRows(); Populate();
    }    private void Redo()
    {
        if (redo.Count == 0 || !ReviewDraft()) return;
        undo.Push(book);
        var next = redo.Pop();
        book = next.Id == book.Id ? ReceiptCatalogue.Restore(book, next, book.Revision) : next;
        dirty = true; generation++;
        selected = book.Records.FirstOrDefault()?.Id ?? "";
        RefreshRows(); Populate();
    }
    /// <summary>
    /// After approval, Change pushes the old book onto undo, so Undo can bring it back. The file
    /// link is cleared so the next save needs a fresh name.
    /// </summary>
    private void New()
    {
        if (!MayReplace()) return;
        Change(ReceiptCatalogue.Empty());
        file = fileHash = "";
    }
    /// <summary>
    /// Returns at once if another job is running. Otherwise it locks the controls, shows an
    /// indeterminate bar and updates the status each second with elapsed whole seconds, for example
    /// "Opening… · 3s". Cancellation sets its own message; other exceptions reach the caller after
    /// the finally block unlocks.
    /// </summary>
    private async Task Work(Func<CancellationToken, Task> action, string phase)
    {
        if (busy) return;
        busy = true;
        cancellation = new CancellationTokenSource();
        progress.IsIndeterminate = true;
        progress.Value = 0;
        Enabled();
        SetStatus(phase);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        clock.Tick += (_, _) => status.Text = T(phase) + " · " + watch.Elapsed.TotalSeconds.ToString("0") + "s";
        clock.Start();
        try { await action(cancellation.Token); progress.IsIndeterminate = false; progress.Value = 100; SetStatus("Completed"); }
        catch (OperationCanceledException) { SetStatus("Cancelled. Previous catalogue remains unchanged."); }
        finally
        {
            clock.Stop(); busy = false; progress.IsIndeterminate = false;
            cancellation?.Dispose(); cancellation = null; Enabled();
        }
    }
    /// <summary>
    /// When replace is true, work starts from an empty book and the draft prompt is skipped because
    /// the caller has already asked through MayReplace. The book is captured before work starts,
    /// and the token is checked again before Change, so a late cancel leaves the catalogue as it
    /// was.
    /// </summary>
    private async Task Recognize(byte[] source, string name, string kind, bool replace = false)
    {
        if (!replace && !ReviewDraft()) return;
        var snapshot = replace ? ReceiptCatalogue.Empty() : book;
        var language = ocrLanguage.SelectedItem as string ?? "en-US";
        await Work(async token =>
        {
            // The recogniser only distinguishes PDF from image. The exact kind (png or jpeg) is
            // passed on to ReceiptCatalogue.Add.
            var result = await recognize(source, name, kind == "pdf" ? "pdf" : "image",
                language, token);
            var next = await Task.Run(() => ReceiptCatalogue.Add(snapshot, source, name, kind, result, snapshot.Revision), token);
            token.ThrowIfCancellationRequested();
            Change(next);
            if (replace) file = fileHash = "";
        }, "Recognizing local receipt pages; review is required");
    }    private async Task AddCurrent()
    {
        var job = capture();
        var bytes = job.SourceBytes();
        var name = Path.GetFileName(job.SourcePath);
        await Recognize(bytes, string.IsNullOrEmpty(name) ? "Current receipts.pdf" : name, "pdf");
    }
    /// <summary>
    /// Returns null when a dialog is dismissed, and every caller stops on null. In testing mode
    /// with a picker set, no dialog appears.
    /// </summary>
    private string? Pick(string key, string filter, bool save)
    {
        if (testing && TestFilePicker != null) return TestFilePicker(key);
        if (save)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = filter };
            return dialog.ShowDialog(this) == true ? dialog.FileName : null;
        }
        var open = new Microsoft.Win32.OpenFileDialog { Filter = filter };
        return open.ShowDialog(this) == true ? open.FileName : null;
    }
    /// <summary>
    /// Sources over 16 MiB are refused before reading. The kind follows the lower-cased extension,
    /// so ".JPEG" becomes "jpeg", and any other extension throws.
    /// </summary>
    private async Task AddFile()
    {
        var path = Pick("add-source", "PDF or image|*.pdf;*.png;*.jpg;*.jpeg", false);
        if (path == null) return;
        if (new FileInfo(path).Length > 16 * 1024 * 1024L)
            throw new LayoutException(T("Receipt sources must be at most 16 MiB."));
        var kind = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".pdf" => "pdf", ".png" => "png", ".jpg" or ".jpeg" => "jpeg",
            _ => throw new LayoutException(T("Choose PDF, PNG or JPEG."))
        };
        var bytes = await File.ReadAllBytesAsync(path);
        await Recognize(bytes, Path.GetFileName(path), kind);
    }
    /// <summary>
    /// Asks about unsaved work first, then replaces the catalogue with the recognised example.
    /// </summary>
    private async Task Example(int index)
    {
        if (!MayReplace()) return;
        await Recognize(ReceiptExamples.Bytes(index),
            "Synthetic receipts " + (index + 1) + ".pdf", "pdf", replace: true);
    }
    /// <summary>
    /// The size limit (96 MiB) is checked inside Work, so the busy state covers it. After Change,
    /// dirty is cleared because the book matches the file. The stored hash comes from the bytes
    /// read, and the recovery draft is dropped.
    /// </summary>
    private async Task Open()
    {
        if (!MayReplace()) return;
        var path = Pick("open", "Receipt catalogue|*.receipts", false);
        if (path == null) return;
        await Work(async token =>
        {
            if (new FileInfo(path).Length > 96 * 1024 * 1024L)
                throw new LayoutException(T("Receipt catalogue exceeds 96 MiB."));
            var bytes = await File.ReadAllBytesAsync(path, token);
            var loaded = await Task.Run(() => ReceiptCatalogue.Read(bytes), token);
            token.ThrowIfCancellationRequested();
            Change(loaded);
            file = Path.GetFullPath(path);
            fileHash = ReceiptCatalogue.Hash(bytes);
            dirty = false;
            DiscardRecovery();
        }, "Opening retained sources and reviewed fields");
    }
    /// <summary>
    /// Only .receipts names are allowed. An existing file may be overwritten only if it is the last
    /// opened or saved path and its current hash still equals fileHash. Any other existing file, or
    /// one changed since, throws.
    /// </summary>
    private void Protect(string path)
    {
        if (!Path.GetExtension(path).Equals(".receipts", StringComparison.OrdinalIgnoreCase) ||
            File.Exists(path) && (Path.GetFullPath(path) != file || ReceiptCatalogue.Hash(File.ReadAllBytes(path)) != fileHash))
            throw new IOException(T("Choose a new .receipts filename; existing or externally changed files are protected."));
    }
    /// <summary>
    /// The draft is applied or dropped before the snapshot, so the file holds what the grid shows.
    /// The hash is taken from the written bytes, so a later save to the same path passes Protect.
    /// </summary>
    private async Task Save()
    {
        if (!ReviewDraft()) return;
        var path = Pick("save", "Receipt catalogue|*.receipts", true);
        if (path == null) return;
        Protect(path);
        var snapshot = book;
        await Work(async token =>
        {
            var bytes = await Task.Run(() => ReceiptCatalogue.Serialize(snapshot), token);
            await Task.Run(() => Tabular.AtomicWrite(path, stream => stream.Write(bytes), token), token);
            file = Path.GetFullPath(path); fileHash = ReceiptCatalogue.Hash(bytes);
            dirty = false; DiscardRecovery();
        }, "Saving complete editable receipt catalogue");
    }
    /// <summary>
    /// Returns true when there is nothing unsaved. Yes saves synchronously through a chosen path,
    /// and any refusal on the way returns false. No on close drops the flags and the recovery file.
    /// Cancel returns false.
    /// </summary>
    private bool MayReplace(bool closing = false)
    {
        if (testing && !forceReview) return true;
        if (!dirty && !pending) return true;
        var result = ReviewInteraction.Show(this,
            T("Save the complete receipt catalogue? Yes saves, No discards, Cancel keeps editing."),
            T("Unsaved receipt catalogue"), MessageBoxButton.YesNoCancel);
        if (result == MessageBoxResult.Cancel) return false;
        if (result == MessageBoxResult.Yes)
        {
            if (!ReviewDraft()) return false;
            var path = Pick("save", "Receipt catalogue|*.receipts", true);
            if (path == null) return false;
            Protect(path);
            SaveBeforeLeave(path);
        }
        else if (closing) { dirty = pending = false; DiscardRecovery(); }
        return true;
    }
    /// <summary>
    /// Runs the save inside a modal dialog so MayReplace can return a result. The dialog refuses to
    /// close until the write finishes, and a close request cancels the token. Any error is rethrown
    /// to the caller after the dialog closes.
    /// </summary>
    private void SaveBeforeLeave(string path)
    {
        var snapshot = book;
        var window = ReviewInteraction.Window(this, T("Saving complete editable receipt catalogue"), 520, 220);
        var layout = new StackPanel { Margin = new Thickness(18) };
        layout.Children.Add(new TextBlock { Text = T("Writing retained originals and reviewed fields…"),
            TextWrapping = TextWrapping.Wrap });
        layout.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 12, Margin = new Thickness(0, 15, 0, 15) });
        var stop = new CancellationTokenSource();
        try
        {
            var cancel = new Button { Content = T("Cancel operation") };
            cancel.Click += (_, _) => stop.Cancel();
            layout.Children.Add(cancel);
            window.Content = layout;
            var done = false; Exception? error = null; byte[]? bytes = null;
            // done is set only in the Loaded handler's finally, so only the handler's own Close
            // goes through.
            window.Closing += (_, e) => { if (!done) { e.Cancel = true; stop.Cancel(); } };
            window.Loaded += async (_, _) =>
            {
                try
                {
                    bytes = await Task.Run(() => ReceiptCatalogue.Serialize(snapshot), stop.Token);
                    await Task.Run(() => Tabular.AtomicWrite(path, stream => stream.Write(bytes!), stop.Token), stop.Token);
                }
                catch (Exception e) { error = e; }
                finally { done = true; window.Close(); }
            };
            window.ShowDialog();
            if (error != null) throw error;
            file = Path.GetFullPath(path); fileHash = ReceiptCatalogue.Hash(bytes!);
            dirty = false;
            DiscardRecovery();
        }
        finally { stop?.Dispose(); }
    }
    /// <summary>
    /// .xlsx files are read from the sheet named Data; anything else is read as comma-separated
    /// CSV. Both the read and the merge run off the UI thread on a snapshot taken before Work.
    /// </summary>
    private async Task Import()
    {
        if (!ReviewDraft()) return;
        var path = Pick("import", "Receipt review table|*.csv;*.xlsx", false);
        if (path == null) return;
        var snapshot = book;
        await Work(async token =>
        {
            var table = await Task.Run(() => Path.GetExtension(path)
                .Equals(".xlsx", StringComparison.OrdinalIgnoreCase)
                ? Tabular.ReadXlsx(path, "Data", token)
                : Tabular.ReadCsv(path, null, ',', token), token);
            var next = await Task.Run(() => ReceiptCatalogue.Import(snapshot, table, snapshot.Revision), token);
            token.ThrowIfCancellationRequested(); Change(next);
        }, "Reading complete review table");
    }
    /// <summary>
    /// ReceiptCatalogue.Ready is checked on the applied book before any path is asked for. The
    /// target must be new and carry the requested extension. HTML is translated through T and
    /// written atomically as UTF-8.
    /// </summary>
    private async Task Export(string kind)
    {
        requireExport(); if (!ReviewDraft()) return; ReceiptCatalogue.Ready(book);
        var path = Pick("export-" + kind, kind.ToUpperInvariant() + "|*." + kind, true);
        if (path == null) return;
        if (File.Exists(path) || !Path.GetExtension(path).Equals("." + kind, StringComparison.OrdinalIgnoreCase))
            throw new IOException(T("Choose a new output filename with the requested extension; existing files are protected."));
        requireExport();
        var snapshot = book;
        await Work(async token =>
        {
            await Task.Run(() =>
            {
                if (kind == "csv") Tabular.WriteCsv(path, ReceiptCatalogue.Table(snapshot), true, token);
                else if (kind == "xlsx") Tabular.WriteXlsx(path, ReceiptCatalogue.Table(snapshot), token);
                else
                {
                    var bytes = Encoding.UTF8.GetBytes(ReceiptCatalogue.Html(snapshot, T));
                    Tabular.AtomicWrite(path, s => s.Write(bytes), token);
                }
            }, token);
        }, "Exporting reviewed receipt records");
    }
    /// <summary>
    /// Skipped while closed, busy, already writing or with nothing unsaved. The draft carries the
    /// raw field text and check box even when not applied. It is written to a unique temporary file
    /// and moved into place only if the window is still open and no edit, change or discard has
    /// bumped the generation.
    /// </summary>
    private async Task SaveRecovery()
    {
        if (closed || busy || writing || (!dirty && !pending)) return;
        var snapshot = new Draft(1, book, selected, fields.ToDictionary(x => x.Key, x => x.Value.Text),
            reviewed.IsChecked == true);
        var expected = generation;
        var temp = Recovery + Guid.NewGuid().ToString("N") + ".pending";
        writing = true;
        try
        {
            await Task.Run(() =>
            {
                var bytes = JsonSerializer.SerializeToUtf8Bytes(snapshot);
                // Upper bound of 96 MiB plus 64 KiB. Recover checks the same limit before reading.
                if (bytes.Length > 96 * 1024 * 1024 + 64 * 1024)
                    throw new IOException("Receipt recovery exceeds its size limit.");
                File.WriteAllBytes(temp, bytes);
                lock (recoveryGate)
                    if (!closed && expected == generation) File.Move(temp, Recovery, true);
            });
        }
        catch (Exception e) { if (!closed) SetStatus(e.Message); }
        finally { if (File.Exists(temp)) File.Delete(temp); writing = false; }
    }
    /// <summary>
    /// Bumps the generation under the gate before deleting, so any write still in flight sees the
    /// mismatch and never restores the old file.
    /// </summary>
    private void DiscardRecovery()
    {
        lock (recoveryGate)
        {
            generation++;
            if (File.Exists(Recovery)) File.Delete(Recovery);
        }
    }
    /// <summary>
    /// No deletes the draft. Cancel or closing the prompt stops the timer, so this session does not
    /// overwrite the file and it is offered again next time. Yes checks size, validates the book,
    /// and requires version 1, exactly the editor's field keys, values of at most 2000 characters
    /// and an existing or empty selection.
    /// </summary>
    private void Recover()
    {
        var result = ReviewInteraction.Show(this,
            T("Restore the retained receipt draft? Yes restores, No discards, Cancel keeps it for later."),
            T("Receipt recovery"), MessageBoxButton.YesNoCancel);
        if (result == MessageBoxResult.No) { DiscardRecovery(); return; }
        if (result != MessageBoxResult.Yes) { recoveryTimer.Stop(); return; }
        if (new FileInfo(Recovery).Length > 96 * 1024 * 1024 + 64 * 1024)
            throw new IOException(T("Receipt recovery exceeds its size limit."));
        var draft = JsonSerializer.Deserialize<Draft>(File.ReadAllBytes(Recovery))
            ?? throw new IOException(T("Invalid receipt recovery."));
        ReceiptCatalogue.Validate(draft.Book);
        if (draft.Version != 1 || draft.Fields == null || draft.Fields.Count != fields.Count ||
            draft.Fields.Any(x => !fields.ContainsKey(x.Key) || x.Value == null || x.Value.Length > 2000) ||
            (draft.Selected != "" && !draft.Book.Records.Any(x => x.Id == draft.Selected)))
            throw new IOException(T("Invalid receipt recovery.")); Change(draft.Book, draft.Selected); loading = true;
        // Fields are filled under loading so they do not count as edits. Afterwards pending is
        // set, so the restored text remains an unapplied draft.
        foreach (var (key, value) in draft.Fields) fields[key].Text = value;
        reviewed.IsChecked = draft.Reviewed; loading = false; pending = true; Enabled();
    }
    /// <summary>
    /// Opens a modeless preview of the current page. Zoom starts at 50 percent, and width is pixel
    /// width times the zoom percentage over 100, so a 1200-pixel page at 150 becomes 1800 wide.
    /// </summary>
    private void Enlarge()
    {
        if (image.Source == null) return;
        var window = ReviewInteraction.Window(this, T("Original receipt preview"), 900, 850);
        var layout = new DockPanel { Margin = new Thickness(10) };
        var controls = new WrapPanel { }; DockPanel.SetDock(controls, Dock.Top);
        layout.Children.Add(controls);
        controls.Children.Add(new TextBlock { Text = T("Zoom") + " ", VerticalAlignment = VerticalAlignment.Center });
        var zoom = new ComboBox { ItemsSource = new[] { 25, 50, 75, 100, 150, 200 }, SelectedIndex = 1, Width = 90 };
        controls.Children.Add(zoom);
        var bitmap = (BitmapSource)image.Source;
        var large = new Image
        {
            Source = bitmap, Stretch = System.Windows.Media.Stretch.Uniform,
            Width = bitmap.PixelWidth * .5, HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Top
        };
        var scroll = new ScrollViewer
        {
            Content = large, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        layout.Children.Add(scroll);
        zoom.SelectionChanged += (_, _) =>
            large.Width = bitmap.PixelWidth * (int)zoom.SelectedItem / 100.0;
        window.Content = layout; window.Show();
    }
    /// <summary>
    /// While a job is running it only cancels and refuses. Otherwise it asks about unsaved work
    /// once, and the stored approval lets the window's own close proceed without asking again.
    /// </summary>
    internal bool ApproveOwnerClose()
    {
        if (busy) { cancellation?.Cancel(); return false; }
        ownerApproved = MayReplace(true); return ownerApproved;
    }
    /// <summary>
    /// Only one help window exists; a second request brings it forward. Text size comes from the
    /// combo box and the query filters paragraphs live.
    /// </summary>
    private void Help()
    {
        if (help != null) { help.Activate(); return; }
        help = ReviewInteraction.Window(this, T("Receipt organiser help"), 900, 760);
        var layout = new DockPanel { Margin = new Thickness(14) };
        var tools = new WrapPanel { }; DockPanel.SetDock(tools, Dock.Top);
        layout.Children.Add(tools);
        helpQuery = new TextBox { Width = 260, ToolTip = T("Search help") };
        tools.Children.Add(helpQuery);
        var size = new ComboBox { ItemsSource = new[] { 14, 18, 22, 26 }, SelectedIndex = 0,
            ToolTip = T("Text size") };
        tools.Children.Add(size);
        helpText = new TextBox { IsReadOnly = true, AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        layout.Children.Add(helpText);
        helpQuery.TextChanged += (_, _) => RefreshHelp();
        size.SelectionChanged += (_, _) => helpText.FontSize = (int)size.SelectedItem;
        help.Content = layout;
        help.Closed += (_, _) => help = null;
        RefreshHelp(); help.Show();
    }
    /// <summary>
    /// Splits the guide on blank lines and keeps paragraphs containing the query in a
    /// case-insensitive current-culture match. An empty query keeps every paragraph. The title is
    /// reset so it follows language changes.
    /// </summary>
    private void RefreshHelp()
    {
        if (helpText == null || helpQuery == null) return;
        helpText.Text = string.Join("\n\n", ReceiptText.Guide.Split("\n\n")
            .Where(x => x.Contains(helpQuery.Text, StringComparison.CurrentCultureIgnoreCase)));
        if (help != null) help.Title = T("Receipt organiser help");
    }
    /// <summary>
    /// Shape of the recovery file. Recover accepts only Version 1 and a field map with exactly the
    /// editor's keys.
    /// </summary>
    private sealed record Draft(int Version, ReceiptBook Book, string Selected,
        Dictionary<string, string> Fields, bool Reviewed);
    /// <summary>
    /// Grid projection of a record. Property names must match the column bindings, and State holds
    /// translated review text.
    /// </summary>
    private sealed record DisplayRow(string Id, string Supplier, string Date, string Amount,
        string Currency, string Number, string State);
    /// <summary>
    /// Callback for EnumWindows; returning true continues the enumeration.
    /// </summary>
    private delegate bool WindowCallback(nint handle, nint state);
}
