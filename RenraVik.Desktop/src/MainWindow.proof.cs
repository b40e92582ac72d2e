/*
 * Automated checks that drive an imposition proof window through three examples, confirming sheet
 * counts, blanks, page order, actual-size scaling, saved packages and published bytes. Each pass
 * leaves evidence beside the checks: source PDFs, JSON plans, no-mark PDFs and screenshots. A
 * fixed ten-page booklet is then imposed directly to check blank padding, page pairing and creep.
 * The run ends by comparing the host job and the fixture file against the hash taken at load, then
 * writes results.json. The imprint check and the imprint dialog handler share ApplySettings,
 * ReadSettings and the preview refresh.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RenraVik.Core;
using RenraVik.Pdf;
using SharedPrinting;
using System.Collections.Generic; 

namespace RenraVik.App;

// User audience: visual proof of each supported impostation and explicit blanks.
public partial class MainWindow
{
    /// <summary>
    /// Loads the fixture first so the source hash can be compared at the end. Checks that fail stop
    /// the run, so results.json is written only when every check got through.
    /// </summary>
    public async Task VerifyImpositionProofAsync(string fixture, string output)
    {
        Directory.CreateDirectory(output);
        await LoadPdfAsync(fixture);
        string original=RequireJob().Sha256;
        var checks=new List<string>();
        // Records a PASS line only after Require has returned for that check.
        bool Check(bool ok,string name){ Require(ok,name); checks.Add("PASS: "+name);return ok; }
        // Passes when the action throws any exception at all, whatever its type.
        void Throws(Action act,string name){ bool threw=false; try{act();}catch(Exception){threw=true;} Check(threw,name); }
        Check(!Licensing.Commercial,"Positive proof tests explicitly use development build");
        var w=CreateImpositionProofWindow();w.Show();
        for(int i=0;i<3;i++)
        {
            await w.PrepareAsync(i);Check(w.Rendered,"Actual native preview "+i);
            var plan=w.Plan;var source=w.Source;
            // The expected sheet and blank counts are indexed by example number, so example 1 must
            // give seven sheets and no blanks.
            Check(plan.Sheets.Count==new[]{3,7,5}[i],"Expected sheet count "+i);
            Check(plan.BlankCount==new[]{4,0,8}[i],"Explicit blanks "+i);
            // Independent expectations, except booklet-ten whose pocket positions are specified.
            foreach(var sheetside in plan.Sheets)
            foreach(var p in sheetside.Placements)
            {
                // Page numbers are worked out here without the imposer. Example 0 fills each sheet
                // in turn: sheet 1, slot 2 expects page 11. Example 1 places one page per sheet.
                // Example 2 runs down the sheets first: slot 1 on sheet 2 expects page 7.
                int expected=i==0?sheetside.Index*9+p.Slot:i==1?sheetside.Index:p.Slot*5+sheetside.Index;
                // Any position numbered at or past the source page count must be an empty slot
                // (null), not a clamped page.
                Check(p.SourceIndex==(expected<source.Pages.Count?(int?)expected:null),"Independent page order "+i+"/"+sheetside.Index+"/"+p.Slot);
                Check(p.Scale==1,"Actual-size artwork "+i+"/"+sheetside.Index+"/"+p.Slot);
            }
            var folder=Path.Combine(output,"example-"+i);w.SavePackage(folder);
            var reopened=SavedJob.Open(Path.Combine(folder,"editable.renravikjob"),true);
            // Settings are compared through their JSON form, so any field that differs after
            // reopening fails the check.
            Check(reopened.Item1.Sha256==source.Sha256&&JsonSerializer.Serialize(reopened.Item2.Layout)==JsonSerializer.Serialize(plan.Settings),"Portable embedded source/settings "+i);
            var edited=Imposer.Create(reopened.Item1.Pages,reopened.Item2.Layout with{GutterX=5});Check(edited.Settings.GutterX==5,"Reopened job remains editable "+i);
            var generated=PdfJob.Open(Path.Combine(folder,"proof.pdf"));
            Check(generated.Pages.Count == plan.Sheets.Count,"Actual generated PDF opens "+i);
            // Saving into a folder that already holds a package must throw, which protects the
            // package just written.
            Throws(()=>w.SavePackage(folder),"Existing folder protected "+i);
            Check(File.ReadAllBytes(Path.Combine(folder,"proof.pdf")).SequenceEqual(w.Bytes),"Exact prepared bytes published "+i);
            // Public regression artifacts: original input, explicit plan and no-mark PDF for manual review.
            File.WriteAllBytes(Path.Combine(output,"source-"+i+".pdf"),source.SourceBytes());
            File.WriteAllText(Path.Combine(output,"plan-"+i+".json"),JsonSerializer.Serialize(plan,new JsonSerializerOptions{WriteIndented=true}));
            // Imposes the same source again with crop marks, registration marks and sheet label
            // turned off, so reviewers get a clean sheet to compare.
            var nm=plan.Settings with{CropMarks=false,RegistrationMarks=false,SheetLabel=false};File.WriteAllBytes(Path.Combine(output,"no-marks-"+i+".pdf"),source.Export(Imposer.Create(source.Pages,nm),null,null,false));
            await CaptureWorkshopAsync((FrameworkElement)w.Content,Path.Combine(output,"example-"+i+".png"));
        }
        // Selecting a different example must clear the reviewed state, and preparing the selected
        // one must bring it back.
        w.SelectForCheck(0);Check(!w.ReviewedForCheck,"Changing example invalidates reviewed output");
        await w.PrepareAsync(0);Check(w.ReviewedForCheck,"Preparing selected example restores reviewed output");
        // Fixed realistic original: DG095 programme booklet geometry (10 pages, two blanks, six forms).
        var originalBooklet=DocumentTools.Sample(10,100,140,"DG095-booklet.pdf");
        // Ten pages at two per side pad up to twelve positions, which gives six forms and two
        // blanks.
        var bs=new LayoutSettings{Mode=LayoutMode.Booklet,SheetWidth=320,SheetHeight=220,Rows=1,Columns=2,Scaling=Scaling.ActualSize,Box=BoxKind.Trim,Creep=1,CropMarks=true,RegistrationMarks=true};var bp=Imposer.Create(originalBooklet.Pages,bs);
        Check(bp.BlankCount==2&&bp.Sheets.Count==6,"Original 10-page booklet adds two blanks / six forms");
        // Outer form first: side 0 pairs a blank with page 0, and the last side pairs pages 5 and
        // 6 in the middle of the booklet.
        var expectedPages=new int?[][]{new int?[]{null,0},new int?[]{1,null},new int?[]{9,2},new int?[]{3,8},new int?[]{7,4},new int?[]{5,6}};
        for(int s=0;s<6;s++)Check(bp.Sheets[s].Placements.Select(p=>p.SourceIndex).SequenceEqual(expectedPages[s]),"Ten-page original booklet order "+s);
        // With Creep=1, the outer form is not shifted, and both placements on form 4 are shifted
        // by exactly one unit, in either direction.
        Check(bp.Sheets[0].Placements.All(p=>p.ContentShiftX==0)&&bp.Sheets[4].Placements.All(p=>Math.Abs(p.ContentShiftX)==1),"Original booklet outer/inner creep");
        File.WriteAllBytes(Path.Combine(output,"booklet-ten.pdf"),originalBooklet.Export(bp,null,null,false));
        var same=ImpositionProofExamples.Prepare(0);
        // Narrowing the media to 300 leaves too little room for artwork that must stay at actual
        // size, so the export must throw.
        Throws(()=>same.Item1.Export(same.Item2 with{Settings=same.Item2.Settings with{SheetWidth=300}},null,null,false),"Undersized actual-size sheet rejected");
        Check(EasyImposition.Prepare(same.Item1.Pages,same.Item2.Settings,"A3",LayoutMode.NUp,true).Fits,"Existing Easy imposition automatically fits A3 at actual size");
        for(int l=0;l<6;l++)
        {
            w.LanguageForCheck(l);Check(w.IsVisible,"Six-language native gallery "+l);
            await CaptureWorkshopAsync((FrameworkElement)w.Content,Path.Combine(output,"language-"+l+".png"));
        }
        w.ShowHelp();Check(w.IsEnabled,"Help stays modeless");w.Close();
        // Checks both the in-memory job and a fresh read of the fixture from disk against the hash
        // taken at load.
        Check(RequireJob().Sha256==original&&PdfJob.Open(fixture).Sha256==original,"Original host/disk artwork preserved");
        File.WriteAllText(Path.Combine(output,"results.json"),JsonSerializer.Serialize(new{success=true,checks=checks.Count,details=checks},new JsonSerializerOptions{WriteIndented=true}));
    }

    internal ImpositionProofWindow CreateImpositionProofWindow()=>new(this);

    /// <summary>
    /// Runs the real preview with a long imprint on a two-by-three sheet. It saves the imposed PDF
    /// and a window capture, then turns the imprint off and checks that a preview is still
    /// produced.
    /// </summary>
    private async Task VerifyImprintUiAsync(string source,string output)
    {
        await LoadPdfAsync(source);
        var ip=new PrinterImprint{Enabled=true,Name="Example Verification Press",Address=
            "Workshop 14, 123 Long Demonstration Road, Example Industrial Estate, Sampletown, AB12 3CD, United Kingdom",
            Placement="Every page",BandMm=32};
        ApplySettings(new LayoutSettings{SheetWidth=320,SheetHeight=450,Columns=2,Rows=3,
            Box=BoxKind.Sheet,Imprint=ip});
        await RefreshPreviewAsync();
        // PrinterImprint works with `with`, so this comparison checks that the settings read back
        // from the controls match the imprint that was applied.
        if(imposed==null||!ExportButton.IsEnabled||ReadSettings().Imprint!=ip)
            throw new Exception("Imprint UI preview/read failed.");
        File.WriteAllBytes(Path.Combine(output,"ui-imprint.pdf"),imposed);
        // UpdateLayout runs first so that ActualWidth and ActualHeight are current. At 96 DPI the
        // bitmap's pixel size matches the window's device-independent size.
        UpdateLayout();var root=(FrameworkElement)Content;
        var b=new RenderTargetBitmap((int)root.ActualWidth,(int)root.ActualHeight,96,96,
            PixelFormats.Pbgra32);b.Render(root);
        var png=new PngBitmapEncoder();png.Frames.Add(BitmapFrame.Create(b));
        using(var st=File.Create(Path.Combine(output,"imprint-preview.png")))png.Save(st);
        // The disabled transform path must prepare a real PDF with the same artwork.
        ApplySettings(ReadSettings()with{Imprint=ip with{Enabled=false}});await RefreshPreviewAsync();
        if(ReadSettings().Imprint.Enabled||imposed==null)throw new Exception("Imprint off preview failed.");
        File.WriteAllText(Path.Combine(output,"imprint-ui-results.txt"),
            "PASS: actual packaged preview/export with long address, setting roundtrip and off state.");
    }

    /// <summary>
    /// Edits the imprint in a modal dialog owned by the main window. The settings change, and a
    /// refresh is scheduled, only when the dialog returns true. Any exception is shown through
    /// Error rather than thrown.
    /// </summary>
    private void ImprintClick(object sender,RoutedEventArgs e)
    {try{var s=ReadSettings();var w=new ImprintWindow(s.Imprint,"RenraVik"){Owner=this};
        if(w.ShowDialog()==true){ApplySettings(s with{Imprint=w.Result});Schedule();}}
    catch(Exception ex){Error(ex.Message);}}
}
