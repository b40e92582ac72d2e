/*
 * Drives the main window through a scripted self-check of cut-mark settings. It stops at the first
 * unmet condition by throwing, and records the name of each passed check in order. It loads the
 * input PDF, applies a 2x2 MediaBox grid layout, accepts the marks dialog from code, applies its
 * result and compares production bytes with the preview. After undo, redo and a system close of
 * the dialog, it opens the production windows and the manual to confirm the cutting guide is
 * offered. Sample PDFs, a screenshot and a JSON summary go into the output folder.
 */
using RenraVik.Core;
using RenraVik.Pdf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RenraVik.App;

public partial class MainWindow : Window
{
    internal async Task RunBoxMarksUiCheckAsync(string output, string input)
    {
        Directory.CreateDirectory(output);
        var checks = new List<string>();

        // A failed condition throws here, so no later step runs against a broken state. Passed
        // names build up in checks, whose count goes into the summary.
        void Check(bool passed, string name)
        {
            if (!passed) throw new InvalidOperationException("Check failed: " + name);
            checks.Add(name);
        }

        Check(!ProductContext.IsOffice, "Mark controls run in RenraVik");
        await LoadPdfAsync(input);

        var settings = new LayoutSettings
        {
            SheetWidth = 300,
            SheetHeight = 220,
            Rows = 2,
            Columns = 2,
            Mode = LayoutMode.Grid,
            Box = BoxKind.MediaBox,
            Scaling = Scaling.Fit,
            SheetLabel = false
        };
        ApplySettings(settings);
        await RefreshPreviewAsync();
        Check(plan != null && imposed != null, "Legacy MediaBox layout renders");

        var marks = new BoxMarkSettings
        {
            Primary = MarkBoundary.Art,
            Labels = true,
            Sets = new[]
            {
                new BoxMarkSet(MarkBoundary.Art, true, true, 2, 1, 0.35),
                new BoxMarkSet(MarkBoundary.Trim, true, true, 2, 1, 0.35),
                new BoxMarkSet(MarkBoundary.Bleed, true, false, 2, 1, 0.35)
            }
        };
        var window = new BoxMarksWindow(this, marks);
        Exception? error = null;
        // ShowDialog blocks in its own message loop, so the OK click is queued to run once the
        // dialog is pumping messages. An exception from it is stored and the window closed so that
        // ShowDialog returns; the exception is then rethrown below.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try { ClickButton(window, "Use these marks"); }
            catch (Exception ex) { error = ex; window.Close(); }
        }));
        Check(window.ShowDialog().GetValueOrDefault(), "Native mark settings accepted");
        if (error != null) throw error;

        // The with expression copies the earlier settings and replaces only BoxMarks, so the
        // MediaBox grid values applied before stay the same.
        ApplySettings(settings with { BoxMarks = window.Result });
        await RefreshPreviewAsync();
        Check(plan != null && ReadSettings().Box == BoxKind.MediaBox && ReadSettings().BoxMarks?.Primary == MarkBoundary.Art, "Applying mark settings leaves MediaBox placement intact");
        // The bytes must differ, which shows that preview-only marks are kept out of the
        // production output written next.
        Check(imposed != null && previewStream != null && !imposed.SequenceEqual(previewStream.ToArray()), "Preview-only marks are separate from production bytes");
        File.WriteAllBytes(Path.Combine(output, "production.pdf"), imposed!);
        File.WriteAllBytes(Path.Combine(output, "preview.pdf"), previewStream!.ToArray());
        await CaptureWorkshopAsync((FrameworkElement)Content, Path.Combine(output, "02-main-marks.png"));

        // The check below expects undo to return to the state before marks were applied, which had
        // no BoxMarks.
        UndoClick(this, new RoutedEventArgs());
        await Task.Delay(200);
        await RefreshPreviewAsync();
        Check(ReadSettings().BoxMarks == null, "Undo restores prior mark configuration");

        RedoClick(this, new RoutedEventArgs());
        await Task.Delay(200);
        await RefreshPreviewAsync();
        // Redo must bring back all three sets from the dialog result.
        Check(ReadSettings().BoxMarks?.Sets.Length == 3, "Redo restores independent mark configuration");

        var marksWindow = new BoxMarksWindow(this, ReadSettings().BoxMarks);
        // The dialog is shown without blocking so that CloseWindow can act like the title-bar
        // close button.
        marksWindow.Show();
        await Task.Delay(50);
        SystemCommands.CloseWindow(marksWindow);
        Check(WindowState != WindowState.Minimized && ReadSettings().BoxMarks?.Sets.Length == 3, "System X cancels settings without minimizing main window");

        var easy = new EasyProductionWindow(this, null, Path.Combine(output, "easy-store"));
        easy.Show();
        await Task.Delay(50);
        // Labels are compared with the exact Content text, so any change to the wording in the
        // window fails this check.
        foreach (var label in new[] { "Marks for each job", "First-stage separation marks (dashed)", "Allow different finishing routes after cutting" })
        {
            Check(LogicalDescendants(easy).OfType<CheckBox>().Any(c => c.Content?.ToString() == label), "Easy production exposes " + label);
        }
        Check(((UIElement)LabelledButton(easy, "Cutting / finishing guide")).IsEnabled, "Easy production offers the cutting guide");
        easy.Close();

        var gang = new GangPlannerWindow(this, null, GangProduct.Card, Path.Combine(output, "gang-store"));
        gang.Show();
        await Task.Delay(50);
        Check(((UIElement)LabelledButton(gang, "Cutting / finishing guide")).IsEnabled, "Specialist planner offers the same cutting guide");
        gang.Close();

        var manual = OpenManual("guide-box-marks");
        Check(manual.CurrentId == "guide-box-marks", "Documentation opens the box marks / cutting guide");
        manual.Close();

        // passed is always true here, since any failed check has already thrown.
        File.WriteAllText(Path.Combine(output, "box-marks-ui-results.json"), JsonSerializer.Serialize(new { passed = true, count = checks.Count, checks }, GangOrderStore.Json));
    }
}
