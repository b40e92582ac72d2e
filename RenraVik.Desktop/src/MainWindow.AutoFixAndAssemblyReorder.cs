/*
 * The Auto Fix commands and two scripted UI verifications for document assembly and Auto Fix live
 * in this part of MainWindow. VerifyAssemblyReorderAsync builds two labelled sample PDFs, opens
 * them, and drives a DocumentAssemblyWindow's drop and undo handlers. It then commits the result,
 * saves and reopens a workspace, and undoes. VerifyAutoFixAsync writes a PDF with chosen paint
 * operators and drives an AutoFixWindow through preview, apply, undo, redo and stale-state
 * rejection. At run time, AutoFixState fingerprints the job, layout and check options, and
 * CommitAutoFixAsync refuses any repair whose fingerprint no longer matches.
 */
using Microsoft.Win32;
using RenraVik.BundleQueue;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.WorkspaceClient;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System.Collections.Generic;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media.Effects;
using Win32Registry = Microsoft.Win32.Registry;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;

namespace RenraVik.App;

public partial class MainWindow : Window, IComponentConnector
{
    /// <summary>
    /// Records each passed check name in order and stops at the first failure, so the results file
    /// is written only when every check has passed.
    /// </summary>
    internal async Task VerifyAssemblyReorderAsync(string output)
    {
        Directory.CreateDirectory(output);
        List<string> checks = new List<string>();
        // Throws with the check's own name as the message, so a failure identifies exactly which
        // expectation broke.
        void Expect(bool condition, string name)
        {
            if (!condition)
            {
                throw new InvalidOperationException(name);
            }
            checks.Add(name);
        }
        string aFile = Path.Combine(output, "drag-A.pdf");
        string bFile = Path.Combine(output, "drag-B.pdf");
        // Each sample has three pages stamped "A1".."A3" or "B1".."B3", so reordered pages stay
        // distinguishable in the rebuilt output.
        PdfJob jobA = DocumentTools.Apply(DocumentTools.Sample(3, 100.0, 150.0, aFile), new ToolRequest("text", "all", 8.0, 8.0, 0.0, 0.0, "A{page}", "", 12));
        PdfJob jobB = DocumentTools.Apply(DocumentTools.Sample(3, 110.0, 150.0, bFile), new ToolRequest("text", "all", 8.0, 8.0, 0.0, 0.0, "B{page}", "", 12));
        // These bytes are the reference that later comparisons use to prove the files on disk were
        // never rewritten.
        File.WriteAllBytes(aFile, jobA.SourceBytes());
        File.WriteAllBytes(bFile, jobB.SourceBytes());
        await OpenAdditionalDocumentAsync(aFile);
        // The id is read from activeDocument straight after each open, so the two opens must stay
        // sequential and awaited.
        Guid aId = activeDocument!.Value;
        await OpenAdditionalDocumentAsync(bFile);
        Guid bId = activeDocument!.Value;
        // Only the two new documents are offered, giving a six-row map: A pages 1 to 3, then B
        // pages 1 to 3.
        OpenDocumentChoice[] choices = (from c in AssemblyDocuments()
                                        where c.Id == aId || c.Id == bId
                                        select c).ToArray();
        DocumentAssemblyWindow window = new DocumentAssemblyWindow(this, choices, aId);
        window.Show();
        // Preview, destination and review are set first so Apply is known to be enabled before the
        // drag is expected to clear it.
        await window.PreviewAsync();
        window.SelectDestinationForCheck(aId);
        window.ReviewedForCheck = true;
        Expect(window.ApplyEnabledForCheck, "Original assembly preview can be reviewed before drag");
        DocumentAssemblyWindow.MapRow[] original = window.Mapping.ToArray();
        DocumentAssemblyWindow.MapRow moved = original[original.Length - 1];
        // The payload is captured before the map changes; after the first drop it describes an
        // outdated map and must be refused.
        IDataObject payload = window.DragPayloadForCheck(moved);
        // The third argument selects dropping below the target, and the last argument is the drag
        // payload, or null for none.
        Expect(window.DropForCheck(moved, original[0], false, null) == DragDropEffects.Move, "Native routed Drop moves last row before first");
        Expect(window.Mapping.SequenceEqual(new DocumentAssemblyWindow.MapRow[6]
        {
            original[5],
            original[0],
            original[1],
            original[2],
            original[3],
            original[4]
        }), "Drag preserves exact page-map members and requested order");
        Expect(window.SelectedForCheck(moved), "Moved row stays selected");
        // Any reorder discards the built Result and the review acknowledgement, so an old preview
        // can never be applied to a new order.
        Expect(window.Result == null && !window.ReviewedForCheck && !window.ApplyEnabledForCheck, "Drag invalidates old preview and review acknowledgement");
        Expect(window.DropForCheck(moved, original[2], false, payload) == DragDropEffects.None, "Stale drag payload cannot reorder a changed map");
        // False undoes and true redoes the window's own order history, separately from the host
        // document's Undo.
        window.UndoOrderForCheck(false);
        Expect(window.Mapping.SequenceEqual(original), "Local Undo restores original map");
        window.UndoOrderForCheck(true);
        Expect(object.ReferenceEquals(window.Mapping[0], moved) && window.SelectedForCheck(moved), "Local Redo restores moved row and selection");
        DocumentAssemblyWindow.MapRow[] current = window.Mapping.ToArray();
        Expect(window.DropForCheck(moved, moved, false, null) == DragDropEffects.None && window.Mapping.SequenceEqual(current), "Drop onto self is a no-op");
        Expect(window.DropForCheck(moved, original[0], true, new DataObject(DataFormats.FileDrop, new string[1] { aFile })) == DragDropEffects.None && window.Mapping.SequenceEqual(current), "External file drag is rejected by page-map route");
        // A second dialog over the same documents produces a payload that the first window must
        // not accept.
        DocumentAssemblyWindow other = new DocumentAssemblyWindow(this, choices, aId);
        other.Show();
        IDataObject otherPayload = other.DragPayloadForCheck(other.Mapping[0]);
        Expect(window.DropForCheck(moved, original[0], true, otherPayload) == DragDropEffects.None && window.Mapping.SequenceEqual(current), "Another dialog's payload is rejected");
        // A second row pointing at the same source page, but as a separate row object, tests that
        // rows are kept by identity and not merged by value.
        DocumentAssemblyWindow.MapRow duplicate = new DocumentAssemblyWindow.MapRow
        {
            SourceId = other.Mapping[0].SourceId,
            Page = other.Mapping[0].Page
        };
        other.Mapping.Add(duplicate);
        DocumentAssemblyWindow.MapRow[] before = other.Mapping.ToArray();
        // Moving the seventh row to the top must keep all seven rows, with exactly two referring
        // to the same source page.
        Expect(other.DropForCheck(duplicate, other.Mapping[0], false, null) == DragDropEffects.Move && other.Mapping.Count == 7 && other.Mapping.Count((DocumentAssemblyWindow.MapRow r) => r.SourceId == before[0].SourceId && r.Page == before[0].Page) == 2, "Dragging duplicate references retains both distinct map rows");
        other.UndoOrderForCheck(false);
        Expect(other.Mapping.SequenceEqual(before), "Undo preserves duplicate row identity");
        // Page 999 does not exist in the three-page sources, so the map becomes invalid and any
        // drop must leave it unchanged.
        other.Mapping[0].Page = 999;
        DocumentAssemblyWindow.MapRow[] invalid = other.Mapping.ToArray();
        Expect(other.DropForCheck(duplicate, other.Mapping[1], false, null) == DragDropEffects.None && other.Mapping.SequenceEqual(invalid), "Invalid source page blocks reorder without changing map");
        other.Close();
        // Trace: removing o5 from [o5,o0,o1,o2,o3,o4] leaves [o0,o1,o2,o3,o4]; o1 is then at index
        // 1, and dropping below it inserts at 2.
        Expect(window.DropForCheck(moved, original[1], true, null) == DragDropEffects.Move && window.Mapping.SequenceEqual(new DocumentAssemblyWindow.MapRow[6]
        {
            original[0],
            original[1],
            original[5],
            original[2],
            original[3],
            original[4]
        }), "Drop below target uses correct insertion index after removal");
        // Undo returns to [o5,o0,o1,o2,o3,o4], which is the order the rebuilt preview is checked
        // against.
        window.UndoOrderForCheck(false);
        Expect(File.ReadAllBytes(aFile).SequenceEqual(jobA.SourceBytes()) && File.ReadAllBytes(bFile).SequenceEqual(jobB.SourceBytes()), "Drag and local Undo never alter original disk PDFs");
        // Dragging cleared the Result, so a fresh preview and review are needed before there is
        // anything to commit.
        await window.PreviewAsync();
        window.ReviewedForCheck = true;
        DocumentAssemblyResult result = window.Result;
        // o5 is B page 3, o0 to o2 are A pages 1 to 3, and o3 and o4 are B pages 1 and 2, giving
        // 3,1,2,3,1,2.
        Expect(result.Map.Select((AssemblyPage p) => p.Page).SequenceEqual(new int[6] { 3, 1, 2, 3, 1, 2 }), "Rebuilt preview follows dragged map");
        foreach (string language in new string[6] { "en", "de", "fr", "es", "it", "pt" })
        {
            Expect(window.ReorderLanguageForCheck(language), language + " live new reorder controls follow shared Language");
        }
        // The language is reset to English before the screenshot so the capture is not left in the
        // last language tested.
        window.ReorderLanguageForCheck("en");
        await CaptureWorkshopAsync((FrameworkElement)window.Content, Path.Combine(output, "assembly-drag-reviewed.png"));
        window.Close();
        // The reviewed Result is committed into document aId, the destination selected earlier.
        await CommitAssemblyAsync(result, aId, choices);
        Expect(RequireJob().Sha256 == result.Document.Sha256, "Existing host assembly commits reviewed dragged output");
        File.WriteAllBytes(Path.Combine(output, "drag-reordered.pdf"), RequireJob().SourceBytes());
        string workspace = Path.Combine(output, "drag-reordered.renravikworkspace");
        SaveWorkspace(workspace);
        // The saved package is reopened from disk, so the check sees what was stored and not
        // in-memory state.
        WorkspaceContents reopened = WorkspacePackage.Open(workspace, true);
        Expect(reopened.Documents.Any((WorkspaceStoredDocument d) => d.Package.Working.Sha256 == result.Document.Sha256 && d.Package.Manifest.Job.Commands.Any(c => c.Kind == "document-assembly")), "Workspace reopen retains exact dragged output");
        // A single host Undo must revert the whole assembly, restoring A's exact pre-assembly
        // hash.
        await RestoreAsync(history.Undo(committed));
        Expect(RequireJob().Sha256 == jobA.Sha256, "Host document Undo restores destination before assembly");
        // Switching to B confirms that committing into A and undoing it left the other source
        // untouched.
        await SwitchDocumentAsync(bId);
        Expect(RequireJob().Sha256 == jobB.Sha256, "Assembly and destination Undo preserve the other source document");
        Expect(File.ReadAllBytes(aFile).SequenceEqual(jobA.SourceBytes()) && File.ReadAllBytes(bFile).SequenceEqual(jobB.SourceBytes()), "Final original file hashes remain unchanged");
        File.WriteAllText(Path.Combine(output, "assembly-reorder-ui-results.json"), JsonSerializer.Serialize(new
        {
            passed = checks.Count,
            checks = checks,
            scope = "Actual WPF routed DragOver/Drop handlers; no physical mouse/OLE-loop claim. Development entitlement configuration only."
        }, new JsonSerializerOptions
        {
            WriteIndented = true
        }));
    }

    /// <summary>
    /// Works against a generated two-page PDF whose paint and overprint use is known exactly, so
    /// each finding and repair count can be predicted.
    /// </summary>
    internal async Task VerifyAutoFixAsync(string output)
    {
        Directory.CreateDirectory(output);
        List<string> checks = new List<string>();
        void Expect(bool condition, string name)
        {
            if (!condition)
            {
                throw new InvalidOperationException(name);
            }
            checks.Add(name);
        }
        // Passes only when the action throws LayoutException; finishing normally fails the check,
        // and any other exception propagates unhandled.
        async Task ExpectRejected(Func<Task> action, string name)
        {
            try
            {
                await action();
            }
            catch (LayoutException)
            {
                checks.Add(name);
                return;
            }
            throw new InvalidOperationException(name);
        }
        string path = Path.Combine(output, "autofix-source.pdf");
        // Page 1 fills a blue area, then under an overprint state fills pure white, near-white
        // (.99999) and black; page 2 has one plain fill. Neither page gets a TrimBox.
        using (PdfDocument document = new PdfDocument())
        {
            document.Options.ColorMode = PdfColorMode.Undefined;
            for (int i = 0; i < 2; i++)
            {
                PdfPage page = document.AddPage();
                page.Width = XUnit.FromMillimeter(100.0);
                page.Height = XUnit.FromMillimeter(140.0);
                PdfDictionary resources = new PdfDictionary(document);
                PdfDictionary states = new PdfDictionary(document);
                PdfDictionary overprint = new PdfDictionary(document);
                // In PDF graphics state, /op turns on overprint for non-stroking paint, which the
                // fills after "/Over gs" use.
                overprint.Elements.SetBoolean("/op", value: true);
                states.Elements["/Over"] = overprint;
                resources.Elements["/ExtGState"] = states;
                // The page's Resources are replaced with a dictionary holding only this graphics
                // state, so "/Over" in the content stream resolves to it.
                page.Elements["/Resources"] = resources;
                ((PdfDictionary)page.Contents.AppendContent()).CreateStream(Encoding.ASCII.GetBytes((i == 0) ? ".1 .4 .7 rg 20 100 200 220 re f /Over gs 1 g 40 200 60 30 re f .99999 g 40 150 60 30 re f 0 g 40 110 60 20 re f" : ".2 .6 .3 rg 20 80 150 230 re f"));
            }
            document.Save(path);
        }
        ExperienceInput.SelectedIndex = 2;
        ApplySettings(new LayoutSettings());
        await LoadPdfAsync(path);
        LoadCheckOptions(new PrintCheckOptions(3.0));
        PdfJob original = RequireJob();
        Expect(((AutoFixButton.Content).ToString()?.Contains("Auto Fix") == true) && ToolCatalog.All.Any((ToolSpec t) => t.Id == "autofix"), "Auto Fix is visible in the main toolbar and tool catalog");
        AutoFixWindow viewer = new AutoFixWindow(this);
        viewer.Show();
        // Ready must complete before Report and Findings are read, because inspection runs
        // asynchronously after the window opens.
        await viewer.Ready;
        try
        {
            Expect(viewer.Report?.SourceSha256 == original.Sha256, "Auto Fix inspects the current working PDF");
            Expect(viewer.Findings.Any((AutoFixIssue f) => f.Finding.Title == "White object set to overprint"), "Actual painted white overprint is listed");
            // Both pages lack a TrimBox, so this finding exists on each; the first one found is
            // the one repaired below.
            AutoFixIssue issue = viewer.Findings.First((AutoFixIssue f) => f.Finding.Title == "Finished size is not explicit");
            Expect(issue.Routes.Length == 2, "Ambiguous finished size offers an explicit choice rather than guessing");
            Expect(viewer.Findings.First((AutoFixIssue f) => f.Finding.Title == "Bleed space is too small").Missing.Contains("TrimBox"), "Missing trim explains the prerequisite for mirrored bleed");
            int undoCount = history.UndoCount;
            // Preview is explicit and leaves the committed PDF and Undo stack untouched.
            await viewer.ChooseAsync(issue, issue.Routes.First((AutoFixRoute r) => r.Id == "confirm-trim"));
            Expect(viewer.HasPreview && RequireJob().Sha256 == original.Sha256 && history.UndoCount == undoCount, "Repair preparation renders a real candidate without changing the job");
            // Tradeoff repairs require an explicit review acknowledgement before
            // the file can change, even when the route and candidate rendered.
            await ExpectRejected(viewer.ApplyAsync, "Applying a tradeoff repair requires reviewing its preview");
            // Ticking the acknowledgement is what turns the rejected apply above into an accepted
            // one.
            viewer.Acknowledgement.IsChecked = true;
            await viewer.ApplyAsync();
            // Only page 1 gains a TrimBox, showing the repair is limited to the finding's own
            // page.
            Expect(RequireJob().Pages[0].TrimBox != null && RequireJob().Pages[1].TrimBox == null, "Confirm trim affects only the selected source page");
            Expect(history.UndoCount == undoCount + 1, "Chosen repair is one Undo step");
            Expect(!viewer.Report.Items.Any((PrintCheck f) => f.Page == 0 && f.Title == "Finished size is not explicit"), "Fresh checks remove the repaired missing-trim finding");
            Expect(viewer.Report.Items.Any((PrintCheck f) => f.Page == 1 && f.Title == "Finished size is not explicit"), "Other pages retain unresolved findings");
            // Undo returns to the original bytes; the viewer must be refreshed because its report
            // still describes the repaired revision.
            await RestoreAsync(history.Undo(committed));
            Expect(RequireJob().Sha256 == original.Sha256, "Undo restores exact PDF bytes after boundary correction");
            await viewer.RefreshAsync();
            undoCount = history.UndoCount;
            await viewer.FixSupportedAsync();
            PdfJob repaired = RequireJob();
            Expect(repaired.Sha256 != original.Sha256 && history.UndoCount == undoCount + 1, "Automatic supported repair changes artwork in one Undo step");
            // Only the pure white fill (1 g) counts as supported; the near-white fill is reported
            // but left alone, and black overprint is kept as intended.
            Expect(viewer.Status.Contains("repaired 1 supported"), "Automatic repair reports the exact proven paint count");
            Expect(viewer.Report.Items.Any((PrintCheck f) => f.Title == "White object set to overprint"), "Near-white unsupported paint remains an unresolved finding");
            Expect(viewer.Report.Items.Any((PrintCheck f) => f.Title == "Painted object uses overprint"), "Intentional black overprint remains present");
            Expect(viewer.Report.Items.Any((PrintCheck f) => f.Outcome == CheckOutcome.NotChecked), "Unperformed inspection is never promoted to a pass");
            Expect(viewer.Report.SourceSha256 == repaired.Sha256, "Post-fix report is tied to the actual changed document");
            // Running again with only unsupported white left must add no Undo step and must not
            // change the hash.
            await viewer.FixSupportedAsync();
            Expect(RequireJob().Sha256 == repaired.Sha256 && history.UndoCount == undoCount + 1, "Repeated Auto Fix makes no extra changes when only unsupported white remains");
            Expect(viewer.Status.Contains("No supported"), "No supported change produces an explanation rather than a success claim");
            File.WriteAllBytes(Path.Combine(output, "autofix-repaired.pdf"), repaired.SourceBytes());
            await RestoreAsync(history.Undo(committed));
            Expect(RequireJob().Sha256 == original.Sha256, "Undo restores the original white-overprint PDF exactly");
            await RestoreAsync(history.Redo(committed));
            Expect(RequireJob().Sha256 == repaired.Sha256, "Redo restores the actual repaired PDF exactly");
            await viewer.RefreshAsync();
            issue = viewer.Findings.First((AutoFixIssue f) => f.Finding.Title == "Finished size is not explicit");
            await viewer.ChooseAsync(issue, issue.Routes[0]);
            viewer.Acknowledgement.IsChecked = true;
            // The check options are part of AutoFixState, so editing this value makes the
            // fingerprint taken at preparation differ.
            minimumDpi.Text = "280";
            await ExpectRejected(viewer.ApplyAsync, "Changing check criteria invalidates a prepared repair");
            // The value is restored so that the next rejection is caused only by the changed PDF
            // revision.
            minimumDpi.Text = "300";
            // Rotating page 2 and accepting it creates a new revision with a different hash,
            // making the prepared candidate stale.
            PdfJob rotated = DocumentTools.Apply(RequireJob(), new ToolRequest("rotate", "2", 90.0, 0.0, 0.0, 0.0, "", "", 0));
            await AcceptReviewedDocumentAsync(RequireJob(), rotated, "Stale Auto Fix source fixture", new ToolRequest[1] { new ToolRequest("rotate", "2", 90.0, 0.0, 0.0, 0.0, "", "", 0) }, false, null);
            await ExpectRejected(viewer.ApplyAsync, "Changing PDF revision invalidates a prepared repair");
            // The rotation is undone and refreshed so that later checks start again from the
            // original revision.
            await RestoreAsync(history.Undo(committed));
            await viewer.RefreshAsync();
            Expect(!viewer.ApplyButton.IsEnabled, "Refresh discards the old candidate and acknowledgement");
            // A hand-built report with one low-resolution warning checks that this finding gets
            // guidance text but no repair route.
            AutoFixIssue[] issues = AutoFix.Explain(original, new PrintCheckReport(original.Sha256, DateTime.UtcNow, new PrintCheckOptions(3.0), new PrintCheck[1] {
                new PrintCheck(CheckOutcome.Warning, "Image resolution is too low", "Generated routing fixture", 0)
            }));
            Expect(issues[0].Routes.Length == 0 && issues[0].Missing.Contains("higher-resolution") && issues[0].Missing.Contains("Upsampling"), "Low-resolution guidance requests real source detail without offering false upsampling repair");
            // Left and right values of 300 are chosen so that imposition cannot be built, forcing
            // layout alternatives to be offered.
            LayoutSettings layoutSettings = new LayoutSettings
            {
                Left = 300.0,
                Right = 300.0
            };
            PrintCheckReport report = PrintInspection.Check(original, new PrintCheckOptions(3.0), layoutSettings);
            AutoFixRoute[] routes = AutoFix.Explain(original, report).First((AutoFixIssue f) => f.Finding.Title == "Imposition cannot be built").Routes;
            // Every offered route must reduce a side value or change the sheet size, so none repeats
            // the failing layout.
            Expect(routes.Length > 1 && routes.All((AutoFixRoute r) => r.Layout is { } l && (layoutSettings.Left > l.Left || layoutSettings.Right > l.Right || layoutSettings.SheetWidth != l.SheetWidth || layoutSettings.SheetHeight != l.SheetHeight)), "Layout alternatives are validated and presented as choices");
            Expect(File.ReadAllBytes(path).SequenceEqual(original.SourceBytes()), "All repair operations preserve the original disk file");
            viewer.UpdateLayout();
            await CaptureWorkshopAsync((FrameworkElement)viewer.Content, Path.Combine(output, "autofix-window.png"));
        }
        finally
        {
            // The viewer is closed even when a check throws, so a failure does not leave the
            // window open.
            viewer.Close();
        }
        File.WriteAllText(Path.Combine(output, "autofix-ui-results.json"), JsonSerializer.Serialize(new
        {
            passed = checks.Count,
            checks = checks
        }, new JsonSerializerOptions
        {
            WriteIndented = true
        }));
    }

    /// <summary>
    /// In the office product the licence check is skipped and a different fix window opens; any
    /// failure is shown as an error message and not thrown.
    /// </summary>
    private void AutoFixClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (ProductContext.IsOffice)
            {
                // The return value is discarded; the call is made only for its effect before the
                // window opens.
                RequireJob();
                new OfficeFixWindow(this).ShowDialog();
                return;
            }
            Licensing.Require(LicenceTier.Pro, "Auto Fix");
            RequireJob();
            new AutoFixWindow(this).ShowDialog();
        }
        catch (Exception ex)
        {
            Error(ex.Message);
        }
    }

    /// <summary>
    /// Returns three lines: the job's Sha256, the layout settings as JSON, and the check options as
    /// JSON. A change in any of them makes a prepared fix stale.
    /// </summary>
    internal string AutoFixState()
    {
        string value;
        try
        {
            value = JsonSerializer.Serialize(ReadSettings());
        }
        catch (LayoutException ex)
        {
            // An invalid layout still yields a comparable state, because the error text takes the
            // place of the settings JSON.
            value = ex.Message;
        }
        return $"{RequireJob().Sha256}\n{value}\n{JsonSerializer.Serialize(ReadCheckOptions())}";
    }

    internal async Task<PrintCheckReport> InspectAutoFixAsync()
    {
        await RunPrintChecksAsync();
        // A null report after the run means the job changed mid-inspection, so the caller gets an
        // error and no stale or missing report.
        return printReport ?? throw new LayoutException("The job changed during inspection. Check again.");
    }

    internal void OpenAutoFixTool(AutoFixIssue issue, AutoFixRoute route, Window owner)
    {
        if (route.Tool == "fontrepair")
        {
            new FontRecoveryWindow(this)
            {
                Owner = owner
            }.ShowDialog();
            return;
        }
        if (route.Tool == "thinlines")
        {
            ThinLineRepairWindow thinLineWindow = CreateThinLineRepairWindow(owner, issue.Finding.Page + 1);
            // The minimum line width is clamped to 0.05..5.0 and written with a "." decimal point;
            // for example 0.01 becomes "0.05" and 8 becomes "5".
            thinLineWindow.MinimumInput.Text = Math.Clamp(ReadCheckOptions().MinimumLinePt, 0.05, 5.0).ToString(CultureInfo.InvariantCulture);
            thinLineWindow.ShowDialog();
            return;
        }
        if (route.Tool == "iccartwork")
        {
            IccArtworkWindow artworkWindow = CreateIccArtworkWindow();
            artworkWindow.Owner = owner;
            artworkWindow.ShowDialog();
            return;
        }
        // Any route tool other than the three above must exist in ToolCatalog, or First throws.
        ToolSpec toolSpec = ToolCatalog.All.First((ToolSpec t) => t.Id == route.Tool);
        // Finding pages are zero-based while tool ranges are one-based, so page 0 becomes "1"; a
        // finding without a page applies to "all".
        string range = ((!issue.Finding.Page.HasValue) ? "all" : (issue.Finding.Page.Value + 1).ToString(CultureInfo.InvariantCulture));
        // Title containing "Bleed" in any case gives BleedBox, a "CropBox" or "ArtBox" prefix
        // gives that box, and anything else gives TrimBox, for example "Finished size is not
        // explicit".
        string boundary = (issue.Finding.Title.Contains("Bleed", StringComparison.OrdinalIgnoreCase) ? "BleedBox" : (issue.Finding.Title.StartsWith("CropBox") ? "CropBox" : (issue.Finding.Title.StartsWith("ArtBox") ? "ArtBox" : "TrimBox")));
        toolSpec = toolSpec with
        {
            Fields = toolSpec.Fields.Select(delegate (FieldSpec f)
            {
                if (f.Key == "Range")
                {
                    return f with
                    {
                        Value = range
                    };
                }
                // The boundary value is written only into the Text field of the pageboxes tool;
                // every other field is passed through as it is.
                return (!(route.Tool == "pageboxes") || !(f.Key == "Text")) ? f : (f with
                {
                    Value = boundary
                });
            }).ToArray()
        };
        new ToolWindow(this, toolSpec)
        {
            Owner = owner
        }.ShowDialog();
    }

    /// <summary>
    /// Applies a reviewed candidate only while the PDF, layout and check options match the
    /// fingerprint captured when the candidate was prepared.
    /// </summary>
    internal async Task CommitAutoFixAsync(PdfJob source, PdfJob candidate, ToolRequest[] steps, LayoutSettings? layout, string state)
    {
        if (AutoFixState() != state)
        {
            throw new LayoutException("The PDF, layout or check settings changed. Check again before applying this fix.");
        }
        // Beginner mode also limits the sheet size, checked only when the fix carries a layout.
        if (layout != null && Beginner && !PaperPolicy.BeginnerSize(layout.SheetWidth, layout.SheetHeight))
        {
            throw new LayoutException("This sheet size needs Standard workspace. Change the workspace level and inspect again.");
        }
        // The flag passed here is true exactly when the fix carries no layout.
        await AcceptReviewedDocumentAsync(source, candidate, "Auto Fix", steps, layout == null, layout);
    }
}
