/*
 * Turns an accepted office document into PDF bytes plus proofing notes. ConvertAsync first screens
 * the bytes with InspectPackage and writes them into a fresh temporary folder. It then either runs
 * LibreOffice headless or relaunches this same executable with a worker flag that points at a
 * request JSON file. In worker mode, RunWorkerIfRequested drives the installed Office application
 * through late-bound COM and reports back only through files in that folder: owned-process.txt,
 * report.json or error.txt. The parent waits at most three minutes, reads those files and always
 * tries to delete the folder.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Media;
using System.Xml.Linq;
using RenraVik.Core;

namespace RenraVik.App;

/// <summary>Converts a captured Office document to PDF in a hidden local converter process; macros are refused or disabled.</summary>
public static class OfficeImportConverter
{
    /// <summary>
    /// Used only on the Excel path, to map the application's window handle to the process that owns
    /// it.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    /// <summary>
    /// The comparison ignores case because of ToLowerInvariant; a path with no extension yields an
    /// empty string and is rejected.
    /// </summary>
    internal static bool Supports(string path) => new[] { ".docx", ".doc", ".rtf", ".odt",
        ".xlsx", ".xls", ".ods", ".pptx", ".ppt", ".odp" }.Contains(Path.GetExtension(path).ToLowerInvariant());
    /// <summary>
    /// Anything not listed as a spreadsheet or presentation, including .rtf and .odt, falls to
    /// "Word".
    /// </summary>
    internal static string Family(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    { ".xlsx" or ".xls" or ".ods" => "Excel", ".pptx" or ".ppt" or ".odp" => "PowerPoint", _ => "Word" };
    /// <summary>
    /// The environment variable is honoured only when it is non-empty and fully qualified; a
    /// relative value is ignored in favour of the default under Program Files.
    /// </summary>
    internal static string LibreOfficePath => Environment.GetEnvironmentVariable("RENRAVIK_LIBREOFFICE") is { Length: > 0 } configured && Path.IsPathFullyQualified(configured)
        ? configured : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LibreOffice", "program", "soffice.exe");
    /// <summary>Refuses excessive ZIP expansion and reports features a package reader can verify; no third-party content is transmitted.</summary>
    internal static string[] InspectPackage(byte[] bytes, string path)
    {
        // Only the three OOXML ZIP formats are opened; every other supported format gets a single
        // caution note and no font scan.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (!new[] { ".docx", ".xlsx", ".pptx" }.Contains(ext)) return ["Legacy/OpenDocument input: font substitution, linked content and pagination cannot be independently verified. Compare against a customer-supplied reference."];
        using var stream = new MemoryStream(bytes);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        // The sum uses each entry's declared uncompressed Length, so oversized packages are
        // refused before anything is inflated; 256L * 1024 * 1024 is 268,435,456 bytes.
        if (zip.Entries.Count > 20_000 || zip.Entries.Sum(e => e.Length) > 256L * 1024 * 1024)
            throw new LayoutException("Office package is too large after decompression (256 MiB / 20,000 entries).");
        // Macros are detected by entry name alone: a vbaProject.bin part anywhere, or any path
        // containing a macrosheets folder. Because the checks run in this order, a file with both
        // macros and connections gets the macro message.
        if (zip.Entries.Any(e => e.FullName.EndsWith("vbaProject.bin", StringComparison.OrdinalIgnoreCase) || e.FullName.Contains("macrosheets/", StringComparison.OrdinalIgnoreCase)))
            throw new LayoutException("This file contains macros. Export a reviewed PDF from the authoring application first.");
        if (zip.Entries.Any(e => e.FullName.EndsWith("connections.xml", StringComparison.OrdinalIgnoreCase)))
            throw new LayoutException("This workbook contains external data connections. Refresh and export a reviewed PDF from Excel first.");
        var families = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var notes = new List<string>();
        foreach (var entry in zip.Entries.Where(e => e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) || e.FullName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase)))
        {
            // The per-part limit also relies on the declared length, here 16,777,216 bytes.
            if (entry.Length > 16 * 1024 * 1024) throw new LayoutException("An Office XML part exceeds the 16 MiB inspection limit.");
            using var s = entry.Open();
            // Every .xml and .rels part is fully parsed, so malformed XML throws from
            // XDocument.Load and propagates to the caller.
            var xml = XDocument.Load(s);
            // A relationship with TargetMode External is refused unless its Type ends with
            // /hyperlink; a missing Type counts as empty and is therefore refused too.
            if (entry.FullName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase) && xml.Descendants().Any(e =>
                (string?)e.Attribute("TargetMode") == "External" && !((string?)e.Attribute("Type") ?? "").EndsWith("/hyperlink", StringComparison.Ordinal)))
                throw new LayoutException("This document links to external content or a template. Embed it or export a reviewed PDF in its authoring application first.");
            // Font names are matched by local name only, ignoring namespaces, and come from three
            // shapes: rFonts attributes, typeface on latin/ea/cs, and val on a name child of font.
            // The case-insensitive set collapses duplicates.
            foreach (var e in xml.Descendants())
            {
                if (e.Name.LocalName == "rFonts") foreach (var a in e.Attributes().Where(a => a.Name.LocalName is "ascii" or "hAnsi" or "eastAsia" or "cs")) families.Add(a.Value);
                if (e.Name.LocalName is "latin" or "ea" or "cs" && e.Attribute("typeface") is { } t) families.Add(t.Value);
                if (e.Name.LocalName == "font") foreach (var n in e.Elements().Where(n => n.Name.LocalName == "name")) if (n.Attribute("val") is { } v) families.Add(v.Value);
            }
        }
        // Installed names include every localized family name plus each family's Source string,
        // compared without case.
        var installed = Fonts.SystemFontFamilies.SelectMany(f => f.FamilyNames.Values.Append(f.Source)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Empty names and names starting with '+' are skipped, since OOXML theme font references
        // such as +mn-lt are not real family names. Order() keeps the note's list stable.
        var missing = families.Where(f => f.Length > 0 && !f.StartsWith('+') && !installed.Contains(f)).Order().ToArray();
        notes.Add(missing.Length == 0 ? "No missing explicitly named fonts detected. Theme fallback and substitution still require visual comparison." :
            "Potential missing fonts: " + string.Join(", ", missing) + ". The converter may substitute these; customer proof is required.");
        return [.. notes];
    }
    internal static async Task<OfficeConversion> ConvertAsync(byte[] source, string path, OfficeImportOptions options, CancellationToken cancellation)
    {
        // The 128 MiB limit applies to the raw captured bytes, before any package inspection.
        if (!Supports(path) || source.Length > 128L * 1024 * 1024) throw new LayoutException("Choose a supported Office document of at most 128 MiB.");
        // Inspection failures throw before the temporary folder exists, so nothing needs cleaning
        // up.
        var notes = InspectPackage(source, path).ToList();
        // The "N" GUID format gives 32 hex digits, so each call gets its own folder.
        var root = Path.Combine(Path.GetTempPath(), "RenraVik-import-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            // The fixed base name "captured" is what makes LibreOffice's output predictable as
            // captured.pdf.
            var input = Path.Combine(root, "captured" + Path.GetExtension(path).ToLowerInvariant());
            var output = Path.Combine(root, "candidate.pdf");
            await File.WriteAllBytesAsync(input, source, cancellation);
            var start = new ProcessStartInfo { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = root };
            if (options.Engine == "LibreOffice")
            {
                if (!File.Exists(LibreOfficePath)) throw new LayoutException(
                    "LibreOffice is not installed at the configured path. Install it or choose an installed Microsoft Office application; " +
                    "alternatively export PDF in the authoring application.");
                // None of these options is passed on the LibreOffice command line, so any
                // non-default value is refused rather than silently ignored.
                if (options.Sheets.Length > 0 || options.Orientation != 0 || options.FitWide || options.IgnorePrintAreas || options.WordMarkup || options.Notes || options.HiddenSlides)
                    throw new LayoutException("LibreOffice import uses saved document print settings. Change those in LibreOffice first, or use Microsoft Office for the options shown here.");
                // The user installation is given as a file URI inside the temporary folder, so
                // LibreOffice's profile is created there and deleted with it.
                start.FileName = LibreOfficePath; start.ArgumentList.Add("-env:UserInstallation=" + new Uri(Path.Combine(root, "lo-profile")).AbsoluteUri); start.ArgumentList.Add("--headless"); start.ArgumentList.Add("--convert-to"); start.ArgumentList.Add("pdf"); start.ArgumentList.Add("--outdir"); start.ArgumentList.Add(root); start.ArgumentList.Add(input);
                // LibreOffice names its output after the input's base name, replacing the
                // candidate.pdf path chosen above.
                output = Path.Combine(root, "captured.pdf");
                notes.Add("LibreOffice PDF conversion using saved print settings; isolated temporary user profile. No original-application visual comparison is available.");
            }
            else
            {
                var request = Path.Combine(root, "request.json");
                // The worker reads this file and checks that the input and output sit in the same
                // folder as the request.
                await File.WriteAllTextAsync(request, JsonSerializer.Serialize(new OfficeWorkerRequest(input, output, options)), cancellation);
                // Relaunches the current executable; that process reaches RunWorkerIfRequested
                // with exactly these two arguments.
                start.FileName = Environment.ProcessPath ?? throw new LayoutException("Cannot locate the desktop converter launcher.");
                start.ArgumentList.Add("--office-import-worker");
                start.ArgumentList.Add(request);
            }
            using var process = Process.Start(start) ?? throw new LayoutException("Could not start the installed document converter.");
            // The linked source fires on either caller cancellation or the three-minute limit, so
            // the catch below must tell the two apart.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(TimeSpan.FromMinutes(3));
            try { await process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException)
            {
                // InvalidOperationException occurs when the process has already exited, which is
                // harmless here.
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                // An Office server started through COM need not be in the worker's process tree,
                // so the process recorded in owned-process.txt is stopped separately.
                StopOwnedOffice(root);
                // Caller cancellation is rethrown unchanged; only the timeout becomes a
                // LayoutException.
                if (cancellation.IsCancellationRequested) throw;
                throw new LayoutException("The converter did not finish within three minutes. Open the original in its application, resolve any prompts and export a PDF there.");
            }
            var error = Path.Combine(root, "error.txt");
            // When present, the worker's error.txt text becomes the exception message shown to the
            // user.
            if (process.ExitCode != 0 || !File.Exists(output)) throw new LayoutException(File.Exists(error) ? await File.ReadAllTextAsync(error, cancellation) : "The converter did not create a PDF. Check the installed application's activation and open the original there.");
            if (new FileInfo(output).Length > 256L * 1024 * 1024) throw new LayoutException("Converted PDF exceeds 256 MiB.");
            var report = Path.Combine(root, "report.json");
            // report.json exists only after a successful Office worker run; the LibreOffice path
            // never writes one.
            if (File.Exists(report)) notes.AddRange(JsonSerializer.Deserialize<string[]>(await File.ReadAllTextAsync(report, cancellation)) ?? []);
            notes.Add("Office conversion may change fonts, pagination, colours and transparency. It does not certify CMYK, spots, bleed or print readiness. Obtain approval of this exact PDF.");
            // Note order is inspection result, engine note, worker report, then the general
            // caveat.
            return new(await File.ReadAllBytesAsync(output, cancellation), [.. notes]);
        }
        finally { try { Directory.Delete(root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
    /// <summary>
    /// Reads the file as "pid|ticks" and kills the process only if its UTC start ticks match and
    /// its name is one of the three Office executables, which guards against pid reuse. A missing
    /// file, bad number or exited process is swallowed.
    /// </summary>
    private static void StopOwnedOffice(string root)
    {
        try
        {
            var fields = File.ReadAllText(Path.Combine(root, "owned-process.txt")).Split('|');
            using var process = Process.GetProcessById(int.Parse(fields[0]));
            if (process.StartTime.ToUniversalTime().Ticks == long.Parse(fields[1])
                && new[] { "WINWORD", "EXCEL", "POWERPNT" }.Contains(process.ProcessName.ToUpperInvariant()))
                process.Kill();
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception or FormatException) { }
    }
    /// <summary>
    /// Returns false for any normal launch. In worker mode it ends the process through
    /// Environment.Exit with code 0 on success or 1 on failure, which is the ExitCode the parent
    /// checks.
    /// </summary>
    public static bool RunWorkerIfRequested(string[] args)
    {
        if (args.Length != 2 || args[0] != "--office-import-worker") return false;
        // The request's folder is the only place the worker writes its outcome files.
        var wd = Path.GetDirectoryName(Path.GetFullPath(args[1]))!;
        dynamic? app = null, doc = null;
        var owned = false;
        var code = 0;
        var family = "";
        try
        {
            var request = JsonSerializer.Deserialize<OfficeWorkerRequest>(File.ReadAllText(args[1])) ?? throw new LayoutException("Missing converter request.");
            // Both paths must resolve into the request's folder and the output must not yet exist,
            // so the worker cannot overwrite files elsewhere.
            if (Path.GetDirectoryName(Path.GetFullPath(request.Input)) != wd || Path.GetDirectoryName(Path.GetFullPath(request.Output)) != wd || File.Exists(request.Output)) throw new LayoutException("Invalid captured conversion paths.");
            family = Family(request.Input);
            var progId = family == "Word" ? "WINWORD" : family == "Excel" ? "EXCEL" : "POWERPNT";
            // Snapshot of existing process ids, taken before creating the COM object, to tell a
            // freshly started instance from a user's running session.
            var before = Process.GetProcessesByName(progId).Select(p => { using (p) return p.Id; }).ToHashSet();
            var started = DateTime.UtcNow;
            app = Activator.CreateInstance(Type.GetTypeFromProgID(family + ".Application") ?? throw new LayoutException($"Microsoft {family} is not installed. Choose LibreOffice if installed, or export PDF in the original application.")) ?? throw new LayoutException($"Could not start {family}.");
            uint pid = 0;
            // For Word and PowerPoint, the new instance is the single same-named process missing
            // from the snapshot and started no earlier than one second before; zero or several
            // candidates leave pid at 0. Excel instead reports its main window's process.
            if (family is "Word" or "PowerPoint")
            {
                var fresh = Process.GetProcessesByName(progId).Where(p => !before.Contains(p.Id) && p.StartTime.ToUniversalTime() >= started.AddSeconds(-1)).ToArray();
                try { pid = fresh.Length == 1 ? (uint)fresh[0].Id : 0u; }
                finally { foreach (var p in fresh) p.Dispose(); }
            }
            else GetWindowThreadProcessId(new nint((int)app.Hwnd), out pid);
            // This throws before owned is set, so the finally block never quits an application
            // session that was already running.
            if (pid == 0 || before.Contains((int)pid)) throw new LayoutException($"{family} supplied an existing application session. Close that application after saving your work, then retry; your session has not been changed.");
            owned = true;
            // Records the pid and UTC start ticks for the parent's StopOwnedOffice in case of
            // timeout.
            using (var processStarted = Process.GetProcessById((int)pid)) File.WriteAllText(Path.Combine(wd, "owned-process.txt"), pid + "|" + processStarted.StartTime.ToUniversalTime().Ticks);
            app.AutomationSecurity = 3; // Force-disable macros.
            List<string> report = ["Converted with Microsoft " + family + " " + (string)app.Version + "; macros disabled; captured original opened read-only."];
            var opt = request.Options;
            if (family == "Word")
            {
                app.Visible = false; app.DisplayAlerts = 0;
                doc = app.Documents.Open(FileName: request.Input, ConfirmConversions: false, ReadOnly: true, AddToRecentFiles: false, PasswordDocument: "", PasswordTemplate: "", Visible: false, OpenAndRepair: false, NoEncodingDialog: true);
                doc.ExportAsFixedFormat(OutputFileName: request.Output, ExportFormat: 17, OpenAfterExport: false, OptimizeFor: 0,
                    Item: opt.WordMarkup ? 7 : 0, IncludeDocProps: false, KeepIRM: true, CreateBookmarks: 1, DocStructureTags: true, BitmapMissingFonts: false);
                report.Add(opt.WordMarkup ? "Word: tracked changes/comments included as markup." : "Word: document content only; tracked-change/comment markup excluded. Review tracked changes with the customer.");
                report.Add("Word fields/links were not explicitly refreshed by this importer, but Word may refresh content according to its saved settings. Check dates, totals and linked content. Application preferences were not changed.");
            }
            else if (family == "Excel")
            {
                app.Visible = false; app.DisplayAlerts = false; app.EnableEvents = false; app.AskToUpdateLinks = false;
                doc = app.Workbooks.Open(Filename: request.Input, UpdateLinks: 0, ReadOnly: true, Password: "", WriteResPassword: "", IgnoreReadOnlyRecommended: true, Notify: false, AddToMru: false);
                // Sheets is a comma-separated list of 1-based worksheet numbers, e.g. "1, 3,3"
                // becomes [1, 3]. A non-numeric entry throws FormatException, which the outer
                // catch writes to error.txt.
                var selected = opt.Sheets.Length == 0 ? [] : opt.Sheets.Split(',').Select(s => int.Parse(s.Trim())).Distinct().ToArray();
                var count = (int)doc.Worksheets.Count;
                // Sheets also counts chart and other sheets while Worksheets does not, so any
                // difference means the workbook has non-worksheet sheets.
                if ((int)doc.Sheets.Count != count) throw new LayoutException("This workbook includes chart or other non-worksheet sheets. Export a reviewed PDF in Excel first.");
                if (selected.Any(n => n < 1 || n > count)) throw new LayoutException($"Worksheet numbers must be within 1–{count}.");
                var exported = 0;
                for (var i = 1; i <= count; i++)
                {
                    var sheet = doc.Worksheets[i];
                    try
                    {
                        if ((int)sheet.Visible != -1) continue; // visible only
                        // Unselected visible sheets are hidden so the workbook-wide export below
                        // leaves them out; the workbook is read-only and closed without saving.
                        if (selected.Length > 0 && !selected.Contains(i)) { sheet.Visible = 0; continue; }
                        exported++;
                        // An Orientation of 0 keeps each sheet's saved setting.
                        if (opt.Orientation > 0) sheet.PageSetup.Orientation = opt.Orientation;
                        if (opt.FitWide) { sheet.PageSetup.Zoom = false; sheet.PageSetup.FitToPagesWide = 1; sheet.PageSetup.FitToPagesTall = false; }
                        report.Add($"Worksheet {i}: {(string)sheet.Name}; print area {(string)((dynamic)sheet).PageSetup.PrintArea}");
                    }
                    finally { Marshal.FinalReleaseComObject(sheet); }
                }
                // For example, Sheets "2" where worksheet 2 is hidden leaves exported at 0 and the
                // conversion is refused.
                if (exported == 0) throw new LayoutException("No selected visible worksheets. Hidden sheets are never included automatically.");
                dynamic dd = doc;
                dd.ExportAsFixedFormat(Type: 0, Filename: request.Output, Quality: 0, IncludeDocProperties: false, IgnorePrintAreas: opt.IgnorePrintAreas, OpenAfterPublish: false);
                report.Add("Excel: external links not updated; formulas may recalculate on opening. Check totals. " + (opt.FitWide ? "Fit to one page wide requested." : "Saved scaling retained.") + (opt.IgnorePrintAreas ? " Saved print areas ignored." : " Saved print areas respected.") + " Hidden worksheets excluded.");
            }
            else
            {
                app.DisplayAlerts = 1;
                doc = app.Presentations.Open(FileName: request.Input, ReadOnly: -1, Untitled: 0, WithWindow: 0);
                // The print range always spans every slide, from 1 to the slide count.
                var range = doc.PrintOptions.Ranges.Add(1, (int)doc.Slides.Count);
                try
                {
                    doc.ExportAsFixedFormat(request.Output, 2, 2, 0, 1, opt.Notes ? 5 : 1, opt.HiddenSlides ? -1 : 0, range, 1, "", false, true, true, false, false);
                }
                finally { Marshal.FinalReleaseComObject(range); }
                report.Add("PowerPoint: " + (opt.Notes ? "notes pages" : "full-size slides") + "; hidden slides " + (opt.HiddenSlides ? "included" : "excluded") + "; animation, transitions and media playback do not carry into PDF.");
            }
            // Written only after a successful export; on failure, error.txt is written instead.
            File.WriteAllText(Path.Combine(wd, "report.json"), JsonSerializer.Serialize(report));
        }
        catch (Exception ex) { code = 1; File.WriteAllText(Path.Combine(wd, "error.txt"), "Office conversion held: " + ex.Message); }
        finally
        {
            // The document is closed without saving before the application quits.
            if (doc != null)
                try { if (family == "PowerPoint") doc.Close(); else doc.Close(0); } catch { }
            if (doc != null) { try { Marshal.FinalReleaseComObject(doc); } catch { } }
            if (app != null)
            {
                // Quit runs only for an instance this worker started, while the COM reference is
                // released in every case.
                if (owned) try { if (family == "Word") app.Quit(0); else app.Quit(); } catch { }
                try { Marshal.FinalReleaseComObject(app); } catch { }
            }
        }
        // The exit code is the only success signal the parent reads besides the files.
        Environment.Exit(code);
        return true;
    }
}
