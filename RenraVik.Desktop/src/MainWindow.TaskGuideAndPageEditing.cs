/*
 * Adds a guided task picker and undoable whole-page editing of the loaded source PDF to the main
 * window. The task guide is built in code: the visible tasks depend on ProductContext.IsOffice,
 * and a detail pane is redrawn whenever the list selection changes. Page shortcuts go through
 * PageCommandAsync, which holds pageEditBusy, into EditWholePagesAsync. That method turns the
 * selected thumbnails into a one-based range, runs DocumentTools.Apply on a worker thread, and
 * hands the result to AcceptReviewedDocumentAsync with one recorded command. Copy and cut share
 * the PDF written by PageClipboard, and paste inserts it back from a temporary file.
 * VerifyWholePagesAsync drives these commands against a generated four-page sample and writes
 * evidence files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using IOPath = System.IO.Path;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

public partial class MainWindow : Window, IComponentConnector
{
	#pragma warning disable PS2020 // Click methods are invoked by generated XAML from user interaction.
	#pragma warning disable PS2040 // WPF string-backed states are intentionally serialized to existing records.

	/// <summary>
	/// Builds the dialog without showing it. The header and actions are docked before the list and
	/// the scroll viewer are added, so the scroll viewer is the last child and fills the space that
	/// remains.
	/// </summary>
	internal Window BuildTaskGuideWindow()
	{
		var window = new Window
		{
			Owner = this,
			Title = "Start a task · " + ProductContext.Purpose,
			Width = 1000,
			Height = 800,
			MinWidth = 820,
			MinHeight = 600,
			Background = Brushes.White,
			WindowStartupLocation = WindowStartupLocation.CenterOwner
		};
		var root = new DockPanel { Margin = new Thickness(22), Background = Brushes.White };
		window.Content = root;

		var header = new StackPanel();
		DockPanel.SetDock(header, Dock.Top);
		root.Children.Add(header);
		header.Children.Add(new TextBlock { Text = "What do you need to do?", FontSize = 25, FontWeight = FontWeights.SemiBold });
		header.Children.Add(new TextBlock { Text = "Choose a task for its steps, explanations and tools. Every workspace level has these tasks.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 15) });

		var actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
		DockPanel.SetDock(actions, Dock.Bottom);
		root.Children.Add(actions);

		var openPdf = new Button { Content = "Open PDF…" };
		openPdf.Click += (_, _) => TaskGuideOpenPdf(window);
		actions.Children.Add(openPdf);

		var openJob = new Button { Content = "Open job…" };
		openJob.Click += (_, _) => TaskGuideOpenJob(window);
		actions.Children.Add(openJob);

		var sample = new Button { Content = "Try a numbered sample…" };
		sample.Click += (_, _) => TaskGuideOpenSample(window);
		actions.Children.Add(sample);

		var back = new Button { Content = "Return to workspace", IsCancel = true };
		back.Click += (_, _) => window.Close();
		actions.Children.Add(back);

		var list = new ListBox
		{
			Name = "TaskList",
			Width = 270,
			HorizontalContentAlignment = HorizontalAlignment.Stretch,
			BorderThickness = new Thickness(0),
			Margin = new Thickness(0, 0, 20, 0)
		};
		DockPanel.SetDock(list, Dock.Left);
		root.Children.Add(list);

		var detail = new StackPanel();
		root.Children.Add(new ScrollViewer { Content = detail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

		// Office workspaces list only the "Office documents" group, and every other workspace
		// lists every group except that one.
		foreach (GuidedTask task in GuidedTasks.Where(t => ProductContext.IsOffice ? t.Group == "Office documents" : t.Group != "Office documents"))
		{
			var item = new StackPanel { Margin = new Thickness(6, 8, 6, 8) };
			item.Children.Add(new TextBlock { Text = task.Group, FontSize = 10, Foreground = Brushes.SlateGray });
			item.Children.Add(new TextBlock { Text = task.Title, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 0) });
			list.Items.Add(new ListBoxItem { Content = item, Tag = task, ToolTip = task.Outcome });
		}
		// Only items tagged with a GuidedTask redraw the detail pane; a cleared selection leaves
		// the last detail in place.
		list.SelectionChanged += (_, _) =>
		{
			if (list.SelectedItem is ListBoxItem { Tag: GuidedTask selectedTask })
			{
				ShowGuidedTaskDetail(detail, selectedTask);
			}
		};
		// This is set after the handler is attached, so selecting the first task also fills the
		// detail pane before the window is returned.
		list.SelectedIndex = 0;
		return window;
	}

	internal void ShowVariableDataWindow()
	{
		new VariableDataWindow(this).ShowDialog();
	}

	internal VectorRedactionWindow CreateVectorRedactionWindow()
	{
		return new VectorRedactionWindow(this);
	}

	internal static string BuildVersion => ProductContext.Version;

	/// <summary>
	/// Maps the selected thumbnails back to zero-based list positions and drops any item no longer
	/// in the list. The result is sorted whatever the click order: selecting page 3 and then page 1
	/// gives [0, 2].
	/// </summary>
	private int[] SelectedSourcePages()
	{
		return PageList.SelectedItems
			.Cast<object>()
			.Select(p => PageList.Items.IndexOf(p))
			.Where(i => i >= 0)
			.Order()
			.ToArray();
	}

	/// <summary>
	/// Refuses page edits while no job is loaded, while the window is busy, or while another page
	/// edit is still running.
	/// </summary>
	private bool CanPageEdit => job != null && !busy && !pageEditBusy;

	/// <summary>
	/// Routes errors to Error so they do not escape the async key handler. pageEditBusy stays set
	/// for the whole edit, so a shortcut pressed meanwhile is ignored through CanPageEdit.
	/// </summary>
	private async Task PageCommandAsync(string action)
	{
		if (!CanPageEdit)
		{
			return;
		}
		pageEditBusy = true;
		try
		{
			await EditWholePagesAsync(action);
		}
		catch (Exception ex)
		{
			Error(ex.Message);
		}
		finally
		{
			pageEditBusy = false;
		}
	}

	internal async Task EditWholePagesAsync(string action)
	{
		PdfJob source = RequireJob();
		int[] selected = SelectedSourcePages();
		if (selected.Length == 0)
		{
			throw new LayoutException("Select source thumbnails first. Ctrl-click or Shift-click selects several pages.");
		}
		// The range is one-based: the selection [0, 2] becomes "1,3".
		string range = string.Join(",", selected.Select(i => i + 1));
		// anchor is the page to reselect afterwards. Cut and delete keep the first selected index,
		// and paste moves it to the insert position.
		int anchor = selected[0];

		// Removing every page would leave an empty job, so this refusal comes before anything is
		// copied or changed.
		if ((action is "delete" or "cut") && selected.Length == source.Pages.Count)
		{
			throw new LayoutException("Keep at least one page. Use Close to close the complete job.");
		}

		if (action is "copy" or "cut")
		{
			// The UI stays responsive during the extract, so the loaded job may be replaced
			// meanwhile. The hash check below keeps pages of a stale document off the clipboard.
			PdfJob copied = await Task.Run(() => DocumentTools.Apply(source, new ToolRequest("extract", range, 0, 0, 0, 0, "", "", 0)));
			if (RequireJob().Sha256 != source.Sha256)
			{
				throw new LayoutException("The source changed. Select and copy its pages again.");
			}
			PageClipboard.Write(this, copied.SourceBytes());
			// Copy stops here without adding a history step; cut falls through to the delete
			// branch.
			if (action == "copy")
			{
				StatusText.Text = $"Copied {selected.Length} whole source page(s). Paste before or after a selected source page, including in another job.";
				return;
			}
		}

		ToolRequest command;
		string name;
		if (action is "cut" or "delete")
		{
			command = new ToolRequest("delete", range, 0, 0, 0, 0, "", "", 0);
			name = (action == "cut" ? "Cut" : "Delete") + " source pages " + range;
		}
		else if (action is "paste-before" or "paste-after")
		{
			byte[] bytes = PageClipboard.Read(this);
			PdfJob pasted = PdfJob.FromBytes(bytes, "clipboard.pdf");
			// The combined size is capped: a 1,990-page job plus a 20-page clipboard is refused.
			if (source.Pages.Count + pasted.Pages.Count > 2000)
			{
				throw new LayoutException("The pasted result exceeds 2,000 pages.");
			}
			// The insert command takes a file path, so the clipboard bytes go to a uniquely named
			// temporary file. That path stays in the recorded command, and a later replay reads it
			// from there.
			string folder = IOPath.Combine(IOPath.GetTempPath(), "RenraVik", "PageClipboard");
			Directory.CreateDirectory(folder);
			string file = IOPath.Combine(folder, Guid.NewGuid().ToString("N") + ".pdf");
			File.WriteAllBytes(file, bytes);
			// With the selection [1, 3], paste-before inserts at 1 and paste-after inserts at 4.
			int position = action == "paste-before" ? selected.Min() : selected.Max() + 1;
			anchor = position;
			command = new ToolRequest("insert", "all", position, 0, 0, 0, "", file, 0);
			name = $"Paste {pasted.Pages.Count} whole source page(s)";
		}
		else
		{
			throw new LayoutException("Unknown page command.");
		}

		// The edit applies to the source captured at the start, not to whatever job is current
		// when the edit finishes.
		PdfJob edited = await Task.Run(() => DocumentTools.Apply(source, command));
		// The anchor is clamped to the new last page. Deleting pages 3 and 4 of four gives anchor
		// 2 but only two pages, so index 1 is selected.
		LayoutSettings settings = ReadSettings() with { SelectedPage = Math.Min(anchor, edited.Pages.Count - 1) };
		// Manual placements refer to pages by index, so any change in page count clears them. The
		// cleared settings are passed with the edit, so one Undo restores both.
		bool clearedManual = settings.Mode == LayoutMode.Manual && edited.Pages.Count != source.Pages.Count;
		if (clearedManual)
		{
			settings = settings with { Mode = default, ManualItems = Array.Empty<ManualItem>() };
		}
		await AcceptReviewedDocumentAsync(source, edited, name, new[] { command }, true, settings);
		PreviewViewInput.SelectedIndex = 1;
		await ShowSourceAsync();
		StatusText.Text = name + " · Undo restores the previous PDF. Original input files stay unchanged." + (clearedManual ? " Manual placements were cleared because source page numbers changed. Review the new arrangement." : "");
	}

	private void InitializePageEditing()
	{
		Title = $"{ProductContext.Name} {BuildVersion} · {ProductContext.Purpose}";
		VersionHeader.Text = ProductContext.Purpose.ToUpperInvariant() + " " + BuildVersion;
		// The handler is hooked to the window's PreviewKeyDown, so the shortcuts see keys before
		// child controls handle them.
		PreviewKeyDown += async (_, e) =>
		{
			// Shortcuts act only while focus is inside the thumbnail list or the preview, so
			// Ctrl+C in a text field keeps its usual meaning.
			if (e.Handled || !CanPageEdit || !PageShortcutFocus(Keyboard.FocusedElement as DependencyObject))
			{
				return;
			}
			string action = null;
			// An exact Control match means Ctrl+Shift+C and similar combinations are not page
			// shortcuts.
			if (Keyboard.Modifiers == ModifierKeys.Control)
			{
				action = e.Key switch
				{
					Key.C => "copy",
					Key.X => "cut",
					Key.V => "paste-after",
					_ => null
				};
			}
			if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.Delete)
			{
				action = "delete";
			}
			// Ctrl+A selects every thumbnail only when the list holds focus; in the preview the
			// key is left unhandled.
			if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.A && PageList.IsKeyboardFocusWithin)
			{
				PageList.SelectAll();
				e.Handled = true;
				return;
			}
			if (action != null)
			{
				// Handled is set before the await, because routing continues as soon as the
				// handler yields.
				e.Handled = true;
				await PageCommandAsync(action);
			}
		};
		// The preview must be focusable and take focus on a left click so the focus walk can reach
		// PreviewScroll.
		PreviewScroll.Focusable = true;
		PreviewScroll.PreviewMouseDown += (_, e) =>
		{
			if (e.ChangedButton == MouseButton.Left)
			{
				PreviewScroll.Focus();
			}
		};
	}

	/// <summary>
	/// Walks up from the focused element: meeting an editable control first blocks shortcuts,
	/// reaching PageList or PreviewScroll allows them, and running out of parents blocks them.
	/// </summary>
	private bool PageShortcutFocus(DependencyObject node)
	{
		while (node != null)
		{
			if (node is TextBoxBase or PasswordBox or ComboBox)
			{
				return false;
			}
			if (node == PageList || node == PreviewScroll)
			{
				return true;
			}
			// Visual parents are used for visuals and logical parents for anything else, so the
			// walk can continue from a non-visual element.
			node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
		}
		return false;
	}

	/// <summary>
	/// Cycles 0, 90, 180, 270 and back to 0, changing only the view transform and the button text,
	/// and then refits the preview.
	/// </summary>
	private void RotateViewClick(object sender, RoutedEventArgs e)
	{
		viewRotation = (viewRotation + 90) % 360;
		ViewRotationTransform.Angle = viewRotation;
		RotateViewButton.Content = $"Rotate view ↻ {viewRotation}°";
		FitClick(this, new RoutedEventArgs());
	}

	/// <summary>
	/// Throws InvalidOperationException at the first failed check, so the results file is written
	/// only when every check passed. The run replaces the loaded job with a generated sample.
	/// </summary>
	internal async Task VerifyWholePagesAsync(string output)
	{
		Directory.CreateDirectory(output);
		var checks = new List<string>();

		void SelectPages(int[] pages)
		{
			PageList.SelectedItems.Clear();
			foreach (int page in pages)
			{
				PageList.SelectedItems.Add(PageList.Items[page]);
			}
		}

		void Check(bool ok, string check)
		{
			if (!ok)
			{
				throw new InvalidOperationException(check);
			}
			checks.Add(check);
		}

		string sourcePath = IOPath.Combine(output, "source.pdf");
		File.WriteAllBytes(sourcePath, DocumentTools.Sample(4, 100, 150, sourcePath).SourceBytes());
		await LoadPdfAsync(sourcePath);
		PdfJob original = RequireJob();

		// Pages 1 and 3 form a gapped selection, so the copy must honour a non-contiguous range.
		SelectPages(new[] { 0, 2 });
		int undo = history.UndoCount;
		await EditWholePagesAsync("copy");
		Check(RequireJob().Sha256 == original.Sha256 && history.UndoCount == undo, "Copy preserves source and history");
		PdfJob clip = PdfJob.FromBytes(PageClipboard.Read(this), "clip.pdf");
		Check(clip.Pages.Count == 2, "Non-contiguous selection copies two whole pages");
		File.WriteAllBytes(IOPath.Combine(output, "copied.pdf"), clip.SourceBytes());

		await EditWholePagesAsync("delete");
		Check(RequireJob().Pages.Count == 2 && history.UndoCount == undo + 1, "Delete selection is one Undo step");
		File.WriteAllBytes(IOPath.Combine(output, "deleted.pdf"), RequireJob().SourceBytes());
		// Most edits are undone before the next case, so page counts stay predictable: four pages
		// plus two pasted gives 6.
		await RestoreAsync(history.Undo(committed));
		Check(RequireJob().Sha256 == original.Sha256, "Undo restores byte-exact original");

		SelectPages(new[] { 1 });
		await EditWholePagesAsync("paste-before");
		Check(RequireJob().Pages.Count == 6, "Paste before selected page inserts clipboard pages");
		File.WriteAllBytes(IOPath.Combine(output, "pasted-before.pdf"), RequireJob().SourceBytes());
		await RestoreAsync(history.Undo(committed));

		// Index 3 is the last of four pages, so paste-after inserts at 4 and appends.
		SelectPages(new[] { 3 });
		await EditWholePagesAsync("paste-after");
		File.WriteAllBytes(IOPath.Combine(output, "pasted-after.pdf"), RequireJob().SourceBytes());
		Check(RequireJob().Pages.Count == 6, "Repeated paste after last page appends");
		await RestoreAsync(history.Undo(committed));

		SelectPages(new[] { 1, 2 });
		await EditWholePagesAsync("cut");
		Check(RequireJob().Pages.Count == 2 && PdfJob.FromBytes(PageClipboard.Read(this), "cut.pdf").Pages.Count == 2, "Cut retains copied pages before deleting");
		await RestoreAsync(history.Undo(committed));

		// Both commands must throw LayoutException and leave the hash unchanged. The plain
		// Exception thrown on success is not caught here, so it fails the run.
		PageList.SelectAll();
		string hash = RequireJob().Sha256;
		foreach (string op in new[] { "cut", "delete" })
		{
			try
			{
				await EditWholePagesAsync(op);
				throw new Exception("Removed all pages");
			}
			catch (LayoutException)
			{
				Check(RequireJob().Sha256 == hash, "All-page " + op + " held without changing source");
			}
		}

		// This paste is kept while a job is saved and a recipe is built, so the check can prove
		// the recorded temporary file still exists.
		SelectPages(new[] { 0 });
		await EditWholePagesAsync("paste-after");
		string jobPath = IOPath.Combine(output, "clipboard.renravikjob");
		SavedJob.Save(jobPath, RequireJob(), ReadSettings(), commands, jobTimeline, true);
		Check(SavedJob.Open(jobPath, true).Job.Sha256 == RequireJob().Sha256, "Saved job retains pasted page bytes");
		Recipe recipe = jobTimeline.ToRecipe("Clipboard replay");
		Check(recipe.Steps.Any(s => s.Kind == "insert" && File.Exists(s.File)), "Sequence retains captured clipboard PDF asset");
		await RestoreAsync(history.Undo(committed));

		// One placement of page index 1 in Manual mode sets up the stale-index case that deleting
		// page 0 must clear.
		ApplySettings(ReadSettings() with { Mode = LayoutMode.Manual, ManualItems = new[] { new ManualItem(1, 0, 10, 10, 1, 0) } });
		await RefreshPreviewAsync();
		string manualHash = RequireJob().Sha256;
		int manualUndo = history.UndoCount;
		SelectPages(new[] { 0 });
		await EditWholePagesAsync("delete");
		Check(ReadSettings().Mode == default(LayoutMode) && ReadSettings().ManualItems.Length == 0 && history.UndoCount == manualUndo + 1, "Delete clears stale manual page indices in the same Undo step");
		await RestoreAsync(history.Undo(committed));
		Check(RequireJob().Sha256 == manualHash && ReadSettings().Mode == LayoutMode.Manual && ReadSettings().ManualItems[0].Page == 1, "Undo restores original PDF and its manual placement together");

		SelectPages(new[] { 0 });
		// This paste is not undone, so the rotation checks below run on the pasted job.
		await EditWholePagesAsync("paste-after");
		Check(ReadSettings().Mode == default(LayoutMode) && ReadSettings().ManualItems.Length == 0, "Paste also clears stale manual placement indices");

		hash = RequireJob().Sha256;
		undo = history.UndoCount;
		LayoutSettings settingsBefore = ReadSettings();
		byte[] imposedBefore = imposed?.ToArray();
		// Four quarter turns go 90, 180, 270, 0, and the job, settings, history depth and any
		// imposed output must match their earlier values.
		for (int turn = 0; turn < 4; turn++)
		{
			RotateViewClick(this, new RoutedEventArgs());
			Check(viewRotation == (turn + 1) * 90 % 360, "View quarter-turn " + (turn + 1).ToString());
		}
		Check(hash == RequireJob().Sha256 && settingsBefore == ReadSettings() && history.UndoCount == undo && (imposedBefore == null || imposedBefore.SequenceEqual(imposed)), "View rotation preserves source, layout, output and history");
		Check(Title.Contains(BuildVersion) && VersionHeader.Text.EndsWith(BuildVersion), "Title and banner follow the actual assembly version");
		Check(!PageShortcutFocus(WidthInput) && PageShortcutFocus(PageList), "Page shortcuts exclude editable numeric fields");

		PageList.ContextMenu.IsOpen = true;
		Check(PageList.ContextMenu.Items.OfType<MenuItem>().Any(i => i.Header.ToString().StartsWith("Delete source")), "Whole-page commands available directly on thumbnail context menu");
		PageList.ContextMenu.IsOpen = false;

		// One more turn leaves the view at 90 degrees for the screenshot.
		RotateViewClick(this, new RoutedEventArgs());
		await CaptureWorkshopAsync((FrameworkElement)Content, IOPath.Combine(output, "whole-pages-rotated.png"));
		// failed is always 0, because any failure has already thrown.
		File.WriteAllText(IOPath.Combine(output, "whole-pages-ui-results.json"), JsonSerializer.Serialize(new { passed = checks.Count, failed = 0, checks }, new JsonSerializerOptions { WriteIndented = true }));
	}
}
