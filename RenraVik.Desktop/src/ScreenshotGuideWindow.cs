/*
 * Screenshot documentation: a guide of ordered steps, each a captured (or example) image with a
 * title and caption, exported as a PDF (ScreenshotGuides.Pdf). Export is registered output.
 */
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using static RenraVik.App.ScreenshotGuideText;

namespace RenraVik.App;

internal sealed class ScreenshotGuideWindow : Window
{
    readonly Window host; readonly Action requireExport; readonly string profile;
    readonly ComboBox examples = new() { ItemsSource = ScreenshotExamples.Names, MinWidth = 220 };
    readonly ListBox steps = new() { MinWidth = 220, DisplayMemberPath = nameof(ScreenshotStep.Title) };
    readonly TextBox guideTitle = new() { MinWidth = 240 }, stepTitle = new(), caption = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60 };
    readonly Image image = new() { Stretch = System.Windows.Media.Stretch.Uniform };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    readonly List<ScreenshotStep> guide = [];

    internal Task OperationForCheck { get; private set; } = Task.CompletedTask;
    internal string StatusForCheck => status.Text;

    internal ScreenshotGuideWindow(Window host, Action requireExport, string profile)
    {
        this.host = host; this.requireExport = requireExport; this.profile = profile;
        Owner = host; Title = Get("Screenshot documentation"); Width = 1100; Height = 740; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Directory.CreateDirectory(profile);
        var root = new DockPanel { Margin = new Thickness(12) }; Content = root;
        var bar = new WrapPanel(); DockPanel.SetDock(bar, Dock.Top); root.Children.Add(bar);
        bar.Children.Add(examples); Add(bar, "Select example…", () => ChooseExampleForCheck(examples.SelectedIndex));
        Add(bar, "Capture host window…", () => AddStep(ScreenshotCapture.Window(host)));
        Add(bar, "Capture screens…", () => AddStep(ScreenshotCapture.Desktop()));
        Add(bar, "Move up", () => Move(-1)); Add(bar, "Move down", () => Move(1));
        Add(bar, "Remove", () => { guide.RemoveAt(Selected()); Refresh(-1); });
        Add(bar, "Export PDF…", ExportPdfForCheck);
        var fields = new StackPanel(); DockPanel.SetDock(fields, Dock.Bottom); root.Children.Add(fields);
        foreach (var (label, box) in new[] { ("Guide title", guideTitle), ("Step title", stepTitle), ("Caption", caption) })
        { fields.Children.Add(new TextBlock { Text = Get(label), Margin = new Thickness(0, 6, 0, 2) }); fields.Children.Add(box); }
        fields.Children.Add(status);
        DockPanel.SetDock(steps, Dock.Left); root.Children.Add(steps); root.Children.Add(image);
        steps.SelectionChanged += (_, _) => { if (steps.SelectedItem is ScreenshotStep s) { stepTitle.Text = s.Title; caption.Text = s.Caption; image.Source = ScreenshotCapture.Decode(s.Png); } };
        stepTitle.LostFocus += (_, _) => Edit(); caption.LostFocus += (_, _) => Edit();
    }

    void Add(Panel panel, string key, Action action)
    {
        var button = new Button { Content = Get(key), ToolTip = Get(key + " tip"), MinHeight = 30, Margin = new Thickness(6, 0, 0, 6), Padding = new Thickness(8, 2, 8, 2) };
        button.Click += (_, _) => { try { action(); } catch (Exception ex) { status.Text = ex.Message; } };
        panel.Children.Add(button);
    }

    int Selected() => steps.SelectedIndex >= 0 ? steps.SelectedIndex : throw new LayoutException(Get("Select a step."));

    void Refresh(int select) { steps.ItemsSource = null; steps.ItemsSource = guide; steps.SelectedIndex = Math.Min(select < 0 ? guide.Count - 1 : select, guide.Count - 1); }

    void AddStep(byte[] png)
    {
        ScreenshotGuides.ImageSize(png);
        guide.Add(new ScreenshotStep($"step-{Guid.NewGuid():N}", $"Step {guide.Count + 1}", "", png, []));
        Refresh(guide.Count - 1);
    }

    void Move(int by) { int i = Selected(), j = Math.Clamp(i + by, 0, guide.Count - 1); (guide[i], guide[j]) = (guide[j], guide[i]); Refresh(j); }

    void Edit() { if (steps.SelectedIndex is int i and >= 0 && i < guide.Count) guide[i] = guide[i] with { Title = stepTitle.Text, Caption = caption.Text }; }

    internal void ChooseExampleForCheck(int index)
    {
        var example = ScreenshotExamples.Create(index);
        examples.SelectedIndex = index; guideTitle.Text = example.Title;
        guide.Clear(); guide.AddRange(example.Steps); Refresh(0);
        status.Text = $"{guide.Count} {Get("steps")}";
    }

    internal void ExportPdfForCheck() => OperationForCheck = ExportAsync();

    async Task ExportAsync()
    {
        try
        {
            requireExport();
            Edit();
            var current = new ScreenshotGuide(1, guideTitle.Text, guide.ToArray());
            var save = new SaveFileDialog { Filter = "PDF|*.pdf", InitialDirectory = profile, FileName = "screenshot-guide.pdf" };
            if (save.ShowDialog(this) != true) return;
            var bytes = await Task.Run(() => ScreenshotGuides.Pdf(current));
            await File.WriteAllBytesAsync(save.FileName, bytes);
            status.Text = Get("Saved: ") + save.FileName;
        }
        catch (Exception ex) { status.Text = ex.Message; throw; }
    }
}
