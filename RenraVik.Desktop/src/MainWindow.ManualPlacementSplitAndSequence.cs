/*
 * Handles manual page placement, splitting the open PDF into part files, and the sequence dialog.
 * Each manual placement change reads the current settings, builds a changed copy, runs
 * Imposer.Create on it with the open job's pages, then hands it to ApplySettings, sets changeName
 * and calls Schedule. SplitAsync extracts fixed-size page ranges and can impose each one.
 * The sequence dialog comes from BuildSequenceWindow in DialogClosures.cs; an older copy of it
 * stays here under #if false. StepValue, SetStepValue and
 * SequenceStepDescription convert between ToolRequest fields and text.
 */
using System.Globalization;
using System.Text.Json;
using RenraVik.Core;
using RenraVik.Pdf;
using Image = System.Windows.Controls.Image;
using Control = System.Windows.Controls.Control;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ComponentConnector = System.Windows.Markup.IComponentConnector;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using StyleSetter = System.Windows.Setter;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace RenraVik.App;

public partial class MainWindow
{
    /// <summary>
    /// Repeats the manual pattern on the current sheet (sideIndex) over every source page not yet
    /// placed, filling one new sheet per repetition. Any exception, including LayoutException from
    /// the guards, is shown through Error, and settings stay unchanged.
    /// </summary>
    private void ContinueManualClick(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            var job = RequireJob();
            var current = ReadSettings();
            // The template items are only those on the sheet being viewed, but they keep their own
            // order, so pages are assigned in the order the items were placed.
            var source = current.ManualItems.Where(i => i.Sheet == sideIndex).ToArray();
            if (source.Length == 0) throw new LayoutException("Place pages on the current sheet first.");
            // Both counters come from all manual items, not just the template sheet. Placement
            // resumes after the highest page already used, on a sheet after the highest one used.
            // Example: 5 source pages, sheet 0 holds pages 0 and 1, so nextPage is 2 and nextSheet
            // is 1.
            int nextPage = current.ManualItems.Max(i => i.Page) + 1;
            int nextSheet = current.ManualItems.Max(i => i.Sheet) + 1;
            var items = current.ManualItems.ToList();
            // This fails when the highest placed page is already the last source page, even if
            // lower pages were skipped.
            if (nextPage >= job.Pages.Count) throw new LayoutException("All remaining source pages have already been placed.");
            // Continuing the example: sheet 1 gets pages 2 and 3, sheet 2 gets page 4, and the
            // inner break fires. nextSheet becomes 3 and the loop ends. Each copy keeps its
            // template's position, scale and rotation; only Page and Sheet change.
            while (nextPage < job.Pages.Count)
            {
                foreach (var item in source)
                {
                    if (nextPage >= job.Pages.Count) break;
                    items.Add(item with { Page = nextPage++, Sheet = nextSheet });
                }
                nextSheet++;
            }
            var settings = current with { ManualItems = items.ToArray() };
            // The result is not kept. If the plan cannot be built, the exception goes to the
            // catch, so ApplySettings is never reached.
            Imposer.Create(job.Pages, settings);
            ApplySettings(settings);
            changeName = "Continue manual pattern";
            Schedule();
        }
        catch (System.Exception ex) { Error(ex.Message); }
    }

    /// <summary>
    /// Places the page selected in PageList on the given sheet at the top-left margin corner, sized
    /// to fit inside the margins, and makes it the selected item.
    /// </summary>
    private void AddManual(int sheet)
    {
        try
        {
            var job = RequireJob();
            var settings = ReadSettings();
            // With no selection, SelectedIndex is -1, so the first page is used.
            int page = System.Math.Max(0, PageList.SelectedIndex);
            var pageSize = job.Pages[page].Size(settings.Box, 0);
            // The scale is never above 1, so a page is only ever shrunk to fit. Example: a 300 mm
            // printable width against a 210 mm page gives 1.43, and 430 mm against 297 mm gives
            // 1.45, so the scale is 1. A page wider than the printable area gets a ratio below 1.
            double fitScale = System.Math.Min(1, System.Math.Min(
                (settings.SheetWidth - settings.Left - settings.Right) / pageSize.Width,
                (settings.SheetHeight - settings.Top - settings.Bottom) / pageSize.Height));
            var item = new ManualItem(page, sheet, settings.Left, settings.Top, fitScale);
            // Adding any item switches the layout to Manual, even if the settings were in another
            // mode.
            var working = settings with
                {
                    Mode = LayoutMode.Manual,
                    ManualItems = [..settings.ManualItems, item]
                };
            // The layout is checked against the job before it is applied, so an invalid placement
            // leaves the current settings unchanged.
            Imposer.Create(job.Pages, working);
            ApplySettings(working);
            // The new item is last in the array, so its index is Length - 1. The view moves to the
            // sheet it was placed on.
            selectedManual = working.ManualItems.Length - 1;
            sideIndex = sheet;
            changeName = "Add manual item";
            Schedule();
        }
        catch (System.Exception ex) { Error(ex.Message); }
    }

    /// <summary>
    /// Opens a modal dialog to edit the selected manual item's exact numbers.
    /// </summary>
    private void EditManualClick(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            // The selection index refers to extras.ManualItems, so it is checked against that
            // array before it is used.
            if (selectedManual < 0 || selectedManual >= extras.ManualItems.Length)
                throw new LayoutException("Click a placed page, or add one first.");
            var item = extras.ManualItems[selectedManual];
            var w = new System.Windows.Window
            {
                Owner = this,
                Title = "Exact manual placement · top-left coordinates",
                Width = 410,
                Height = 590,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
            };
            var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(22) };
            var fields = new List<TextBox>();
            // Values are shown in user units: page and sheet counted from 1, scale as a
            // percentage. The row order matters, because the Apply handler reads the fields by
            // position 0 to 5.
            foreach (var row in new (string Label, double Value)[]
            {
                ("Source page", item.Page + 1), ("Target sheet", item.Sheet + 1),
                ("X · mm", item.X), ("Y · mm", item.Y), ("Scale · %", item.Scale * 100),
                ("Clockwise rotation · 0 / 90 / 180 / 270", item.Rotation)
            })
            {
                panel.Children.Add(new System.Windows.Controls.TextBlock { Text = row.Label });
                var field = new TextBox
                {
                    Text = row.Value.ToString(CultureInfo.CurrentCulture),
                    Margin = new System.Windows.Thickness(0, 4, 0, 12)
                };
                fields.Add(field);
                panel.Children.Add(field);
            }
            var status = new System.Windows.Controls.TextBlock
            {
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = System.Windows.Media.Brushes.DarkRed
            };
            var apply = new System.Windows.Controls.Button { Content = "Apply placement" };
            // Apply turns user units back into item units: page and sheet minus 1, scale divided
            // by 100. Page is limited to the job's page count, sheet to 1–200 and rotation to
            // 0–270. Any failure is shown in the dialog's status line and the dialog stays open.
            apply.Click += (_, _) =>
            {
                try
                {
                    var edited = new ManualItem(
                        DocumentTools.CheckedInt(Read(fields[0], "page"), 1, RequireJob().Pages.Count, "page") - 1,
                        DocumentTools.CheckedInt(Read(fields[1], "sheet"), 1, 200, "sheet") - 1,
                        Read(fields[2], "X"), Read(fields[3], "Y"),
                        Read(fields[4], "scale") / 100,
                        DocumentTools.CheckedInt(Read(fields[5], "rotation"), 0, 270, "rotation"));
                    // The window closes only after SetManual returns without throwing.
                    SetManual(selectedManual, edited);
                    w.Close();
                }
                catch (System.Exception ex) { status.Text = ex.Message; }
            };
            panel.Children.Add(apply);
            panel.Children.Add(status);
            w.Content = panel;
            w.ShowDialog();
        }
        catch (System.Exception ex) { Error(ex.Message); }
    }

    /// <summary>
    /// Deletes the selected manual item. With no valid selection the click does nothing.
    /// </summary>
    private void RemoveManualClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (selectedManual < 0 || selectedManual >= extras.ManualItems.Length) return;
        // The item is removed by position, so later items shift down by one. That is why the
        // selection is cleared below rather than kept.
        var items = extras.ManualItems.Where((_, i) => i != selectedManual).ToArray();
        var settings = ReadSettings() with
            {
                ManualItems = items,
                Mode = items.Length == 0 ? LayoutMode.CutStack : LayoutMode.Manual
            };
        ApplySettings(settings);
        selectedManual = -1;
        changeName = "Remove manual item";
        Schedule();
    }

    /// <summary>
    /// Splits the open document into files of the given number of pages each, saved in a chosen
    /// folder. With impose set, each part is laid out with the current settings before it is saved.
    /// </summary>
    internal async Task SplitAsync(int pages, bool impose)
    {
        if (ProductContext.IsOffice && impose) throw new LayoutException("Impose split parts in RenraVik. Office saves original document pages.");
        var doc = RequireJob();
        // The return value of CheckedInt is not used here; the call only runs its 1–2000 range
        // check on pages.
        DocumentTools.CheckedInt(pages, 1, 2000, "pages per file");
        var folder = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose folder for new split PDF files"
        };
        // Cancelling the folder dialog ends the split with nothing generated.
        if (folder.ShowDialog(this) != true) return;
        var settings = ReadSettings();
        var generated = new List<(string Path, byte[] Content)>();
        // Example: 10 pages with 4 per file gives the ranges "1..4", "5..8" and "9..10", numbered
        // part 001, 002 and 003 by start / pages + 1. The ranges count from 1 and include both
        // ends.
        for (int start = 0; start < doc.Pages.Count; start += pages)
        {
            // Extraction and imposition run on the thread pool. The loop resumes on the UI thread
            // between parts.
            var part = await Task.Run(() => DocumentTools.Apply(doc,
                new ToolRequest("extract", $"{start + 1}..{System.Math.Min(start + pages, doc.Pages.Count)}")));
            var bytes = impose
                ? await Task.Run(() =>
                {
                    // SelectedPage is reset to 0 because each part's page list starts again from
                    // the first page of that part.
                    var plan = Imposer.Create(part.Pages, settings with { SelectedPage = 0 });
                    return part.Export(plan);
                })
                : part.SourceBytes();
            // The output name is the source file name, the three-digit part number and six hex
            // characters from a new GUID. Example: brochure-part-002-3fa9c1.pdf.
            string output = Path.Combine(folder.FolderName,
                Path.GetFileNameWithoutExtension(doc.SourcePath) + $"-part-{start / pages + 1:000}-" +
                Guid.NewGuid().ToString("N")[..6] + ".pdf");
            ProtectSource(output);
            generated.Add((output, bytes));
        }
        // Nothing is written until every part has been built. An exception during extraction or
        // imposition leaves the folder unchanged.
        foreach (var file in generated) doc.SaveNew(file.Path, file.Content);
        StatusText.Text = $"Saved {generated.Count} split PDFs in {folder.FolderName}.";
    }

    /// <summary>
    /// RequireJob runs first, so without an open job the error is shown and the dialog is never
    /// built.
    /// </summary>
    private void SequenceWindow()
    {
        try { RequireJob(); BuildSequenceWindow().ShowDialog(); }
        catch (System.Exception ex) { Error(ex.Message); }
    }
#if false // A repeat of the sequence dialog from another revision (its engine - CommandObserver, JobInspector,
          // SequencePackage, EnvelopePdf, BatchOutputs... - stands nowhere). The built copy is SequenceEditor
          // (MainWindow.Workspace.cs, MainWindow.SequenceActionsAndCheckHelpers.cs, DialogClosures.cs) over RecipeFiles/ProductRecipes,
          // which offers the same jobs: capture, import, from imposed PDF, save, play, batch, step editing, layout.
    /// <summary>
    /// Builds the sequence dialog. Its local functions and button handlers share the draft, layout,
    /// list and status variables through closures.
    /// </summary>
    private System.Windows.Window BuildSequenceWindow()
        {
            var window = new System.Windows.Window
            {
                Owner = this,
                Title = "Sequences · record, edit, replay and batch",
                Width = 1060,
                Height = 780,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 246, 248))
            };
            // Header is docked at the top and the step buttons at the bottom. The grid is added
            // last, so it fills the remaining space.
            var root = new System.Windows.Controls.DockPanel
                {
                    Margin = new System.Windows.Thickness(22), Background = window.Background
                };
            var header = new System.Windows.Controls.StackPanel();
            System.Windows.Controls.DockPanel.SetDock(header, System.Windows.Controls.Dock.Top);
            root.Children.Add(header);
            header.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "Reusable sequences",
                    FontSize = 26,
                    FontWeight = System.Windows.FontWeights.SemiBold
                });
            header.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = ProductContext.IsOffice
                    ? "Choose document commands, put them in order, then replay them on another PDF. Office saves pages in reading order; press layouts are retained for handoff."
                    : "Choose commands, put them in order, then replay them on another PDF. Your final sheet layout is saved with the sequence.",
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new System.Windows.Thickness(0, 8, 0, 16)
                });
            var top = new System.Windows.Controls.WrapPanel();
            var name = new TextBox { Text = "My sequence", Width = 300 };
            var minimum = new TextBox { Text = "1", Width = 65 };
            var maximum = new TextBox { Text = "2000", Width = 65 };
            top.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Name",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 8, 0)
            });
            top.Children.Add(name);
            top.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Input pages: from",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(18, 0, 8, 0)
            });
            top.Children.Add(minimum);
            top.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "to",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(8, 0, 8, 0)
            });
            top.Children.Add(maximum);
            header.Children.Add(top);
            var actions = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 12, 0, 10) };
            header.Children.Add(actions);
            var status = new System.Windows.Controls.TextBlock
            {
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 0, 0, 12)
            };
            header.Children.Add(status);

            // Steps of kind "sheet-edits-v1" are left out of the editable list. layout starts from
            // the window's current settings.
            var draft = commands.Where(c => c.Kind != "sheet-edits-v1").ToList();
            var layout = ReadSettings();
            var list = new System.Windows.Controls.ListBox { MinHeight = 180, BorderBrush = System.Windows.Media.Brushes.LightSlateGray };
            var detail = new System.Windows.Controls.TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(18), FontSize = 14 };
            var layoutInfo = new System.Windows.Controls.TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(18), Foreground = System.Windows.Media.Brushes.DarkSlateGray };
            var stepActions = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 12, 0, 0) };
            System.Windows.Controls.DockPanel.SetDock(stepActions, System.Windows.Controls.Dock.Bottom);
            root.Children.Add(stepActions);
            // && binds tighter than ||. The list holds the five named field-less tools plus every
            // tool that has fields, except sample and split.
            var add = new System.Windows.Controls.ComboBox
            {
                Width = 230,
                ItemsSource = ToolCatalog.Available.Where(t =>
                 t.Id is "reverse" or "evenodd" or "join" or "stripinfo" or "unimpose"
                 || t.Fields.Length > 0 && t.Id is not ("sample" or "split")).ToArray(),
                DisplayMemberPath = "Title",
                SelectedIndex = 0
            };
            stepActions.Children.Add(add);
            var grid = new System.Windows.Controls.Grid();
            // The step list takes three fifths of the width and the detail panel two fifths.
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(3, System.Windows.GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(2, System.Windows.GridUnitType.Star) });
            grid.Children.Add(list);
            var panel = new System.Windows.Controls.StackPanel();
            panel.Children.Add(detail);
            panel.Children.Add(layoutInfo);
            System.Windows.Controls.Grid.SetColumn(panel, 1);
            grid.Children.Add(new System.Windows.Controls.Border
                {
                    Child = panel, Background = System.Windows.Media.Brushes.White,
                    Margin = new System.Windows.Thickness(12, 0, 0, 0)
                });
            // The Border holding detail and layoutInfo is placed in the second column.
            System.Windows.Controls.Grid.SetColumn(grid.Children[^1], 1);
            root.Children.Add(grid);

            // Shows the selected step's full description. It enables the edit, move and remove
            // buttons only while a step is selected.
            void UpdateDetail()
            {
                int index = list.SelectedIndex;
                detail.Text = index < 0 || index >= draft.Count ? "" : SequenceStepDescription(draft[index]);
                foreach (var w in stepActions.Children.OfType<System.Windows.Controls.Button>())
                {
                    // The buttons are found by their label text, so these strings must match the
                    // labels passed to Action below.
                    if (w.Content is string label && (label == "Edit…" || label == "↑" || label == "↓" || label == "Remove step"))
                        w.IsEnabled = index >= 0;
                }
            }

            // Recomputes the layout from the draft steps and the window's current settings. A
            // LayoutException is shown as a note instead of an error, because the layout is
            // checked again when the sequence is recorded or played.
            void RebuildLayout()
            {
                try
                {
                    layout = ProductContext.SequenceLayout(draft, ReadSettings());
                    layoutInfo.Text = ProductContext.LayoutSummary(layout);
                }
                catch (RenraVik.Core.LayoutException)
                {
                    layoutInfo.Text = "The current attachment and pages will be checked when this sequence is recorded or played.";
                }
            }

            // Rebuilds the list from draft and restores the selection when the index is in range.
            // -1 or an index past the end leaves nothing selected.
            void Refresh(int selected)
            {
                list.Items.Clear();
                // Each entry is its position counted from 1, followed by the first line of the
                // step's description.
                foreach (var step in draft.Select((c, i) => $"{i + 1}. {SequenceStepDescription(c).Split('\n')[0]}"))
                    list.Items.Add(step);
                if (selected >= 0 && selected < list.Items.Count) list.SelectedIndex = selected;
                UpdateDetail();
                RebuildLayout();
            }
            list.SelectionChanged += (_, _) => UpdateDetail();

            // Adds a button that awaits the given action. Any exception is shown in the dialog's
            // status line instead of escaping the click handler.
            void Action(System.Windows.Controls.Panel target, string label, Func<System.Threading.Tasks.Task> action)
            {
                var button = new Button { Content = label, Margin = new System.Windows.Thickness(0, 0, 9, 0) };
                button.Click += async (_, _) =>
                {
                    try { await action(); } catch (System.Exception ex) { status.Text = ex.Message; }
                };
                target.Children.Add(button);
            }

            // Records a new sequence on a working copy of the job's pages. An existing handoff
            // attachment blocks this.
            Action(actions, "Record new", async () =>
            {
                var job = RequireJob();
                if (!string.IsNullOrWhiteSpace(extras.HandoffAttachment))
                    throw new RenraVik.Core.LayoutException("Remove the handoff attachment before recording a different sequence. The current attachment is already preserved in the handoff package.");
                // The working collection is filled with one captured item per page (numbered from
                // 1), so the recording can act on these copies.
                System.Collections.ObjectModel.ObservableCollection<PageItem> working = [];
                for (int i = 0; i < job.Pages.Count; i++) working.Add(ToPageItem(job.Pages[i]));
                var observer = new CommandObserver(working);
                // Outside Office the observer starts from the dialog's current layout.
                var recording = ProductContext.IsOffice
                    ? observer.Start()
                    : observer.Start(LayoutSettingsView.ReadFrom(layout));
                var recorded = await DocumentTools.ApplyAsync(
                    job with { Pages = working },
                    recording
                );
                // Office always proposes a Leaflet layout. Otherwise the proposal is the draft
                // layout the run produced, or the dialog's layout when it produced none, with its
                // sequence edits cleared.
                var proposal = ProductContext.IsOffice
                    ? new LayoutSettings { Mode = LayoutMode.Leaflet }
                    : ProductContext.ClearSequenceEdits(recorded.DraftLayout ?? layout);
                // commands keeps the final layout record. draft drops records of the sequence edit
                // kind, so only real steps are listed.
                commands = observer.WithFinalLayout(proposal);
                draft = commands.Where(c => c.Kind != RecipeFiles.SheetEditsGuardKind).ToList();
                Refresh(draft.Count - 1);
                status.Text = ProductContext.IsOffice
                    ? "Commands recorded. Office will keep its current page order when playing this saved sequence."
                    : "New RecordComplete commands are ready. The latest work area and imposition have been captured.";
                JobInspector.Refresh();
            });
            // Replaces the sequence with a draft made from the open job and the dialog's layout.
            Action(actions, "Capture current job", async () =>
            {
                var job = RequireJob();
                if (!string.IsNullOrWhiteSpace(extras.HandoffAttachment))
                    throw new RenraVik.Core.LayoutException("Remove the handoff attachment before capturing another project. The current attachment is already preserved in the handoff package.");
                draft = ProductContext.CommandDraft(job, layout, []).ToList();
                commands = draft.ToArray();
                Refresh(draft.Count - 1);
                status.Text = ProductContext.IsOffice ? "Current document captured." : "Captured current draft and layout.";
                JobInspector.Refresh();
            });
            // Loads a sequence from a project package or, for other file types, a JSON array of
            // ToolRequest.
            Action(actions, "Import…", async () =>
            {
                var picker = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = ProductContext.IsOffice ? "RenraVik Office project (*.pso)|*.pso" : "RenraVik project (*.pressprj)|*.pressprj|JSON (*.json)|*.json"
                };
                if (picker.ShowDialog(this) != true) return;
                if (picker.FileName.EndsWith(".pressprj", StringComparison.OrdinalIgnoreCase))
                {
                    // The project is checked against a newly opened copy of the current source
                    // file, not the job held in memory.
                    if (!ProductContext.TryLoadProject(File.ReadAllBytes(picker.FileName), PdfJob.Open(RequireJob().SourcePath), out var updated, out var importedLayout))
                        throw new RenraVik.Core.LayoutException("Project sequence input must match the open document.");
                    commands = updated; layout = ProductContext.SequenceLayout(updated, importedLayout); draft = updated.Where(c => c.Kind != "sheet-edits-v1").ToList();
                }
                else
                {
                    // Comments and trailing commas are accepted. A JSON null makes Deserialize
                    // return null, which is reported as the wrong kind of file.
                    var imported = JsonSerializer.Deserialize<ToolRequest[]>(File.ReadAllBytes(picker.FileName), new JsonSerializerOptions
                    {
                        AllowTrailingCommas = true, ReadCommentHandling = JsonCommentHandling.Skip, MaxDepth = 12
                    }) ??
                                  throw new RenraVik.Core.LayoutException("Choose a RenraVik sequence file.");
                    // Example: an empty array or one with 101 commands is rejected before any
                    // layout is built.
                    if (imported.Length == 0 || imported.Length > 100) throw new RenraVik.Core.LayoutException("Sequences must contain 1–100 commands.");
                    // When the last "sheet-edits-v1" record holds a non-empty JSON array of manual
                    // items, those items become a Manual layout over the current settings.
                    // Otherwise the layout is derived from the imported steps.
                    if ((imported.LastOrDefault(c => c.Kind == "sheet-edits-v1") is { Text: { Length: > 0 } editText }
                         && JsonSerializer.Deserialize<ManualItem[]>(editText) is { Length: > 0 } importedItems))
                        layout = ReadSettings() with { Mode = LayoutMode.Manual, ManualItems = importedItems };
                    else
                        layout = ProductContext.SequenceLayout(imported, ReadSettings());
                    // The chosen layout is written back into the saved command list, while draft
                    // keeps only the steps.
                    commands = ProductContext.WithEditedLayout(imported, layout);
                    draft = imported.Where(c => c.Kind != "sheet-edits-v1").ToList();
                }
                // The first imported step is selected.
                Refresh(0); status.Text = "Sequence imported."; JobInspector.Refresh();
            });
            // Only outside Office: rebuilds steps from an imposed PDF, a project package, or a
            // JSON sequence, all matched to the open job.
            if (!ProductContext.IsOffice)
            Action(actions, "From imposed PDF…", async () =>
            {
                var job = RequireJob();
                var picker = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "PDF (*.pdf)|*.pdf|RenraVik project (*.pressprj)|*.pressprj|JSON (*.json)|*.json"
                };
                if (picker.ShowDialog(this) != true) return;
                if (picker.FileName.EndsWith(".pressprj", StringComparison.OrdinalIgnoreCase))
                {
                    if (!ProductContext.TryLoadProject(File.ReadAllBytes(picker.FileName), job, out var projected, out var projectedLayout))
                        throw new RenraVik.Core.LayoutException("Project sequence input must match the open document.");
                    commands = projected;
                    layout = ProductContext.SequenceLayout(projected, projectedLayout);
                    draft = projected.Where(c => c.Kind != "sheet-edits-v1").ToList();
                    Refresh(0);
                    status.Text = "Project sequence imported.";
                }
                else if (picker.FileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    status.Text = "Reading imposed PDF...";
                    // The PDF is read asynchronously with the current document settings. Its steps
                    // are projected onto the dialog's layout.
                    var loaded = await Task.Run(() => PdfJob.Open(picker.FileName));
                    var projected = ImposedCommands.ForInput(layout, loaded);
                    commands = projected;
                    layout = ProductContext.SequenceLayout(projected, layout);
                    draft = projected.Where(c => c.Kind != "sheet-edits-v1").ToList();
                    Refresh(0);
                    status.Text = "Imposed PDF converted to reusable steps.";
                }
                else
                {
                    var imported = JsonSerializer.Deserialize<ToolRequest[]>(await File.ReadAllBytesAsync(picker.FileName), new JsonSerializerOptions
                    {
                        AllowTrailingCommas = true, ReadCommentHandling = JsonCommentHandling.Skip, MaxDepth = 12
                    }) ??
                                  throw new RenraVik.Core.LayoutException("Choose a RenraVik sequence file.");
                    // Only the first command's File and Option values are used. Option is parsed
                    // with the invariant culture, and a non-numeric value throws a FormatException
                    // that is shown in the status line.
                    var options = new ImportedCommandOptions(StepValue(imported[0], "File"), int.Parse(
                        StepValue(imported[0], "Option"), CultureInfo.InvariantCulture));
                    var projected = ImposedCommands.ForInput(options, job);
                    commands = projected; layout = ProductContext.SequenceLayout(projected, layout); draft = projected.Where(c => c.Kind != "sheet-edits-v1").ToList();
                    Refresh(0); status.Text = "Saved sequence updated for the current source pages.";
                }
                JobInspector.Refresh();
            });
            // Saves the draft under the dialog's name, with the extension chosen by product mode.
            Action(actions, "Save sequence…", async () =>
            {
                var picker = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = name.Text.Trim() + (ProductContext.IsOffice ? ".pso" : ".pressprj"),
                    Filter = ProductContext.IsOffice ? "RenraVik Office project (*.pso)|*.pso" : "RenraVik project (*.pressprj)|*.pressprj"
                };
                if (picker.ShowDialog(this) != true) return;
                var project = RequireJob();
                // ProtectSource refuses the job's source paths before anything is built.
                ProtectSource(picker.FileName);
                // Inspect mode is checked first, so it saves job history even when running as
                // Office.
                var save = ProductContext.IsInspectMode
                    ? CommandPackage.WithJobHistory(JobInspector.History, project, draft, layout)
                    : ProductContext.IsOffice
                    ? OfficeProjectPackage.Create(name.Text, project, draft)
                    : SequencePackage.Create(name.Text, project, draft, imposedFallback: true, LayoutSettingsView.ReadFrom(layout));
                var archive = ProductContext.IsOffice ? await SequencePackage.CreateArchiveAsync(save) : SequencePackage.CreateArchive(save);
                // The archive bytes are written in a single WriteAtomically call.
                CommercialResponseSecurity.WriteAtomically(picker.FileName, archive);
                status.Text = ProductContext.IsInspectMode ? "Job history saved." : ProductContext.IsOffice
                    ? "Project package saved with replay layout."
                    : "Project package saved. Replay checks source fingerprint and page order.";
            });
            // Replays through JobInspector and replaces the draft with the returned commands,
            // minus layout records.
            Action(actions, "Play", async () =>
            {
                var updated = await JobInspector.PlayOnFirstSourceAsync();
                draft = updated.Where(c => c.Kind != "sheet-edits-v1").ToList(); Refresh(draft.Count - 1); status.Text = "Replayed on first source."; JobInspector.Refresh();
            });
            // Runs the draft over up to 250 chosen files, then hands the files and any prepared
            // package to JobInspector.BatchAsync.
            Action(actions, "Batch PDFs…", async () =>
            {
                var picker = new Microsoft.Win32.OpenFileDialog
                {
                    Multiselect = true,
                    Filter = ProductContext.IsOffice ? "Office documents (*.docx;*.doc;*.rtf;*.html)|*.docx;*.doc;*.rtf;*.html|Word documents (*.docx)|*.docx|PDF (*.pdf)|*.pdf" : "PDF (*.pdf)|*.pdf"
                };
                if (picker.ShowDialog(this) != true) return;
                if (picker.FileNames.Length > 250) throw new RenraVik.Core.LayoutException("Choose 250 files or fewer.");
                var defaults = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = ProductContext.IsOffice ? "RenraVik PDFs" : "complete source folder",
                    Filter = ProductContext.IsOffice ? "PDF files (*.pdf)|*.pdf" : "RenraVik batch package (*.psbatch)|*.psbatch|Folder placeholder (*.none)|*.none"
                };
                if (defaults.ShowDialog(this) != true) return;
                // In Office mode batch stays empty, and all processing is left to BatchAsync.
                byte[] batch = [];
                if (!ProductContext.IsOffice)
                {
                    // ToArray runs inside Task.Run, so every file is opened, processed and packed
                    // off the UI thread. The first exception stops the whole batch.
                    var processed = await Task.Run(() => picker.FileNames.Select(f =>
                    {
                        // Example: 128 × 1024 × 1024 is 134,217,728 bytes, and a larger file is
                        // rejected by name.
                        if (new FileInfo(f).Length > 128 * 1024 * 1024) throw new RenraVik.Core.LayoutException($"{Path.GetFileName(f)} is too large to process as one input.");
                        var source = PdfJob.Open(f);
                        var result = draft.Aggregate(source, DocumentTools.Apply);
                        // The layout is rebuilt for each result's pages, starting from the first
                        // page.
                        var plan = Imposer.Create(result.Pages, layout with { SelectedPage = 0 });
                        // Each envelope holds the original bytes, the imposed export and a command
                        // package that records the plan's capacity.
                        return (result, EnvelopePdf.Pack(
                            source.SourceBytes(),
                            result.Export(plan),
                            ImposedCommandPackage.Create(source, draft, result.SourceBytes(), layout, plan.Capacity)));
                    }).ToArray());
                    // Outputs are keyed by source base name plus "-processed.pdf". A later input
                    // with the same base name replaces the earlier entry.
                    var files = new Dictionary<string, byte[]>();
                    foreach (var (result, bytes) in processed)
                    {
                        string processedName = Path.GetFileNameWithoutExtension(result.SourceName) + "-processed.pdf";
                        files[processedName] = bytes;
                    }
                    // Every output is validated before ProtectSource and before the batch package
                    // is built.
                    foreach (var file in files) PdfJob.FromBytes(file.Value, file.Key);
                    ProtectSource(defaults.FileName);
                    batch = await Task.Run(() => BatchOutputs.Create(files));
                }
                string report = await JobInspector.BatchAsync(picker.FileNames, draft,
                        LayoutSettingsView.ReadFrom(layout), batch);
                // The status shows only the first line of the report. The message box shows all of
                // it.
                status.Text = report.Split('\n')[0];
                MessageBox.Show(report, "Batch processing");
            });
            // Opens the selected tool's options dialog with default values and appends the step
            // only when the dialog returns true.
            Action(stepActions, "Add step…", async () =>
            {
                var spec = (ToolSpec)add.SelectedItem;
                var request = DocumentToolWindows.Defaults(spec, out var controls, null, ReadSettings(), this, []);
                if (DocumentToolWindows.Options(this, spec, RequireJob(),
                        ref request, controls, JobInspector.History))
                {
                    draft.Add(request);
                    Refresh(draft.Count - 1);
                    status.Text = "Step added. Use Play or Batch when ready.";
                }
            });
            Action(stepActions, "Edit…", async () =>
            {
                int index = list.SelectedIndex;
                if (index < 0) return;
                // A step kind missing from the catalog is edited with the fit-canvas tool's
                // dialog.
                var spec = ToolCatalog.All.FirstOrDefault(t => t.Id == draft[index].Kind) ?? ToolCatalog.All.First(t => t.Id == "resize");
                var controls = new Dictionary<string, TextBox>();
                var request = draft[index];
                // A tool without fields skips the dialog and keeps its request as it is.
                if (spec.Fields.Length == 0 || DocumentToolWindows.Options(this, spec, RequireJob(), ref request, controls, JobInspector.History))
                {
                    int at = System.Array.IndexOf(commands, draft[index]);
                    draft[index] = request;
                    if (at >= 0) commands[at] = request;
                    Refresh(index);
                }
            });
            Action(stepActions, "↑", async () =>
            {
                int index = list.SelectedIndex;
                // Swaps with the step above and keeps the moved step selected. The first step
                // cannot move up.
                if (index > 0) { (draft[index - 1], draft[index]) = (draft[index], draft[index - 1]); Refresh(index - 1); }
            });
            Action(stepActions, "↓", async () =>
            {
                int index = list.SelectedIndex;
                // Swaps with the step below. The last step cannot move down.
                if (index >= 0 && index < draft.Count - 1) { (draft[index + 1], draft[index]) = (draft[index], draft[index + 1]); Refresh(index + 1); }
            });
            Action(stepActions, "Remove step", async () =>
            {
                int index = list.SelectedIndex;
                // After removal the same index stays selected, or the new last step. If the list
                // becomes empty, Min gives -1 and nothing is selected.
                if (index >= 0) { draft.RemoveAt(index); Refresh(System.Math.Min(index, draft.Count - 1)); }
            });
            // Replaces the sequence's layout with the window's current settings and refreshes the
            // summary.
            if (!ProductContext.IsOffice)
                Action(stepActions, "Use current layout", async () => { layout = ReadSettings(); RebuildLayout(); status.Text = "Current layout will be saved with this sequence."; });
            // Fills the list once before the window is shown, with no step selected.
            Refresh(-1);
            window.Content = root;
            return window;
        }
#endif
    /// <summary>
    /// Reads a ToolRequest field as text by key. A through D use the invariant culture, and an
    /// unknown key gives an empty string.
    /// </summary>
    private static string StepValue(ToolRequest r, string key) => key switch
    {
        "Range" => r.Range,
        "A" => r.A.ToString(System.Globalization.CultureInfo.InvariantCulture),
        "B" => r.B.ToString(System.Globalization.CultureInfo.InvariantCulture),
        "C" => r.C.ToString(System.Globalization.CultureInfo.InvariantCulture),
        "D" => r.D.ToString(System.Globalization.CultureInfo.InvariantCulture),
        "Text" => r.Text,
        "File" => r.File,
        "Option" => r.Option.ToString(),
        _ => ""
    };
    /// <summary>
    /// Builds the text for the step detail panel. Its first line also labels the step in the list.
    /// </summary>
    private static string SequenceStepDescription(ToolRequest request)
    {
        // Drawing and standardising steps use their own geometry description.
        if (request.Kind is "draw-page" or "standardise") return GeometryStepDescription(request);
        var tool = ToolCatalog.All.FirstOrDefault(t => t.Id == request.Kind);
        // For an unknown kind, tool is null, so the diagram adds nothing, the summary falls back
        // to the command type, and the field list is empty.
        string text = tool?.Diagram + "\n\n" +
            (tool?.Summary ?? CommandRecordViews.Text(request.Kind, "Command type")) +
            "\n\n" + string.Join("\n", tool?.Fields.Select(f =>
                f.Label + ": " + CommandRecordViews.Text(StepValue(request, f.Key), f.Label)) ?? []);
        // Example: a Text of 5,000 UTF-8 bytes is over 4,096, so the recorded text and the size
        // note are added.
        if (System.Text.Encoding.UTF8.GetByteCount(request.Text) > 4096)
            text += "\n\n" + CommandRecordViews.Text(request.Text, "Recorded text") +
                    "\nLarge captured records can be preserved in saved jobs or complete packages. Sequence files are limited to 8 MiB and 100 steps.";
        return text;
    }

    /// <summary>
    /// Returns a copy of the request with one field set from text. An unknown key returns it
    /// unchanged.
    /// </summary>
    private static ToolRequest SetStepValue(ToolRequest r, string key, string value)
    {
        // The current culture is tried first, then the invariant one. Under a German culture "1,5"
        // parses as 1.5, and "1.5" fails there but parses as 1.5 through the invariant culture.
        double Number()
        {
            return double.TryParse(value, System.Globalization.NumberStyles.Float, CultureInfo.CurrentCulture, out double parsed) ||
                   double.TryParse(value, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
                ? parsed : throw new LayoutException("Enter a number for " + key);
        }
        // Option is parsed as a number, then passed through CheckedInt with the range 0–10000.
        return key switch
        {
            "Range" => r with { Range = value },
            "A" => r with { A = Number() },
            "B" => r with { B = Number() },
            "C" => r with { C = Number() },
            "D" => r with { D = Number() },
            "Text" => r with { Text = value },
            "File" => r with { File = value },
            "Option" => r with { Option = DocumentTools.CheckedInt(Number(), 0, 10000, "option") },
            _ => r
        };
    }
}
