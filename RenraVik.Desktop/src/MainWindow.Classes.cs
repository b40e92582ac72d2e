/*
 * Runs an end-to-end check of the compression and integrity tool windows against a loaded host
 * PDF. The host's SHA-256 is recorded first and compared at the end, so neither tool may alter the
 * host document. Each Check call either records its name or throws, which stops the run before any
 * report is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RenraVik.Core;
namespace RenraVik.App;

public partial class MainWindow {
    private async Task RunNativeToolChecksAsync(string fixture, string output)
    {
        Directory.CreateDirectory(output);
        await LoadPdfAsync(fixture);
        string hostSha = RequireJob().Sha256;
        var checks = new List<string>();
        void Check(bool passed, string name)
        {
            if (!passed) throw new InvalidOperationException("Check failed: " + name);
            checks.Add(name);
        }

        // The run continues only when Licensing.Commercial is false.
        Check(!Licensing.Commercial, "Positive native checks explicitly use development build");
        PdfQualityWindow compression = CreatePdfQualityWindow(false, Path.Combine(output, "compression-draft"));
        compression.Show();
        await compression.LoadExampleAsync(0);
        await compression.PrepareAsync();
        Check(compression.Failure == null && compression.Prepared?.Document.Pages.Count == 6, "Integrated host prepares six-page compressed example");
        // The previous check throws when Prepared is null, so Prepared can be dereferenced here
        // without a null check.
        Check(compression.Prepared.Document.ByteLength < compression.Prepared.Analysis.SourceBytes, "Actual measured output smaller");
        Check(compression.Rendered, "Integrated host renders actual PDF preview");
        // Switches the first TabControl found to its second tab, and the short delay gives the
        // switch time to render before capture.
        VisualDescendantsQuality(compression).OfType<TabControl>().First().SelectedIndex = 1;
        await Task.Delay(50);
        await CaptureWorkshopAsync((FrameworkElement)compression.Content, Path.Combine(output, "compression.png"));
        string projectPath = Path.Combine(output, "native.compressionjob");
        // Saving, reopening and preparing again shows that a saved project round-trips into a
        // state that can be prepared.
        compression.SaveProjectTo(projectPath);
        compression.OpenProjectFrom(projectPath);
        await compression.PrepareAsync();
        Check(compression.Prepared != null, "Integrated project reopen prepares again");
        compression.ShowHelp();
        await Task.Delay(70);
        Check(compression.OwnedWindows.Count > 0, "Owned modeless help opens");
        compression.Close();

        PdfQualityWindow integrity = CreatePdfQualityWindow(true, Path.Combine(output, "integrity-draft"));
        integrity.Show();
        // A null Report also fails this check, because null == true is false.
        await integrity.LoadExampleAsync(2);
        await integrity.PrepareAsync();
        Check(integrity.Report?.HasErrors == true, "Integrated damaged example gives findings");
        await CaptureWorkshopAsync((FrameworkElement)integrity.Content, Path.Combine(output, "integrity.png"));
        integrity.Close();

        Check(RequireJob().Sha256 == hostSha, "Host PDF unchanged by both native tools");
        // The report is reached only when every check has passed, so passed always equals the
        // number of names listed.
        File.WriteAllText(Path.Combine(output, "results.json"), JsonSerializer.Serialize(new { passed = checks.Count, checks }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
