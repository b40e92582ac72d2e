/*
 * Lets the user check and correct the words recognized on one page. It copies the page's words
 * into editable grid rows and shows the rendered page image on a canvas. The selected word's box
 * is drawn over the image, with its millimetre position scaled to canvas pixels. The image is
 * loaded asynchronously once the window has loaded, and Ready exposes that task. Apply commits any
 * pending grid edit, rebuilds the page from the rows, validates it off the UI thread, stores it in
 * Result and closes the dialog with true.
 */
using RenraVik.Core;
using RenraVik.Pdf;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using static RenraVik.App.OcrSearchText;
using Button = System.Windows.Controls.Button;
using DataGrid = System.Windows.Controls.DataGrid;

namespace RenraVik.App;

/// <summary>
/// Builds its whole UI in the constructor; there is no XAML. Callers read Result only after
/// ShowDialog returns true.
/// </summary>
internal sealed class OcrWordsWindow : Window
{
    /// <summary>
    /// Editable copy of one recognized word. It raises no change notifications, so an edit moves
    /// the highlight only when Draw next runs, on the next selection or size change.
    /// </summary>
    internal sealed class WordRow
    {
        public string Text { get; set; } = "";
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// Converts the row back to an immutable word when the reviewed page is built.
        /// </summary>
        public RecognizedWord Word() => new(Text, X, Y, Width, Height);
    }

    /// <summary>
    /// Stays null until an Apply succeeds. It is assigned before DialogResult, so a caller that
    /// sees true can read it.
    /// </summary>
    internal RecognizedPage Result { get; private set; } = null!;
    /// <summary>
    /// Points to ReviewedPageAsync, so the validated page can be produced without clicking Apply.
    /// </summary>
    internal Func<Task<RecognizedPage>> Review { get; }
    /// <summary>
    /// Already complete at construction. On Loaded it is replaced by the image-loading task, which
    /// never faults because InitializeAsync catches every exception.
    /// </summary>
    internal Task Ready { get; private set; } = Task.CompletedTask;

    internal OcrWordsWindow(MainWindow host, PdfJob source, RecognizedPage page)
    {
        // Copying the words into rows leaves page.Words untouched until ReviewedPageAsync builds a
        // new page with the `with` expression.
        var rows = new ObservableCollection<WordRow>(page.Words.Select(w => new WordRow { Text = w.Text, X = w.X, Y = w.Y, Width = w.Width, Height = w.Height }));
        var canvas = new Canvas { Background = Brushes.White };
        // The status line reports width and height in mm, and Draw divides word positions by them.
        // page.Page is zero-based.
        var (width, height) = source.Pages[page.Page].Size();
        // Rows cannot be added. A word is dropped by clearing its Text, because blank rows are
        // skipped when the page is rebuilt.
        var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, ItemsSource = rows, Height = 300 };
        var status = new TextBlock { Text = SharedDesktop.DesktopLanguage.Translate("Loading page image…"), Foreground = new SolidColorBrush(Colors.DimGray) };
        // Clears the canvas first, so the previous box disappears even when the new selection is
        // rejected. Scaling example: a page 210 mm wide on a 750-pixel canvas puts a word at X =
        // 21 mm, Width = 42 mm at left 75 px with width 150 px.
        void Draw()
        {
            canvas.Children.Clear();
            // Adding the four values catches a NaN or an infinity in any of them, and an
            // overflowing sum, with one finite check. Boxes with zero or negative size are
            // skipped. When a row is rejected, the status text keeps its previous value.
            if (grid.SelectedItem is not WordRow row || !double.IsFinite(row.X + row.Y + row.Width + row.Height) || row.Width <= 0 || row.Height <= 0) return;
            // The fill is translucent amber, with alpha 65 out of 255, so the word stays visible
            // under the box.
            var box = new Rectangle { Width = row.Width / width * canvas.Width, Height = row.Height / height * canvas.Height, Fill = new SolidColorBrush(Color.FromArgb(65, 240, 170, 0)), Stroke = Brushes.OrangeRed, StrokeThickness = 2 };
            Canvas.SetLeft(box, row.X / width * canvas.Width); Canvas.SetTop(box, row.Y / height * canvas.Height);
            canvas.Children.Add(box);
            // Shows the page number one-based and the sizes with up to three decimals.
            status.Text = $"Page {page.Page + 1}: {width:0.###} × {height:0.###} mm; selected word: {row.Text}";
        }
        async Task<RecognizedPage> ReviewedPageAsync()
        {
            // Pending cell and row edits are committed before the rows are read. A value that
            // cannot be converted makes the commit fail, and the exception message reaches the
            // status line through the Apply handler.
            if (!grid.CommitEdit(DataGridEditingUnit.Cell, true) || !grid.CommitEdit(DataGridEditingUnit.Row, true)) throw new LayoutException("Finish editing the current word and correct any invalid numeric input.");
            // Example: rows "Total", "" and "42.00" give two words and the Text "Total 42.00". The
            // page's other properties carry over unchanged.
            var words = rows.Where(r => !string.IsNullOrWhiteSpace(r.Text)).Select(r => r.Word()).ToArray();
            var result = page with { Words = words, Text = string.Join(" ", words.Select(w => w.Text)) };
            // Validation runs on a pool thread inside a single-page record built from the source's
            // Sha256. Any exception it throws surfaces through the await.
            await Task.Run(() => OcrFonts.ValidateWords(source, new OcrRecord(source.Sha256, "reviewed", [result], null)));
            return result;
        }
        Review = ReviewedPageAsync;
        grid.SelectionChanged += (_, _) => Draw(); grid.SizeChanged += (_, _) => Draw();
        // The image is loaded after the window has loaded, not in the constructor.
        Loaded += (_, _) => Ready = InitializeAsync();

        async Task InitializeAsync()
        {
            try
            {
                // Requests a 750-pixel-wide rendering. The canvas then takes the actual bitmap
                // size.
                var image = await host.ToolBitmapAsync(source, page.Page, width: 750);
                // Giving the canvas the bitmap's pixel size, with a Fill brush, makes the scale
                // used in Draw line up exactly with the image.
                canvas.Width = image.PixelWidth; canvas.Height = image.PixelHeight;
                canvas.Background = new ImageBrush(image) { Stretch = Stretch.Fill };
                // Preselects the first word, or nothing if the page has no words. The explicit
                // Draw then covers the case where the selection did not change but the canvas size
                // now has.
                grid.SelectedIndex = rows.Count > 0 ? 0 : -1;
                Draw();
            }
            catch (Exception ex) { status.Text = ex.Message; }
        }
        // Apply disables itself while a review is running, so a second click cannot start a
        // parallel validation. The finally block turns it back on after success or failure.
        var save = new Button { Content = SharedDesktop.DesktopLanguage.Translate("Apply corrections"), Padding = new Thickness(10, 4, 10, 4) };
        save.Click += async (_, _) =>
        {
            save.IsEnabled = false;
            try { Result = await Review(); DialogResult = true; }
            catch (Exception exception) { status.Text = exception.Message; }
            finally { save.IsEnabled = true; }
        };
        Title = SharedDesktop.DesktopLanguage.Translate("OCR words — RenraVik"); Width = 860; Height = 610;
        // The Viewbox scales the canvas uniformly. Because the highlight is placed in canvas
        // pixels, it stays aligned with the image at any window size. Close is the cancel button,
        // so Escape closes the window without setting Result.
        Content = new DockPanel { Margin = new Thickness(14) }.End(
            new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) }.With(
                new Button { Content = SharedDesktop.DesktopLanguage.Translate("Close"), IsCancel = true, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0) }, save))
            .Fill(
                new TextBlock { Text = T("Edit misrecognized words to improve search at the selected point. Unapplied corrections are not retained; saving inserts the corrected search layer."), Margin = new Thickness(0, 0, 0, 6), TextWrapping = System.Windows.TextWrapping.Wrap },
                new ScrollViewer { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Content = new Viewbox { Stretch = Stretch.Uniform, Child = canvas } },
                new DockPanel().End(grid).Fill(new StackPanel { Children = { new TextBlock { Text = T("Select a word; editing Text, X, Y, Width or Height highlights the original box in blue"), Margin = new Thickness(0, 0, 0, 6) }, new DataGridTextColumn { Header = T("Text"), Binding = new System.Windows.Data.Binding(nameof(WordRow.Text)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) }.Bind(grid), new DataGridTextColumn { Header = T("X (mm)"), Binding = new System.Windows.Data.Binding(nameof(WordRow.X)) { TargetNullValue = "" }, Width = 90 }.Bind(grid), new DataGridTextColumn { Header = T("Y (mm)"), Binding = new System.Windows.Data.Binding(nameof(WordRow.Y)) { TargetNullValue = "" }, Width = 90 }.Bind(grid), new DataGridTextColumn { Header = T("Width (mm)"), Binding = new System.Windows.Data.Binding(nameof(WordRow.Width)) { TargetNullValue = "" }, Width = 90 }.Bind(grid), new DataGridTextColumn { Header = T("Height (mm)"), Binding = new System.Windows.Data.Binding(nameof(WordRow.Height)) { TargetNullValue = "" }, Width = 90 }.Bind(grid) } }, status));
    }
}
