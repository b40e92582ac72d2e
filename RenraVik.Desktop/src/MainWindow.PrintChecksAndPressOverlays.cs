/*
 * Adds print-checking, press-guide drawing and a print-and-naming self-test to the main window,
 * all working on the shared fields `plan`, `job`, `history` and `printReport`. `DrawPressOverlays`
 * draws on the `Guides` canvas at twice the sheet's size: a gripper strip, a cut line for combined
 * work styles, and one rotation arrow with a page number for each placed source page.
 * `InitializePrintChecks` builds the Checks tab, and every control that changes what a check would
 * find calls `InvalidatePrintChecks`, so an old report is marked out of date.
 * `ClearChecksForChangedPdf` drops the report once its source hash no longer matches the loaded
 * PDF. `VerifyPrintAndNamesAsync` loads a generated sample, runs a fixed series of checks, and
 * writes images, PDFs and a JSON summary into the output folder.
 */
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using System.IO;
using System.Printing;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using RenraVik.Workflow;
using RenraVik.BundleQueue;
using RenraVik.Intake;
using RenraVik.WindowsDelivery;
namespace RenraVik.App;
/// <summary>Editable print checks, inspection, reporting and committed PDF boxes.</summary>
public partial class MainWindow : Window
{
    /// <summary>Draws existing physical cut and fold lines on top of imposed sheets.</summary>
    void DrawPressOverlays()
    {
        // Nothing is drawn while guides are switched off, and the folding overlays always come
        // before the gripper and page labels, so those labels sit on top of them.
        if (plan is null || GuidesInput.IsChecked != true) return;
        DrawFoldingOverlays();
        // Roll paper goes on only for Repeat or N-up. Even then it skips the gripper block
        // below and gets only the page labels.
        var s=plan.Settings; if(s.WorkStyle==PressWorkStyle.RollPaper&&s.Mode is not (LayoutMode.Repeat or LayoutMode.NUp))return;
        if(s.WorkStyle!=PressWorkStyle.RollPaper)
        {bool horizontal=s.Gripper is GripperEdge.Top or GripperEdge.Bottom;double thickness=s.GripperMargin*2;
        // The canvas is twice the sheet's size, so a 5 mm gripper margin becomes a strip 10 units
        // thick. Top and Bottom grippers run the strip across the full width; Left and Right run
        // it down the full height.
        var strip=new System.Windows.Shapes.Rectangle{Width=horizontal?s.SheetWidth*2:thickness,Height=horizontal?thickness:s.SheetHeight*2,Fill=new SolidColorBrush(Color.FromArgb(90,241,178,58))};
        Canvas.SetLeft(strip,s.Gripper==GripperEdge.Right?s.SheetWidth*2-thickness:0);Canvas.SetTop(strip,s.Gripper==GripperEdge.Bottom?s.SheetHeight*2-thickness:0);Guides.Children.Add(strip);
        // Dividing the font size by the zoom keeps the label about the same size on screen. The
        // 0.5 floor caps it at 22 units when zoomed far out.
        var flag=new TextBlock{Text="GRIPPER · "+s.Gripper,Foreground=Brushes.DarkGoldenrod,Background=Brushes.White,FontSize=11/Math.Max(.5,zoom),Padding=new Thickness(2)};
        // For a bottom gripper the label is lifted by the strip thickness, or by at least 20
        // units, so it stays inside the canvas.
        Canvas.SetLeft(flag,4);Canvas.SetTop(flag,s.Gripper==GripperEdge.Bottom?s.SheetHeight*2-Math.Max(thickness,20):4);Guides.Children.Add(flag);
        // SheetWidth or SheetHeight is half of the doubled canvas, so this dashed line marks the
        // centre: vertical when `FlipAcrossWidth` holds, horizontal otherwise.
        if(Imposer.Combined(s.WorkStyle)){bool vertical=Imposer.FlipAcrossWidth(s);var line=new System.Windows.Shapes.Line{X1=vertical?s.SheetWidth:0,Y1=vertical?0:s.SheetHeight,X2=vertical?s.SheetWidth:s.SheetWidth*2,Y2=vertical?s.SheetHeight*2:s.SheetHeight,Stroke=Brushes.MediumVioletRed,StrokeThickness=2/Math.Max(.2,zoom),StrokeDashArray=[5,3]};Guides.Children.Add(line);
        var second=new TextBlock{Text="CUT AFTER BOTH PASSES",Foreground=Brushes.MediumVioletRed,Background=Brushes.White,FontSize=10/Math.Max(.5,zoom)};Canvas.SetLeft(second,vertical?s.SheetWidth+4:4);Canvas.SetTop(second,vertical?30:s.SheetHeight+4);Guides.Children.Add(second);}}
        // `sideIndex` is clamped, so an out-of-range side index still labels the first or last
        // sheet. Placements with no source page are skipped, and at most 160 labels are drawn.
        foreach(var p in plan.Sheets[Math.Clamp(sideIndex,0,plan.Sheets.Count-1)].Placements.Where(p=>p.SourceIndex is not null).Take(160))
        {var side=p.Rotation switch{90=>"→",180=>"↓",270=>"←",_=>"↑"};var t=new TextBlock{Text=$"{side} {p.SourceIndex+1}",Foreground=Brushes.DarkGreen,Background=new SolidColorBrush(Color.FromArgb(225,255,255,255)),FontSize=12/Math.Max(.5,zoom),Padding=new Thickness(2)};Canvas.SetLeft(t,p.X*2+3);Canvas.SetTop(t,p.Y*2+3);Guides.Children.Add(t);}
    }

    /// <summary>Exercises print placement, physical-resolution rasterization, real paginator output, and sheet-name UI.</summary>
    internal async Task VerifyPrintAndNamesAsync(string output)
    {
        // Every check's text is added to `checks`, and the list is written out at the end as the
        // JSON report.
        Directory.CreateDirectory(output); var checks=new List<string>();
        string source=Path.Combine(output,"print-source.pdf"); File.WriteAllBytes(source, DocumentTools.Sample(6,100,150,source).SourceBytes());
        // The sample is six 100 × 150 mm pages and is written to disk first, so the last check can
        // compare the file's bytes with the loaded job.
        ExperienceInput.SelectedIndex=2; await LoadPdfAsync(source); var original=RequireJob();
        // A4 in 96-per-inch units: 210 × 96 / 25.4 ≈ 793.7 wide, with a printable area inset 5 mm
        // on each side (200 × 287 mm).
        var paper=new Size(210*96d/25.4,297*96d/25.4); var area=new Rect(5*96d/25.4,5*96d/25.4,200*96d/25.4,287*96d/25.4);
        var actual=PrintPlacement.Calculate(100,150,paper,area,false);
        // At actual size a 100 mm page must come out 100 × 96 / 25.4 ≈ 377.95 units wide with
        // scale 1. It fits inside the 200 mm printable width.
        Check(actual.Scale==1&&!actual.Clipped&&Math.Abs(actual.Artwork.Width-100*96/25.4)<.0001,"Actual-size printing retains physical millimetres within driver margins",ref checks);
        // A 210 × 297 page at 100 % is larger than the 200 × 287 mm printable area, so clipping
        // must be reported.
        Check(PrintPlacement.Calculate(210,297,paper,area,false).Clipped,"Full-paper artwork at 100% reports driver-margin clipping",ref checks);
        var shrunk=PrintPlacement.Calculate(210,297,paper,area,true);Check(shrunk.Scale<1&&!shrunk.Clipped,"Shrink to printable area fits without clipping",ref checks);
        Check(PrintPlacement.Calculate(50,60,paper,area,true).Scale==1,"Shrink option does not enlarge small documents",ref checks);
        // At 300 dpi a 100 mm page needs 100 × 300 / 25.4 ≈ 1181.1 pixels, so about 1182 after
        // rounding up. One pixel of difference is tolerated.
        var bitmap=await PrintBitmapAsync(original,0,300,1); Check(Math.Abs(bitmap.PixelWidth-Math.Ceiling(100*300/25.4))<=1,"Print renderer uses the requested physical resolution",ref checks);
        // Page list [3,1] means two printed pages in that order, not a range, so PageCount must be
        // 2.
        var paginator=new PdfPrintPaginator(original,[3,1],paper,area,false,150);Check(paginator.PageCount==2&&paginator.IsPageCountValid,"Driver paginator retains the explicit selected page count",ref checks);
        var first=paginator.GetPage(0);Check(first!=DocumentPage.Missing&&first.Size==paper,"First selected PDF page renders into the driver's physical paper size",ref checks);
        // The first paginator page is rendered at paper size and saved as a PNG so the output can
        // be looked at afterwards.
        var rendered=new RenderTargetBitmap((int)Math.Ceiling(paper.Width),(int)Math.Ceiling(paper.Height),96,96,PixelFormats.Pbgra32);rendered.Render(first.Visual);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(rendered));using(var stream=File.Create(Path.Combine(output,"direct-print-page.png"))) encoder.Save(stream);
        Check(paginator.GetPage(2)==DocumentPage.Missing&&paginator.GetPage(-1)==DocumentPage.Missing,"Out-of-range print pages are absent",ref checks);
        Check(paginator.GetPage(1)!=DocumentPage.Missing,"Later selected PDF pages render independently",ref checks);
        // Only counts the installed print queues and never submits a job. A failure is recorded in
        // the note instead of stopping the test.
        string driverNote; try{using var server=new LocalPrintServer();using var queues=server.GetPrintQueues();driverNote=$"Enumerated {queues.Count()} installed Windows print queues; no job submitted.";}catch(Exception ex){driverNote="Driver enumeration unavailable: "+ex.Message;}
        Check(RequireJob().Sha256==original.Sha256,"Printing preparation preserves the working PDF",ref checks);
        // The first sheet is named "Cover outside" and the rest "Body " plus i + 1, so the second
        // sheet is "Body 2". The names are bound to the source hash and the plan's structure.
        var pieces=plan!;var names=new NamedSheetSet(original.Sha256,NamedSheetSet.Structure(pieces),pieces.Sheets.Select((s,i)=>i==0?"Cover outside":"Body "+(i+1)).ToArray());
        // The undo count must rise by exactly one. The Undo at the end of the test depends on the
        // naming being that single step.
        int undo=history.UndoCount;await ApplySheetNamesAsync(names,AutoFixState());Check(PreviewTitle.Text.Contains("Cover outside")&&history.UndoCount==undo+1,"Sheet naming updates the main viewer and creates one Undo step",ref checks);
        var namedPlan=plan!;var namedOutput=PdfJob.FromBytes(RequireJob().Export(namedPlan),"named-output.pdf");
        Check(PageNames.Read(namedOutput).SequenceEqual(names.Names),"Full imposed output contains real PDF page labels for named sheets",ref checks);
        // Exporting only side index 1 must label its one page with names[1], not names[0].
        Check(PageNames.Read(PdfJob.FromBytes(RequireJob().Export(namedPlan,1),"one-side.pdf"))[0]==names.Names[1],"Single-side export uses its corresponding sheet name",ref checks);
        File.WriteAllBytes(Path.Combine(output,"named-output.pdf"),namedOutput.SourceBytes());
        string savedJob=Path.Combine(output,"named-sheets.renravikjob");SavedJob.Save(savedJob,RequireJob(),namedPlan.Settings,commands,jobTimeline,true);
        var reopenedJob=SavedJob.Open(savedJob,true);Check(reopenedJob.State.Layout.SheetNames.Matches(reopenedJob.Job.Sha256,Imposer.Create(reopenedJob.Job.Pages,reopenedJob.State.Layout)),"Saved job preserves names and their exact source/arrangement binding",ref checks);
        // Only the sheet width changes and the rows and columns stay the same, so the arrangement,
        // and with it the names, should still match.
        var resized=Imposer.Create(original.Pages,namedPlan.Settings with{SheetWidth=430});
        Check(names.Matches(original.Sha256,resized),"Changing sheet dimensions without changing the page arrangement retains names",ref checks);
        // Reversing the pages gives a new source hash. The old names must then stop matching, and
        // the export must carry empty labels.
        var changedSource=DocumentTools.Apply(original,new ToolRequest("reverse","all",0,0,0,0,"","",0));var staleLayout=Imposer.Create(changedSource.Pages,namedPlan.Settings);
        Check(!names.Matches(changedSource.Sha256,staleLayout),"A changed source revision holds old names for review",ref checks);
        Check(PageNames.Read(PdfJob.FromBytes(changedSource.Export(staleLayout),"held-names.pdf")).All(string.IsNullOrEmpty),"Stale names are not silently assigned to revised output pages",ref checks);
        var rearrangedOnly=Imposer.Create(original.Pages,namedPlan.Settings with{Rows=1,Columns=1});
        Check(!names.Matches(original.Sha256,rearrangedOnly),"Changing the page-to-sheet arrangement holds old names",ref checks);
        // Undo is expected to reverse the naming step recorded above, and Redo then has to bring
        // back every name.
        await RestoreAsync(history.Undo(committed));Check(ReadSettings().SheetNames==null,"Undo removes the sheet-name assignment",ref checks);
        await RestoreAsync(history.Redo(committed!));Check(ReadSettings().SheetNames!.Names.SequenceEqual(names.Names),"Redo restores the complete sheet-name assignment",ref checks);
        // Both windows are shown only long enough to capture their content as images, then closed.
        var namesWindow=new SheetNamesWindow(this,original.Sha256,plan!);namesWindow.Show();await CaptureWorkshopAsync((FrameworkElement)namesWindow.Content,Path.Combine(output,"sheet-names.png"));namesWindow.Close();
        var printSetup=new DirectPrintWindow(this,RequireJob(),plan!,AutoFixState());printSetup.Show();await CaptureWorkshopAsync((FrameworkElement)printSetup.Content,Path.Combine(output,"direct-print-setup.png"));printSetup.Close();
        Check(File.ReadAllBytes(source).SequenceEqual(original.SourceBytes()),"Print and naming operations preserve the original disk PDF",ref checks);
        // `physicalPrintingTested` is always false, because nothing in this test sends a job to a
        // printer.
        File.WriteAllText(Path.Combine(output,"print-names-ui-results.json"),JsonSerializer.Serialize(new{passed=checks.Count,checks,driverNote,physicalPrintingTested=false},new JsonSerializerOptions{WriteIndented=true}));
    }

    /// <summary>
    /// Builds the Checks tab once and adds it to `InspectorTabs`. The shared controls
    /// (`checkFindings`, `checkSummary`, the numeric boxes) are placed here, and every setting is
    /// wired to invalidate an old report.
    /// </summary>
    void InitializePrintChecks()
    {
        var stack=new StackPanel{Margin=new Thickness(14)};checkTab=new TabItem{Header="Checks",Content=new ScrollViewer{Content=stack,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}};InspectorTabs.Items.Add(checkTab);
        stack.Children.Add(new TextBlock{Text="Check before print",FontSize=19,FontWeight=FontWeights.SemiBold});ScrollViewer.SetHorizontalScrollBarVisibility(checkFindings,ScrollBarVisibility.Disabled);stack.Children.Add(new TextBlock{Text="Check → select a finding → inspect its page → preview a fix → check again",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,12)});
        var checks=new StackPanel();
        // A box for each group in `PrintInspection.Groups`, all ticked to start, is kept in
        // `checkGroups` under its name so the select-all buttons can reach it.
        foreach(var name in PrintInspection.Groups)
        {var box=new CheckBox{Content=name,IsChecked=true};checkGroups[name]=box;box.Checked+=(_,_)=>InvalidatePrintChecks();box.Unchecked+=(_,_)=>InvalidatePrintChecks();checks.Children.Add(box);}
        // Each loop pass captures its own `all`, so one button ticks every group and the other
        // clears them. The extra invalidate also runs when no box changed state.
        var choices=new WrapPanel();foreach(var all in new[]{true,false})
        {var button=new Button{Content=all?"Select all":"Clear selection",Padding=new Thickness(7,4,7,4)};button.Click+=(_,_)=>{foreach(var box in checkGroups.Values)box.IsChecked=all;InvalidatePrintChecks();};choices.Children.Add(button);}checks.Children.Add(choices);
        checks.Children.Add(new TextBlock{Text="Minimum effective image DPI"});checks.Children.Add(NumericInput.Wrap(minimumDpi,36,2400,10));checks.Children.Add(new TextBlock{Text="Minimum painted line width · pt"});checks.Children.Add(NumericInput.Wrap(minimumLine,0,10,0.05));checks.Children.Add(requireFonts);
        // Stores the current check request, font setting included, as the preferences' check
        // defaults.
        var save=new Button{Content="Save these checks as my defaults"};save.Click+=(_,_)=>{try{programPreferences=programPreferences with{Checks=ReadCheckOptions()};SavePreferences(true);}catch(Exception ex){Error(ex.Message);}};checks.Children.Add(save);
        stack.Children.Add(new Expander{Header="Choose checks & thresholds",Content=checks,IsExpanded=false,Margin=new Thickness(0,4,0,10)});
        // As the labels say, 0 for bleed or for page count means no requirement.
        stack.Children.Add(new TextBlock{Text="Required bleed · mm (0 for none)"});stack.Children.Add(NumericInput.Wrap(requiredBleed,0,10,0.5));stack.Children.Add(new TextBlock{Text="Expected page count (0 for any)"});stack.Children.Add(NumericInput.Wrap(expectedPages,0,2000,1));
        stack.Children.Add(matchFirstTrim);
        minimumDpi.TextChanged+=(_,_)=>InvalidatePrintChecks();minimumLine.TextChanged+=(_,_)=>InvalidatePrintChecks();requireFonts.Checked+=(_,_)=>InvalidatePrintChecks();requireFonts.Unchecked+=(_,_)=>InvalidatePrintChecks();
        requiredBleed.TextChanged+=(_,_)=>InvalidatePrintChecks();expectedPages.TextChanged+=(_,_)=>InvalidatePrintChecks();matchFirstTrim.Checked+=(_,_)=>InvalidatePrintChecks();matchFirstTrim.Unchecked+=(_,_)=>InvalidatePrintChecks();
        // The run button starts the checks without waiting for them to finish.
        var run=new Button{Content="Run checks / check again"};run.Click+=(_,_)=>_=RunPrintChecksAsync();stack.Children.Add(run);stack.Children.Add(checkSummary);stack.Children.Add(showCheckPasses);stack.Children.Add(checkFindings);stack.Children.Add(checkDetail);
        // Showing or hiding passed results only refilters the existing findings and does not run
        // the checks again.
        showCheckPasses.Checked+=(_,_)=>PopulateChecks();showCheckPasses.Unchecked+=(_,_)=>PopulateChecks();
        checkFindings.SelectionChanged+=SelectFinding;
        var show=new Button{Content="Show selected finding on page"};show.Click+=(_,_)=>_=ShowCheckPageAsync();stack.Children.Add(show);
        var fix=new Button{Content="Auto Fix…",Background=new SolidColorBrush(Color.FromRgb(188,229,215))};fix.Click+=AutoFixClick;stack.Children.Add(fix);
        repairCheckButton.Click+=(_,_)=>RepairCheckedCopy();stack.Children.Add(repairCheckButton);
        var editBoxes=new Button{Content="Edit PDF boxes…"};editBoxes.Click+=(_,_)=>EditBoxes();stack.Children.Add(editBoxes);
        var report=new Button{Content="Save check report…"};report.Click+=(_,_)=>_=SaveCheckReportAsync();stack.Children.Add(report);
        stack.Children.Add(new TextBlock{Text="""Selected checks inspect resources and supported painted objects. DPI includes layout scale. Thin-line checks exclude filled shapes/text. Overprint is inspected, not simulated. Incomplete parsing, complex colours and certification limits are reported explicitly.""",TextWrapping=TextWrapping.Wrap,FontSize=11,Foreground=Brushes.SlateGray,Margin=new Thickness(0,12,0,0)});
    }

    /// <summary>
    /// The Checks tab is selected before running, so the summary is visible. Any exception from the
    /// run is shown there as its message.
    /// </summary>
    async void CheckPrintClick(object sender, RoutedEventArgs e)
    {
        InspectorTabs.SelectedItem = checkTab;
        try { await RunPrintChecksAsync(); }
        catch (Exception ex) { checkSummary.Text = ex.Message; }
    }

    void InvalidatePrintChecks()
    {
        // The revision counter always goes up. The stale-report message appears only when a report
        // already exists, so an empty tab keeps its prompt.
        checkRevision++; if (printReport is not null) checkSummary.Text = "The PDF or check settings changed. Run checks again to refresh this report.";
    }

    void ClearChecksForChangedPdf()
    {
        // The report is kept while its source hash matches the loaded PDF. With no job loaded the
        // hash is null, so any report with a hash is dropped.
        if (printReport is not null && printReport.SourceSha256 != job?.Sha256)
        {
            printReport = null; selectedCheck = null; checkFindings.Items.Clear(); checkDetail.Text = "";
            checkSummary.Text = "This PDF has not been checked. Choose checks and run them."; checkRevision++;
        }
    }
}
