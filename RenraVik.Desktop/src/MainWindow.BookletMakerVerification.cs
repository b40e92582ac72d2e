/*
 * Runs an end-to-end self-test of booklet imposition against a fixture PDF and writes its
 * artifacts and a results report into an output folder. FixtureTestAsync loads the fixture into
 * the host window and opens a booklet-maker window. For three built-in examples it works out the
 * expected page order, blanks and creep on its own and compares them with the prepared plan. It
 * then round-trips PDFs, editable jobs and page maps through disk and checks that bad settings,
 * existing paths and cancelled tokens are refused. Last, it captures one screenshot per language
 * and confirms that the host job and the fixture file still hash the same.
 */
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Encodings.Web;
using System.Text.Json;
using DesktopInterchange;
using RenraVik.Control;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using RenraVik.Pdf;
using RenraVik.WindowsDelivery;
namespace RenraVik.App;
public partial class MainWindow : Window
{
    public async Task FixtureTestAsync(string fixture, string output)
    {
        Directory.CreateDirectory(output);
        await LoadPdfAsync(fixture);
        // The host job's hash is kept so the final check can show that the booklet window changed
        // neither the loaded job nor the file on disk.
        var sha = RequireJob().Sha256;
        var checks = new List<string>();
        // Assert records a PASS or FAIL line and never throws, so one failed check does not stop
        // the run.
        void Assert(bool ok, string name) => checks.Add((ok ? "PASS " : "FAIL ") + name);
        // Passes only when the action throws; any exception type counts, and a normal return is
        // recorded as FAIL.
        void TestInvalid(string name, Action action) { try { action(); Assert(false, name); } catch (Exception) { Assert(true, name); } }
        Assert(!RenraVik.Core.Licensing.Commercial, "Positive output checks use explicit development build");
        var workshop = CreateBookletMakerWindow(this);
        workshop.Show();
        for (int m = 0; m < 3; m++)
        {
            await workshop.ExampleForCheck(m); await workshop.PrepareForCheck();
            Assert(workshop.ErrorForCheck is null && workshop.Prepared is not null && workshop.RenderedForCheck, "Actual native example and retained PDF preview " + m);
            // Expected values per example are indexed by m. Padded counts round each source count
            // up to a multiple of four: 15 becomes 16 and 47 becomes 48. The sheet count equals
            // padded divided by two, because each plan sheet is one side holding two placements.
            var prepared = workshop.Prepared!; var count = new[] { 15, 32, 47 }[m];
            Assert(prepared.Source.Pages.Count == count && prepared.PaddedPages == new[] { 16, 32, 48 }[m], "Explicit source/padded counts " + m);
            Assert(prepared.Plan.BlankCount == new[] { 1, 0, 1 }[m], "Exact blank count " + m);
            Assert(prepared.Plan.Sheets.Count == new[] { 8, 16, 24 }[m], "Front/back form count " + m);
            // Sorting the real source indices and comparing them with 0..count-1 catches both
            // missing and duplicated pages.
            var sources = prepared.Plan.Sheets.SelectMany(s => s.Placements).Where(p => p.SourceIndex.HasValue).Select(p => p.SourceIndex!.Value).Order().ToArray();
            Assert(sources.SequenceEqual(Enumerable.Range(0, count)), "Every source page appears once " + m);
            // A SignaturePages value of zero means one signature for the whole document, rounded
            // up to four. For example, 15 pages give 16.
            int sig = prepared.Options.SignaturePages == 0 ? (count + 3) / 4 * 4 : prepared.Options.SignaturePages;
            int sheetIndex = 0; for (int start = 0; start < count; start += sig)
            {
                // The last signature may be short, so only its own remainder is padded. Plan
                // sheets are then consumed in order across signatures through sheetIndex.
                int padded = (Math.Min(sig, count - start) + 3) / 4 * 4;
                for (int pair = 0; pair < padded / 2; pair++)
                {
                    // Even pairs are fronts and odd pairs are backs of folded sheet t. With padded
                    // 16, sheet 0 gives front [15,0] and back [1,14], and sheet 1 gives front
                    // [13,2] and back [3,12].
                    var side = prepared.Plan.Sheets[sheetIndex++]; int t = pair / 2; var cols = pair % 2 == 0 ? new[] { padded - 1 - 2 * t, 2 * t } : new[] { 2 * t + 1, padded - 2 - 2 * t };
                    if (prepared.Options.RightBinding) Array.Reverse(cols);
                    // Indices at or past count must be blank (null). For 15 pages this puts the
                    // single blank in the first front's left slot.
                    Assert(side.Placements.Select(p => p.SourceIndex).SequenceEqual(cols.Select(c => start + c < count ? start + c : (int?)null)), "Independent pair/blank proof " + m + " / " + sheetIndex);
                    foreach (var placement in side.Placements.Where(p => p.SourceIndex.HasValue))
                    {
                        // Creep grows linearly from 0 on the outer sheet to the full Creep on the
                        // innermost one. With padded 16 there are 4 sheets, so t=3 gets Creep*3/3.
                        // The guard avoids dividing by zero when a signature has only one sheet.
                        double amount = padded / 4 > 1 ? prepared.Options.Creep * t / (padded / 4 - 1) : 0;
                        // Slot 0 shifts by plus amount and slot 1 by minus amount, so the pair
                        // moves in opposite directions.
                        Assert(Math.Abs(placement.ContentShiftX - (placement.Slot == 0 ? amount : -amount)) < 1e-9, "Creep content geometry " + m + " / " + sheetIndex + " / " + placement.Slot);
                        Assert(placement.Scale == 1, "Artwork remains actual size " + m + " / " + sheetIndex + " / " + placement.Slot);
                    }
                }
            }
            var zero = BookletMaker.Prepare(prepared.Source, prepared.Options with { Creep = 0 });
            File.WriteAllBytes(Path.Combine(output, "zero-creep-" + m + ".pdf"), zero.ReadPdf());
            var plan = zero.Plan;
            // Compared with a zero-creep plan, cell position and size must match exactly. This
            // shows creep moves only the content inside each cell.
            Assert(prepared.Plan.Sheets.Zip(plan.Sheets).All(z => z.First.Placements.Zip(z.Second.Placements).All(p =>
                p.First.X == p.Second.X && p.First.Y == p.Second.Y && p.First.CellWidth == p.Second.CellWidth && p.First.CellHeight == p.Second.CellHeight)),
                "Creep retains trim cells and page placement " + m);
            var pdf = Path.Combine(output, "example-" + m + ".pdf");
            BookletMaker.SavePdf(prepared, prepared.Source.Sha256, pdf);
            // The saved file must hash to the prepared result, so saving writes the retained bytes
            // rather than rendering again.
            Assert(ProductionPackage.Hash(File.ReadAllBytes(pdf)) == prepared.Sha256, "Exact retained PDF saved " + m);
            Assert(PdfJob.Open(pdf).Pages.Count == prepared.Plan.Sheets.Count, "Actual imposed PDF reopens " + m);
            File.WriteAllBytes(Path.Combine(output, "source-" + m + ".pdf"), prepared.Source.SourceBytes());
            var savedJob = Path.Combine(output, "example-" + m + ".renravikjob"); BookletMaker.SaveJob(savedJob, prepared.Source, prepared.Options);
            // Opening a copy in a new folder shows that the job embeds its source instead of
            // pointing at files next to it.
            var fresh = Path.Combine(output, "fresh-" + m); Directory.CreateDirectory(fresh); File.Copy(savedJob, Path.Combine(fresh, "portable.renravikjob"));
            var reloaded = BookletMaker.OpenJob(Path.Combine(fresh, "portable.renravikjob"));
            Assert(reloaded.Source.Sha256 == prepared.Source.Sha256 && reloaded.Options == prepared.Options, "Portable embedded source/settings reopen " + m);
            workshop.LoadForCheck(reloaded.Source, reloaded.Options with { Creep = .5 }); await workshop.PrepareForCheck();
            Assert(workshop.Prepared?.Options.Creep == .5 && workshop.RenderedForCheck, "Reopened native job remains editable " + m);
            var map = BookletMakerWindow.Map(prepared);
            Tabular.WriteCsv(Path.Combine(output, "map-" + m + ".csv"), map);
            Tabular.WriteXlsx(Path.Combine(output, "map-" + m + ".xlsx"), map);
            // The map must have one row per slot, including blanks, so the row count equals the
            // padded page count.
            Assert(Tabular.ReadCsv(Path.Combine(output, "map-" + m + ".csv")).Rows.Count == prepared.PaddedPages, "CSV page map exports all slots " + m);
            Assert(Tabular.ReadXlsx(Path.Combine(output, "map-" + m + ".xlsx")).Rows.Count == prepared.PaddedPages, "Excel page map exports all slots " + m);
            // Saving must refuse a source hash that differs from the prepared source's hash.
            TestInvalid("Stale source held " + m, () => BookletMaker.SavePdf(prepared, new string('0', 64), pdf));
            // savedJob already exists, so both saves here must refuse to overwrite it.
            TestInvalid("Existing output held " + m, () => BookletMaker.SavePdf(prepared, prepared.Source.Sha256, savedJob));
            TestInvalid("Existing editable job held " + m, () => BookletMaker.SaveJob(savedJob, prepared.Source, prepared.Options));
            // An already-cancelled token checks that every long operation notices cancellation
            // before it finishes.
            var cancelled = new CancellationToken(true);
            TestInvalid("Cancelled prepare held " + m, () => BookletMaker.Prepare(prepared.Source, prepared.Options, cancelled));
            TestInvalid("Cancelled PDF publish held " + m, () => BookletMaker.SavePdf(prepared, prepared.Source.Sha256, Path.Combine(output, "cancelled.pdf"), cancelled));
            Assert(!File.Exists(Path.Combine(output, "cancelled.pdf")), "Cancelled PDF leaves no finished output " + m);
            TestInvalid("Cancelled save held " + m, () => BookletMaker.SaveJob(Path.Combine(output, "cancelled.renravikjob"), prepared.Source, prepared.Options, cancelled));
            var unmarked = BookletMaker.Prepare(prepared.Source, prepared.Options with { Marks = false });
            Assert(!unmarked.Plan.Settings.CropMarks && !unmarked.Plan.Settings.RegistrationMarks && !unmarked.Plan.Settings.SheetLabel, "Marks off reaches renderer settings " + m);
            // Turning marks off must make the PDF smaller and change its hash, which proves the
            // flag reaches the rendered output.
            Assert(unmarked.Bytes < prepared.Bytes && unmarked.Sha256 != prepared.Sha256, "Actual PDF changes when vector marks removed " + m);
            File.WriteAllBytes(Path.Combine(output, "no-marks-" + m + ".pdf"), unmarked.ReadPdf());
            File.WriteAllText(Path.Combine(output, "plan-" + m + ".json"), JsonSerializer.Serialize(prepared.Plan, new JsonSerializerOptions { WriteIndented = true }));
        }
        var sample = BookletMaker.Example(0);
        // A signature of 6 is not a multiple of four.
        TestInvalid("Invalid signature held", () => BookletMaker.Prepare(sample.Source, sample.Options with { SignaturePages = 6 }));
        TestInvalid("Undersized actual-size sheet held", () => BookletMaker.Prepare(sample.Source, sample.Options with { SheetWidth = 20, SheetHeight = 20 }));
        TestInvalid("Nonfinite creep held", () => BookletMaker.Prepare(sample.Source, sample.Options with { Creep = double.NaN }));
        // A job saved with FitToPage scaling carries a setting this window does not expose.
        // Opening it must throw rather than drop that setting.
        var advanced = Path.Combine(output, "advanced.renravikjob"); RenraVik.Pdf.SavedJob.Save(advanced, sample.Source, BookletMaker.Settings(sample.Options) with { Scaling = RenraVik.Core.Scaling.FitToPage }, Array.Empty<ToolRequest>(), null, true);
        TestInvalid("Advanced job is held instead of silently losing settings", () => BookletMaker.OpenJob(advanced));
        // The window must stay enabled while help is open.
        workshop.HelpForCheck(); Assert(workshop.IsEnabled, "Help is non-modal");
        string[] languages = ["en", "de", "fr", "es", "it", "pt"];
        for (int i = 0; i < languages.Length; i++)
        {
            var kind = languages[i]; Assert(workshop.LanguageForCheck(kind), "Primary controls/audience/two scenarios translated " + kind);
            // One screenshot of the window content is taken per language after switching to it.
            await CaptureWorkshopAsync((FrameworkElement)workshop.Content!, Path.Combine(output, "booklet-" + kind + ".png"));
        }
        // English is restored and the window is shrunk so the last capture shows the layout at a
        // small size before the window closes.
        workshop.LanguageForCheck("en"); workshop.Width = 820; workshop.Height = 680; await CaptureWorkshopAsync((FrameworkElement)workshop.Content!, Path.Combine(output, "booklet-small.png")); workshop.Close();
        Assert(RequireJob().Sha256 == sha && PdfJob.Open(fixture).Sha256 == sha, "Native module preserves original host and disk artwork");
        // The report holds the number of checks and every PASS or FAIL line.
        File.WriteAllText(Path.Combine(output, "results.json"), JsonSerializer.Serialize(new { success = checks.TrueForAll(c => c.StartsWith("PASS ")), checks = checks.Count, details = checks }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
