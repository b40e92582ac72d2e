/*
 * Runs a print dialog in three stages that must happen in order. First, a Windows driver choice
 * sets the paper size and printable area. Next, a preview renders the selected pages against that
 * area. Last, printing is allowed only while the settings still match the preview. Any settings
 * change calls Invalidate, which drops the preview and so disables Print. Preview, render and
 * print all go through RunAsync, which runs one task at a time and shows failures in the status
 * line. The host's state string taken at construction is checked again before preview and before
 * print.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RenraVik.Core;
using RenraVik.Pdf;

using PageRange = RenraVik.Core.PageRange;
namespace RenraVik.App;

internal sealed class DirectPrintWindow : Window
{
  private readonly MainWindow host;
  private readonly PdfJob source;
  private readonly LayoutPlan? layout;
  /// <summary>
  /// Snapshot of the host state when the window opened; RequireCurrent refuses work once
  /// host.AutoFixState() no longer matches it.
  /// </summary>
  private readonly string sourceState;
  private readonly ComboBox mode = new() { ItemsSource = new[] { "Source pages · full paper", "Imposed press sheets" }, SelectedIndex = 0 };
  /// <summary>
  /// Items are boxed ints, so PrintAsync reads SelectedItem with an int cast.
  /// </summary>
  private readonly ComboBox quality = new() { ItemsSource = new[] { 150, 300, 600 }, SelectedItem = 600 };
  private readonly ComboBox scaling = new() { ItemsSource = new[] { "Actual size · 100%", "Shrink to printable area" }, SelectedIndex = 0 };
  private readonly TextBox range = new() { Text = "all" };
  private readonly TextBlock printer = Text(), status = Text(), dimensions = Text();
  private readonly Button settings = new() { Content = "Printer & driver settings…" }, preview = new() { Content = "Preview print" };
  private readonly Button print = new() { Content = "Print to selected printer", IsEnabled = false };
  private readonly CheckBox acceptClip = new() { Content = "I accept the listed clipping at actual size", Visibility = Visibility.Collapsed };
  private readonly Image image = new();
  private readonly PageNavigator navigator = new();
  /// <summary>
  /// Null until the Windows dialog has been confirmed, and reset to null when reading the driver's
  /// capabilities fails.
  /// </summary>
  private System.Windows.Controls.PrintDialog? dialog;
  /// <summary>
  /// Document the last preview was built from, either the source itself or an exported imposed
  /// copy; null keeps Print disabled.
  /// </summary>
  private PdfJob? printableDocument;
  /// <summary>
  /// Page indices into printableDocument.Pages picked by the range text; navigator position N shows
  /// selected[N - 1].
  /// </summary>
  private int[] selected = Array.Empty<int>();
  /// <summary>
  /// Paper size and printable area in WPF units of 1/96 inch, as the driver reported them.
  /// </summary>
  private Size media;
  private Rect imageable;
  private string previewKey = "";
  /// <summary>
  /// While working is set, closing and new tasks are refused; closing is set once the window may
  /// close, so RunAsync starts nothing more.
  /// </summary>
  private bool working, closing;

  private static TextBlock Text() => new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 10) };

  internal DirectPrintWindow(MainWindow host, PdfJob source, LayoutPlan? layout, string sourceState)
  {
    // Offers a single output choice, so imposed sheets cannot be selected in this product context.
    if (ProductContext.IsOffice)
    {
      mode.ItemsSource = new[] { "Document pages · full paper" };
      mode.SelectedIndex = 0;
    }
    this.host = host;
    this.source = source;
    this.layout = layout;
    this.sourceState = sourceState;
    Owner = host;
    Title = "Direct print · office and hard-copy proof";
    Width = 1100; Height = 820; MinWidth = 850; MinHeight = 650; Background = Brushes.White;
    var root = new DockPanel { Margin = new Thickness(20), Background = Brushes.White };
    Content = root;
    var heading = new TextBlock { Text = "Print using an installed Windows driver", FontSize = 24, Margin = new Thickness(0, 0, 0, 15) };
    DockPanel.SetDock(heading, Dock.Top); root.Children.Add(heading);
    var bottom = new StackPanel(); DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
    bottom.Children.Add(acceptClip); bottom.Children.Add(print); bottom.Children.Add(status);
    var grid = new Grid(); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(310) }); grid.ColumnDefinitions.Add(new ColumnDefinition());
    root.Children.Add(grid);
    var left = new StackPanel { Margin = new Thickness(0, 0, 20, 0) };
    grid.Children.Add(left);
    left.Children.Add(settings); left.Children.Add(printer);
    left.Children.Add(new TextBlock { Text = "Output" }); left.Children.Add(mode);
    left.Children.Add(new TextBlock { Text = "Pages / sheet sides · all, 1..4, odd, even" }); left.Children.Add(range);
    left.Children.Add(new TextBlock { Text = "Scaling" }); left.Children.Add(scaling);
    left.Children.Add(new TextBlock { Text = "Rendered print resolution · DPI" }); left.Children.Add(quality);
    left.Children.Add(preview); left.Children.Add(dimensions);
    left.Children.Add(new TextBlock { Text = "Driver settings provide available paper, copies, duplex and colour options. Confirm those settings in the Windows dialog; nothing is sent until you choose Print here.\n\nPages are rendered at the selected resolution for Windows printing. For vector/separation production output, use Export → Printer PDF. This preview does not simulate the printer's colours or overprint.", TextWrapping = TextWrapping.Wrap, FontSize = 12 });
    var right = new DockPanel();
    Grid.SetColumn(right, 1);
    grid.Children.Add(right);
    DockPanel.SetDock(navigator, Dock.Top); right.Children.Add(navigator);
    right.Children.Add(new PreviewZoom(image));
    settings.Click += (_, _) => ChooseDriver();
    preview.Click += async (_, _) => await RunAsync(PreviewAsync);
    print.Click += async (_, _) => await RunAsync(PrintAsync);
    mode.SelectionChanged += (_, _) => Invalidate();
    quality.SelectionChanged += (_, _) => Invalidate();
    scaling.SelectionChanged += (_, _) => Invalidate();
    range.TextChanged += (_, _) => Invalidate();
    acceptClip.Checked += (_, _) => UpdatePrint();
    acceptClip.Unchecked += (_, _) => UpdatePrint();
    // Paging re-renders only the current page, and only when a preview exists and no task is
    // running.
    navigator.Changed += async _ => { if (!working && printableDocument != null) await RunAsync(RenderAsync); };
    Closing += (_, e) =>
    {
      if (working)
      {
        e.Cancel = true;
        status.Text = "Wait for the active preview or Windows spool submission to finish before closing.";
      }
      else closing = true;
    };
    printer.Text = "Choose an installed printer and its driver settings.";
    if (layout != null) mode.SelectedIndex = 1;
  }

  /// <summary>
  /// Joins every input that shapes the output, for example "0/all/0/600/" followed by the queue
  /// name; any change makes it differ from previewKey.
  /// </summary>
  private string Key() => mode.SelectedIndex + "/" + range.Text + "/" + scaling.SelectedIndex + "/" + quality.SelectedItem + "/" + dialog?.PrintQueue?.FullName;
  private void Invalidate() { previewKey = ""; printableDocument = null; image.Source = null; acceptClip.IsChecked = false; UpdatePrint(); }
  /// <summary>
  /// Print needs all of these: no running task, a chosen queue, a preview document, a preview made
  /// with the current settings, and the box ticked when clipping was found.
  /// </summary>
  private void UpdatePrint() => print.IsEnabled = !working && dialog?.PrintQueue != null && printableDocument != null && previewKey == Key() && (acceptClip.Visibility != Visibility.Visible || acceptClip.IsChecked == true);

  private async Task RunAsync(Func<Task> action)
  {
    if (working || closing) return;
    working = true; mode.IsEnabled = quality.IsEnabled = scaling.IsEnabled = range.IsEnabled = settings.IsEnabled = preview.IsEnabled = false; UpdatePrint();
    try { await action(); }
    catch (Exception e) { status.Text = e.Message; }
    finally { working = false; mode.IsEnabled = quality.IsEnabled = scaling.IsEnabled = range.IsEnabled = settings.IsEnabled = preview.IsEnabled = true; UpdatePrint(); }
  }
  private void RequireCurrent() { if (host.AutoFixState() != sourceState) throw new LayoutException("The working PDF or layout changed. Reopen Print for the current revision."); }

  private void ChooseDriver()
  {
    try
    {
      // Created once and reused, so later openings start from the previous driver ticket; page
      // selection is off because the range box handles it.
      dialog ??= new System.Windows.Controls.PrintDialog { UserPageRangeEnabled = false, SelectedPagesEnabled = false, CurrentPageEnabled = false };
      if (dialog.ShowDialog() != true) return;
      // Invalidated before capabilities are read, so the old preview cannot survive a new driver
      // choice even if reading fails.
      Invalidate();
      var capabilities = dialog.PrintQueue.GetPrintCapabilities(dialog.PrintTicket);
      var area = capabilities.PageImageableArea ?? throw new LayoutException("This driver did not report its printable area.");
      double width = capabilities.OrientedPageMediaWidth ?? dialog.PrintTicket.PageMediaSize?.Width ?? 0;
      double height = capabilities.OrientedPageMediaHeight ?? dialog.PrintTicket.PageMediaSize?.Height ?? 0;
      media = new Size(width, height); imageable = new Rect(area.OriginWidth, area.OriginHeight, area.ExtentWidth, area.ExtentHeight);
      // Computes and discards the placement of a 100 × 100 page; any exception from it reaches the
      // catch below, which clears the driver choice.
      PrintPlacement.Calculate(100, 100, media, imageable, false);
      // WPF units are 1/96 inch, so width × 25.4 / 96 gives millimetres: 794 units shows as 210.1
      // mm.
      printer.Text = $"{dialog.PrintQueue.FullName}\nPaper {width * 25.4 / 96:0.0} × {height * 25.4 / 96:0.0} mm\n{dialog.PrintTicket.CopyCount ?? 1} copies · {dialog.PrintTicket.Duplexing?.ToString() ?? "Driver duplex default"}";
      status.Text = "Driver settings selected. Preview the output before printing.";
    }
    catch (Exception e) { dialog = null; Invalidate(); printer.Text = "Printer unavailable."; status.Text = e.Message; }
  }
  private async Task PreviewAsync()
  {
    RequireCurrent();
    if (dialog?.PrintQueue == null) throw new LayoutException("Choose an installed printer first.");
    Invalidate(); 
    PdfJob pdf;
    if (mode.SelectedIndex == 0) pdf = source;
    else
    {
      if (layout == null) throw new LayoutException("Build a valid imposed layout before printing sheets.");
      // Exports the imposed layout and parses it back on a worker thread, giving a separate
      // document whose pages are the press sheets.
      pdf = await Task.Run(() => PdfJob.FromBytes(source.Export(layout), source.SourcePath));
    }
    // Parsed against the chosen document's page count, so the same text selects source pages or
    // sheet sides depending on mode.
    var pages = PageRange.Parse(range.Text, pdf.Pages.Count, false);
    var placements = pages.Select(p => { var size = pdf.Pages[p].Size(); return PrintPlacement.Calculate(size.Width, size.Height, media, imageable, scaling.SelectedIndex == 1); }).ToArray();
    var clipped = placements.Count(p => p.Clipped);
    acceptClip.Visibility = clipped > 0 ? Visibility.Visible : Visibility.Collapsed;
    // An empty selection makes Min throw here, and RunAsync reports that in the status line.
    dimensions.Text = $"{pages.Length} selected output page(s)\nScale {placements.Min(p => p.Scale) * 100:0.0}–{placements.Max(p => p.Scale) * 100:0.0}%\n{clipped} page(s) extend outside the driver printable area.";
    printableDocument = pdf;
    selected = pages;
    navigator.SetRange(pages.Length);
    await RenderAsync();
    // Checked again because the host may have changed during the awaited render; previewKey is set
    // last, so Print enables only after a complete preview.
    RequireCurrent(); previewKey = Key(); status.Text = "Preview ready. Pink boundary shows the driver's printable area; guides do not print.";
  }
  private async Task RenderAsync()
  {
    if (printableDocument == null) return;
    int page = selected[navigator.Value - 1];
    var size = printableDocument.Pages[page].Size();
    var placement = PrintPlacement.Calculate(size.Width, size.Height, media, imageable, scaling.SelectedIndex == 1);
    // Preview always rasterises at 150 DPI; the quality choice applies only to printing.
    var bitmap = await MainWindow.PrintBitmapAsync(printableDocument, page, 150, placement.Scale);
    var visual = new DrawingVisual();
    // Fits the paper into a 1000-unit box: for 794 × 1123 paper, screen is about 0.890, giving
    // roughly 708 × 1000 pixels.
    double screen = Math.Min(1000 / media.Width, 1000 / media.Height);
    using (var context = visual.RenderOpen())
    {
      context.PushTransform(new ScaleTransform(screen, screen));
      context.DrawRectangle(Brushes.White, null, new Rect(new Point(), media));
      // Clips artwork to the printable area; the first Pop removes this clip and the second
      // removes the scale, while the 1 / screen pen keeps the boundary one pixel wide.
      context.PushClip(new RectangleGeometry(imageable));
      context.DrawImage(bitmap, placement.Artwork);
      context.Pop();
      context.DrawRectangle(null, new Pen(Brushes.DeepPink, 1 / screen), imageable);
      context.Pop();
    }
    var output = new RenderTargetBitmap((int)Math.Ceiling(media.Width * screen), (int)Math.Ceiling(media.Height * screen), 96, 96, PixelFormats.Pbgra32);
    output.Render(visual); output.Freeze(); image.Source = output;
  }
  private async Task PrintAsync()
  {
    RequireCurrent();
    // Repeats the enable conditions because state can change between the button enabling and this
    // handler running.
    if (printableDocument == null || dialog?.PrintQueue == null || previewKey != Key() || (acceptClip.Visibility == Visibility.Visible && acceptClip.IsChecked != true)) throw new LayoutException("Preview the current output and resolve any clipping first.");
    var paginator = new PdfPrintPaginator(printableDocument, selected, media, imageable, scaling.SelectedIndex == 1, (int)quality.SelectedItem!);
    // Yields at render priority so the status text paints before the blocking PrintDocument call.
    status.Text = "Submitting the selected pages to the Windows printer queue…"; await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
    // Source pages need the Personal tier and imposed sheets the Professional tier; the check runs
    // before anything is spooled.
    Licensing.Require(mode.SelectedIndex == 0 ? LicenceTier.Personal : LicenceTier.Professional, "Windows printing");
    dialog.PrintDocument(paginator, "RenraVik · " + Path.GetFileName(source.SourcePath));
    // Clearing previewKey disables Print, so printing again needs a fresh preview.
    previewKey = ""; status.Text = "Submitted to " + dialog.PrintQueue.FullName + ". Check the Windows queue and the physical output; submission does not prove a page was printed.";
  }
}
