/*
 * Supplies the scan-cleanup module's localized labels, guide and tooltips, and hosts the window
 * that estimates skew, builds a corrected before/after preview and hands it to the host. Every
 * window action passes through RunAsync. RunAsync runs one operation at a time behind a semaphore,
 * counts the operations in flight and disables the controls while any are running. A generation
 * counter and a fingerprint of the raw inputs mark a preview as stale once settings change. Apply
 * accepts only a preview whose fingerprint still matches and whose loss acknowledgements are
 * ticked. Closing cancels the shared token and waits for running work to finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenraVik.Core;
using SharedDesktop;
using Pdf = RenraVik.Pdf;
using PageRange = RenraVik.Core.PageRange;
namespace RenraVik.App;
internal static class ScanBatchText
{
    /// <summary>
    /// Only lines with exactly six tab-separated fields are kept, keyed by the first field, and a
    /// later line with the same key replaces an earlier one. If the resource is missing, the
    /// dictionary stays empty and every lookup falls back to DesktopLanguage.Translate.
    /// </summary>
    private static Dictionary<string,string[]> Load()
    {
        var loaded=new Dictionary<string,string[]>();
        using var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("RenraVik.ScanBatchLanguages");
        if(stream is null)return loaded;using var reader=new StreamReader(stream);string? line;
        while((line=reader.ReadLine())!=null){var parts=line.Split('\t');if(parts.Length==6)loaded[parts[0]]=parts;}return loaded;
    }
    private static readonly Dictionary<string,string[]> phrases=Load();
    /// <summary>
    /// Picks the column at the current language's position in DesktopLanguage.Codes. An unknown
    /// language gives an index of -1, which is clamped to 0, the key column itself.
    /// </summary>
    internal static string T(string key)=>phrases.TryGetValue(key,out var p)
        ?p[Math.Max(0,Array.IndexOf(DesktopLanguage.Codes,DesktopLanguage.Language))]:DesktopLanguage.Translate(key);
    internal static string Guide
    {
        get
        {
            // The guide is read and deserialized again on every access. A language with no entry
            // falls back to the "en" text.
            using var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("RenraVik.ScanBatchGuide")
                ??throw new IOException("The scan-cleanup guide is missing.");
            var guide=JsonSerializer.Deserialize<Dictionary<string,string>>(stream)!;
            return guide.TryGetValue(DesktopLanguage.Language,out var translated)?translated:guide["en"];
        }
    }
    /// <summary>
    /// Keys must match the English labels exactly, including the ellipsis character. Any other key
    /// is returned unchanged as its own tooltip.
    /// </summary>
    internal static string Tip(string key)=>key switch
    {
        "Use current PDF"=>"Capture the host PDF without changing it. Review unsaved module work first.",
        "Open source PDF…"=>"Open a local PDF up to 16 MiB and 24 pages; the original file remains unchanged.",
        "Open cleanup project…"=>"Reopen the retained original PDF and editable cleanup settings from a .scanbatch file.",
        "Save cleanup project…"=>"Save the original source and editable settings atomically. This is separate from exporting a flattened PDF.",
        "Undo settings" or "Redo settings"=>"Change module setting history only. Use Undo host change for an applied main-document change.",
        "Build reviewed preview"=>"Render and correct every selected page, then review the actual resulting PDF. Settings changes invalidate it.",
        "Apply result to host"=>"Apply the reviewed PDF as one host Undo step only if the original source and revision still match.",
        "Undo host change"=>"Undo the latest main-document action, which may be from another tool. Rebuild this module preview afterwards.",
        "Export cleaned PDF…"=>"Save the reviewed raster result to a new PDF. Active entitlement is required; originals are protected.",
        "Import settings CSV / Excel…"=>"Import all 15 setting columns for this source checksum. The table cannot replace original source bytes.",
        "Export settings Excel…" or "Export settings CSV…"=>"Export the complete single-row settings table. Excel stores literal values; no Microsoft Excel installation is needed.",
        "Export result Excel…" or "Export result CSV…"=>"Export one record per processed page with applied angle, physical size, pixel dimensions and source/output checksums.",
        "Apply settings"=>"Validate every field together and record one undoable settings change; no PDF is changed.",
        "Cancel operation"=>"Cancel pending preparation or writing. No partially prepared result is applied to the host.",
        "Desktop settings…"=>"Control this module's automatic preference saving, language, hover, named layout and factory reset.",
        "Host settings…"=>"Open the existing RenraVik host settings; document and licence data stay separate.",
        "Help / F1"=>"Open searchable, resizable modeless help with audience, examples, scenarios and limits.",
        "If it only did…"=>"Review a local feature request and optionally hand it to your mail client. Nothing is sent automatically.",
        _=>key
    };
}

/// <summary>
/// The prepared PDF is only a preview until ApplyAsync hands it to the host, and the source job is
/// never modified here.
/// </summary>
internal sealed partial class ScanCleanupWindow : Window
{
    private readonly MainWindow host;
    private readonly Pdf.PdfJob source;
    internal readonly PageNavigator Pages;
    internal readonly TextBox Range,Angle,Brightness,Contrast,Threshold,Dpi;
    internal readonly CheckBox Mono,RasterConsent,FlattenConsent;
    internal readonly Button EstimateButton,PreviewButton,ApplyButton;
    internal readonly TextBlock Status,Loss,Dimensions;
    private readonly Image before=new(){Stretch=System.Windows.Media.Stretch.Uniform},after=new(){Stretch=System.Windows.Media.Stretch.Uniform};
    private readonly StackPanel settings;
    /// <summary>
    /// This single token is shared by every operation and is cancelled only while the window is
    /// closing, so any operation started after that point stops at once.
    /// </summary>
    private readonly CancellationTokenSource cancellation=new();
    /// <summary>
    /// Allows one operation at a time; a later click waits for the current one to finish instead of
    /// running alongside it.
    /// </summary>
    private readonly SemaphoreSlim operationGate=new(1,1);
    /// <summary>
    /// generation increases on every settings change and on closing, and async work compares it
    /// with the value it captured so it can drop stale results. active counts RunAsync calls that
    /// are waiting or running.
    /// </summary>
    private int generation,active;private bool closeRequested,closed,needsFlatten;private Pdf.PdfJob? prepared;private string? preparedSettings;
    internal Pdf.PdfJob? Prepared=>prepared;
    internal bool HasBefore=>before.Source!=null;
    internal bool HasAfter=>after.Source!=null;
    /// <summary>
    /// Ready and LastOperation expose the tasks started by the handlers so that callers can await
    /// them.
    /// </summary>
    internal Task Ready{get;private set;}=Task.CompletedTask;
    internal Task LastOperation{get;private set;}=Task.CompletedTask;
    internal bool IsWorking=>active>0;
    /// <summary>
    /// Joins the raw input texts, so any edit, even added whitespace, changes it. Example:
    /// "1-3|0.5|0|0|150|300|False".
    /// </summary>
    private string Fingerprint()=>string.Join("|",new object?[]{Range.Text,Angle.Text,Brightness.Text,Contrast.Text,Threshold.Text,Dpi.Text,Mono.IsChecked});
    /// <summary>
    /// Parses with the current culture, because EstimateAsync writes the angle in that culture.
    /// Range and DPI are checked in BuildAsync instead.
    /// </summary>
    private Pdf.ScanCleanupSettings Read()
    {
        static double Value(TextBox input,string label){if(!double.TryParse(input.Text,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.CurrentCulture,out double value)||!double.IsFinite(value))throw new LayoutException("Enter a finite "+label+".");return value;}
        // Threshold is passed to CheckedInt with the bounds 1 and 254.
        var value=new Pdf.ScanCleanupSettings(Value(Angle,"angle"),Value(Brightness,"brightness"),Value(Contrast,"contrast"),Mono.IsChecked==true,Pdf.DocumentTools.CheckedInt(Value(Threshold,"threshold"),1,254,"threshold"));
        Pdf.ScanCleanup.Validate(value);return value;
    }
    /// <summary>
    /// Unticking both consents forces a fresh acknowledgement for every new preview, so ticks given
    /// for older settings never carry over.
    /// </summary>
    private void Invalidate(){generation++;prepared=null;preparedSettings=null;after.Source=null;ApplyButton.IsEnabled=false;RasterConsent.IsChecked=FlattenConsent.IsChecked=false;Status.Text="Settings changed. Build and review a fresh selected-page preview. No PDF changes have been applied.";}
    /// <summary>
    /// The count is raised and the controls are disabled before the gate is awaited, so extra
    /// clicks cannot queue more work unseen. Errors become status text unless the window has
    /// closed. The final block re-enables controls only when nothing is in flight, enables Apply
    /// only when a preview exists, and calls Close if closing was deferred or requested by
    /// ApplyAsync.
    /// </summary>
    private async Task RunAsync(Func<Task> work){active++;settings.IsEnabled=ApplyButton.IsEnabled=false;try{await operationGate.WaitAsync(cancellation.Token);try{cancellation.Token.ThrowIfCancellationRequested();await work();}finally{operationGate.Release();}}catch(OperationCanceledException){if(!closed)Status.Text="Cancelled. The working PDF has not changed.";}catch(Exception problem){if(!closed)Status.Text=problem.Message;}finally{active--;if(!closed){settings.IsEnabled=active==0&&!closeRequested;ApplyButton.IsEnabled=active==0&&prepared!=null&&!closeRequested;if(closeRequested&&active==0)Close();}}}
    private async Task ShowPageAsync()
    {
        // The generation, page index and preview are captured before any await. The images are
        // shown only if all three still match afterwards, so a slower render cannot overwrite a
        // newer one.
        int token=generation;int index=Pages.Value-1;var current=prepared;
        var original=await host.ToolBitmapAsync(source,index,750);cancellation.Token.ThrowIfCancellationRequested();
        var processed=current==null?null:await host.ToolBitmapAsync(current,index,750);cancellation.Token.ThrowIfCancellationRequested();
        if(closed||token!=generation||!ReferenceEquals(current,prepared))return;
        before.Source=original;after.Source=processed;
        // The AFTER size is reported as the source crop size because BuildAsync builds every
        // replacement page with the source crop width and height.
        var size=source.Pages[index].Size(BoxKind.Crop);
        Dimensions.Text=$"Page {index+1} · BEFORE {size.width:0.###} × {size.height:0.###} mm · AFTER {(current==null?"not yet built":$"{size.width:0.###} × {size.height:0.###} mm · unchanged page size")}";
    }
    private async Task EstimateAsync()
    {
        Status.Text="Measuring horizontal text-line alignment on this page…";
        // The viewed page is rasterized at 100 DPI, and the estimate itself runs on the thread
        // pool.
        var pixels=await MainWindow.ScanPixelsAsync(source,Pages.Value-1,100,cancellation.Token);
        var estimate=await Task.Run(()=>Pdf.ScanCleanup.Estimate(pixels,cancellation.Token),cancellation.Token);
        // The angle is written only when the estimate returns a value; otherwise only the
        // explanation is shown.
        if(estimate.ClockwiseDegrees is double degrees)Angle.Text=degrees.ToString("0.00",System.Globalization.CultureInfo.CurrentCulture);
        Status.Text=estimate.Explanation+" This suggestion belongs to the viewed page; use a single-page range if other pages have different skew.";
    }
    internal async Task BuildAsync()
    {
        var options=Read();
        // The range is parsed against the source page count, and the DPI must be a whole number
        // from 150 to 600.
        if(!int.TryParse(Dpi.Text,out int dpi)||dpi<150||dpi>600)throw new LayoutException("Choose a whole DPI from 150 to 600.");
        int[] selected=PageRange.Parse(Range.Text,source.Pages.Count,false);
        var inspections=await Task.Run(()=>Pdf.ScanCleanup.Inspect(source,selected),cancellation.Token);
        needsFlatten=inspections.Any(p=>p.NeedsFlattenConsent);FlattenConsent.Visibility=needsFlatten?Visibility.Visible:Visibility.Collapsed;
        // Lists at most eight pages. For example, eleven selected pages show eight lines followed
        // by "Plus 3 other selected pages".
        Loss.Text=string.Join("\n",inspections.Take(8).Select(p=>$"Page {p.Page+1}: {p.Explanation}"))+(inspections.Length>8?$"\nPlus {inspections.Length-8} other selected pages; the same rasterization rules apply.":"");
        if(inspections.Any(p=>p.HasAnnotations))throw new LayoutException("Preview held: selected pages contain annotations/form controls. Their interactive positions cannot be safely updated.");
        // The generation and fingerprint are captured here and checked again after the last await.
        // Clearing the old preview first means a failure partway through never leaves a stale
        // preview available.
        var replacements=new Dictionary<int,Pdf.ProofPage>();long bytes=0;int token=generation;var fingerprint=Fingerprint();prepared=null;after.Source=null;
        foreach(int index in selected)
        {
            cancellation.Token.ThrowIfCancellationRequested();
            Status.Text=$"Preparing selected page {index+1} of {source.Pages.Count} at {dpi} DPI…";
            var pixels=await MainWindow.ScanPixelsAsync(source,index,dpi,cancellation.Token);
            var png=MainWindow.ScanPng(await Task.Run(()=>Pdf.ScanCleanup.Adjust(pixels,options,cancellation.Token),cancellation.Token));
            // The running total of PNG sizes is capped at 240 × 1024 × 1024 = 251,658,240 bytes.
            // Dictionary.Add would throw if the same page index appeared twice.
            bytes+=png.Length;if(bytes>240*1024*1024)throw new LayoutException("Prepared images exceed 240 MB. Reduce DPI or select fewer pages.");
            var size=source.Pages[index].Size(BoxKind.Crop);replacements.Add(index,new(png,size.width,size.height));
        }
        var result=await Task.Run(()=>Pdf.ScanCleanup.ReplaceSelected(source,replacements,true,true),cancellation.Token);
        cancellation.Token.ThrowIfCancellationRequested();if(token!=generation||fingerprint!=Fingerprint())throw new LayoutException("Settings changed while preparing. Build the preview again.");
        // If the viewed page is outside the selection, the view moves to the first selected page
        // so that the AFTER image is visible.
        prepared=result;preparedSettings=fingerprint;if(!selected.Contains(Pages.Value-1))Pages.Set(selected[0]+1,false);await ShowPageAsync();
        Status.Text=$"Preview ready: {selected.Length} selected pages rebuilt; {source.Pages.Count-selected.Length} other pages retain their artwork. Check margins and fine text. This does not alter the original file. Apply needs the visible loss acknowledgements.";
    }
    /// <summary>
    /// Requires a preview built from the current inputs and the acknowledgements it asks for. The
    /// flatten consent is required only when inspection reported pages that need it.
    /// </summary>
    internal async Task ApplyAsync()
    {
        if(prepared is null||preparedSettings!=Fingerprint())throw new LayoutException("Build a current preview before applying.");
        if(RasterConsent.IsChecked!=true||(needsFlatten&&FlattenConsent.IsChecked!=true))throw new LayoutException("Review the loss explanation and tick the applicable rasterization acknowledgements before applying.");
        cancellation.Token.ThrowIfCancellationRequested();
        await host.AcceptReviewedDocumentAsync(source,prepared,"Straighten and clean selected scans",
            new[]{new Pdf.ToolRequest("scancleanup",Range.Text,0,0,0,0,"Manually reviewed raster correction; rerun OCR after straightening. Use this corrected working PDF for repeats.")});
        // Setting closeRequested makes RunAsync's final block close the window once this operation
        // ends.
        Status.Text="Applied as one Undo step. Rerun OCR on cleaned pages when searchable text is needed.";closeRequested=true;
    }
    /// <summary>
    /// Adds a label and a numeric input, with its range, step and tooltip, to the shared controls
    /// panel.
    /// </summary>
    private static void Section(string title,TextBox input,double min,double max,double increment,string hint,ref(WrapPanel controls,Grid grid) target){target.controls.Children.Add(new TextBlock{Text=title,Margin=new Thickness(7,0,3,0),VerticalAlignment=VerticalAlignment.Center});input.ToolTip=hint;target.controls.Children.Add(NumericInput.Wrap(input,min,max,increment));}
    /// <summary>
    /// Resets the adjustments to neutral values and the threshold to 150, and leaves the range and
    /// DPI unchanged.
    /// </summary>
    private void ResetControls(object a,RoutedEventArgs b){Brightness.Text=Contrast.Text=Angle.Text="0";Mono.IsChecked=false;Threshold.Text="150";}
    /// <summary>
    /// Places the image in the given grid column beneath a header docked at the top.
    /// </summary>
    private static void Column(Image image,string label,int column,ref(WrapPanel controls,Grid grid) target){var panel=new DockPanel{Margin=new Thickness(6),Background=new SolidColorBrush(System.Windows.Media.Color.FromRgb(235,240,242))};Grid.SetColumn(panel,column);target.grid.Children.Add(panel);var text=new TextBlock{Text=label,Margin=new Thickness(7),FontWeight=FontWeights.SemiBold};DockPanel.SetDock(text,Dock.Top);panel.Children.Add(text);panel.Children.Add(image);}
    private void Changed(object a,TextChangedEventArgs b)=>Invalidate();
    private void Changed(object a,RoutedEventArgs b)=>Invalidate();
    private void MonoChanged(object a,RoutedEventArgs b)=>Invalidate();
    /// <summary>
    /// Each handler routes its work through RunAsync and keeps the resulting task in LastOperation.
    /// </summary>
    private void ShowPage(int a)=>LastOperation=RunAsync(ShowPageAsync);
    private void EstimateClick(object a,RoutedEventArgs b)=>LastOperation=RunAsync(EstimateAsync);
    private void BuildClick(object a,RoutedEventArgs b)=>LastOperation=RunAsync(BuildAsync);
    private void ApplyClick(object a,RoutedEventArgs b)=>LastOperation=RunAsync(ApplyAsync);
    private void WindowLoaded(object a,RoutedEventArgs b)=>Ready=LastOperation=RunAsync(ShowPageAsync);
    /// <summary>
    /// If work is still running, closing is cancelled and the window stays open; the last RunAsync
    /// to finish then calls Close.
    /// </summary>
    private void WindowClosing(object a,System.ComponentModel.CancelEventArgs e){closeRequested=true;cancellation.Cancel();generation++;if(active>0){e.Cancel=true;Status.Text="Cancelling and finishing the active page preview before closing…";}}
    /// <summary>
    /// From here on, any RunAsync still finishing skips all UI updates.
    /// </summary>
    private void WindowClosed(object a,EventArgs b){closed=true;cancellation.Dispose();}
    /// <summary>
    /// Narrows the range to the page currently being viewed.
    /// </summary>
    private void ResetRange(object _,RoutedEventArgs e) => Range.Text = Pages.Value.ToString();
}
