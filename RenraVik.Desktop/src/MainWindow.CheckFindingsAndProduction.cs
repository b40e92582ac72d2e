/*
 * Connects the window's check settings, findings list and preview to the production workflow of
 * proof capture, customer approval, repeat packages and autosaved drafts. Check reports and proofs
 * are tied to a PDF revision by its Sha256, and proofs and approvals also to a layout hash, so
 * each action first compares them with the current job and refuses or drops stale data. Changes to
 * production state are given a label in changeName before CommitHistory or ApplySettings runs. The
 * shared busy flag keeps package opening, draft recovery and autosave from overlapping. A timer
 * started in InitializeProductionCentre drives SaveDraftAsync.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

public partial class MainWindow:Window
{
    /// <summary>
    /// Builds the options from the form; expected pages goes through CheckedInt with bounds 0 and
    /// 2000, and Selected holds the keys of only the ticked check groups.
    /// </summary>
    internal PrintCheckOptions ReadCheckOptions()
    {
        return new PrintCheckOptions(
            Read(requiredBleed,"required bleed"),
            matchFirstTrim.IsChecked==true,
            DocumentTools.CheckedInt(
                Read(expectedPages,"expected pages"),
                0,
                2000,
                "expected pages"))
        {
            Selected=checkGroups
                .Where(p=>p.Value.IsChecked==true)
                .Select(p=>p.Key)
                .ToArray(),
            MinimumDpi=Read(minimumDpi,"minimum image DPI"),
            MinimumLinePt=Read(minimumLine,"minimum line width"),
            RequireEmbeddedFonts=requireFonts.IsChecked==true
        };
    }

    /// <summary>
    /// Copies stored options back into the controls, the reverse of ReadCheckOptions, so a reopened
    /// package or draft shows the settings it was checked with.
    /// </summary>
    void LoadCheckOptions(PrintCheckOptions o)
    {
        requiredBleed.Text=o.Bleed.ToString();
        expectedPages.Text=o.ExpectedPages.ToString();
        minimumDpi.Text=o.MinimumDpi.ToString();
        minimumLine.Text=o.MinimumLinePt.ToString();
        requireFonts.IsChecked=o.RequireEmbeddedFonts;
        matchFirstTrim.IsChecked=o.MatchFirstTrim;

        foreach(var d in checkGroups)
        {
            // Each group checkbox follows Enabled for its key, so the boxes reflect what the
            // options would run rather than the raw Selected array.
            d.Value.IsChecked=o.Enabled(d.Key);
        }
    }

    void PopulateChecks()
    {
        // The list is cleared first, so a missing report leaves it empty instead of showing
        // findings from an earlier run.
        checkFindings.Items.Clear();

        if(printReport is null) return;

        // Passing items are listed only when showCheckPasses is ticked; other outcomes always
        // appear.
        foreach(var check in printReport.Items.Where(
            i=>showCheckPasses.IsChecked==true||
               i.Outcome!=CheckOutcome.Pass))
        {
            // Pages are stored zero-based and shown one-based, so Page 0 reads "p1";
            // whole-document findings have no page part.
            var text=new TextBlock{
                Text=$"{check.Outcome} · "
                    +(check.Page is int page?$"p{page+1} · ":"")
                    +check.Title,
                TextWrapping=TextWrapping.Wrap,
                Foreground=check.Outcome switch
                {
                    CheckOutcome.Blocker=>Brushes.Firebrick,
                    CheckOutcome.Review=>Brushes.DarkGoldenrod,
                    CheckOutcome.Pass=>Brushes.ForestGreen,
                    _=>Brushes.SlateGray
                }
            };

            // The finding itself goes in Tag so selection handlers can get it back from the list
            // item.
            checkFindings.Items.Add(
                new ListBoxItem{
                    Content=text,
                    Tag=check,
                    Padding=new Thickness(5,8,5,8)
                });
        }

        if(checkFindings.Items.Count>0)
        {
            // Selecting the first entry means a non-empty list always has a finding selected.
            checkFindings.SelectedIndex=0;
        }
    }

    async Task ShowCheckPageAsync()
    {
        try
        {
            // A null report also fails this comparison, so "no report" and "report for an older
            // revision" give the same message.
            if(printReport?.SourceSha256!=RequireJob().Sha256)
            {
                throw new LayoutException(
                    "This report belongs to an earlier PDF revision. Run checks again.");
            }

            if(selectedCheck?.Page is not int page)
            {
                throw new LayoutException(
                    "This finding applies to the whole document or a check not performed.");
            }

            // The page is chosen before the source view is switched and rendered, so
            // ShowSourceAsync draws the finding's page.
            PageList.SelectedIndex=page;
            PreviewViewInput.SelectedIndex=1;

            await ShowSourceAsync();

            // Fitting and turning on every page box happen after the render, and DrawGuides comes
            // last so the overlay uses the new zoom and box settings.
            FitClick(this,new RoutedEventArgs());

            foreach(var box in boxChecks.Values)
            {
                box.IsChecked=true;
            }

            DrawGuides();
        }
        catch(Exception exception)
        {
            // Every failure, including the guard messages above, ends up in the detail text
            // instead of propagating.
            checkDetail.Text=exception.Message;
        }
    }

    void RepairCheckedCopy()
    {
        try
        {
            if(printReport?.SourceSha256!=RequireJob().Sha256)
            {
                throw new LayoutException(
                    "Run checks again before choosing a repair for this PDF revision.");
            }

            if(selectedCheck is null)
            {
                throw new LayoutException("Select a finding first.");
            }

            // An empty Tool means no repair exists, so a non-modal window shows the explanation;
            // passes and unfixable findings get different closing advice.
            if(selectedCheck.Tool.Length==0)
            {
                TextWindow(
                    this,
                    "Finding explained · "+selectedCheck.Title,
                    selectedCheck.Detail+"\n\n"+
                    (selectedCheck.Outcome==CheckOutcome.Pass
                        ?"This item passed the stated test; no repair is needed."
                        :"No automatic fix is offered for this finding. The explanation "
                         +"above identifies the required source correction or specialist "
                         +"inspection. Recheck the corrected PDF before sending it to the "
                         +"printer."),
                    false).Show();
                return;
            }

            if(selectedCheck.Tool=="whiteoverprint")
            {
                // The one-based page number is passed; a whole-document finding gives null + 1,
                // which stays null.
                var repair=CreateWhiteOverprintRepairWindow(
                    null,
                    selectedCheck.Page+1);

                repair.Closed+=WhiteOverprintRepairClosed;
                repair.ShowDialog();
                return;
            }

            if(selectedCheck.Tool=="fontrepair")
            {
                new FontRecoveryWindow(this).ShowDialog();
                return;
            }

            // First throws when no catalog entry matches; the catch below turns that into the
            // detail message.
            var spec=ToolCatalog.All.First(IsSelectedCheckTool);

            // There are two passes: fields are prefilled first, then BindCheckField receives the
            // already prefilled spec, so binding sees the prefilled values.
            spec=spec with{
                Fields=spec.Fields.Select(WithSelectedCheckRange).ToArray()
            };

            spec=spec with{
                Fields=spec.Fields
                    .Select(field=>BindCheckField(spec,field))
                    .ToArray()
            };

            var tool=new ToolWindow(this,spec);
            tool.Closed+=CheckToolClosed;
            tool.ShowDialog();
        }
        catch(Exception exception)
        {
            checkDetail.Text=exception.Message;
        }
    }

    void DrawCheckOverlay()
    {
        // The outline is drawn only in source view, for a report matching the current revision, on
        // the finding's own page, when it has an area and the checks tab is open.
        if(!SourceView||
           printReport?.SourceSha256!=job?.Sha256||
           selectedCheck?.Page!=PageList.SelectedIndex||
           selectedCheck.Area is not { } area||
           InspectorTabs.SelectedItem!=checkTab)
        {
            return;
        }

        // Area values are doubled to match the scale of the guides canvas. Stroke width is divided
        // by zoom so it stays about 3 screen pixels; at zoom 0.5 it is 6. The 0.15 floor caps it
        // at 20 when zoomed far out.
        var outline=new System.Windows.Shapes.Rectangle{
            Width=area.Width*2,
            Height=area.Height*2,
            Stroke=Brushes.OrangeRed,
            StrokeThickness=3/Math.Max(0.15,zoom),
            StrokeDashArray=new DoubleCollection(new[]{3d,2d})
        };

        Canvas.SetLeft(outline,area.X*2);
        Canvas.SetTop(outline,area.Y*2);
        Guides.Children.Add(outline);
    }

    internal async Task<BitmapSource> PreparationBitmapAsync(
        PdfJob document,
        int page)
    {
        // Scale turns media-box units into bitmap pixels: a 1500-pixel-wide render of a
        // 500-unit-wide media box gives 3.
        var bitmap=await ToolBitmapAsync(document,page,750u);
        var source=document.Pages[page];
        var size=source.Size(BoxKind.Media,0);
        double scale=bitmap.PixelWidth/size.Width;

        var visual=new DrawingVisual();

        using(var context=visual.RenderOpen())
        {
            context.DrawImage(
                bitmap,
                new Rect(0,0,bitmap.PixelWidth,bitmap.PixelHeight));

            foreach(var (kind,colours) in BoxColours)
            {
                // Each page box is projected through the page's upright transform using the media
                // height, then multiplied by the same scale so it lines up with the rendered
                // image.
                var box=PageGeometry.Box(source,kind);

                var projected=PageGeometry.Project(
                    box.Bounds,
                    PageGeometry.Upright(source),
                    size.Height);

                var pen=new Pen(
                    (Brush)new BrushConverter().ConvertFromString(colours.Colour)!,
                    2);

                // A dashed pen marks boxes that are not explicit in the PDF, so they can be told
                // apart from declared boxes.
                if(!box.Explicit)
                {
                    pen.DashStyle=DashStyles.Dash;
                }

                context.DrawRectangle(
                    null,
                    pen,
                    new Rect(
                        projected.X*scale,
                        projected.Y*scale,
                        projected.Width*scale,
                        projected.Height*scale));
            }
        }

        // Rendering at 96 DPI makes one drawing unit equal one pixel, so the output keeps the
        // source bitmap's size. Freezing makes the result read-only and usable from other threads.
        var result=new RenderTargetBitmap(
            bitmap.PixelWidth,
            bitmap.PixelHeight,
            96,
            96,
            PixelFormats.Pbgra32);

        result.Render(visual);
        result.Freeze();
        return result;
    }

    internal void InitializeProductionCentre()
    {
        // Each tick calls SaveDraftAsync, which returns early while busy or already saving.
        // Stopping on Closed prevents ticks after the window is gone.
        draftTimer.Tick+=async (_,_)=>await SaveDraftAsync();
        draftTimer.Start();
        Closed+=(_,_)=>draftTimer.Stop();
    }

    internal void ResetProduction(PdfJob document)
    {
        // Proof hashes and draftSavedHash are cleared with the details, so no approval or draft
        // fingerprint carries over to a new document.
        jobTimeline=null;
        originalProductionSource=document;
        productionDetails=new ProductionDetails("","","","",null,null,null,null,null);
        productionProof=null;
        proofWorkingSha="";
        proofLayoutSha="";
        draftSavedHash="";
    }

    internal void CaptureProductionProof(
        PdfJob source,
        LayoutSettings layout,
        byte[] bytes,
        string path)
    {
        // A proof is accepted only for the revision being worked on; otherwise it could later back
        // an approval for artwork it never showed.
        if(job?.Sha256!=source.Sha256)
        {
            throw new LayoutException(
                "The proof was exported from an earlier working revision. It cannot be "
                +"attached to the current job for approval.");
        }

        productionProof=bytes;
        proofWorkingSha=source.Sha256;
        // The layout hash is stored with the revision hash because approval needs both to match
        // the current state.
        proofLayoutSha=ProductionPackage.LayoutHash(layout);

        productionStore.Event(
            "Proof exported",
            source,
            productionDetails,
            path+" | "+ProductionPackage.Hash(bytes));

        // Committing adds a labelled history entry for the attached proof.
        CommitProductionDetails("Attach exported proof");
    }

    internal void RecordProductionApproval(string approvedBy,string reference)
    {
        var document=RequireJob();
        var layout=CurrentLayout();

        // Both fields are required; whitespace-only input counts as missing.
        if(string.IsNullOrWhiteSpace(approvedBy)||
           string.IsNullOrWhiteSpace(reference))
        {
            throw new LayoutException(
                "Enter who approved the proof and the email/order reference that "
                +"records their decision.");
        }

        // The proof must exist and match both the current revision and the current layout, so any
        // artwork or layout change after export blocks approval until a new proof is made.
        if(productionProof is null||
           proofWorkingSha!=document.Sha256||
           proofLayoutSha!=ProductionPackage.LayoutHash(layout))
        {
            throw new LayoutException(
                "Export a customer proof of this exact revision and layout first. "
                +"Artwork or layout changes require a new proof before recording approval.");
        }

        // The record keeps the revision hash, layout hash and proof hash, plus trimmed names and
        // UTC time, so ApprovalCurrent can later detect drift. The event below logs the untrimmed
        // text.
        productionDetails=productionDetails with{
            Approval=new ApprovalRecord(
                document.Sha256,
                proofLayoutSha,
                ProductionPackage.Hash(productionProof),
                approvedBy.Trim(),
                DateTime.UtcNow,
                reference.Trim())
        };

        productionStore.Event(
            "Customer approval recorded",
            document,
            productionDetails,
            approvedBy+" | "+reference);

        CommitProductionDetails("Record customer approval");
    }

    /// <summary>
    /// False when there is no job or no approval; otherwise the record's Matches compares it with
    /// the current job and layout.
    /// </summary>
    internal bool ApprovalCurrent=>
        job is not null&&
        (productionDetails.Approval?.Matches(job,CurrentLayout())??false);

    internal PrintCheckOptions ProductionCheckOptions()=>ReadCheckOptions();

    internal void ApplyProductionChecks(PrintCheckOptions options)=>LoadCheckOptions(options);

    internal void CommitProductionDetails(string label="Update job details")
    {
        // Without a job there is no history to commit, so the call does nothing.
        if(job is null) return;

        // The label must be set before CommitHistory runs so the new history entry carries it.
        changeName=label;
        CommitHistory();
    }

    internal string ProductionReview()
    {
        var document=RequireJob();
        var layout=CurrentLayout();
        var plan=Imposer.Create(document.Pages,layout);
        var checkOptions=ReadCheckOptions();
        var details=productionDetails;

        // Three states: a matching approval, no approval, or an approval that no longer matches
        // the revision or layout.
        var approval=
            ApprovalCurrent
                ?"CURRENT — "+details.Approval!.ApprovedBy
                :details.Approval is null
                    ?"NOT RECORDED"
                    :"OBSOLETE — export a fresh proof and obtain approval";

        // When no stock or equipment is recorded, placeholder profiles named "Unspecified" are
        // used, so ProductionMath.Check can still run; the stock takes the layout's sheet size.
        var stock=details.Stock??
            new StockProfile(
                "Unspecified",
                layout.SheetWidth,
                layout.SheetHeight,
                120,
                0.1,
                GrainDirection.Unspecified,
                0m,
                null);

        var equipment=details.Equipment??
            new EquipmentProfile(
                "Unspecified",
                20,20,2000,2000,
                0,0,0,0,
                40,400,
                true,
                5,80,1000,1000);

        var findings=string.Join(
            "\n",
            ProductionMath.Check(plan,stock,equipment)
                .Select(f=>$"{f.Level}: {f.Problem}\nSuggested action: {f.Remedy}"));

        return
            $"Job {details.JobNumber} · {details.Customer}\n"+
            $"Artwork revision: {document.Sha256}\n"+
            $"Source pages: {document.Pages.Count}; press forms: {plan.Sheets.Count}; "+
            $"physical sheets per complete run: {ProductionMath.PhysicalSheets(plan)}\n"+
            $"Sheet: {layout.SheetWidth:0.###} × {layout.SheetHeight:0.###} mm\n"+
            "Approval: "+
            approval+
            $"\nCalibration: {(layout.Calibration.Enabled?layout.Calibration.Name:"off")}\n"+
            $"Recorded corrections: {string.Join(", ",commands.Select(c=>c.Kind).Distinct())}\n"+
            $"Bleed retained: {layout.Bleed:0.###} mm; creep: {layout.Creep:0.###} mm\n"+
            $"Selected checks: {string.Join(", ",checkOptions.Selected??PrintInspection.Groups)}\n"+
            $"Skipped check groups: {string.Join(", ",PrintInspection.Groups.Where(g=>!checkOptions.Enabled(g)))}\n\n"+
            findings+
            "\n\nA recorded approval is your attestation of the customer's decision. "
            +"File checksums identify revisions; they do not authenticate the customer's "
            +"identity. Run the selected PDF checks and inspect a first sheet before "
            +"production.";
    }

    internal async Task ApplyProductionLayout(LayoutSettings layout,string label)
    {
        // The plan is built only to check the layout; the result is discarded, and if it throws,
        // the settings, preview and event below are never touched.
        Imposer.Create(RequireJob().Pages,layout);
        changeName=label;
        ApplySettings(layout);
        await RefreshPreviewAsync();
        productionStore.Event(label,job,productionDetails,layout.Calibration.Name);
    }

    internal async Task OpenProductionPackage(string path)
    {
        // The flag is set only after this check, and the finally block always clears it, so a
        // failed open does not leave the window locked.
        if(busy)
        {
            throw new LayoutException("Wait for the current operation.");
        }

        busy=true;

        try
        {
            var package=await Task.Run(()=>ProductionPackage.Open(path,false));

            // Every open gets a new GUID folder, so assets from different packages or repeated
            // opens never overwrite each other.
            var assets=Path.Combine(
                productionStore.Root,
                "assets",
                Guid.NewGuid().ToString("N"));

            var recipe=ProductionPackage.MaterializeRecipeAssets(package,assets);

            job=package.Working;
            // Packages without a stored timeline get a new one started from the working PDF, the
            // package layout and the recipe.
            jobTimeline=package.Manifest.Job.Timeline??
                JobTimeline.Start(job,package.Manifest.Job.Layout,recipe);
            originalProductionSource=package.Original;
            commands=recipe;
            productionDetails=package.Manifest.Details;
            productionProof=package.ApprovedProof;
            // A packaged proof is taken as matching the working revision and saved layout; without
            // one, the hashes stay empty and approval needs a new export.
            proofWorkingSha=productionProof is null?"":job.Sha256;
            proofLayoutSha=productionProof is null
                ?""
                :ProductionPackage.LayoutHash(package.Manifest.Job.Layout);

            // Full paths of the source PDF and of every command file are recorded in
            // protectedSources.
            protectedSources.Add(Path.GetFullPath(job.SourcePath));

            foreach(var request in commands.Where(s=>s.File.Length>0))
            {
                protectedSources.Add(Path.GetFullPath(request.File));
            }

            // The label is set before ApplySettings so the settings change is recorded under it.
            changeName="Open repeat package";
            ApplySettings(package.Manifest.Job.Layout);

            // Stored check options are loaded only when present; otherwise the current form values
            // stay.
            if(productionDetails.Checks is not null)
            {
                LoadCheckOptions(productionDetails.Checks);
            }

            await DisplayJobAsync();

            productionStore.Event(
                "Repeat package reopened and audited",
                job,
                productionDetails,
                path);
        }
        finally
        {
            busy=false;
        }
    }

    internal void SaveProductionPackage(string path)
    {
        // The output path is checked before any state changes or history is committed.
        ProtectSource(path);

        // The saved details snapshot the check options now on the form, not those loaded earlier.
        var details=productionDetails with{Checks=ReadCheckOptions()};
        var document=RequireJob();
        var layout=CurrentLayout();

        // A proof that no longer matches the revision or layout is left out instead of being saved
        // with the package.
        var proof=
            proofWorkingSha==document.Sha256&&
            proofLayoutSha==ProductionPackage.LayoutHash(layout)
                ?productionProof
                :null;

        // History is committed first so the saved state matches the history.
        CommitHistory();

        ProductionPackage.Save(
            path,
            document,
            originalProductionSource,
            layout,
            commands,
            details,
            proof,
            null,
            jobTimeline,
            !ProductContext.IsOffice);

        productionStore.Event("Repeat package saved",job,details,path);
    }

    async Task SaveDraftAsync()
    {
        // Autosave is skipped when nothing is committed, during other work, while closing, during
        // an overlapping save, or when any command-line argument starts with "--verify-".
        if(job is null||
           committed is null||
           busy||
           closeFlowActive||
           draftSaving||
           Environment.GetCommandLineArgs().Any(a=>a.StartsWith("--verify-")))
        {
            return;
        }

        // The committed snapshot is saved, not the live fields, so a draft always holds a state
        // that was committed to history.
        var state=committed;

        // The fingerprint joins the revision hash, layout hash and serialized details; if it
        // equals the last saved value, nothing has changed and the write is skipped.
        var hash=
            state.Document.Sha256+
            ProductionPackage.LayoutHash(state.Layout)+
            JsonSerializer.Serialize(state.Details);

        if(hash==draftSavedHash) return;

        // The flag stops a later timer tick from starting a second save while this one awaits.
        draftSaving=true;

        try
        {
            var folder=Path.Combine(productionStore.Root,"drafts");
            Directory.CreateDirectory(folder);

            // Each window writes a single draft file named by draftId, overwritten on each save,
            // with the details stored next to it as ".json".
            var path=Path.Combine(folder,draftId+".renravikjob");
            var details=state.Details;

            await Task.Run(()=>
            {
                SavedJob.Save(
                    path,
                    state.Document,
                    state.Layout,
                    state.Commands,
                    state.Timeline,
                    !ProductContext.IsOffice);

                ProductionStore.Write(
                    path+".json",
                    JsonSerializer.Serialize(details));
            });

            // The fingerprint is updated only after both writes succeed; a failure leaves it
            // unchanged, so the next tick tries again.
            draftSavedHash=hash;
        }
        catch(Exception exception)
        {
            // Save errors are shown in the status bar and not rethrown, so a timer tick never
            // fails.
            StatusText.Text="Draft recovery could not be saved: "+exception.Message;
        }
        finally
        {
            draftSaving=false;
        }
    }

    internal async Task RecoverDraft(string path)
    {
        if(busy)
        {
            throw new LayoutException("Wait for the current operation.");
        }

        // The draft is opened before busy is set, so if reading fails, the busy flag and the
        // current job are left unchanged.
        var (document,state)=SavedJob.Open(path,false);

        busy=true;

        try
        {
            job=document;
            commands=state.Commands;
            jobTimeline=state.Timeline??JobTimeline.Start(job,state.Layout,commands);
            originalProductionSource=state.Timeline?.Original;

            // A missing sidecar file or a "null" JSON body both fall back to empty details.
            productionDetails=
                (File.Exists(path+".json")
                    ?JsonSerializer.Deserialize<ProductionDetails>(
                        File.ReadAllText(path+".json"))
                    :null)
                ??new ProductionDetails("","","","",null,null,null,null,null);

            // Approval and proof state are always dropped, because a draft carries no proof and
            // any approval must be recorded again against a new export.
            productionDetails=productionDetails with{Approval=null};
            productionProof=null;
            proofWorkingSha="";
            proofLayoutSha="";

            protectedSources.Add(Path.GetFullPath(job.SourcePath));

            foreach(var request in commands.Where(s=>s.File.Length>0))
            {
                protectedSources.Add(Path.GetFullPath(request.File));
            }

            ApplySettings(state.Layout);
            // Here the label is set after ApplySettings, unlike when opening a package.
            changeName="Recover autosaved draft";

            await DisplayJobAsync();

            productionStore.Event("Draft recovered",job,productionDetails,path);
        }
        finally
        {
            busy=false;
        }
    }
}
