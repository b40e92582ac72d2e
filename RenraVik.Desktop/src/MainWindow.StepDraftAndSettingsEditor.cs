/*
 * Runs the step-draft dialog for a job. Draft recalculates the retained timeline with the edited
 * steps off the UI thread, builds before and after views and stores the result as candidate.
 * Sequence saves a step sequence, and Apply commits candidate only once review is ticked. Draft
 * must finish before Apply can do anything. The running flag ties Apply to Closing so the window
 * cannot close mid-apply. The file also holds a modal choice handler and a layout settings editor
 * that rebuilds settings from form fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.BundleQueue;
using RenraVik.Intake;
using RenraVik.Control;
using RenraVik.Pdf;
using RenraVik.Workflow;
using SharedRegistration;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using DataFormats = System.Windows.DataFormats;
using DragDrop = System.Windows.DragDrop;
using DragEventArgs = System.Windows.DragEventArgs;
using FontFamily = System.Windows.Media.FontFamily;
using GroupBox = System.Windows.Controls.GroupBox;
using IDataObject = System.Windows.IDataObject;
using Label = System.Windows.Controls.Label;
using ListBox = System.Windows.Controls.ListBox;
using Keyboard = System.Windows.Input.Keyboard;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Panel = System.Windows.Controls.Panel;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;
using RichTextBox = System.Windows.Controls.RichTextBox;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using ToolTip = System.Windows.Controls.ToolTip;
using Orientation = System.Windows.Controls.Orientation;
namespace RenraVik.App;

public partial class MainWindow : Window
{
    sealed partial class StepDraftWindow
    {
        internal async Task Draft()
        {
            Disable();
            status.Text = "Recalculating retained original and all subsequent steps…";
            // The second argument is true only outside the Office product, the same case in which
            // the before and after views below are built as imposed press sheets.
            var replay = await Task.Run(() => retained.Recalculate(draft, !ProductContext.IsOffice));
            // Outside Office, the captured pages are imposed with the captured layout, exported to
            // PDF bytes and read back as a new job, so the comparison shows press sides; in Office
            // the captured document itself is compared.
            var before = ProductContext.IsOffice ? captured.Document : await Task.Run(() => PdfJob.FromBytes(captured.Document.Export(Imposer.Create(captured.Document.Pages, captured.Layout)), "before-steps.pdf"));
            beforeSheets = before;
            var after = ProductContext.IsOffice ? replay.Document : await Task.Run(() => PdfJob.FromBytes(replay.Document.Export(Imposer.Create(replay.Document.Pages, replay.Layout)), "after-steps.pdf"));
            afterSheets = after;
            // candidate is set only here, so Apply sees a recalculated result only after a Draft
            // has finished.
            candidate = replay; Populate();
            await UpdatePreviews();
            // Review is enabled here but apply is not; apply turns on only when the review box is
            // ticked, through ReviewChecked.
            view.IsEnabled = page.IsEnabled = review.IsEnabled = true;
            status.Text = ProductContext.IsOffice
                ? $"Complete result: {replay.Document.Pages.Count} document pages; {replay.Timeline.Steps.Length} retained steps. Review each page before applying. Production settings remain retained for handoff."
                : $"Complete result: {replay.Document.Pages.Count} source pages, {after.Pages.Count} press sides; {replay.Timeline.Steps.Length} steps. Inspect source pages or press sides with the selectors. A blank panel means that page exists only in the other revision. Undo restores the complete previous job.";
        }

        internal Task Sequence()
        {
            // Without a recalculation the saved steps come from the retained timeline, but only
            // while the draft still matches its steps element for element; a changed draft that
            // was never recalculated is refused.
            var retained = candidate?.Timeline ?? (draft.SequenceEqual(this.retained.Steps) ? this.retained : throw new LayoutException("Recalculate this changed draft first."));
            var recipe = retained.ToRecipe("Applied job steps");
            var dialog = new SaveFileDialog { Filter = "RenraVik sequence (*.renravikseq)|*.renravikseq", FileName = "Job-steps.renravikseq" };
            if (dialog.ShowDialog(window) == true)
            {
                // ProtectSource runs on the chosen path before the recipe is written there.
                owner.ProtectSource(dialog.FileName); RecipeFiles.Save(dialog.FileName, recipe);
                status.Text = "Sequence saved with source operations and final layout/sheet edits. Source-specific repairs retain their exact-input review holds on other artwork.";
            }
            // The work is synchronous; the completed task lets callers await this the same way as
            // Draft.
            return Task.CompletedTask;
        }

        internal void ReviewChecked(object _, RoutedEventArgs e)
        {
            // Ticking review before any Draft leaves apply disabled because candidate is still
            // null.
            apply.IsEnabled = candidate != null;
        }

        internal void ReviewUnchecked(object _, RoutedEventArgs e)
        {
            apply.IsEnabled = false;
        }

        internal async void Apply(object _, RoutedEventArgs e)
        {
            // Returns without effect when nothing is recalculated, an apply is in progress or
            // review is not ticked, so a stray click cannot apply an unreviewed result.
            if (candidate == null | running || review.IsChecked != true) return;
            running = true;
            root.IsEnabled = false;
            try
            {
                await owner.ApplyTimelineAsync(captured, retained, candidate);
                // Cleared before Close because Closing cancels while running is true; without this
                // the window would refuse to close after a successful apply.
                running = false;
                window.Close();
            }
            catch (Exception error) { status.Text = error.Message; }
            finally
            {
                // On failure the message stays in status and the window remains open with its
                // controls enabled for another try.
                running = false;
                root.IsEnabled = true;
            }
        }

        internal void Closing(object _, CancelEventArgs e)
        {
            // Blocks every close attempt, including from the title bar, while ApplyTimelineAsync
            // is awaited.
            if (running) e.Cancel = true;
        }
    }

    sealed class ChoiceResult
    {
        public Window choice;

        internal void Choose(object _, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog and makes that call
            // return true.
            choice.DialogResult = true;
        }
    }

    sealed class SettingsEditor
    {
        public RenraVik.Core.LayoutSettings result;
        public RenraVik.Core.LayoutSettings settings;
        public Dictionary<string, FrameworkElement> fields;
        public List<Dictionary<string, FrameworkElement>> sheetFields;
        public Window window;
        public TextBlock status;

        internal void Save(object _, RoutedEventArgs e)
        {
            try
            {
                // Fields are read against the current settings into a new record; any exception
                // here or below is shown in status and DialogResult stays unset, so the editor
                // remains open.
                result = JsonSerializer.Deserialize<RenraVik.Core.LayoutSettings>(ApplyInputs(settings, typeof(RenraVik.Core.LayoutSettings), fields));
                // With no sheet field groups the deserialized SheetEdits are kept; otherwise every
                // sheet edit is rebuilt from its own fields.
                if (sheetFields.Count > 0)
                {
                    result = result with { SheetEdits = sheetFields.Select(ReadSheet).ToArray() };
                }
                window.DialogResult = true;
            }
            catch (Exception error) { status.Text = error.Message; }
        }

        internal SheetEdit ReadSheet(Dictionary<string, FrameworkElement> sheet, int index)
        {
            // index comes from the Select overload, so the i-th group of fields is read against
            // the i-th existing sheet edit, which needs settings.SheetEdits to have at least as
            // many entries as sheetFields.
            return JsonSerializer.Deserialize<SheetEdit>(ApplyInputs(settings.SheetEdits[index], typeof(SheetEdit), sheet));
        }
    }
}
