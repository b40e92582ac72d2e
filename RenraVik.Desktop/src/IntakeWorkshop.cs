/*
 * Holds a list of PDFs captured in memory as byte snapshots, each with its own page range, and
 * builds one reviewed merge from them. Any edit to the list, a range or the title goes through
 * Invalidate, which drops the prepared preview and bumps the generation counters so that merges
 * and renders finishing late throw away their results. PreviewAsync fills the prepared,
 * preparedInputs and preparedTitle trio. ApplyAsync and SubmitReadyAsync refuse to run without
 * that trio and work only from those snapshots. The working flag, set through SetWorking, blocks
 * overlapping actions and keeps the window open until the running one ends.
 */
using RenraVik.Core;
using RenraVik.Intake;
using RenraVik.Pdf;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using PageRange = RenraVik.Core.PageRange;
namespace RenraVik.App;

internal sealed partial class IntakeWorkshop : Window
{
    /// <summary>
    /// Used only as the folder dialog's starting point, and only when that folder exists; a null or
    /// missing path leaves the dialog's default.
    /// </summary>
    internal string? SuggestedBundleInput { get; set; }

    private readonly Button readyButton;
    /// <summary>
    /// The send starts only after a folder is confirmed, and cancelling does nothing. Running it
    /// through Run makes its errors appear in the status line.
    /// </summary>
    private void ChooseReadyDestination()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose the grouped workflow's Input folder"
        };
        if (Directory.Exists(SuggestedBundleInput)) dialog.InitialDirectory = SuggestedBundleInput;
        if (dialog.ShowDialog(this).GetValueOrDefault())
            Run(() => SubmitReadyAsync(dialog.FolderName));
    }

    /// <summary>
    /// Sends the previewed job rather than the current rows: it reads only the prepared snapshots,
    /// so edits made after the preview are caught by the null check instead of being sent.
    /// </summary>
    internal async Task SubmitReadyAsync(string inputFolder)
    {
        if (working) return;
        if (prepared is null || preparedInputs is null || preparedTitle is null)
            throw new LayoutException("Preview this exact file order and page selection before sending the job.");
        // The existence check and the bundle path both use the folder form returned by
        // CanonicalFolder.
        var destination = RenraVik.Pdf.HotFolderQueue.CanonicalFolder(inputFolder);
        if (!Directory.Exists(destination))
            throw new LayoutException("Choose an existing grouped workflow Input folder.");
        // Copies every snapshot's bytes before the background work, so the bundle is built from
        // arrays that no other code holds.
        var inputs = preparedInputs.Select(i => i with { Bytes = (byte[])i.Bytes.Clone() }).ToArray();
        var title = preparedTitle;

        // Keeps ASCII letters, digits and hyphens, turns every other character into a hyphen, then
        // trims hyphens from both ends; "Menu 2!" becomes "Menu-2-" and then "Menu-2".
        var safeTitle = string.Concat(title.Select(c =>
            char.IsAsciiLetterOrDigit(c) || c == '-' ? c : '-')).Trim('-');
        // An empty title, or one made only of replaced characters, trims to nothing, so a fixed
        // name is used instead.
        if (safeTitle.Length == 0) safeTitle = "document";
        // Caps the title part at 40 characters. The UTC stamp and eight hex characters of a new
        // GUID that follow give each send its own name, so sending twice never reuses a path.
        safeTitle = safeTitle[..Math.Min(safeTitle.Length, 40)];
        var path = Path.Combine(destination, safeTitle + "-" +
            DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" +
            Guid.NewGuid().ToString("N")[..8]);
        SetWorking(true);
        status.Text = "Publishing the complete job. The watcher will see it only when every original and its page order are ready…";
        try
        {
            await Task.Run(() => ReadyBundle.Prepare(path, inputs, title));
            // Set only after Prepare returns, so it keeps its previous value when publishing
            // throws.
            LastSubmittedBundle = path;
            status.Text = "Ready job sent to " + path +
                ". Check Grouped workflows for its output or Attention explanation. " +
                "This main job is unchanged. Sending again creates another job.";
        }
        finally { if (!closed) SetWorking(false); }
    }

    /// <summary>
    /// Holds the task started by the latest Run call, so callers can await it. It completes
    /// normally even when the action fails, because RunAction catches the error.
    /// </summary>
    internal System.Threading.Tasks.Task? LastAction { get; private set; }
    internal string LastSubmittedBundle { get; private set; } = "";

    internal Button ReadyButton => readyButton;

    internal IntakeResult? Prepared => prepared;
    internal string? ArchiveFolder => archiveFolder;
    internal bool HasPreview => previewImage.Source is not null;
    internal string Status => status.Text;
    internal int RowCount => rows.Count;
    internal string Totals => totals.Text;
    internal PageNavigator PreviewPage => page;
    internal Button ApplyButton => applyButton;
    internal Button PreviewButton => previewButton;
    internal TextBox RangeInput => rangeInput;
    internal string RetentionFolder { get => retainFolder.Text; set => retainFolder.Text = value; }

    /// <summary>
    /// One captured input. Source is replaced, never edited in place, so arrays taken for a preview
    /// keep the ranges that were previewed. SourceCount is the page count read at capture and
    /// bounds range parsing. OriginalPath feeds the tooltip and is handed to the host on apply.
    /// </summary>
    private sealed class IntakeRow(CapturedPdf source, int sourceCount, string originalPath)
    {
        internal CapturedPdf Source = source;
        internal int SourceCount = sourceCount;
        internal string OriginalPath = originalPath;
    }

    private readonly MainWindow host;
    /// <summary>
    /// Hash of the main job this window was opened for. ApplyAsync refuses to run once the host
    /// reports a different hash, and passes this value to the host.
    /// </summary>
    private readonly string expectedJob;
    private readonly List<IntakeRow> rows = [];
    private readonly TextBox titleInput, rangeInput, retainFolder;
    private readonly ListBox inputList;
    private readonly TextBlock totals, status, dimensions, provenance;
    private readonly Image previewImage;
    private readonly PageNavigator page = new();
    private readonly Button previewButton, applyButton, up, down, remove;
    private readonly Grid contentRoot;
    /// <summary>
    /// Null when nothing is selected, or when the list index runs past rows while the list is being
    /// rebuilt.
    /// </summary>
    private IntakeRow? SelectedRow => inputList.SelectedIndex >= 0 && inputList.SelectedIndex < rows.Count ? rows[inputList.SelectedIndex] : null;
    private IntakeResult? prepared;
    private CapturedPdf[]? preparedInputs;
    private string? preparedTitle;
    /// <summary>
    /// Set by the first successful archive in ApplyAsync and reused on a retry, so a failed
    /// hand-over to the host does not write a second archive.
    /// </summary>
    private string? archiveFolder, archivePdf;
    /// <summary>
    /// selecting stops OnRangeChanged from reacting while code writes the range box. closed tells
    /// late background work to leave the window alone.
    /// </summary>
    private bool selecting, working, closed;
    /// <summary>
    /// generation marks the assembly version a preview was built from; renderGeneration orders page
    /// renders so that only the newest one is shown.
    /// </summary>
    private int generation, renderGeneration;

    private void Run(Func<Task> action) => LastAction = RunAction(action);

    /// <summary>
    /// Returns at once while another action runs. Any exception, including the validation messages
    /// the actions throw, is shown in red with a note that the job is unchanged, instead of
    /// reaching the dispatcher.
    /// </summary>
    private async Task RunAction(Func<Task> action)
    {
        if (working) return;
        try { await action(); }
        catch (Exception ex)
        {
            status.Foreground = Brushes.DarkRed;
            status.Text = ex.Message + " The current job is unchanged.";
        }
    }
    /// <summary>
    /// Disabling contentRoot blocks list and range edits during work. On release, Preview checks
    /// only that rows exist, so callers that care about range errors run UpdateRows afterwards.
    /// </summary>
    private void SetWorking(bool value)
    {
        working = value;
        contentRoot.IsEnabled = !value;
        if (!value)
        {
            previewButton.IsEnabled = rows.Count > 0;
            applyButton.IsEnabled = readyButton.IsEnabled = prepared is not null && preparedInputs is not null;
        }
    }
    private void Invalidate()
    {
        // Bumping both counters makes any merge or render still running discard its result when it
        // returns.
        generation++;
        renderGeneration++;
        prepared = null;
        preparedInputs = null;
        preparedTitle = null;
        // Clearing the archive makes the next Apply write a fresh archive for the changed
        // assembly.
        archiveFolder = archivePdf = null;
        applyButton.IsEnabled = readyButton.IsEnabled = false;
        previewImage.Source = null;
        page.IsEnabled = false;
        dimensions.Text = "Assembly changed. Preview again before applying.";
        provenance.Text = "";
        status.Foreground = Brushes.SlateGray;
        status.Text = "Preview required. Captured original files stay unchanged.";
    }

    private void SelectRange()
    {
        // Writing rangeInput.Text below raises TextChanged, and this flag stops that text from
        // being stored back into the row.
        selecting = true;
        try
        {
            rangeInput.IsEnabled = SelectedRow is not null;
            rangeInput.Text = SelectedRow?.Source.Pages ?? "all";
            up.IsEnabled = inputList.SelectedIndex > 0;
            down.IsEnabled = inputList.SelectedIndex >= 0 && inputList.SelectedIndex < rows.Count - 1;
            remove.IsEnabled = SelectedRow is not null;
        }
        finally { selecting = false; }
    }

    /// <summary>
    /// Rebuilds every list item from rows, then selects the requested index clamped to the list:
    /// with 3 rows, a request for 5 selects index 2, and an empty list selects nothing.
    /// </summary>
    private void UpdateRows(int select)
    {
        selecting = true;
        try
        {
            inputList.Items.Clear();
            var total = 0;
            var invalid = (string?)null;
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                string trailing;
                try
                {
                    if (string.IsNullOrWhiteSpace(row.Source.Pages))
                        throw new LayoutException("Enter a page range such as all, 1-4 or last..1.");
                    // Expands the range text against the source's page count; only the number of
                    // pages it yields is used here.
                    var selected = PageRange.Parse(row.Source.Pages, row.SourceCount).Length;
                    if (selected == 0) throw new LayoutException("No pages are selected.");
                    total += selected;
                    trailing = $"{selected} selected of {row.SourceCount} source pages";
                }
                catch (Exception ex)
                {
                    trailing = "Range needs attention";
                    // Only the first faulty row's message is kept, numbered from 1 as in the list.
                    invalid ??= $"PDF {i + 1} ({row.Source.Name}): {ex.Message}";
                }
                var panel = new StackPanel { Margin = new Thickness(6) };
                panel.Children.Add(new TextBlock
                {
                    Text = $"{i + 1}. {row.Source.Name}",
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                });
                panel.Children.Add(new TextBlock
                {
                    Text = trailing + " · " + row.Source.Pages,
                    TextWrapping = TextWrapping.Wrap, FontSize = 12
                });
                // Size in MB is bytes / 1024 / 1024, so 3,145,728 bytes shows as 3.00.
                panel.Children.Add(new TextBlock
                {
                    Text = $"Captured · {row.Source.Bytes.Length / 1024.0 / 1024:0.00} MB",
                    FontSize = 10, Foreground = Brushes.SlateGray
                });
                inputList.Items.Add(new ListBoxItem
                {
                    Content = panel,
                    ToolTip = row.OriginalPath + "\nSHA-256: " + row.Source.ExpectedSha256
                });
            }
            inputList.SelectedIndex = rows.Count == 0 ? -1 : Math.Clamp(select, 0, rows.Count - 1);
            // The page limit is reported only when every range parsed, so a range error wins. For
            // example, rows selecting 900, 900 and 300 pages total 2,100 and disable Preview.
            if (total > 2000 && invalid is null)
                invalid = $"The assembly selects {total:N0} pages; the limit is " +
                    "2,000. Reduce ranges or split the assembly.";
            totals.Text = invalid ?? $"{rows.Count} input entries · {total:N0} assembled pages · " +
                $"{rows.Sum(r => (long)r.Source.Bytes.Length)/1024.0/1024:0.00} MB captured";
            totals.Foreground = invalid is null ? Brushes.DarkSlateGray : Brushes.DarkRed;
            previewButton.IsEnabled = rows.Count > 0 && invalid is null;
        }
        finally { selecting = false; SelectRange(); }
    }
    internal void SelectEntry(int index) => inputList.SelectedIndex = index;
    internal void MoveSelected(int delta)
    {
        if (working || SelectedRow is not { } row) return;
        var from = inputList.SelectedIndex;
        // Clamping keeps the row inside the list. Moving the first row up gives to == from, so the
        // method returns without invalidating.
        var to = Math.Clamp(from + delta, 0, rows.Count - 1);
        if (to == from) return;
        rows.RemoveAt(from);
        rows.Insert(to, row);
        Invalidate();
        UpdateRows(to);
    }
    internal void RemoveSelected()
    {
        if (working || SelectedRow is null) return;
        var index = inputList.SelectedIndex;
        rows.RemoveAt(index);
        Invalidate();
        // Selects the row that moved into the emptied slot, or the new last row when the last one
        // was removed.
        UpdateRows(index);
    }
    internal async Task AddFilesAsync(string[] files)
    {
        if (working) return;
        SetWorking(true);
        status.Text = "Capturing and checking PDFs. Originals will stay unchanged…";
        try
        {
            // Each file gets a new random id and the range "all". The bytes read here are the
            // snapshots used from now on.
            var captured = await Task.Run(() => OrderedIntake.CaptureFiles(files.Select(path =>
                new FilePdf(Guid.NewGuid().ToString("N"), path, "all")).ToArray()));
            // Checked before any row is added, so a rejected batch leaves the list as it was.
            // Existing and new captures together may hold at most 2,000 entries and 268,435,456
            // bytes.
            if (rows.Count + captured.Length > 2000 ||
                rows.Sum(r => (long)r.Source.Bytes.Length) + captured.Sum(r => (long)r.Bytes.Length) >
                268435456L)
                throw new LayoutException("This addition exceeds " +
                    "2,000 input entries or " +
                    "256 MB captured in total. Remove entries or split the assembly.");
            var added = await Task.Run(() => captured.Select((source, index) =>
            {
                // Pairs captures with files by index, relying on one result per file in order.
                // Parsing supplies the page count and the hash stored as ExpectedSha256.
                var job = PdfJob.FromBytes(source.Bytes, files[index]);
                return new IntakeRow(source with { ExpectedSha256 = job.Sha256 },
                    job.Pages.Count, Path.GetFullPath(files[index]));
            }).ToArray());
            var select = rows.Count;
            rows.AddRange(added);
            Invalidate();
            UpdateRows(select);
            status.Text = $"Captured {added.Length} PDFs. Review their exact order; subsequent changes to the source files do not change these snapshots.";
        }
        finally
        {
            SetWorking(false);
            // SetWorking re-enables Preview whenever rows exist. Rebuilding the rows reapplies the
            // range and page-limit checks, also after a failed capture.
            UpdateRows(inputList.SelectedIndex);
        }
    }
    internal async Task PreviewAsync()
    {
        if (working) return;
        SetWorking(true);
        // Remembered so that a merge finishing after the window closed, or after the assembly was
        // invalidated, is dropped.
        var current = generation;
        prepared = null;
        preparedInputs = null;
        applyButton.IsEnabled = false;
        previewImage.Source = null;
        status.Foreground = Brushes.DarkSlateGray;
        status.Text = "Validating all selected pages and building the reading-order preview…";
        try
        {
            // Taking the records now fixes what is merged; later range edits create new records
            // that never reach this array.
            var inputs = rows.Select(row => row.Source).ToArray();
            var title = titleInput.Text.Trim();
            var result = await Task.Run(() => OrderedIntake.Merge(inputs, title));
            // Returning here leaves prepared empty, so Apply and Send stay disabled.
            if (closed || current != generation) return;
            prepared = result;
            preparedInputs = inputs;
            preparedTitle = title;
            page.SetRange(result.Document.Pages.Count, 1);
            page.IsEnabled = true;
            // Called directly because page changes go through Run, which skips work while working
            // is set.
            await RenderPageAsync();
            status.Text = $"Preview ready: {result.Document.Pages.Count:N0} pages from {inputs.Length} captured entries. " +
                "Apply saves the originals first and replaces the current job in one Undo step.";
        }
        catch
        {
            // A failed merge leaves no partial preview, and the exception is rethrown so RunAction
            // can report it.
            prepared = null;
            preparedInputs = null;
            page.IsEnabled = false;
            throw;
        }
        finally { SetWorking(false); }
    }
    /// <summary>
    /// Page changes are ignored while another action runs, because Run returns early then.
    /// </summary>
    private void OnPage(int _) => Run(RenderPageAsync);
    private async Task RenderPageAsync()
    {
        var result = prepared; if (result is null) return;
        // Each render takes a new token, so a slower earlier render that returns after a newer one
        // started is dropped.
        var token = ++renderGeneration;
        // page.Value is one-based and is clamped to a valid index: with 10 pages, a value of 12
        // renders index 9.
        var index = Math.Clamp(page.Value - 1, 0, result.Document.Pages.Count - 1);
        var image = await host.ToolBitmapAsync(result.Document, index, 750);
        // A render is also dropped when the preview it drew was replaced or cleared while the
        // bitmap was being built.
        if (closed || token != renderGeneration || !ReferenceEquals(result, prepared)) return;
        previewImage.Source = image;
        var size = result.Document.Pages[index].Size(RenraVik.Core.BoxKind.Trim);
        // result.Pages holds one origin per output page, at the same index.
        var origin = result.Pages[index];
        dimensions.Text = $"Output page {index + 1} / {result.Document.Pages.Count} · " +
            $"{size.w:0.##} × {size.h:0.##} mm · rotation {result.Document.Pages[index].Rotation}°";
        provenance.Text = $"From {origin.SourceName}, original page {origin.SourcePage}\n" +
            $"Input id: {origin.SourceId}\nOriginal SHA-256: {origin.SourceSha256}";
    }
    internal async Task ApplyAsync()
    {
        if (working) return;
        if (prepared is null || preparedInputs is null || preparedTitle is null)
            throw new LayoutException("Preview the current assembly before applying it.");
        // Stops the window from replacing a main job that changed after it was opened.
        if (host.IntakeCurrentSha != expectedJob)
            throw new LayoutException("The main job has changed. Close and reopen this assembly before replacing it.");
        SetWorking(true);
        status.Text = "Saving captured originals, merged PDF and page map before changing the job…";
        try
        {
            if (archiveFolder is null || archivePdf is null)
            {
                var result = prepared;
                var snapshots = preparedInputs;
                var title = preparedTitle;
                var parent = Path.GetFullPath(retainFolder.Text.Trim());
                (archiveFolder, archivePdf) = await Task.Run(() =>
                    SaveArchive(parent, title, snapshots, result));
            }
            // The new job is read from the merged bytes but labelled with the archived
            // Combined.pdf path.
            var job = PdfJob.FromBytes(prepared.Document.SourceBytes(), archivePdf);
            await host.AcceptIntakeAsync(job, archiveFolder, expectedJob, rows.Select(row => row.OriginalPath).ToArray());
            // Released before Close because OnClosing cancels any close while working is set.
            SetWorking(false);
            Close();
        }
        finally { if (!closed) SetWorking(false); }
    }

    /// <summary>
    /// Writes everything into a new .intake-saving-&lt;random&gt; staging folder and renames it
    /// only after every file is written. A finished archive folder therefore never holds partial
    /// output. Returns the final folder and the Combined.pdf path inside it.
    /// </summary>
    private static (string folder, string pdf) SaveArchive(string parent, string title,
        CapturedPdf[] inputs, IntakeResult result)
    {
        Directory.CreateDirectory(parent);
        var safeId = "assembly-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" +
            Guid.NewGuid().ToString("N")[..8];
        var staging = Path.Combine(parent, ".intake-saving-" + Guid.NewGuid().ToString("N"));
        var folder = Path.Combine(parent, safeId);
        Directory.CreateDirectory(staging);
        try
        {
            ReadyBundle.Prepare(Path.Combine(staging, "Originals.ready"), inputs, title);
            WriteDurable(Path.Combine(staging, "Combined.pdf"), result.Document.SourceBytes());
            // For each combined page, the page map records the source page it came from, together
            // with the merge's sources, warnings and combined hash.
            var map = JsonSerializer.SerializeToUtf8Bytes(new
            {
                Version = 1,
                Title = title,
                CombinedSha256 = result.Document.Sha256,
                Sources = result.Sources,
                Pages = result.Pages,
                Warnings = result.Warnings
            }, new JsonSerializerOptions { WriteIndented = true });
            WriteDurable(Path.Combine(staging, "page-map.json"), map);
            WriteDurable(Path.Combine(staging, "READ-ME.txt"), System.Text.Encoding.UTF8.GetBytes(
                "RENRAVIK ASSEMBLY ARCHIVE\r\n\r\n" +
                "Combined.pdf is the exact reviewed reading-order document. " +
                "page-map.json records the original page for every combined page. " +
                "Originals.ready retains each captured original PDF and the ordered manifest " +
                "with checksum-based READY marker.\r\n\r\n" +
                "Keep this entire folder alongside the repeat job. Normal RenraVik packages contain " +
                "the combined source, not all separate originals. The existing individual-PDF " +
                "hot-folder watcher does not consume Originals.ready.\r\n"));
            // The rename comes last, so if any earlier step threw, the final folder name never
            // existed.
            Directory.Move(staging, folder);
            return (folder, Path.Combine(folder, "Combined.pdf"));
        }
        catch (Exception ex)
        {
            // The staging folder is kept on failure, so its path is included in the message.
            throw new LayoutException("The assembly archive could not be completed: " + ex.Message +
                " No job was replaced. An incomplete recovery folder may remain at " + staging +
                ". Choose a writable local folder and try again.");
        }
    }
    /// <summary>
    /// CreateNew throws instead of overwriting an existing file. Flush(true) asks the OS to write
    /// the data through to disk before the stream closes.
    /// </summary>
    private static void WriteDurable(string path, byte[] bytes)
    {
        using var stream = new FileStream(path, FileMode.CreateNew,
            FileAccess.Write, FileShare.None);
        stream.Write(bytes); stream.Flush(true);
    }

    private void OnAdd(object sender, RoutedEventArgs e) => Run(async () =>
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        { Filter = "PDF documents|*.pdf", Multiselect = true, CheckFileExists = true };
        if (dialog.ShowDialog(this).GetValueOrDefault()) await AddFilesAsync(dialog.FileNames);
    });
    private void OnChooseRetainFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        { Title = "Choose where assembly archives are retained" };
        if (dialog.ShowDialog(this).GetValueOrDefault()) retainFolder.Text = dialog.FolderName;
    }
    private void OnCancel(object sender, RoutedEventArgs e) => Close();
    private void OnSelection(object sender, SelectionChangedEventArgs e) => SelectRange();
    private void OnRangeChanged(object sender, TextChangedEventArgs e)
    {
        // Ignored when code set the text, while an action runs, or when no row is selected.
        if (selecting || working || SelectedRow is not { } row) return;
        row.Source = row.Source with { Pages = rangeInput.Text };
        Invalidate();
        UpdateRows(inputList.SelectedIndex);
    }
    private void OnTitleChanged(object sender, TextChangedEventArgs e)
    {
        // Any title edit needs a new preview, because the merge and the sent bundle both use the
        // previewed title.
        if (!working) Invalidate();
    }
    private void OnRetainChanged(object sender, TextChangedEventArgs e)
    {
        // Only the saved archive is dropped: the preview stays valid, and the next Apply archives
        // under the new folder.
        archiveFolder = archivePdf = null;
    }
    private void OnMoveUp(object sender, RoutedEventArgs e) => MoveSelected(-1);
    private void OnMoveDown(object sender, RoutedEventArgs e) => MoveSelected(1);
    private void OnRemove(object sender, RoutedEventArgs e) => RemoveSelected();
    private void OnPreview(object sender, RoutedEventArgs e) => Run(PreviewAsync);
    private void OnApply(object sender, RoutedEventArgs e) => Run(ApplyAsync);
    private void OnReady(object sender, RoutedEventArgs e) => ChooseReadyDestination();
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Keeps the window open until the running action ends.
        if (working) { e.Cancel = true; status.Text = "Wait for the capture, preview or save to finish before closing this window."; }
    }
    private void OnClosed(object? sender, EventArgs e)
    {
        // Marking the window closed, bumping the counters and clearing the preview make any late
        // merge or render discard its result. Clearing rows drops this window's hold on the
        // captured bytes.
        closed = true;
        generation++;
        renderGeneration++;
        prepared = null;
        preparedInputs = null;
        rows.Clear();
        previewImage.Source = null;
    }
    private void RowUp() => MoveSelected(-1);
    private void RowDown() => MoveSelected(1);
}
