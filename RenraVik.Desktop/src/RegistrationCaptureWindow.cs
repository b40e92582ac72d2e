/*
 * Registration, de-warping and capture: each scanned page gets confirmed registration points
 * (RegistrationCanvas, ScanRegistration), the chosen pages are warped into one raster preview at
 * the target size, applied only with raster consent and only to the revision it was built from.
 * Capture fields drawn on the corrected preview are read by Windows OCR (RecognizeAsync) into a
 * DataCapture dataset that must be reviewed before export.
 */
using System.Text.Json;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

public partial class MainWindow
{
    internal sealed class RegistrationCaptureWindow : Window, IContextualFix
    {
        readonly MainWindow host; readonly PdfJob source;
        readonly RegistrationCanvas canvas = new();
        readonly List<RegistrationPointRow> points = [];
        readonly List<CaptureFieldRow> fields = [];
        readonly DataGrid pointGrid = new() { AutoGenerateColumns = true, CanUserAddRows = false, MaxHeight = 220 }, fieldGrid = new() { AutoGenerateColumns = true, MaxHeight = 160 }, records = new() { AutoGenerateColumns = false, IsReadOnly = true, MinHeight = 120 };
        readonly ComboBox mode = new() { ItemsSource = Enum.GetValues<RegistrationMode>(), SelectedIndex = 0 };
        readonly TextBox targetHeight = new() { MinWidth = 60 };
        readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        readonly Dictionary<int, RegistrationMap> confirmed = [];
        readonly CancellationTokenSource closing = new();
        readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        CaptureTemplate? template;
        string? preparedFrom;
        bool building;

        internal Task Ready => ready.Task;
        internal PageNavigator Pages { get; } = new();
        internal TextBox Range { get; } = new() { Text = "1", MinWidth = 80 };
        internal TextBox Dpi { get; } = new() { Text = "300", MinWidth = 50 };
        internal TextBox TargetWidth { get; } = new() { MinWidth = 60 };
        internal CheckBox RasterConsent { get; } = new() { Content = "I accept that the corrected pages become images (raster), replacing their text and vector content", Margin = new Thickness(0, 6, 0, 0) };
        internal Button ApplyButton { get; } = new() { Content = "Apply corrected pages", IsEnabled = false, MinHeight = 30, Margin = new Thickness(6, 0, 0, 6), Padding = new Thickness(8, 2, 8, 2) };
        internal PdfJob? Prepared { get; private set; }
        internal CaptureDataset? Dataset { get; private set; }
        internal Func<Task> BuildAsync { get; }
        internal Func<Task> ApplyAsync { get; }

        internal RegistrationCaptureWindow(MainWindow host, string tool)
        {
            this.host = host; source = host.RequireJob();
            Owner = host; Title = "Registration, de-warping & capture"; Width = 1300; Height = 900; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            BuildAsync = Build; ApplyAsync = Apply;
            var size = source.Pages[0].Size(); TargetWidth.Text = size.Width.ToString("0.###"); targetHeight.Text = size.Height.ToString("0.###");
            var root = new DockPanel { Margin = new Thickness(12) }; Content = root;
            var bar = new WrapPanel(); DockPanel.SetDock(bar, Dock.Top); root.Children.Add(bar);
            Label(bar, "Page"); bar.Children.Add(Pages); Label(bar, "Pages to correct"); bar.Children.Add(Range); Label(bar, "DPI"); bar.Children.Add(Dpi);
            Label(bar, "Target mm"); bar.Children.Add(TargetWidth); bar.Children.Add(targetHeight); bar.Children.Add(mode);
            Add(bar, "Add point", () => { var s = canvas.PageWidth / 2; points.Add(new RegistrationPointRow { Point = points.Count + 1, SourceX = s, SourceY = canvas.PageHeight / 2, TargetX = s, TargetY = canvas.PageHeight / 2 }); Repaint(); return Task.CompletedTask; });
            Add(bar, "Pick targets", () => { canvas.Target = !canvas.Target; canvas.InvalidateVisual(); return Task.CompletedTask; });
            Add(bar, "Confirm page points", () => { ConfirmPage(); return Task.CompletedTask; });
            Add(bar, "Build corrected preview", Build);
            bar.Children.Add(ApplyButton); ApplyButton.Click += async (_, _) => await Guard(Apply);
            var side = new StackPanel { Width = 460, Margin = new Thickness(12, 0, 0, 0) }; DockPanel.SetDock(side, Dock.Right); root.Children.Add(side);
            side.Children.Add(new TextBlock { Text = "Registration points (page mm)", FontWeight = FontWeights.SemiBold }); side.Children.Add(pointGrid); side.Children.Add(RasterConsent);
            side.Children.Add(new TextBlock { Text = "Capture fields (drag on the corrected page)", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 0) }); side.Children.Add(fieldGrid);
            var capture = new WrapPanel(); side.Children.Add(capture);
            Add(capture, "Draw fields", () => { canvas.DrawField = !canvas.DrawField; return Task.CompletedTask; });
            Add(capture, "Capture with OCR", CaptureAsync);
            Add(capture, "Mark all reviewed", () => { ReviewAllForVerification(); return Task.CompletedTask; });
            Add(capture, "Export data…", () => { Export(); return Task.CompletedTask; });
            side.Children.Add(records); side.Children.Add(status);
            root.Children.Add(canvas);
            records.Columns.Add(new DataGridTextColumn { Header = "Page", Binding = new System.Windows.Data.Binding(nameof(CaptureRecord.PageStart)) });
            records.Columns.Add(new DataGridTextColumn { Header = "Values", Binding = new System.Windows.Data.Binding(nameof(CaptureRecord.Values)) { Converter = new ValuesText() } });
            records.Columns.Add(new DataGridCheckBoxColumn { Header = "Reviewed", Binding = new System.Windows.Data.Binding(nameof(CaptureRecord.Reviewed)) });
            pointGrid.ItemsSource = points; fieldGrid.ItemsSource = fields;
            pointGrid.CellEditEnding += (_, _) => Dispatcher.InvokeAsync(Repaint);
            canvas.PointPicked += (x, y) =>
            {
                if (pointGrid.SelectedItem is not RegistrationPointRow row) { row = new RegistrationPointRow { Point = points.Count + 1 }; points.Add(row); }
                if (canvas.Target) { row.TargetX = x; row.TargetY = y; } else { row.SourceX = x; row.SourceY = y; }
                Repaint();
            };
            canvas.FieldDrawn += (x, y, w, h) => { fields.Add(new CaptureFieldRow { Name = "Field" + (fields.Count + 1), X = x, Y = y, Width = w, Height = h }); fieldGrid.Items.Refresh(); Repaint(); };
            Pages.SetRange(source.Pages.Count, 1);
            Pages.Changed += async _ => await Guard(ShowPage);
            TargetWidth.TextChanged += (_, _) => Invalidate(); targetHeight.TextChanged += (_, _) => Invalidate(); Dpi.TextChanged += (_, _) => Invalidate(); Range.TextChanged += (_, _) => Invalidate();
            RasterConsent.Checked += (_, _) => UpdateActions(); RasterConsent.Unchecked += (_, _) => UpdateActions();
            Loaded += async (_, _) => { try { await ShowPage(); } catch (Exception ex) { status.Text = ex.Message; } finally { ready.TrySetResult(); } };
            Closed += (_, _) => { closing.Cancel(); ready.TrySetResult(); };
        }

        sealed class ValuesText : System.Windows.Data.IValueConverter
        {
            public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c) => value is CaptureValue[] v ? string.Join(" · ", v.Select(x => x.Field + ": " + x.Value + (x.Issue.Length > 0 ? " ⚠ " + x.Issue : ""))) : "";
            public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
        }

        static void Label(Panel panel, string text) => panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) });

        void Add(Panel panel, string text, Func<Task> action)
        {
            var button = new Button { Content = text, MinHeight = 30, Margin = new Thickness(6, 0, 0, 6), Padding = new Thickness(8, 2, 8, 2) };
            button.Click += async (_, _) => await Guard(action);
            panel.Children.Add(button);
        }

        async Task Guard(Func<Task> action) { try { await action(); } catch (Exception ex) { status.Text = ex.Message; } }

        void Repaint() { pointGrid.Items.Refresh(); canvas.Points = points.Select(p => p.Value).ToArray(); canvas.Fields = fields.Select(f => f.Value).ToArray(); canvas.InvalidateVisual(); }

        void Invalidate() { Prepared = null; preparedFrom = null; UpdateActions(); }

        void UpdateActions() => ApplyButton.IsEnabled = Prepared != null && RasterConsent.IsChecked == true;

        double Number(TextBox box, string name) => double.TryParse(box.Text, out var v) && double.IsFinite(v) ? v : throw new LayoutException(name + " needs a number.");

        internal async Task ShowPage()
        {
            var index = Pages.Value - 1;
            var shown = Prepared ?? source;
            var bitmap = await host.ToolBitmapAsync(shown, Math.Min(index, shown.Pages.Count - 1), 900);
            if (closing.IsCancellationRequested) return;
            var size = shown.Pages[Math.Min(index, shown.Pages.Count - 1)].Size();
            canvas.Bitmap = bitmap; canvas.PageWidth = size.Width; canvas.PageHeight = size.Height;
            if (confirmed.TryGetValue(index, out var map)) SetMap(map); else Repaint();
        }

        internal void SetMap(RegistrationMap map)
        {
            mode.SelectedItem = map.Mode; TargetWidth.Text = map.TargetWidth.ToString("0.###"); targetHeight.Text = map.TargetHeight.ToString("0.###");
            points.Clear(); points.AddRange(map.Points.Select((p, i) => new RegistrationPointRow { Point = i + 1, SourceX = p.SourceX, SourceY = p.SourceY, TargetX = p.TargetX, TargetY = p.TargetY }));
            Repaint();
        }

        /// <summary>Confirms the shown page's points; the map is checked by fitting it.</summary>
        internal void ConfirmPage()
        {
            pointGrid.CommitEdit();
            var index = Pages.Value - 1; var size = source.Pages[index].Size();
            var map = new RegistrationMap((RegistrationMode)mode.SelectedItem, size.Width, size.Height, Number(TargetWidth, "Target width"), Number(targetHeight, "Target height"), points.Select(p => p.Value).ToArray());
            ScanRegistration.Fit(map);
            confirmed[index] = map; Invalidate();
            status.Text = $"Page {index + 1} points confirmed ({confirmed.Count} page(s) ready).";
        }

        async Task Build()
        {
            if (building) return;
            building = true;
            try
            {
                int dpi = (int)Number(Dpi, "DPI"); var chosen = RenraVik.Core.PageRange.Parse(Range.Text, source.Pages.Count).ToHashSet();
                if (chosen.Any(i => !confirmed.ContainsKey(i))) throw new LayoutException("Each page to correct needs its own confirmed points before batch correction.");
                var pages = new List<ProofPage>();
                for (int i = 0; i < source.Pages.Count; i++)
                {
                    status.Text = $"Correcting page {i + 1} of {source.Pages.Count}…";
                    var pixels = await ScanPixelsAsync(source, i, dpi, closing.Token);
                    var size = source.Pages[i].Size();
                    if (chosen.Contains(i)) { var map = confirmed[i]; pixels = await Task.Run(() => ScanRegistration.Warp(pixels, map, dpi, closing.Token)); pages.Add(new ProofPage(ScanPng(pixels), map.TargetWidth, map.TargetHeight)); }
                    else pages.Add(new ProofPage(ScanPng(pixels), size.Width, size.Height));
                }
                Prepared = await Task.Run(() => RasterDocument.Create(pages, source.SourcePath, "Registered scan"));
                preparedFrom = source.Sha256;
                status.Text = "Corrected preview ready. Review it, tick the raster consent, then apply.";
                await ShowPage();
            }
            finally { building = false; UpdateActions(); }
        }

        async Task Apply()
        {
            var prepared = Prepared ?? throw new LayoutException("Build and review the corrected preview first.");
            if (RasterConsent.IsChecked != true) throw new LayoutException("Confirm that the corrected pages become raster images before applying.");
            var current = host.RequireJob();
            if (current.Sha256 != preparedFrom) throw new LayoutException("The working PDF changed after this preview was built. Build the correction again for the current revision.");
            await host.AcceptReviewedDocumentAsync(current, prepared, "Registration & de-warping", [new ToolRequest("registration-capture", Range.Text, Number(Dpi, "DPI"), 0, 0, 0, "", "")], false);
            status.Text = "Corrected pages applied in one Undo step.";
        }

        internal void SetTemplate(CaptureTemplate value)
        {
            DataCapture.Validate(value); template = value;
            fields.Clear(); fields.AddRange(value.Fields.Select(f => new CaptureFieldRow { Name = f.Name, X = f.X, Y = f.Y, Width = f.Width, Height = f.Height, Kind = f.Kind, Required = f.Required }));
            fieldGrid.Items.Refresh(); Repaint();
        }

        CaptureTemplate Template()
        {
            fieldGrid.CommitEdit();
            var working = Prepared ?? source; var size = working.Pages[0].Size();
            var fromRows = new CaptureTemplate(1, template?.Name ?? "Capture", size.Width, size.Height, template?.Culture ?? System.Globalization.CultureInfo.CurrentCulture.Name, template?.DateFormat ?? "yyyy-MM-dd", fields.Select(f => f.Value).ToArray());
            DataCapture.Validate(fromRows);
            return template = template != null && template.Fields.SequenceEqual(fromRows.Fields) ? template : fromRows;
        }

        internal async Task CaptureAsync()
        {
            var t = Template(); var working = Prepared ?? host.RequireJob();
            var found = new List<CaptureRecord>();
            for (int i = 0; i < working.Pages.Count; i++)
            {
                status.Text = $"Reading page {i + 1} of {working.Pages.Count}…";
                var page = await RecognizeAsync(working, i, t.Culture);
                found.Add(DataCapture.Extract(t, page, source.Sha256, working.Sha256, Path.GetFileName(source.SourcePath), i));
            }
            Show(new CaptureDataset(1, DataCapture.Hash(t), t, DateTimeOffset.UtcNow, found.ToArray()));
            status.Text = $"{found.Count} records captured. Review every record before export.";
        }

        void Show(CaptureDataset value) { Dataset = value; records.ItemsSource = value.Records; }

        CaptureDataset Data() => Dataset ?? throw new LayoutException("Capture the fields first.");

        internal void ReviewAllForVerification() { var d = Data(); Show(d with { Records = d.Records.Select(r => r with { Reviewed = true }).ToArray() }); }

        /// <summary>Replaces one field of one record; the value is normalised by the same rules as OCR and the record needs review again.</summary>
        internal void EditForVerification(int record, string field, string value)
        {
            var d = Data(); var f = d.Template.Fields.Single(x => x.Name == field); var r = d.Records[record];
            var probe = DataCapture.Extract(d.Template with { Fields = [f] }, new RecognizedPage(r.PageStart - 1, value, [new RecognizedWord(value, f.X, f.Y, f.Width, f.Height)]), r.SourceSha256, r.WorkingSha256, r.SourceFile, r.SourceOrder).Values[0] with { Edited = true };
            var edited = d.Records.ToArray(); edited[record] = r with { Values = r.Values.Select(v => v.Field == field ? probe : v).ToArray(), Reviewed = false };
            Show(d with { Records = edited });
        }

        /// <summary>The dataset ready for export: every record reviewed and free of issues.</summary>
        internal CaptureDataset ReviewedData(bool exportable)
        {
            var d = Data();
            if (exportable) DataCapture.Exportable(d);
            return d;
        }

        /// <summary>Resumes a saved capture draft; it must belong to this source and to the preview or working PDF it was captured from.</summary>
        internal void RestoreDraft(byte[] draft)
        {
            var d = JsonSerializer.Deserialize<CaptureDataset>(draft, DataCapture.JsonOptions) ?? throw new LayoutException("The capture draft is empty.");
            var working = new[] { Prepared?.Sha256, host.RequireJob().Sha256 };
            if (d.Records.Length == 0 || d.Records.Any(r => !working.Contains(r.WorkingSha256)))
                throw new LayoutException("This capture draft belongs to another PDF or correction.");
            template = d.Template; SetTemplate(d.Template); Show(d);
        }

        void Export()
        {
            var data = ReviewedData(true);
            var save = new SaveFileDialog { Filter = "CSV|*.csv|Excel|*.xlsx|PDF report|*.pdf|Database|*.sqlite" };
            if (save.ShowDialog(this) != true) return;
            switch (Path.GetExtension(save.FileName).ToLowerInvariant())
            {
                case ".xlsx": File.WriteAllBytes(save.FileName, DataCapture.Xlsx(data)); break;
                case ".pdf": File.WriteAllBytes(save.FileName, DataCapture.Report(data)); break;
                case ".sqlite": CaptureDatabase.WriteNew(save.FileName, data); break;
                default: File.WriteAllBytes(save.FileName, DataCapture.Csv(data)); break;
            }
        }

        IReadOnlyList<ContextFix> IContextualFix.Fixes() =>
        [
            new("Use the page size as target", "The corrected page keeps the scanned page's size.", () => { var s = source.Pages[Pages.Value - 1].Size(); TargetWidth.Text = s.Width.ToString("0.###"); targetHeight.Text = s.Height.ToString("0.###"); return Task.CompletedTask; }),
            new("Remove invalid capture fields", "Fields with no name or no area are removed.", () => { fields.RemoveAll(f => string.IsNullOrWhiteSpace(f.Name) || f.Width <= 0 || f.Height <= 0); fieldGrid.Items.Refresh(); Repaint(); return Task.CompletedTask; })
        ];
    }
}
