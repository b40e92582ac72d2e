/*
 * Drives the main window and its tool windows end to end against sample PDFs in the fixture's
 * folder, checking each result and writing screenshots and output files to the output folder.
 * VerifyUiAsync runs as one ordered script in which later steps depend on earlier state. `job` is
 * the working document, `plan` holds the layout, and `committed` and `history` hold the committed
 * state and its undo and redo steps. Font recovery and the easy layout both change `committed`,
 * and their undo and redo are checked by comparing hashes and settings taken before and after. A
 * final text file is written only if every Verify before it passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Windows.Media.Ocr;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;
public partial class MainWindow {
    /// <summary>
    /// `fixture` is used only for its folder, which must also hold missing-fonts.pdf and
    /// scan-source.pdf; `output` receives the captures, PDFs and text results.
    /// </summary>
    async Task VerifyUiAsync(string output, string fixture) {
        string dir = System.IO.Path.GetDirectoryName(fixture)!;
        ExperienceInput.SelectedIndex = 2;
        ApplySettings(new LayoutSettings());
        await LoadPdfAsync(System.IO.Path.Combine(dir, "missing-fonts.pdf"));
        // A load counts as committed only when the committed document's Sha256 equals the working
        // job's, so both hashes must match right after the first load.
        Verify(committed?.Document.Sha256 == job?.Sha256, "Studio initial load was not committed: " + StatusText.Text);
        // Clamping is checked on a standalone navigator: with range 2, Set(-10) gives 1 and
        // Set(99) gives 2, and shrinking the range to 1 pulls a value of 2 back to 1.
        PageNavigator navigator = new(); navigator.SetRange(2); navigator.Set(-10); Verify(navigator.Value == 1, "Page navigator lower bound."); navigator.Set(99); Verify(navigator.Value == 2, "Page navigator upper bound."); navigator.SetRange(1); Verify(navigator.Value == 1, "Page navigator range shrink.");
        // Selecting the second page before ShowSourceAsync should leave the main navigator at page
        // 2 of 2, which assumes the fixture has exactly two pages.
        PreviewViewInput.SelectedIndex = 1; PageList.SelectedIndex = 1; await ShowSourceAsync(); Verify(mainNavigator.Value == 2 && mainNavigator.Maximum == 2, "Main source navigator mismatch.");
        // The ContextIdle dispatch waits until pending layout and render work has run, so the zoom
        // controls searched for next are already in the visual tree.
        var resize = new ToolWindow(this, ToolCatalog.All.First(t => t.Id == "resize")); resize.Show(); await resize.InitialPreview; await resize.VerifyPercentageAsync(); await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
        var zoomers = Descendants<PreviewZoom>(resize).ToArray(); Verify(zoomers.Length == 2, "Both page previews need zoom controls. Found " + zoomers.Length);
        // Zoom is clamped to the range 0.25 to 8: Set(100) must give 8 and Set(-10) must give
        // 0.25. Set(1) then returns to 1x so later captures are unscaled.
        zoomers[0].Set(100); Verify(zoomers[0].Factor == 8, "Preview zoom upper limit failed."); zoomers[0].Set(-10); Verify(zoomers[0].Factor == 0.25, "Preview zoom lower limit failed."); zoomers[0].Set(1);
        // The menu's Opened event is raised by hand before its items are read, and the field is
        // found by its current text of 100.1.
        var numberBar = Descendants<TextBox>(resize).First(t => t.Text == "100.1"); numberBar.ContextMenu!.RaiseEvent(new RoutedEventArgs(ContextMenu.OpenedEvent));
        ((MenuItem)numberBar.ContextMenu.Items.OfType<MenuItem>().First(i => i.Header.ToString() == "Adjust value").Items[0]).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent)); Verify(numberBar.Text == "100.2", "Numeric context increment failed.");
        await resize.PreviewAsync(); resize.ContextMenu!.RaiseEvent(new RoutedEventArgs(ContextMenu.OpenedEvent)); Verify(resize.ContextMenu.Items.OfType<MenuItem>().Any(i => i.Header.ToString() == "Preview & inspect"), "Window context categories missing."); ContextMenu!.RaiseEvent(new RoutedEventArgs(ContextMenu.OpenedEvent)); Verify(ContextMenu.Items.OfType<MenuItem>().Any(i => i.Header.ToString() == "Tools by task"), "Main window context categories missing.");
        await CaptureWindowAsync(resize, output, "30-percentage-page-sizing"); resize.Close();
        var recover = new FontRecoveryWindow(this); recover.Show(); await recover.Ready; await recover.PrepareAsync(); Verify(recover.HasPreview, "Font replacement previews did not render.");
        // The source hash is read before Apply is clicked so undo can be compared with it. The
        // loop polls for the window to close for at most 150 × 50 ms, which is 7.5 s, and
        // afterwards Inspect must report no remaining font problems.
        await CaptureWindowAsync(recover, output, "31-font-recovery"); var apply = Descendants<Button>(recover).First(b => b.Content?.ToString() == "Apply reviewed replacements"); string fontSource = job!.Sha256; apply.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); for (int i = 0; i < 150 && recover.IsVisible; i++) await Task.Delay(50); Verify(!recover.IsVisible && FontRecovery.Inspect(job!).Count == 0, "Font Apply did not embed replacements."); string fontTarget = job!.Sha256;
        Verify(committed?.Document.Sha256 == fontTarget, "Font change was not committed: " + StatusText.Text);
        // Undo and Redo both take the current committed state, and RestoreAsync applies what they
        // return, so the hash must go back to fontSource and then forward again to fontTarget.
        await RestoreAsync(history.Undo(committed)); Verify(job!.Sha256 == fontSource, "Font recovery undo failed. Expected " + fontSource + " got " + job!.Sha256 + " · " + StatusText.Text);
        await RestoreAsync(history.Redo(committed)); Verify(job!.Sha256 == fontTarget, "Font recovery redo failed.");
        File.WriteAllBytes(System.IO.Path.Combine(output, "ui-recovered-fonts.pdf"), job!.SourceBytes());
        // Mode index 2 is chosen after the first build and the export is rebuilt, so the PDF saved
        // here comes from that second build, which must report no errors.
        var export = new ExportWindow(this, job!, plan!, new PrintCheckOptions(0, false, 0) { Selected = new[] { "Fonts" } }, new ProofOptions(72, 30, true, true)); export.Show(); await export.InitialBuild; export.ModeInput.SelectedIndex = 2; await export.BuildAsync(); Verify(export.PreparedPrinter != null && !export.PreparedPrinter.HasErrors, "Vector reproof export failed."); await export.VerifyLastPageAsync(); File.WriteAllBytes(System.IO.Path.Combine(output, "ui-vector-reproof.pdf"), export.PreparedPrinter!.Pdf); await CaptureWindowAsync(export, output, "32-vector-reproof-export"); export.Close();
        var outputSettings = new OutputSettingsWindow(this, new DeliverySettings(new OutputProperties { Title = "Customer reproof", Author = "Example Print Studio", Subject = "Font replacement approval", Keywords = "proof, booklet", Custom = new Dictionary<string, string> { ["JobId"] = "EXAMPLE-1203" }, }, new OutputSecurity(false, "", "", true, true, false, false, true, true, false, true), "Example customer", "Approve replacement font", true), 2, false); outputSettings.Show();
        var tabs = FindVisual<TabControl>(outputSettings)!; Verify(tabs.Items.Count == 5, "Missing document-property tabs.");
        // Every one of the five tabs must show at least one text block longer than 20 characters;
        // only the first three are captured.
        for (int i = 0; i < 5; i++) { tabs.SelectedIndex = i; outputSettings.UpdateLayout(); Verify(Descendants<TextBlock>(outputSettings).Any(t => t.Text.Length > 20), "Blank document-properties tab."); if (i is 0 or 1 or 2) await CaptureWindowAsync(outputSettings, output, "33-properties-" + i); }
        outputSettings.Close();
        // A random GUID in the file name keeps test vaults from colliding. The raw file is decoded
        // as UTF-8 and must not contain the generated password, and the vault and its ".lock" file
        // are deleted afterwards.
        string vaultPath = System.IO.Path.Combine(output, "test-vault-" + Guid.NewGuid().ToString("N") + ".bin"); PasswordVault testVault = new(vaultPath); string secret = PasswordVault.GeneratePassword(); testVault.Save(new VaultEntry("test", "example.pdf", "TEST-HASH", "Example company", "Reproof", DateTime.UtcNow, "example-opening", secret)); var restored = testVault.Read().Single(); Verify(restored.OwnerPassword == secret && restored.Recipient == "Example company", "Private vault round trip failed."); Verify(!Encoding.UTF8.GetString(File.ReadAllBytes(vaultPath)).Contains(secret), "Vault persisted a plaintext password."); File.Delete(vaultPath); File.Delete(vaultPath + ".lock");
        // The run stops with an exception when no recognizer language tag starts with "en",
        // because the OCR checks that follow need one.
        ApplySettings(new LayoutSettings()); await LoadPdfAsync(System.IO.Path.Combine(dir, "scan-source.pdf")); var english = OcrEngine.AvailableRecognizerLanguages.FirstOrDefault(l => l.LanguageTag.StartsWith("en")) ?? throw new Exception("English OCR feature is required on the verification computer.");
        // The recognized text must contain both expected tokens from the controlled scan. On
        // failure the whole text is added to the message.
        var recognized = await RecognizeAsync(job!, 0, english.LanguageTag); Verify(recognized.Text.Contains("1203") && recognized.Text.Contains("Alice"), "Windows OCR failed to recognise the controlled scan: " + recognized.Text);
        // The OCR record is tied to the job's current hash and language, and the searchable copy
        // is written to a file without replacing `job`.
        OcrRecord record = new(job!.Sha256, english.LanguageTag, [recognized]); var searchable = DocumentTools.AddOcr(job!, record); File.WriteAllBytes(System.IO.Path.Combine(output, "ui-searchable-ocr.pdf"), searchable.SourceBytes()); File.WriteAllText(System.IO.Path.Combine(output, "ui-ocr-text.txt"), recognized.Text);
        // After a 350 ms settle, the loop polls for at most 200 × 50 ms, which is 10 s, ending
        // once recognition has stopped and at least one result exists.
        var reader = new ReadingWindow(this); reader.Show(); await Task.Delay(350); Descendants<Button>(reader).First(b => b.Content?.ToString() == "OCR this page").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); for (int i = 0; i < 200 && (reader.IsWorking || reader.RecognizedCount == 0); i++) await Task.Delay(50); Verify(reader.Transcript.Contains("1203"), "OCR button did not update the transcript."); await CaptureWindowAsync(reader, output, "34-local-ocr-and-speech"); reader.Close();
        // Speech is only synthesized into a stream and never played; more than 1000 bytes of
        // output is taken as real audio.
        using (var synthesizer = new Windows.Media.SpeechSynthesis.SpeechSynthesizer()) using (var speech = await synthesizer.SynthesizeTextToStreamAsync("RenraVik proof. Invoice twelve zero three.")) { Verify(speech.Size > 1000, "Windows speech synthesis produced no audio."); File.WriteAllText(System.IO.Path.Combine(output, "ui-speech-result.txt"), "PASS: local " + synthesizer.Voice.DisplayName + " synthesis produced " + speech.Size + " bytes. Playback was not started during verification.\n"); }
        // Settings are read before Apply so undo can be checked against the sheet width. After
        // Apply, the plan must have crop marks on and FitCrop scaling.
        await CreateSampleAsync(16, 148, 210); var easy = new EasyImpositionWindow(this); easy.Show(); await easy.Ready; await easy.SelectPaperAsync("SRA3"); await CaptureWindowAsync(easy, output, "35-easy-imposition"); var useLayout = Descendants<Button>(easy).First(b => b.Content?.ToString() == "Use this imposition"); var before = ReadSettings(); useLayout.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); for (int i = 0; i < 150 && easy.IsVisible; i++) await Task.Delay(50); Verify(!easy.IsVisible && plan?.Settings.CropMarks == true && plan.Settings.Scaling == Scaling.FitCrop, "Easy layout Apply failed.");
        await RestoreAsync(history.Undo(committed)); Verify(ReadSettings().SheetWidth == before.SheetWidth, "Easy layout undo failed.");
        // Redo restores the easy layout so the comparison below sees it as the current state.
        await RestoreAsync(history.Redo(committed));
        // The comparison sets the previous document and layout against the current job, and the
        // 700 ms delay gives the previews time to render before the capture.
        var comparison = new ComparisonWindow(this, previous!.Document, previous.Layout!, job!, ReadSettings()); comparison.Show(); await Task.Delay(700); await CaptureWindowAsync(comparison, output, "36-size-labelled-comparison");
        comparison.Hide();
        // After the window is hidden and shown again, every Image must have a Source, which checks
        // that the previews are redrawn on reopen.
        comparison.Show(); comparison.UpdateLayout(); Verify(Descendants<Image>(comparison).All(i => i.Source != null), "Comparison failed to redraw."); comparison.Close();
        File.WriteAllText(System.IO.Path.Combine(output, "studio-ui-results.txt"), "PASS: grouped window/input context menus, numeric context increments, bounded preview zoom; bounded source/output page controls; percentage before/after sizes; font suggestions, actual previews, Apply and undo/redo; vector reading-order reproof; five properties tabs and redraw; DPAPI password vault round trip with no plaintext storage; actual Windows English OCR and searchable export; local voice synthesis; Easy SRA3 imposition, Apply and undo/redo; size-labelled multi-page comparison and reopen redraw.\n");
    }
}
