/*
 * Connects the press production controls (work style, gripper edge and clearance, turn/tumble gap,
 * booklet repeats) to the layout settings, saves released PDF deliveries together with their
 * release record and check evidence, and runs two scripted interface self-tests. The controls are
 * built once by InitializeProduction. Until that has run, ProductionSettings passes settings
 * through unchanged and ApplyProductionSettings does nothing. Two flags control the change
 * handlers. productionReady turns them on, and productionLoading mutes them while settings are
 * copied into the controls, so loading a layout does not schedule a rebuild for each field.
 * SaveReleasedDelivery writes nothing until the PDF bytes and the check evidence still hash to the
 * values in the reviewed release record.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using RenraVik.Core;
using RenraVik.Intake;
using RenraVik.Pdf;
namespace RenraVik.App;

public partial class MainWindow
{
    /// <summary>
    /// Drives the production connection window through a fixed scenario. Check throws on the first
    /// false condition and records the text of each one that passes. Because of that, the results
    /// file at the end, with passed=true written as a constant, only appears when every check has
    /// passed.
    /// </summary>
    internal async Task VerifyProductionConnectionsUiAsync(string fixture, string evidence){Directory.CreateDirectory(evidence);var checks=new List<string>();void Check(bool ok,string text){if(!ok)throw new Exception(text);checks.Add(text);}
        ExperienceInput.SelectedIndex=2;string input=Path.Combine(evidence,"exchange-source.pdf");File.WriteAllBytes(input,DocumentTools.Sample(8,148,210,input).SourceBytes());await LoadPdfAsync(input);
        // A booklet on a 420 × 297 sheet, applied through the same path a user edit takes, so the
        // later checks see a committed job.
        var layout=new LayoutSettings{Mode=LayoutMode.Booklet,SheetWidth=420,SheetHeight=297,SheetLabel=false};await ApplyProductionLayout(layout,"Generated exchange layout");
        // The review text checks below, such as "Good runs 1–101" and "22 unallocated", depend on
        // these stock, equipment and cost figures.
        productionDetails=new ProductionDetails("Generated internal exchange","","","",new StockProfile("Generated A3",420,297,120,.1,GrainDirection.AlongWidth,.2m,Array.Empty<string>()),new EquipmentProfile("Generated equipment",20,20,2000,2000,0,0,0,0,40,400,true,5,80,1000,1000),new RunCosts(101,1,1,10,0,.01m,.05m,0,0,20,10,0,0,0,"GBP"),null,null);CommitProductionDetails("Generated exchange assumptions");
        // Records the Undo count, the production details and the source hash before any window
        // opens, so later checks can show that neither reviewing nor saving changed the job. Ready
        // is awaited so the first review exists before it is inspected.
        int undo=history!.UndoCount;var saved=productionDetails;string sourceSha=RequireJob().Sha256;var centre=new ProductionCentreWindow(this);centre.Show();var window=centre.CreateProductionConnectionWindow();window.Show();await window.Ready;
        try{
            Check(window.Reviewed?.CanExport==true && window.Reviewed.Assumptions.Connection.Host=="","Unconfigured destination remains blank and permits an honest planning record");
            Check(history.UndoCount==undo && productionDetails==saved,"Opening and preparing exchange makes no job or Undo change");
            Check(window.ReviewText.Contains("PRIVATE / INTERNAL")&&window.ReviewText.Contains("no retained printer output"),"Review discloses private internal costs and planned-only output scope");
            Check(window.ReviewText.Contains("Good runs 1–101")&&window.ReviewText.Contains("22 unallocated"),"Visible review distinguishes good runs from unallocated waste");
            Check(!window.SaveEnabled,"Saving starts disabled until disclosure acknowledgment");
            // The save must fail with LayoutException and leave no file. The plain Exception
            // thrown after it is not a LayoutException, so it escapes and fails the run if the
            // save wrongly succeeds.
            try{window.SaveReviewed(Path.Combine(evidence,"must-not-exist.json"));throw new Exception("Expected acknowledgment hold");}catch(LayoutException){Check(!File.Exists(Path.Combine(evidence,"must-not-exist.json")),"Unacknowledged save creates no file");}

            // Setting a new recipient must discard the earlier reviewed snapshot and disable
            // saving until a fresh preview and acknowledgment.
            window.SetConnection(new ProductionConnection(ProductionExchangeTarget.SetFlow,ProductionHostKind.Network,"Production workstation","Print room account","Booklet intake"));
            Check(window.Reviewed==null && !window.SaveEnabled,"Changing recipient invalidates the reviewed snapshot");
            await window.PreviewAsync();window.Acknowledge(true);Check(window.SaveEnabled && window.Reviewed!.Assumptions.Connection.HostKind==ProductionHostKind.Network,"Explicit recipient references survive a fresh acknowledged review");
            string json=Path.Combine(evidence,"internal-production-exchange.json");window.SaveReviewed(json);
            // Reads the record back with the exchange's own serializer options so field names
            // match what SaveReviewed wrote.
            var parsed=JsonSerializer.Deserialize<ProductionExchangeRecord>(File.ReadAllBytes(json),ProductionExchange.Json)!;
            Check(parsed.Binding.ArtworkSha256==sourceSha && parsed.Assumptions.Connection.AccountReference=="Print room account" && parsed.State=="prepared-not-submitted","Saved JSON binds exact working bytes and unsubmitted recipient references");
            // For the 8-page booklet, the first form must pair source page 8 with page 1, the
            // outer spread, and every physical sheet type must carry two passes.
            Check(parsed.PhysicalSheetTypes.All(s=>s.Passes.Length==2) && parsed.Forms[0].SourcePageNumbers.SequenceEqual(new[]{8,1}),"Native saved booklet mapping retains paired forms and source-page order");
            // A second save to the same path must throw IOException. Comparing the fingerprint
            // proves the file on disk still holds the first record.
            try{window.SaveReviewed(json);throw new Exception("Expected existing-file hold");}catch(System.IO.IOException){Check(JsonSerializer.Deserialize<ProductionExchangeRecord>(File.ReadAllBytes(json),ProductionExchange.Json)!.ReviewFingerprint==parsed.ReviewFingerprint,"Existing integration records are never overwritten");}
            // Pointing the record at the loaded source PDF must be refused, and the job hash must
            // stay the same.
            try{window.SaveReviewed(input);throw new Exception("Expected artwork hold");}catch(LayoutException){Check(RequireJob().Sha256==sourceSha,"Integration record cannot replace source artwork");}
            Check(history.UndoCount==undo && productionDetails==saved,"Saving private integration JSON does not save altered costs or add Undo");
            ((UIElement)window).UpdateLayout();await CaptureWorkshopAsync((FrameworkElement)window.Content,Path.Combine(evidence,"78-production-connection.png"));

            // Turning crop marks off after review makes the stored review stale. The save must
            // then be refused, and a fresh preview must yield a different fingerprint that needs a
            // new acknowledgment.
            await ApplyProductionLayout(layout with{CropMarks=false},"Change layout after connection review");
            try{window.SaveReviewed(Path.Combine(evidence,"stale.json"));throw new Exception("Expected stale hold");}catch(LayoutException){Check(!File.Exists(Path.Combine(evidence,"stale.json")),"Changed layout blocks stale exchange without partial output");}
            await window.PreviewAsync();Check(!window.SaveEnabled && window.Reviewed!.ReviewFingerprint!=parsed.ReviewFingerprint,"Refreshing changed layout requires a new disclosure acknowledgment");
        }finally{
            // Runs even when a check throws, so a failed run does not leave the windows open.
            window.Close();centre.Close();}
        File.WriteAllText(Path.Combine(evidence,"production-connections-ui-results.json"),JsonSerializer.Serialize(new{passed=true,count=checks.Count,checks},new JsonSerializerOptions{WriteIndented=true}));
    }

    /// <summary>
    /// Builds the press and booklet controls into their panels, attaches range limits to the
    /// numeric inputs and hooks the change handlers. Field adds a label above each control.
    /// </summary>
    void InitializeProduction()
    {
        void Field(Panel panel,string label,UIElement field){panel.Children.Add(new TextBlock{Text=label});panel.Children.Add(field);}
        PressProductionPanel.Children.Add(new TextBlock{Text="Press work style",FontSize=16,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,15,0,8)});PressProductionPanel.Children.Add(workStyle);
        Field(PressProductionPanel,"Gripper / feed edge",gripperEdge);Field(PressProductionPanel,"Gripper clearance · mm",NumericInput.Wrap(gripMargin,0,200));Field(PressProductionPanel,"Turn / tumble separating gap · mm",NumericInput.Wrap(turnGap,0,200));PressProductionPanel.Children.Add(pressHint);
        var diagram=new Button{Content="Show press handling diagram…"};diagram.Click+=(_,_)=>{try{new PressHandlingWindow(this,ReadSettings()).Show();}catch(Exception ex){PresentLayoutProblem(ex);}};PressProductionPanel.Children.Add(diagram);
        Field(BookletCopiesPanel,"Booklet spreads across",NumericInput.Wrap(bookletAcross,1,100,1));Field(BookletCopiesPanel,"Booklet spreads down",NumericInput.Wrap(bookletDown,1,100,1));Field(BookletCopiesPanel,"Space between booklet copies · mm",NumericInput.Wrap(bookletGap,0,200));BookletCopiesPanel.Children.Add(copiesHint);
        // Handlers do nothing before setup ends or while ApplyProductionSettings is filling the
        // controls. Otherwise each programmatic assignment would trigger an availability update
        // and a scheduled rebuild.
        foreach(var box in new[]{gripMargin,turnGap,bookletAcross,bookletDown,bookletGap})box.TextChanged+=(_,_)=>{if(productionReady&&!productionLoading){UpdateProductionAvailability();Schedule();}};
        foreach(var combo in new[]{workStyle,gripperEdge})combo.SelectionChanged+=(_,_)=>{if(productionReady&&!productionLoading){UpdateProductionAvailability();Schedule();}};
        // Sheet dimensions, margins, gutters, creep and bleed accept 0 to 2000. Rows and columns
        // are whole numbers from 1 to 50.
        foreach(var box in new[]{WidthInput,HeightInput,LeftInput,RightInput,TopInput,BottomInput,GutterXInput,GutterYInput,CreepInput,BleedInput})NumericInput.Attach(box,0,2000);
        NumericInput.Attach(RowsInput,1,50,1);NumericInput.Attach(ColumnsInput,1,50,1);NumericInput.Attach(SignatureInput,0,128,4);
        // productionReady must be set first, because ApplyProductionSettings and
        // UpdateProductionAvailability both return early while it is false.
        productionReady=true;ApplyProductionSettings(extras);UpdateProductionAvailability();
    }
    /// <summary>
    /// Overlays the production control values onto the given settings. The enum casts depend on the
    /// combo box items following the enum order. Spread counts are checked against 1 to 100 even
    /// though the spinners already limit them, since typed text passes through Read.
    /// </summary>
    LayoutSettings ProductionSettings(LayoutSettings s)=>productionReady?s with{WorkStyle=(PressWorkStyle)workStyle.SelectedIndex,Gripper=(GripperEdge)gripperEdge.SelectedIndex,GripperMargin=Read(gripMargin,"gripper clearance"),TurnGap=Read(turnGap,"separating gap"),BookletAcross=DocumentTools.CheckedInt(Read(bookletAcross,"booklet spreads across"),1,100,"booklet spreads across"),BookletDown=DocumentTools.CheckedInt(Read(bookletDown,"booklet spreads down"),1,100,"booklet spreads down"),BookletGap=Read(bookletGap,"booklet gap")}:s;
    void ApplyProductionSettings(LayoutSettings s)
    {
        if(!productionReady)return;
        // Numbers are written with at most three decimals, so 12.5 shows as "12.5" and 3 as "3".
        // productionLoading stays true throughout so the change handlers ignore these assignments.
        productionLoading=true;workStyle.SelectedIndex=(int)s.WorkStyle;gripperEdge.SelectedIndex=(int)s.Gripper;gripMargin.Text=s.GripperMargin.ToString("0.###");turnGap.Text=s.TurnGap.ToString("0.###");bookletAcross.Text=s.BookletAcross.ToString();bookletDown.Text=s.BookletDown.ToString();bookletGap.Text=s.BookletGap.ToString("0.###");
        productionLoading=false;UpdateProductionAvailability();
    }
    void UpdateProductionAvailability()
    {
        if(!productionReady)return;
        // Work style index 0 means no press work style. Every other index turns on the production
        // controls.
        bool booklet=ModeInput.SelectedIndex==(int)LayoutMode.Booklet,production=workStyle.SelectedIndex>0;var work=(PressWorkStyle)workStyle.SelectedIndex;
        // The booklet copies panel appears only in Booklet mode. Gripper edge and clearance are
        // usable only with a press work style. The turn gap is usable only for styles that
        // Imposer.Combined accepts. Duplex stays available only without a work style and only in
        // Normal, NxN or Leaflet mode.
        BookletCopiesPanel.Visibility=booklet?Visibility.Visible:Visibility.Collapsed;gripMargin.IsEnabled=gripperEdge.IsEnabled=production;turnGap.IsEnabled=Imposer.Combined(work);DuplexInput.IsEnabled=!production&&(ModeInput.SelectedIndex==(int)LayoutMode.NUp||ModeInput.SelectedIndex==(int)LayoutMode.CutStack||ModeInput.SelectedIndex==(int)LayoutMode.Leaflet);
        // Combined styles fill half the form and generate the backs on the other half, so the
        // copies hint changes meaning with the style.
        copiesHint.Text=Imposer.Combined(work)?"Copies per half-form. The other half receives their backs automatically; no intermediate PDF is needed.":"Repeat the complete booklet spread within this renravik. Rows/Columns below still describe the two pages within each spread.";
        RotationInput.ToolTip=ModeInput.SelectedIndex==(int)LayoutMode.Leaflet?"Rotate the complete flat leaflet as one unit. Internal panels keep the pattern’s reading order.":(booklet?"Rotate the complete two-page folding spread as one unit. Page order and front/back orientation are calculated together.":"Rotate each placed page clockwise by this additional amount.");
        AutoFitButton.ToolTip=ModeInput.SelectedIndex==(int)LayoutMode.Leaflet?"Fit complete folded leaflets at 100%, including outer bleed, gripper and offset split.":(booklet?"Compare sheet orientations and whole-spread quarter turns, then fit the most complete booklet spreads at 100%, including gripper and turn/tumble space.":"Compare sheet orientations and quarter turns. Fit a uniform grid at 100% using the largest page dimensions.");
        // The hint follows the selected work style. The default branch covers index 0, where there
        // is no press work style.
        pressHint.Text=work switch{
            PressWorkStyle.WorkAndTurn=>"Same plate set for both passes. Keep the same gripper edge; change the side lay. The centre split and symmetric margins are calculated automatically.",
            PressWorkStyle.WorkAndTumble=>"Same plate set for both passes. The tail becomes the gripper; both feed edges need clearance. Back rotations are calculated automatically.",
            PressWorkStyle.WorkAndPerfect=>"Separate front/back forms. The perfector uses opposite gripper edges; check the machine's feed convention.",
            PressWorkStyle.Perfect=>"Separate front/back plate sets. The sheet turns using the same gripper edge.",
            _=>"Use the existing duplex controls for ordinary layouts. Booklet repeats can still fill the sheet directly."};
    }
    void PreferencesClick(object sender,RoutedEventArgs e)=>ShowSettings("Workspace");
    /// <summary>
    /// Saves a released PDF with two sidecars derived from its name. For example, "job.pdf" gets
    /// "job.pdf.release.json" and "job.pdf.release-checks.json". None of the three paths may
    /// already exist.
    /// </summary>
    internal void SaveReleasedDelivery(string path,byte[] bytes,PdfJob source,ProductionReleaseRecord record,byte[] checkEvidence)
    {
        path=Path.GetFullPath(path);string recordPath=path+".release.json",checksPath=path+".release-checks.json";ProtectSource(path);ProtectSource(recordPath);ProtectSource(checksPath);
        // Any existing file or folder at one of the three paths stops the save before anything is
        // written.
        if(new[]{path,recordPath,checksPath}.Any(p=>File.Exists(p)||Directory.Exists(p)))throw new LayoutException("A released delivery needs a new filename so earlier PDF/release evidence stays intact. Choose another name; nothing was overwritten.");
        // The bytes being saved must hash to the output reviewed at release. The same rule applies
        // to the check evidence on the next line.
        if(ProductionPackage.Hash(bytes)!=record.Review.ActualOutputSha)throw new LayoutException("The final PDF no longer matches its release record. Rebuild and review it again.");
        if(ProductionPackage.Hash(checkEvidence)!=record.Review.PreparedCheckReportSha)throw new LayoutException("The prepared check evidence changed after release review. Rebuild and review it again.");
        // A GUID in each temporary name keeps concurrent or leftover temporary files from clashing
        // with CreateNew.
        string tmpRecord=recordPath+"."+Guid.NewGuid().ToString("N")+".tmp",tmpChecks=checksPath+"."+Guid.NewGuid().ToString("N")+".tmp";
        // Flush(true) writes the staged sidecars through to disk before the PDF is committed.
        try{using(var stream=new FileStream(tmpRecord,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(JsonSerializer.SerializeToUtf8Bytes(record,new JsonSerializerOptions{WriteIndented=true}));stream.Flush(true);}
        using(var stream=new FileStream(tmpChecks,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(checkEvidence);stream.Flush(true);}
        // The PDF is written only after both sidecars are staged. If staging fails, no PDF is
        // produced.
        source.SaveNew(path,bytes,false);
        // Moves the checks first and the record last. If either move fails after the PDF exists,
        // the error tells the operator to treat that PDF as unreleased.
        try{File.Move(tmpChecks,checksPath);File.Move(tmpRecord,recordPath);}catch(Exception ex){throw new IOException("The PDF was saved but its release record could not be committed. Treat that PDF as unreleased; preserve it, correct the folder problem and use a new filename. "+ex.Message,ex);}
        // The finally block removes temporary files left behind by any failure. After successful
        // moves they no longer exist.
        CompletedExport(path);productionStore.Event("Exact output released by operator",source,productionDetails,recordPath+" | "+record.Review.ActualOutputSha);}finally{if(File.Exists(tmpRecord))File.Delete(tmpRecord);if(File.Exists(tmpChecks))File.Delete(tmpChecks);}
    }
    /// <summary>
    /// Scripted tour of the production interface. It throws at the first mismatch and writes the
    /// PASS summary only after every step succeeds.
    /// </summary>
    async Task VerifyProductionUiAsync(string output)
    {
        ExperienceInput.SelectedIndex=2;
        // A5 with the second orientation must show width 210 and height 148 before Create is
        // pressed.
        var sampleWindow=new SampleWindow(this);sampleWindow.Show();sampleWindow.CountInput.Text="12";sampleWindow.Paper.SelectedItem="A5";sampleWindow.Orientation.SelectedIndex=1;
        if(sampleWindow.WidthInput.Text!="210"||sampleWindow.HeightInput.Text!="148")throw new Exception("Sample orientation did not update dimensions.");
        await CaptureWorkshopAsync((FrameworkElement)sampleWindow.Content,System.IO.Path.Combine(output,"24-configure-sample.png"));
        sampleWindow.CreateButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        // Polls up to 100 times at 100 ms for the sample window to close. It then requires 12
        // pages whose trim size is within 0.01 of 210 × 148.
        for(int i=0;i<100&&sampleWindow.IsVisible;i++) await Task.Delay(100);if(sampleWindow.IsVisible||job?.Pages.Count!=12||Math.Abs(job.Pages[0].Size(BoxKind.Trim).Width-210)>=.01||Math.Abs(job.Pages[0].Size(BoxKind.Trim).Height-148)>=.01)throw new Exception("Sample Create did not open the configured PDF.");
        // Finds the first repeat button under the width field's parent and clicks it. The width
        // must then increase.
        var up=FindVisual<System.Windows.Controls.Primitives.RepeatButton>(WidthInput.Parent);if(up is null)throw new Exception("Sheet width has no spinner.");double before=Read(WidthInput,"width");up.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));if(Read(WidthInput,"width")<=before)throw new Exception("Spinner did not change the field.");
        await CreateSampleAsync(16,210,297);File.WriteAllBytes(Path.Combine(output,"ui-sample-source.pdf"),job!.SourceBytes());
        // A 16-page A4 sample auto-fitted as a work-and-tumble booklet on a 450 × 640 sheet must
        // give 4 sheets with 4 placements on the first.
        var settings=Imposer.AutoFit(job!.Pages,new LayoutSettings{Mode=LayoutMode.Booklet,WorkStyle=PressWorkStyle.WorkAndTumble,SheetWidth=450,SheetHeight=640,GutterX=0,Scaling=Scaling.Fit});
        ApplySettings(settings);await RefreshPreviewAsync();if(plan?.Sheets.Count!=4 || plan.Sheets[0].Placements.Count!=4) throw new Exception("Direct work-and-tumble booklet failed.");
        PreviewViewInput.SelectedIndex=0;InspectorTabs.SelectedIndex=0;workStyle.BringIntoView();await ShowSideAsync();FitClick(this,new RoutedEventArgs());await CaptureWorkshopAsync((FrameworkElement)Content,System.IO.Path.Combine(output,"25-direct-offset-booklet.png"));
        // Changing the turn gap to 12 must commit, then Undo must bring back the earlier gap and
        // Redo must bring back 12.
        var old=ReadSettings();turnGap.Text="12";await RefreshPreviewAsync();if(ReadSettings().TurnGap!=12)throw new Exception("Offset controls did not update.");
        await RestoreAsync(history!.Undo(committed!));if(ReadSettings().TurnGap!=old.TurnGap)throw new Exception("Offset undo did not restore gap.");
        await RestoreAsync(history.Redo(committed!));if(ReadSettings().TurnGap!=12)throw new Exception("Offset redo did not restore gap.");
        // Selecting only some check groups must make the report contain a "Skipped by your
        // selection" item.
        LoadCheckOptions(new PrintCheckOptions(0,false,0){Selected=new[]{"Fonts","Images / DPI","Lines","Overprint"},RequireEmbeddedFonts=true});await RunPrintChecksAsync();
        if(!printReport!.Items.Any(i=>i.Title=="Skipped by your selection"))throw new Exception("Check selections not recorded.");
        InspectorTabs.SelectedItem=checkTab;await CaptureWorkshopAsync((FrameworkElement)Content,System.IO.Path.Combine(output,"26-selected-print-checks.png"));
        var export=new ExportWindow(this,job!,plan!,ReadCheckOptions(),new ProofOptions(72,30,true,true));export.Show();await export.InitialBuild;
        if(export.PreparedProof is null)throw new Exception("Customer proof did not build.");File.WriteAllBytes(System.IO.Path.Combine(output,"ui-customer-proof.pdf"),export.PreparedProof);
        await CaptureWorkshopAsync((FrameworkElement)export.Content,System.IO.Path.Combine(output,"27-customer-proof-export.png"));
        // Rebuilds the proof at 48 dpi and density 60 to show that a lower resolution still
        // produces a proof.
        export.DpiInput.Text="48";export.DensityInput.Text="60";await export.BuildAsync();
        if(export.PreparedProof is null)throw new Exception("Dense lower-resolution proof failed.");File.WriteAllBytes(System.IO.Path.Combine(output,"ui-proof-48dpi-60density.pdf"),export.PreparedProof);
        // Mode index 1 switches the export to the printer master, which must build without errors
        // for this embedded-font sample.
        export.ModeInput.SelectedIndex=1;await export.BuildAsync();
        if(export.PreparedPrinter is null||export.PreparedPrinter.HasErrors)throw new Exception("Printer export check failed for embedded-font sample.");File.WriteAllBytes(System.IO.Path.Combine(output,"ui-printer-master.pdf"),export.PreparedPrinter.Pdf);
        await CaptureWorkshopAsync((FrameworkElement)export.Content,System.IO.Path.Combine(output,"28-printer-export-checks.png"));export.Close();
        // Opens preferences through the dispatcher, then finds the window by title among the owned
        // windows after a short wait. First throws if it has not appeared.
        Dispatcher.BeginInvoke((Action)(()=>PreferencesClick(this,new RoutedEventArgs())));await Task.Delay(150);var preferences=OwnedWindows.OfType<Window>().First(w=>w.Title=="Program settings & preferences");
        await CaptureWorkshopAsync((FrameworkElement)preferences.Content,System.IO.Path.Combine(output,"29-program-preferences.png"));preferences.Close();
        File.WriteAllText(System.IO.Path.Combine(output,"production-ui-results.txt"),"PASS: configurable sample creation through its button, numeric spinner, direct SRA2 offset booklet, offset undo/redo, selected checks, raster customer proof, density/DPI variation, font-checked vector printer export, program preferences and redraw of new windows.\n");
    }
    /// <summary>
    /// Depth-first search of the visual tree that returns the first element of type T, including
    /// the root itself, or null when none exists.
    /// </summary>
    static T? FindVisual<T>(DependencyObject root) where T:DependencyObject
    {
        if(root is T match)return match;
        for(int i=0;i<System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);i++){var found=FindVisual<T>(System.Windows.Media.VisualTreeHelper.GetChild(root,i));if(found is not null)return found;}
        return null;
    }
}
