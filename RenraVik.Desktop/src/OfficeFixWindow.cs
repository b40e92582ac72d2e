/*
 * Lists a fixed set of document repair tools for the host's current job, each as a button with an
 * explanation beneath it. Each row looks up its tool in ToolCatalog.Available by id. A click
 * closes this window and passes the tool spec to the host to launch. A page-count and page-size
 * summary heads the list.
 */
using RenraVik.Pdf;
using System.Windows;
using System.Windows.Controls;

namespace RenraVik.App;



internal sealed class OfficeFixWindow : Window
{
    internal OfficeFixWindow(MainWindow host)
    {
        // Read once at construction, so the summary does not follow later changes to the job.
        var job = host.RequireJob();
        Owner = host; Title = "Office · Auto Fix document preparation";
        Width = 760; Height = 660; Background = System.Windows.Media.Brushes.White;
        var panel = new StackPanel { Margin = new Thickness(24) };
        var scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Content = scroll;
        panel.Children.Add(new TextBlock { Text = "Document preparation", FontSize = 25, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock
        {
            Text = $"{job.Pages.Count} pages · " +
                   (job.MixedSizes ? "Mixed page sizes detected." : "Consistent media sizes.") +
                   " Choose the relevant check or correction. Each tool previews its result before applying; Undo remains available.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 15)
        });
        void addRow(string id, string explanation)
        {
            // Single throws if no tool or more than one tool has this id, which fails the
            // constructor.
            var spec = ToolCatalog.Available.Single(t => t.Id == id);
            var button = new Button { Content = spec.Title + "…", HorizontalContentAlignment = HorizontalAlignment.Left };
            panel.Children.Add(button);
            panel.Children.Add(new TextBlock { Text = explanation, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(5, 2, 5, 10) });
            // Closes this window first, then asks the host to launch the tool.
            button.Click += (_, _) => { Close(); host.LaunchTool(spec); };
        }
        addRow("standardise", "Review page sizes and orientations, and preview a consistent document layout.");
        addRow("scancleanup", "Detect skew and review cleanup of scanned pages.");
        addRow("registration-capture", "Use reference points to register/de-warp scans and capture reviewed fields.");
        addRow("ocr", "Recognise scanned text, review the words and create a searchable document.");
        addRow("fontrepair", "Inspect missing fonts and preview supported replacements.");
        panel.Children.Add(new TextBlock { Text = "Renravik sizing, colour and print-production repairs are available in RenraVik through Send to RenraVik.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
    }
}
