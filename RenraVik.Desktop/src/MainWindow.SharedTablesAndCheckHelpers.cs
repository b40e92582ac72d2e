/*
 * Holds shared data and small helpers for the main window. The data is a strict enum-as-text JSON
 * setting, a table of labels and hex colours for each page-box kind, and the guided task
 * catalogue. The self-test helpers raise Click events directly, await the window's exposed
 * pending-operation task, and poll IsVisible until a closed window is gone or a deadline passes.
 * Each Check overload throws on the first false condition and otherwise appends the name to that
 * result's checks list, so a passing run lists every check in the order it ran. A few instance
 * handlers connect timers and menus to preview refresh, licence refresh and error display, and
 * turn source pages into list items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.Workflow;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System.Windows.Media.Imaging;
using IOPath = System.IO.Path;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Ink;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using InkCanvas = System.Windows.Controls.InkCanvas;
using RenraVik.BundleQueue;
using RenraVik.WindowsDelivery;
using RenraVik.Intake;
using RenraVik.WorkspaceClient;
using Canvas = System.Windows.Controls.Canvas;
using Colors = System.Windows.Media.Colors;
using ComboBox = System.Windows.Controls.ComboBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Path = System.IO.Path;
using Rectangle = System.Windows.Shapes.Rectangle;
using SplitButton = System.Windows.Controls.Button;

namespace RenraVik.App;

public partial class MainWindow {
  /// <summary>
  /// Enums are written and read as names, and Disallow makes deserialisation throw when the JSON
  /// has a property the target type lacks, so a misspelt geometry field fails instead of being
  /// silently dropped.
  /// </summary>
  static readonly JsonSerializerOptions GeometryJson = new() {
    Converters = { new JsonStringEnumConverter() },
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
  };

  /// <summary>
  /// Each page-box kind maps to a display label ending in its one-letter key and a hex colour
  /// string; a kind missing from this table has no entry, so indexing it throws
  /// KeyNotFoundException.
  /// </summary>
  static readonly Dictionary<PageBoxKind, (string Label, string Colour)> BoxColours = new() {
    [PageBoxKind.Media] = ("Media · M", "#7544B9"),
    [PageBoxKind.Crop] = ("Crop · C", "#007DA3"),
    [PageBoxKind.Trim] = ("Trim · T", "#178146"),
    [PageBoxKind.Bleed] = ("Bleed · B", "#D02F4B"),
    [PageBoxKind.Art] = ("Art · A", "#AC6200")
  };

  /// <summary>
  /// Each entry gives, by position, a group heading, a title, a one-line summary, three ordered
  /// steps, a list of short lowercase keys and a closing caution. Entries sharing a group heading
  /// sit next to each other, so reading the array in order keeps the groups together.
  /// </summary>
  internal static readonly GuidedTask[] GuidedTasks = [
    new("Office documents", "Split a PDF for attachment or upload",
      "Create consecutive measured PDF parts without changing the source.",
      ["Open the PDF, then Split into files → Split by file size. Set the maximum PDF size in MiB and Prepare.",
       "Review every page range and actual byte count. For email attachments leave room for MIME overhead; for archive uploads check the provider limit.",
       "Save to a new folder, then review the PDFs and CSV/JSON manifest before sharing. A page too large for the limit requires a higher limit or a separately reviewed compressed copy."],
      ["split"], "For office staff sharing board packs and archivists uploading scans. No automatic quality reduction, delivery, or guarantee of minimum part count; inspect navigation, forms, tags and signatures."),
    new("Office documents", "Prepare a meeting or board pack",
      "Bring PDFs together in the right order, with page numbers and useful bookmarks.",
      ["Open the first PDF. Append the other PDFs in the order you need, or insert them at a chosen position.",
       "Move, remove or rotate pages. Check that all documents are complete before adding page numbers.",
       "Add text/page numbers and bookmarks if needed. Export using Vector reading order to keep normal reading order and searchable text."],
      ["merge", "insert", "move", "text", "navigation", "export"],
      "Review every section, confidential content and final numbering. Reading-order export preserves document order; renravik export arranges pages for printing."),
    new("Office documents", "Make a scan searchable or read it aloud",
      "Recognise scanned words locally, review them, then search, copy or listen to the document.",
      ["Open the scanned PDF. Rotate pages that are sideways before running OCR.",
       "Choose an installed OCR language and the pages to recognise. Check names, dates, amounts and tables against the page image.",
       "Use Review OCR words / boxes to correct the searchable layer, then Add reviewed searchable layer. Export in Vector reading order. You can also save a transcript or read it aloud."],
      ["rotate", "ocr", "export"], "OCR can misread text. Transcript edits change the transcript and speech; use the word/box editor to correct the searchable PDF. This task does not need booklet imposition or print bleed."),
    new("Office documents", "Remove confidential information",
      "Create a reviewed copy with marked content removed from rebuilt pages.",
      ["Open the PDF and choose True redaction. Mark all sensitive areas and review the affected pages.",
       "Prepare the sanitized result and inspect it before applying. All pages are rebuilt as images; source objects, searchable text and embedded resources are removed.",
       "Export in Vector reading order to retain normal page order. Reopen the delivered file and review what remains before sharing it."],
      ["redaction", "export"], "Masking tape only covers content and is not redaction. True redaction converts pages to RGB images and removes searchable text, vector artwork and spot colours. Any OCR added afterwards must be run on the sanitized copy."),
    new("Office documents", "Split or extract documents",
      "Keep selected pages or divide one PDF into smaller files.",
      ["Open the PDF and confirm the page numbers using the source thumbnails.",
       "Use Extract to keep a chosen selection in the working job, or Split to save consecutive chunks directly to separate files.",
       "Review each result. Export an extracted selection in Vector reading order. Undo restores pages in the working job; it does not delete files already exported."],
      ["extract", "split", "export"], "Check the recipient gets the intended pages only. Do not assume a visual cover or password removes underlying confidential information."),
    new("Office documents", "Prepare a PDF for sharing",
      "Set description, viewing preferences, permitted operations and optional passwords for a delivered copy.",
      ["Open and review the PDF. Use Export / Customer proof and choose Vector reading order for a normal office document.",
       "Open Document properties / security in the export window. Set title, author, subject and view options. Choose passwords and recipient/purpose details if required.",
       "Save and reopen the delivered file. Use the Delivery password vault to find saved credentials; keep an encrypted vault backup."],
      ["export", "vault"], "Viewer permissions are not guaranteed copy prevention. A full job package contains working artwork and is for your internal workflow; send only the intended delivered PDF."),
    new("Print production", "Make a folded, stapled booklet",
      "Arrange reading-order pages for folding and saddle stitching, with a clear customer proof.",
      ["Open the single-page PDF in reading order. Use a numbered sample first if you need to understand front/back order.",
       "Choose Easy imposition or Booklet. Confirm finished size, paper, margins, number of booklet copies and the actual duplex/feed convention.",
       "Check the output, cost and equipment limits in Production centre. Export a reading-order customer proof, then the renravik PDF. Print and fold a first set before the run."],
      ["easy", "booklet", "preflight", "production", "export"], "Saddle stitching folds sheets together. A perfect-bound book needs a different workflow; this build does not provide a complete perfect-binding or book-cover mode."),
    new("Print production", "Print cards, labels or tickets",
      "Fill sheets economically and retain the required page or numbering order.",
      ["Open finished-size artwork. For identical items choose Step & repeat; for numbered sets choose Cut & stack; for consecutive pages choose N-up.",
       "Choose stock and try Auto-fit at 100%. Confirm gutters, crops, bleed and front/back alignment on the preview.",
       "Run the relevant checks. Review the cost and finishing instructions. Export the renravik PDF and test the cutting/stack order with a numbered sample."],
      ["repeat", "cutstack", "nup", "easy", "preflight", "production", "export"], "A smaller layout is not automatically cheaper. Cost also depends on paper, clicks, waste and finishing time. Missing-bleed repair requires visual review."),
    new("Print production", "Check cost, equipment and finishing",
      "Review the job against the actual printer, stock, labour and output quantity before printing.",
      ["Open the PDF and prepare a valid layout. Open Production centre and enter the job quantity and intended equipment/stock.",
       "Enter your actual paper, colour/mono click, waste and labour figures. Review Cost and stock comparisons and the stated yield per run.",
       "Resolve equipment warnings, save the estimate and create an operator ticket. A complete job package retains the selected production settings."],
      ["production", "preflight"], "The estimate uses your entered assumptions. It is not a supplier quotation or an automatic measurement of colour coverage. Check quantities, colour impressions and finishing time."),
    new("Repeat work & automation", "Repeat an approved job",
      "Reopen artwork, settings, linked recipe assets and the recorded proof together.",
      ["Choose Open job and select the saved .renravikpack file. RenraVik audits its stored checksums.",
       "Review the customer, quantity, paper, printer and cost. If artwork or layout changes, export a fresh proof and record the new approval.",
       "Save a new package revision, then export the required PDF and operator documents. Keep the package internally for the next order."],
      ["openjob", "production", "export"], "A recorded approval identifies the revision and your recorded decision; it is not a customer signature or an automatic permission to print."),
    new("Repeat work & automation", "Set up a drop-folder workflow",
      "An experienced operator prepares a reusable workflow; colleagues submit PDFs to its named Input folder.",
      ["Prove the layout, checks and corrections using representative PDFs. Save a sequence if the job needs editing steps as well as imposition.",
       "Open Hot folders. Create separate Input, Output and Attention folders. Capture the tested layout or load the sequence; capture the required check selection, save the profile and Start.",
       "Give colleagues the Input location and explain the required source size/order. Delivered PDFs arrive in Output; held jobs go to Attention with reasons. Review the first output and follow the saved setup guide."],
      ["sequence", "preflight", "hotfolders"], "Current queues take PDFs from local folders and do not automatically merge a group of dropped files into one job. Costing and operator tickets are currently interactive. A dedicated perfect-bound workflow, network shares and unattended cost reports remain on the backlog. Closing a job keeps queues running; exiting RenraVik stops its desktop queues.")
  ];

  /// <summary>
  /// Indented output only; unlike GeometryJson it has no string enum converter, so enums are
  /// written as numbers.
  /// </summary>
  static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true };

  /// <summary>
  /// Every Check overload follows the same rule: a false condition throws with the check name as
  /// the message and stops the run, and a true one records the name, so checks holds only passed
  /// names in order.
  /// </summary>
  static void Check(bool condition, string name, ref AllEditingToolsResult result) {
    if (!condition)
      throw new InvalidOperationException(name);
    result.checks.Add(name);
  }

  /// <summary>
  /// RaiseEvent runs the button's Click handlers synchronously; awaiting LastOperation afterwards
  /// makes the caller wait for any asynchronous work the window exposes there before it inspects
  /// results.
  /// </summary>
  internal static async Task ClickAccessibilityAsync(AccessibilityWindow window, Button button) {
    button.RaiseEvent(new(ButtonBase.ClickEvent));
    await window.LastOperation;
  }

  /// <summary>
  /// Closing first and then awaiting LastOperation lets pending work drain; IsVisible is then
  /// polled every 20 ms for up to 20 seconds, and a window still visible after that throws.
  /// </summary>
  internal static async Task CloseAccessibilityAsync(AccessibilityWindow window) {
    window.Close();
    await window.LastOperation;
    var deadline = DateTime.UtcNow.AddSeconds(20);
    while (window.IsVisible && DateTime.UtcNow < deadline) await Task.Delay(20);
    if (window.IsVisible) throw new Exception("Accessibility preview failed to drain before close.");
  }

  static void Check(bool condition, string name, ref AccessibilityResult result) {
    if (!condition)
      throw new Exception(name);
    result.checks.Add(name);
  }

  static void Check(bool condition, string name, ref ButtonInventoryResult result) {
    if (!condition)
      throw new Exception(name);
    result.checks.Add(name);
  }

  /// <summary>
  /// First returns the first button in logical-tree order whose content text matches exactly, and
  /// throws InvalidOperationException when none matches.
  /// </summary>
  internal static Button FindButton(DependencyObject root, string text) =>
    LogicalDescendants(root).OfType<Button>().First(x => x.Content?.ToString() == text);

  static void Check(bool condition, string text, ref BundleQueueSmoke result) {
    if (!condition)
      throw new Exception(text);
    result.checks.Add(text);
  }

  /// <summary>
  /// The condition is tested before the deadline on every pass, so a condition that becomes true
  /// just after 40 seconds still returns normally; otherwise the check repeats every 60 ms.
  /// </summary>
  internal static async Task WaitForGroupedOutputAsync(Func<bool> condition) {
    var end = DateTime.UtcNow.AddSeconds(40);
    while (!condition())
      if (DateTime.UtcNow > end) throw new InvalidOperationException("Timed out waiting for grouped workflow output.");
      else
        await Task.Delay(60);
  }

  /// <summary>
  /// Close is called only when the window is still visible, and nothing is awaited beyond polling
  /// IsVisible every 20 ms against a 20 second limit.
  /// </summary>
  internal static async Task CloseColourToolAsync(Window w) {
    if (w.IsVisible) w.Close();
    var deadline = DateTime.UtcNow.AddSeconds(20);
    while (w.IsVisible) {
      if (DateTime.UtcNow > deadline) throw new Exception("Colour tool failed to drain and close");
      await Task.Delay(20);
    }
  }

  /// <summary>
  /// Builds a four-page test PDF in memory, one page per fill operator, each page holding one
  /// filled rectangle. Passing changed replaces the first page's gray fill with the same RGB fill
  /// used on page two.
  /// </summary>
  internal static byte[] ColourSamplePdf(bool changed = false) {
    using var d = new PdfDocument {
      Options = { ColorMode = PdfSharp.Pdf.PdfColorMode.Undefined }
    };
    string[] ops = [changed ? "1 0 0 rg" : "0 g", "1 0 0 rg", "0 0 0 .6 k", "0 0 0 rg"];
    foreach (var op in ops) {
      // Each page is 80 × 100 mm, about 226.8 × 283.5 pt, so the rectangle from (20, 20) to (170,
      // 220) pt fits inside with margin on every side.
      var p = d.AddPage();
      p.Width = XUnit.FromMillimeter(80);
      p.Height = XUnit.FromMillimeter(100);
      // The raw content stream sets the fill colour, draws a 150 × 200 pt rectangle at (20, 20)
      // with re, and fills it with f.
      p.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(op + " 20 20 150 200 re f"));
    }
    using var ms = new MemoryStream();
    // False keeps the memory stream open after saving, so ToArray can still read the bytes.
    d.Save(ms, false);
    return ms.ToArray();
  }

  static void Check(bool condition, string name, ref CloudGroupWorkflowResult result) {
    if (!condition)
      throw new Exception(name);
    result.checks.Add(name);
  }

  void AddCompanion(object sender, RoutedEventArgs e) {
    SendToCompanion();
  }

  /// <summary>
  /// Looser than AlmostEqual: 1.0002 and 1.0 differ by 0.0002 and count as equal, while 1.0004 and
  /// 1.0 do not.
  /// </summary>
  internal static bool NearlyEqual(double a, double b) => Math.Abs(a - b) < 0.0003;

  /// <summary>
  /// Depends on a fixed layout: the text box's parent must be a Grid whose second child is a
  /// StackPanel with a RepeatButton first. Any other layout throws a cast or index exception
  /// instead of clicking.
  /// </summary>
  internal static void Plus(TextBox input) {
    var row = (Grid)input.Parent;
    var panel = (StackPanel)row.Children[1];
    var step = (RepeatButton)panel.Children[0];
    step.RaiseEvent(new(ButtonBase.ClickEvent));
  }

  /// <summary>
  /// After Close, the method waits for both Ready and LastRender before polling, so the window's
  /// startup and last render must finish before visibility is checked.
  /// </summary>
  internal static async Task CloseDrawPageAsync(DrawPageWindow window) {
    window.Close();
    await window.Ready;
    await window.LastRender;
    var deadline = DateTime.UtcNow.AddSeconds(20);
    while (window.IsVisible && DateTime.UtcNow < deadline) await Task.Delay(20);
    if (window.IsVisible) throw new InvalidOperationException("Draw page window did not close after rendering drained.");
  }

  /// <summary>
  /// Finds the first TextBlock whose text equals the label exactly and returns the next child in
  /// the same panel. The label's parent must be a Panel and the label must not be its last child,
  /// and the result must be castable to T.
  /// </summary>
  internal static T FieldAfter<T>(DependencyObject root, string label) where T : FrameworkElement {
    var l = LogicalDescendants(root).OfType<TextBlock>().First(x => x.Text == label);
    var p = (Panel)l.Parent;
    return (T)p.Children[p.Children.IndexOf(l) + 1];
  }

  internal static Button LabelledButton(DependencyObject root, string label) => LogicalDescendants(root).OfType<Button>().First(x => x.Content?.ToString() == label);

  /// <summary>
  /// Raises Click on the first matching button; the handlers run before this returns, but any
  /// asynchronous work they start is not awaited.
  /// </summary>
  internal static void ClickLabelled(DependencyObject root, string label) => LabelledButton(root, label).RaiseEvent(new(ButtonBase.ClickEvent));

  static void Check(bool value, string description, ref PageCompareResult result) {
    if (!value)
      throw new InvalidOperationException(description);
    result.checks.Add(description);
  }

  /// <summary>
  /// Strict tolerance of one millionth: 0.1 + 0.2 and 0.3 compare equal here, but values 0.00001
  /// apart do not.
  /// </summary>
  internal static bool AlmostEqual(double a, double b) => Math.Abs(a - b) < 1e-06;

  /// <summary>
  /// Same close-and-poll pattern as the colour tool: close if visible, then wait up to 20 seconds
  /// in 20 ms steps.
  /// </summary>
  internal static async Task CloseFinishingEstimateAsync(Window window) {
    if (window.IsVisible)
      window.Close();
    var deadline = DateTime.UtcNow.AddSeconds(20);
    while (window.IsVisible) {
      if (DateTime.UtcNow > deadline) throw new Exception("Finishing estimate did not drain");
      await Task.Delay(20);
    }
  }

  /// <summary>
  /// Unlike the other overloads, a passing check is recorded with a PASS prefix, so entries read as
  /// PASS followed by the name.
  /// </summary>
  static void Check(bool ok, string name, ref PreviewReleaseCheck result) {
    if (!ok) {
      throw new Exception(name);
    }

    result.checks.Add("PASS " + name);
  }

  static void Check(bool ok, string label, ref ImpositionExercise result) {
    if (!ok) {
      throw new InvalidOperationException(label);
    }

    result.checks.Add(label);
  }

  static void Check(bool value, string message, ref PreviewClosesDuringDestructiveTransitionResult result) {
    if (!value)
      throw new InvalidOperationException(message);
    result.checks.Add(message);
  }

  /// <summary>
  /// Closes only if visible, then polls every 20 ms; a window still open after 20 seconds throws.
  /// </summary>
  internal static async Task ClosePreviewAsync(Window window) {
    if (window.IsVisible)
      window.Close();
    var end = DateTime.UtcNow.AddSeconds(20);
    while (window.IsVisible) {
      if (DateTime.UtcNow > end) throw new Exception("Preview did not finish closing");
      await Task.Delay(20);
    }
  }

  /// <summary>
  /// Uses Single rather than First, so a label that matches no button or more than one button
  /// throws; duplicate captions fail the test here.
  /// </summary>
  internal static Button OnlyButton(DependencyObject parent, string text) =>
    MouseMenus.Walk<Button>(parent).Single(b => b.Content?.ToString() == text);

  internal static void ClickOnlyButton(DependencyObject parent, string text) => OnlyButton(parent, text).RaiseEvent(new(ButtonBase.ClickEvent));

  /// <summary>
  /// The window is shown before Ready is awaited, and a non-null PreviewFailure becomes an
  /// exception carrying that text. On success the window is returned still open, and the caller is
  /// responsible for closing it.
  /// </summary>
  internal static async Task<FormCostWindow> OpenFormCostAsync(ProductionCentreWindow centre) {
    var w = centre.CreateFormCostWindow();
    w.Show();
    await w.Ready;
    if (w.PreviewFailure is { } f) throw new Exception(f);
    return w;
  }

  /// <summary>
  /// Exactly one TabControl must exist in the centre; index 3 is the fourth tab, and UpdateLayout
  /// forces a layout pass so that tab's content is measured and arranged before the caller reads
  /// it.
  /// </summary>
  internal static void SelectFourthTab(ProductionCentreWindow centre) {
    MouseMenus.Walk<TabControl>(centre).Single().SelectedIndex = 3;
    centre.UpdateLayout();
  }

  static void Check(bool value, string name, ref ProductionCentreResult result) {
    if (!value)
      throw new Exception(name);
    result.checks.Add(name);
  }

  /// <summary>
  /// Throws with the message when the condition is false; unlike Check, nothing is recorded on
  /// success.
  /// </summary>
  internal static string Require(bool condition, string message) {
    if (!condition)
      throw new Exception(message);
    return message;
  }

  /// <summary>
  /// Same click-then-await pattern as the accessibility helper, but it waits on the window's
  /// LastAction task.
  /// </summary>
  internal static async Task ClickIntakeAsync(IntakeWorkshop window, Button button) {
    button.RaiseEvent(new(ButtonBase.ClickEvent));
    await window.LastAction;
  }

  /// <summary>
  /// Tests the condition first, then waits in 25 ms steps and throws once 20 seconds have passed
  /// without success.
  /// </summary>
  internal static async Task WaitForUiAsync(Func<bool> condition) {
    var end = DateTime.UtcNow.AddSeconds(20);
    while (!condition())
      if (DateTime.UtcNow > end)
        throw new Exception("Timed out waiting for the UI operation.");
      else
        await Task.Delay(25);
  }

  /// <summary>
  /// Depth-first, pre-order walk of the logical tree: each child is yielded before its own
  /// descendants. Non-DependencyObject children such as plain string content are skipped by OfType.
  /// </summary>
  internal static IEnumerable<DependencyObject> Walk(DependencyObject node) {
    foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>()) {
      yield return child;
      foreach (var c in Walk(child)) {
        yield return c;
      }
    }
  }

  /// <summary>
  /// Serialises the original using the given runtime type, then overwrites one property per input
  /// according to the kind of control. A new JsonObject is returned, and the original object is not
  /// touched.
  /// </summary>
  internal static JsonObject ApplyInputs(object original, Type type, Dictionary<string, FrameworkElement> inputs) {
    var data = JsonSerializer.SerializeToNode(original, type)!.AsObject();
    foreach (var (name, input) in inputs) {
      var p = type.GetProperty(name)!;
      if (input is CheckBox check) {
        // An unchecked or indeterminate check box (IsChecked false or null) stores false.
        data[name] = check.IsChecked == true;
      } else if (input is ComboBox combo) {
        // The combo box's selected text is parsed as a name of the property's enum type, and its
        // numeric value is stored rather than the name.
        data[name] = Convert.ToInt32(Enum.Parse(p.PropertyType, (string)combo.SelectedItem!), CultureInfo.InvariantCulture);
      } else if (p.PropertyType == typeof(string)) {
        data[name] = ((TextBox)input).Text;
      } else if (p.PropertyType == typeof(int)) {
        // Parses with the current culture and accepts only whole numbers, so input such as 3.0 is
        // rejected with a LayoutException naming the field.
        if (!int.TryParse(((TextBox)input).Text, out var whole)) throw new LayoutException("Enter a whole number for " + name);
        data[name] = whole;
      } else {
        // Invariant culture with NumberStyles.Float means 12.5 parses but 12,5 does not. NaN and
        // Infinity parse, but the IsFinite test rejects them.
        if (!double.TryParse(((TextBox)input).Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number))
          throw new LayoutException("Enter a finite number for " + name);
        data[name] = number;
      }
    }
    return data;
  }

  /// <summary>
  /// Timer tick handler; it must return void to match the event signature, so the refresh is
  /// awaited inside an async void method.
  /// </summary>
  async void OnLicenceRefreshTick(
    object? sender,
    EventArgs e) => await RefreshLicenceQuietlyAsync();

  /// <summary>
  /// Stops the licence refresh timer so that no further ticks call the quiet refresh.
  /// </summary>
  void StopLicenceRefresh(
  object? sender,
  EventArgs e) => licenceRefreshTimer.Stop();

  internal static void Expect(bool condition, string message) {
    if (!condition)
      throw new Exception(message);
  }

  /// <summary>
  /// Registers a menu item through MouseMenus.Action, wrapping the action so that any exception it
  /// throws is passed to Error as its message instead of escaping the menu handler. The enabled
  /// flag is passed through unchanged.
  /// </summary>
  void
    Item(
    ItemsControl parent,
    string title,
    Action run,
    bool enabled = true
  ) =>
    MouseMenus.Action(
      parent,
      title,
      () => {
        try {
          run();
        } catch (Exception ex) {
          Error(ex.Message);
        }
      },
      enabled
    );

  async void OnDebounceTick(
    object? sender,
    EventArgs e)
  {
    // Stopping the timer first makes each debounce start produce a single tick, so a burst of
    // changes leads to one refresh rather than one per interval.
    debounce.Stop();
    await RefreshPreviewAsync();
  }

  void InvalidatePreview(
    object? sender,
    EventArgs e)
  {
    // Both revision counters are advanced, any pending debounce tick is cancelled and the current
    // preview stream is released. No new refresh is scheduled here.
    revision++; sourceRevision++; debounce.Stop();
    previewStream?.Dispose();
  }

  PageItem ToPageItem(
    SourcePage p)
  {
    // Only the media box is used for the size shown in the page list.
    var box = p.Size(
      RenraVik.Core
        .BoxKind.Media);

    // job must already be set, because its null check is suppressed. For a 210 × 297 box the
    // details read 210 × 297 mm · portrait; a square page is also labelled portrait, since
    // landscape needs width strictly greater than height.
    return new() {
      Title = PageTitle(
        job!,
        p.Index),
      ThumbnailHeight = programPreferences.ThumbnailHeight,
      Details =
        $"{box.Width:0.##} × {box.Height:0.##} mm · {(box.Width > box.Height ? "landscape" : "portrait")}\nPDF rotation {p.Rotation}°"
    };
  }

  /// <summary>
  /// A missing box gives a fixed phrase. Otherwise the left, bottom, right and top edges are
  /// printed in points with up to two decimals, for example [0, 0, 595.28, 841.89] pt.
  /// </summary>
  internal static string Desc(
    PdfBox? b) =>
    b is null
      ? (
        "not explicitly present"
      )
      : $"[{b.X:0.##}, {b.Y:0.##}, {b.Right:0.##}, {b.Top:0.##}] pt";

  static void Check(bool ok, string title, ref MultiPageNumberingResult result) {
    if (!ok) {
      throw new Exception(title);
    }

    result.checks.Add(title);
  }

  static void Check(bool condition, string name, ref MultiDocumentResult result) {
    if (!condition)
      throw new InvalidOperationException(name);
    result.checks.Add(name);
  }

  /// <summary>
  /// Raises Click on the button and then awaits the window's LastOperation, so the OCR font
  /// window's pending work finishes before the caller continues.
  /// </summary>
  internal static async Task ClickOcrFontAsync(OcrFontWindow window, Button button) {
    button.RaiseEvent(new(ButtonBase.ClickEvent));
    await window.LastOperation;
  }

  /// <summary>
  /// Closes, waits for LastOperation, then polls visibility for up to 20 seconds and throws if the
  /// window is still showing.
  /// </summary>
  internal static async Task CloseOcrFontAsync(OcrFontWindow window) {
    window.Close();
    await window.LastOperation;
    var deadline = DateTime.UtcNow.AddSeconds(20);
    while (window.IsVisible && DateTime.UtcNow < deadline) await Task.Delay(20);
    if (window.IsVisible) throw new Exception("OCR font preview did not drain.");
  }

  /// <summary>
  /// Runs the button's Click handlers synchronously, with no waiting on work they start.
  /// </summary>
  internal static void Click(Button button) => button.RaiseEvent(new(ButtonBase.ClickEvent));

  /// <summary>
  /// Behaves like ClickOcrFontAsync, but goes through Click.
  /// </summary>
  internal static async Task PressOcrFontAsync(OcrFontWindow window, Button button) {
    Click(button);
    await window.LastOperation;
  }

  /// <summary>
  /// Adds a padded button to the result's actions panel; each click invokes the given action
  /// directly, with no error handling around it.
  /// </summary>
  static void AddAction(string title, Action action, ref OfflineOcrResult result) {
    var b = new Button { Content = title, Padding = new(7, 3, 7, 3) };
    b.Click += (_, _) => action();
    result.actions.Children.Add(b);
  }

  /// <summary>
  /// Same behaviour as Require and Expect: it throws with the message when the condition is false
  /// and records nothing.
  /// </summary>
  internal static void Ensure(bool condition, string message) {
    if (!condition)
      throw new Exception(message);
  }
}
