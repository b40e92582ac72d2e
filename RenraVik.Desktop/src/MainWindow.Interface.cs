/*
 * Runs a scripted self-check against the live main window and stops at the first failing check. It
 * generates a four-page sample PDF, names pages through the same path the UI uses, and checks undo
 * and redo, the page tools, saving and reopening, preference validation, workspace files, factory
 * reset, the context menu, favourites and the settings window. Each check feeds the local Log
 * function, which throws on failure, so the JSON report is written only when every check passed.
 * The steps share window state (current job, history, preferences, favourites) and depend on each
 * other's results, so their order matters. Preferences and favourites are restored at the end, but
 * the loaded job is not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Security;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;
using DesktopInterchange;
using RenraVik.Control;
using RenraVik.Core;
using RenraVik.Intake;
using RenraVik.Pdf;
using RenraVik.WindowsDelivery;

namespace RenraVik.App;

public partial class MainWindow
{
    /// <summary>
    /// The output folder receives generated PDFs, a saved job, preference and workspace files,
    /// screenshots and the final report. A failed check surfaces as an InvalidOperationException
    /// from this task.
    /// </summary>
    internal async Task VerifyPersonalisationAsync(string output)
    {
        Directory.CreateDirectory(output);
        var checks = new List<string>();
        // These snapshots are put back near the end; ToArray copies the list, so later
        // ToggleFavourite calls don't change the saved favourites.
        var prefs = programPreferences;
        var favouriteIds = favourites.ToArray();

        var input = Path.Combine(output, "names-source.pdf");
        // The page checks below assume exactly four pages, which comes from the first argument of
        // Sample.
        File.WriteAllBytes(input, DocumentTools.Sample(4, 100, 150, input).SourceBytes());
        await LoadPdfAsync(input);
        var original = RequireJob();
        Log(PageNames.Read(original).All(string.IsNullOrEmpty), "Unlabelled input has empty editable names");
        PageList.SelectedIndex = 0;
        // The undo count is captured before naming so the later check can require exactly one new
        // step.
        int undo = history.UndoCount;
        // The first page is rendered before naming so its pixels can be compared byte for byte
        // after naming.
        var originalBitmap = await ToolBitmapAsync(original, 0, 750u);
        await ApplyPageNameAsync("Front cover");
        var named = RequireJob();
        Log(PageNames.Read(named)[0] == "Front cover", "Context naming writes a real PDF page label");
        Log(history.UndoCount == undo + 1, "Page naming creates one Undo step");
        Log(((PageItem)PageList.Items[0]!).Title.Contains("Front cover"), "Page name appears in source thumbnails");
        var namedBitmap = await ToolBitmapAsync(named, 0, 750u);
        // The buffers are sized at four bytes per pixel, and the matching stride of width * 4 is
        // passed to CopyPixels.
        var before = new byte[originalBitmap.PixelHeight * originalBitmap.PixelWidth * 4];
        var after = new byte[namedBitmap.PixelHeight * namedBitmap.PixelWidth * 4];
        originalBitmap.CopyPixels(before, originalBitmap.PixelWidth * 4, 0);
        namedBitmap.CopyPixels(after, namedBitmap.PixelWidth * 4, 0);
        Log(before.SequenceEqual(after), "Naming leaves rendered artwork byte-identical");

        // Comparing Sha256 checks that the whole file is identical, not just the labels.
        await RestoreAsync(history.Undo(committed!));
        Log(RequireJob().Sha256 == original.Sha256, "Undo restores the original PDF exactly");
        await RestoreAsync(history.Redo(committed!));
        Log(RequireJob().Sha256 == named.Sha256, "Redo restores the named PDF exactly");

        // Indexes 1 and 3 select pages 2 and 4. The expected result ["Front
        // cover","Notes","","Notes"] shows that page 1 keeps its name and page 3 stays blank.
        PageList.UnselectAll();
        PageList.SelectedItems.Add(PageList.Items[1]!);
        PageList.SelectedItems.Add(PageList.Items[3]!);
        await ApplyPageNameAsync("Notes");
        Log(PageNames.Read(RequireJob()).SequenceEqual(["Front cover", "Notes", "", "Notes"]), "A common name applies only to multiple selected pages");

        // namedJob is the shared input for each tool check below; every Apply starts from it, not
        // from the previous result.
        var namedJob = RequireJob();
        var reversed = DocumentTools.Apply(namedJob, new ToolRequest("reverse", "all", 0, 0, 0, 0, "", "", 0));
        Log(PageNames.Read(reversed).SequenceEqual(["Notes", "", "Notes", "Front cover"]), "Names follow reversed pages");
        // Trace of "4,1,blank,2,3": page 4 "Notes", page 1 "Front cover", a blank "", page 2
        // "Notes", page 3 "", which gives five pages.
        var shuffled = DocumentTools.Apply(namedJob, new ToolRequest("shuffle", "all", 0, 0, 0, 0, "4,1,blank,2,3", "", 0));
        Log(PageNames.Read(shuffled).SequenceEqual(["Notes", "Front cover", "", "Notes", ""]), "Reordering and blank insertion keep labels with their pages");
        // Page numbers in the range are 1-based: deleting "1" drops "Front cover" and leaves
        // ["Notes","","Notes"].
        var deleted = DocumentTools.Apply(namedJob, new ToolRequest("delete", "1", 0, 0, 0, 0, "", "", 0));
        Log(PageNames.Read(deleted).SequenceEqual(["Notes", "", "Notes"]), "Deleting a page removes its corresponding name");
        var copied = DocumentTools.Apply(namedJob, new ToolRequest("extract", "1,4", 0, 0, 0, 0, "", "", 0));
        Log(PageNames.Read(copied).SequenceEqual(["Front cover", "Notes"]), "Copied page subset retains names");
        var clipboardPath = Path.Combine(output, "named-clipboard.pdf");
        File.WriteAllBytes(clipboardPath, copied.SourceBytes());
        // The extracted two-page file is inserted into the unnamed original. The expected list
        // puts the two named pages third and fourth, and the other four pages stay blank.
        var pastedUnnamed = DocumentTools.Apply(original, new ToolRequest("insert", "all", 2, 0, 0, 0, "", clipboardPath, 0));
        Log(PageNames.Read(pastedUnnamed).SequenceEqual(["", "", "Front cover", "Notes", "", ""]), "Pasting named pages into an unnamed PDF preserves their names");
        // This check only counts two "Front cover" pages; it does not check where the copy lands.
        var duplicated = DocumentTools.Apply(namedJob, new ToolRequest("duplicate", "1", 2, 0, 0, 0, "", "", 0));
        Log(PageNames.Read(duplicated).Count(n => n == "Front cover") == 2, "Duplicated page retains its name");
        var rotated = DocumentTools.Apply(namedJob, new ToolRequest("rotate", "1", 90, 0, 0, 0, "", "", 0));
        Log(PageNames.Read(rotated).SequenceEqual(PageNames.Read(namedJob)), "Rotation retains all page names");
        // In a PDF page-label number tree, the /Nums array alternates start index and label
        // dictionary, so element 1 is the first range's label dictionary. Giving it the /D
        // numbering style makes a label tree that PageNames.Read must refuse instead of silently
        // dropping the numbering.
        var labelledBytes = named.SourceBytes();
        using (var ms = new MemoryStream(labelledBytes))
        using (var doc = PdfSharp.Pdf.IO.PdfReader.Open(ms, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify))
        {
            var labels = doc.Internals.Catalog.Elements.GetDictionary("/PageLabels")!;
            var second = labels.Elements.GetArray("/Nums")!.Elements.GetDictionary(1)!;
            second.Elements.SetName("/S", "/D");
            using var saved = new MemoryStream();
            doc.Save(saved, false);
            var styled = PdfJob.FromBytes(saved.ToArray(), "styled.pdf");
            Rejects(() => PageNames.Read(styled), "Quick naming holds styled label trees instead of discarding numbering");
        }
        File.WriteAllBytes(Path.Combine(output, "named.pdf"), namedJob.SourceBytes());
        File.WriteAllBytes(Path.Combine(output, "reversed.pdf"), reversed.SourceBytes());
        File.WriteAllBytes(Path.Combine(output, "pasted.pdf"), pastedUnnamed.SourceBytes());
        var savedPath = Path.Combine(output, "named.renravikjob");
        // The job reopened through SavedJob.Open exposes the PDF as Item1, and its names must
        // equal namedJob's.
        SavedJob.Save(savedPath, namedJob, ReadSettings(), commands!, jobTimeline, true);
        Log(PageNames.Read(SavedJob.Open(savedPath, true).Item1).SequenceEqual(PageNames.Read(namedJob)), "Saved job reopens with all names");

        PageList.SelectedIndex = 0;
        // An empty name clears the label on the selected first page.
        await ApplyPageNameAsync("");
        Log(PageNames.Read(RequireJob())[0] == "", "Clear name removes the selected label");

        // This minimal JSON has only Level and Favourites. Validation must fill in the defaults,
        // nine page-name presets and a 35-second recovery interval, while keeping the favourite.
        var loadedOld = ValidatePreferences(JsonSerializer.Deserialize<Preferences>("{\"Level\":1,\"Favourites\":[\"reverse\"]}"), true);
        Log(loadedOld.Level == 1 && loadedOld.PageNames.Length == 9 && loadedOld.RecoverySeconds == 35, "Older preference files receive new defaults without losing favourites");
        // With the second argument false, a missing output folder must not throw or drop the
        // favourites.
        var unavailable = ValidatePreferences(loadedOld with { OutputFolder = Path.Combine(output, "unavailable-folder") }, false);
        Log(unavailable.Favourites.SequenceEqual(loadedOld.Favourites), "Unavailable output folder on startup does not discard other preferences");
        // " notes " differs from "Notes" only by spaces and case, yet it must still count as a
        // duplicate.
        Rejects(() => ValidatePreferences(new Preferences(0, true, null, 1, 72, 30, null, null,
            [new PageNamePreset("Notes", "General", true), new PageNamePreset(" notes ", "General", true)], true, 240, 306, 118, 0, "Layout", true, "", "-PRINTER", 35, null, false, ""), true),
            "Duplicate preset names rejected");
        Rejects(() => ValidatePreferences(new Preferences(0, true, null, 1, 72, 30, null, null,
            [new PageNamePreset("Bad\nname", "General", true)], true, 240, 306, 118, 0, "Layout", true, "", "-PRINTER", 35, null, false, ""), true),
            "Control characters in names rejected");
        // NaN sits in a panel-dimension position; every other argument matches the passing
        // defaults, so only that value can cause the rejection.
        Rejects(() => ValidatePreferences(new Preferences(0, true, null, 1, 72, 30, null, null,
            null, true, 240, double.NaN, 118, 0, "Layout", true, "", "-PRINTER", 35, null, false, ""), true),
            "Non-finite panel dimensions rejected");
        // A recovery interval of 0 seconds, against 35 elsewhere.
        Rejects(() => ValidatePreferences(new Preferences(0, true, null, 1, 72, 30, null, null,
            null, true, 240, 306, 118, 0, "Layout", true, "", "-PRINTER", 0, null, false, ""), true),
            "Invalid recovery interval rejected");
        // A print-file suffix containing "../" must be refused.
        Rejects(() => ValidatePreferences(new Preferences(0, true, null, 1, 72, 30, null, null,
            null, true, 240, 306, 118, 0, "Layout", true, "", "../bad", 35, null, false, ""), true),
            "Filename path traversal rejected");
        // "reverse" appears twice and "missing" is unknown. The expected result
        // ["reverse","navigation"] keeps the first occurrences in their original order.
        var validated = ValidatePreferences(new Preferences(2, true, ["reverse", "navigation", "reverse", "missing"], 1, 72, 30, null, null,
            [new PageNamePreset("Customer cover", "Custom", true), new PageNamePreset("Hidden name", "Custom", false)],
            true, 265, 335, 95, 1, "Favourites", false, output, "-READY", 60, null, false, ""), true);
        Log(validated.Favourites.SequenceEqual(["reverse", "navigation"]), "Favourite order retained with unknown/duplicate IDs removed");
        var beforeSelection = ExperienceInput.SelectedIndex;
        // Settings and the job hash are snapshotted as JSON and Sha256 so AcceptPreferences can be
        // shown to change neither.
        var settingsBefore = JsonSerializer.Serialize(ReadSettings());
        var hashBefore = RequireJob().Sha256;
        AcceptPreferences(validated);
        Log(ExperienceInput.SelectedIndex == beforeSelection && JsonSerializer.Serialize(ReadSettings()) == settingsBefore && RequireJob().Sha256 == hashBefore, "Saving defaults leaves active job, geometry and guidance unchanged");
        // 265, 335 and 95 are the column widths and thumbnail height passed in validated above.
        Log(SourceColumn.Width.Value == 265 && InspectorColumn.Width.Value == 335 && PageList.Items.OfType<PageItem>().All(p => p.ThumbnailHeight == 95), "Workspace sizing applies immediately");
        Log(draftTimer.Interval.TotalSeconds == 60 && PreferredOutputFolder == output && PrintFileSuffix == "-READY", "Recovery timer and output defaults consume saved preferences");
        var preferencePath = Path.Combine(output, "preferences.json");
        // The file is written, then read back and validated again, so the check covers the
        // persisted form and not the in-memory record.
        WritePreferences(preferencePath, programPreferences);
        var saveReloaded = ValidatePreferences(JsonSerializer.Deserialize<Preferences>(File.ReadAllText(preferencePath)), true);
        Log(saveReloaded.PageNames[0].Name == "Customer cover" && saveReloaded.Level == 2 && saveReloaded.Favourites.SequenceEqual(validated.Favourites),
            "Atomic preference save retains names, order and next-start guidance");
        var portablePath = Path.Combine(output, "portable.renraviksettings");
        PersonalisationWindow.WritePortable(portablePath, saveReloaded);
        var portable = PersonalisationWindow.ReadPortable(portablePath);
        // The records hold arrays, and record equality compares arrays by reference, so they are
        // compared as serialised JSON instead.
        Log(JsonSerializer.Serialize(portable) == JsonSerializer.Serialize(saveReloaded),
            "Portable settings round-trip all configured fields");
        var workspacePath = Path.Combine(output, "named.renravikworkspace");
        var capturedWorkspace = CaptureDesktopWorkspace();
        WriteDesktopWorkspace(workspacePath, capturedWorkspace);
        var loadedWorkspace = ReadDesktopWorkspace(workspacePath);
        Log(JsonSerializer.Serialize(capturedWorkspace) == JsonSerializer.Serialize(loadedWorkspace), "Named desktop workspace round-trips panels, view, favourites and hints");
        var hashBeforeWorkspace = RequireJob().Sha256;
        var settingsBeforeWorkspace = JsonSerializer.Serialize(ReadSettings());
        ApplyDesktopWorkspace(loadedWorkspace);
        Log(RequireJob().Sha256 == hashBeforeWorkspace && JsonSerializer.Serialize(ReadSettings()) == settingsBeforeWorkspace,
            "Loading desktop workspace preserves active document and print layout");
        string badWorkspace = Path.Combine(output, "bad.renravikworkspace");
        // A version of 99 must make ReadDesktopWorkspace itself throw, before anything is applied.
        File.WriteAllText(badWorkspace, JsonSerializer.Serialize(capturedWorkspace with { Version = 99 }));
        Rejects(LoadBadWorkspace, "Future workspace version rejected before apply");
        // Width 2 may be refused either when reading or when applying, so the check wraps both.
        File.WriteAllText(badWorkspace, JsonSerializer.Serialize(capturedWorkspace with { Width = 2 }));
        Rejects(LoadBadWorkspaceUi, "Invalid workspace dimensions rejected");
        // The reset runs on its own profile file, so the real preferences are never touched.
        // ResetPreferencesFile returns the path of its backup.
        var profilePath = Path.Combine(output, "reset-profile", "preferences.json");
        WritePreferences(profilePath, programPreferences with { AutoSavePreferences = true });
        var resetBackup = ResetPreferencesFile(profilePath, programPreferences with { AutoSavePreferences = true });
        var resetPrefs = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(profilePath));
        Log(!resetPrefs.AutoSavePreferences, "Factory reset restores optional saving to off");
        var backupPrefs = PersonalisationWindow.ReadPortable(resetBackup);
        Log(backupPrefs.AutoSavePreferences && backupPrefs.PageNames[0].Name == "Customer cover", "Factory reset backup is restorable through settings import");
        Log(File.Exists(workspacePath) && RequireJob().Sha256 == hashBeforeWorkspace, "Factory reset does not touch named workspace or document");
        // Writing the backup back restores the automatic-save choice that the reset turned off.
        WritePreferences(profilePath, backupPrefs);
        Log(JsonSerializer.Deserialize<Preferences>(File.ReadAllText(profilePath)) is { AutoSavePreferences: true }, "Restoring settings retains automatic-save choice");
        // validated is applied again so the menu and favourites checks start from its presets and
        // its ["reverse","navigation"] favourites.
        AcceptPreferences(validated);
        var menu = new ContextMenu();
        AddPageNameMenu(menu, true);
        // The first menu item's first child holds the presets. Only "Customer cover" may appear,
        // because "Hidden name" was saved with enabled false.
        var preset = (MenuItem)((MenuItem)menu.Items[0]!).Items[0]!;
        Log(preset.Items.Cast<MenuItem>().Select(i => i.Header.ToString()!).SequenceEqual(["Customer cover"]), "Context menu reads edited data table and hides disabled presets");
        // The first toggle removes "navigation"; the second adds it back at the end, not in its
        // old position.
        ToggleFavourite("navigation");
        Log(favourites.SequenceEqual(["reverse"]) && favouriteTools.Children.Count == 1, "Unstar removes the shortcut from the visible favourites panel");
        ToggleFavourite("navigation");
        Log(favourites.SequenceEqual(["reverse", "navigation"]), "Star appends a favourite in order");
        favouriteSearch.Text = "bookmark";
        Log(favouriteTools.Children.Count == 1, "Favourites search filters matching tools");
        favouriteSearch.Text = "";
        // Passing true applies the startup defaults from validated: view index 1 and the
        // "Favourites" tab.
        ApplyPersonalisation(true);
        Log(InspectorTabs.SelectedItem == favouritesTab && PreviewViewInput.SelectedIndex == 1, "Startup defaults select source viewer and Favourites tab");
        await ShowSourceAsync();
        await CaptureWorkshopAsync((FrameworkElement)Content, Path.Combine(output, "favourites-workspace.png"));

        // The window is shown modelessly so the checks can drive it; finally closes it even when a
        // check throws.
        var settings = new PersonalisationWindow(this, programPreferences, "Page names");
        settings.Show();
        try
        {
            Log(settings.ReadDraft().PageNames[0].Name == "Customer cover" && settings.ReadDraft().RecoverySeconds == 60,
                "Settings controls reconstruct the complete saved preferences draft");
            Log(settings.Tabs.Items.Count == 6 && settings.Tabs.Items.OfType<TabItem>().Any(t => t.Header.ToString() == "Keyboard & tasks"), "Unified Settings exposes six categories including keyboard/task mapping");
            // Search works by collapsing the tabs that don't match, so visible tabs are counted.
            settings.Search.Text = "thumbnail";
            Log(settings.Tabs.Items.OfType<TabItem>().Count(t => t.Visibility == Visibility.Visible) == 1, "Settings search locates the workspace category");
            settings.Search.Text = "no-such-setting";
            Log(settings.Tabs.Items.OfType<TabItem>().All(t => t.Visibility == Visibility.Collapsed), "Settings search handles no matches");
            settings.Search.Text = "";
            // Screenshot names use the first word in lower case, so "Keyboard & tasks" becomes
            // settings-keyboard.png and "Checks & recovery" becomes settings-checks.png.
            string[] categories = ["Page names", "Workspace", "Favourites", "Keyboard & tasks", "Output defaults", "Checks & recovery"];
            foreach (var category in categories)
            {
                settings.Tabs.SelectedItem = settings.Tabs.Items.OfType<TabItem>().First(t => t.Header.ToString() == category);
                settings.UpdateLayout();
                await CaptureWorkshopAsync((FrameworkElement)settings.Content, Path.Combine(output, "settings-" + category.Split(' ')[0].ToLowerInvariant() + ".png"));
            }
            // The window's own checks report through the same Log, so their failures also stop the
            // run.
            await settings.VerifyAutomaticAsync(Log);
            // Draft edits go to settings.Names only; programPreferences must keep the saved name.
            settings.Names[0].Name = "Draft only";
            Log(programPreferences.PageNames[0].Name == "Customer cover", "Editing Settings remains staged until save");
            settings.Tabs.SelectedItem = settings.Tabs.Items.OfType<TabItem>().First(t => t.Header.ToString() == "Page names");
            // The blank name makes the draft invalid. Single throws unless exactly one restore
            // button exists, and the click is raised directly rather than through input.
            settings.Names[0].Name = "";
            var button = Descendants(settings).OfType<Button>()
                .Single(b => b.Content?.ToString() == "Restore this category");
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Log(settings.ReadDraft().PageNames.Length == 9 && settings.ReadDraft().OutputFolder == output, "Category reset repairs an invalid name without resetting other categories");
        }
        finally { settings.Close(); }
        // Closing without saving must leave the accepted preferences unchanged.
        Log(programPreferences.PageNames[0].Name == "Customer cover", "Cancelling Settings discards edited table draft");
        // This restore runs only if every earlier check passed, because any failure throws before
        // reaching it.
        programPreferences = prefs; favourites.Clear(); favourites.AddRange(favouriteIds);
        ApplyPersonalisation(false);
        // failed is always 0, since a failing check throws before the report is written.
        File.WriteAllText(Path.Combine(output, "personalisation-ui-results.json"), JsonSerializer.Serialize(new { passed = checks.Count, failed = 0, checks }, new JsonSerializerOptions { WriteIndented = true }));

        void Log(bool passed, string check)
        {
            // Throwing here ends the whole run at the first failure, so checks holds only checks
            // that passed.
            if (!passed) throw new InvalidOperationException("Personalisation check failed: " + check);
            checks.Add(check);
        }

        void Rejects(Action action, string check)
        {
            // Any exception type counts as a rejection; if the action returns normally, Log
            // throws.
            bool rejected = false;
            try { action(); }
            catch (Exception) { rejected = true; }
            Log(rejected, check);
        }

        // These local functions read badWorkspace when they run, so each sees the content written
        // just before its check.
        void LoadBadWorkspace() => ReadDesktopWorkspace(badWorkspace);

        void LoadBadWorkspaceUi() => ApplyDesktopWorkspace(ReadDesktopWorkspace(badWorkspace));
    }
}
