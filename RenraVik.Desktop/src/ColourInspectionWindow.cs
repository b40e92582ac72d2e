/*
 * Runs a colour inspection on the host's current job, either per source page or, when layout
 * settings are present, per prepared printing form, then shows the verdicts in a grid beside a
 * preview image. LoadAsync does the inspection off the UI thread, fills the rows, selects the
 * first item and waits for its render. Select and RenderAsync share the desired and rendered
 * indexes so that only the latest requested page is kept on screen. RequireCurrent gates both
 * saving the JSON report and passing the suggestion to the use callback. A close waits while a
 * load or render is running, and FinishClose completes it once both are idle.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed partial class ColourInspectionWindow:Window
{
    private sealed record ColourRow(int Number, string Description, string Charge);

    private readonly MainWindow host;
    private readonly PdfJob source;
    private readonly LayoutSettings? layout;
    private readonly string? layoutHash;
    /// <summary>
    /// When null the results are read-only: the acknowledgement box and UseButton stay disabled.
    /// </summary>
    private readonly Action<PdfFormColourSuggestion>? use;
    private readonly Image image;
    private readonly TextBlock title,status,dimensions;
    private readonly TextBox detail;
    private readonly Button save;
    private readonly System.Windows.Controls.CheckBox reviewed;
    private readonly System.Windows.Controls.DataGrid list;
    private readonly CancellationTokenSource cancellation=new();
    /// <summary>
    /// Completed in LoadAsync's finally block, so it also completes after failure or cancellation.
    /// </summary>
    private readonly TaskCompletionSource ready=new();
    private PdfJob? preview;
    private bool loading=true;
    private bool rendering;
    private bool closeRequested;
    /// <summary>
    /// Set once closing may go ahead, so the next Close call passes through ClosingWindow
    /// unhindered.
    /// </summary>
    private bool closeApproved;
    /// <summary>
    /// While true, Select returns at once, so navigator and grid changes made by code do not
    /// re-enter it.
    /// </summary>
    private bool syncing;
    /// <summary>
    /// Zero-based page indexes: the one last asked for and the one currently shown.
    /// </summary>
    private int desired,rendered;

    internal Task Ready=>ready.Task;
    internal Task LastRender{get;private set;}=Task.CompletedTask;
    internal PdfColourReport? Report{get;private set;}
    internal PreparedFormColour? Prepared{get;private set;}
    internal string? Failure{get;private set;}
    internal string Status=>status.Text;
    internal string Evidence=>detail.Text;
    internal string Dimensions=>dimensions.Text;
    internal bool HasPreview=>image.Source!=null;
    internal PageNavigator Navigator{get;}
    internal PreviewZoom Zoom{get;}
    internal System.Windows.Controls.Button UseButton{get;}

    public ColourInspectionWindow(MainWindow host):this(host,host,host.RequireJob(),null,null){}

    private static Style Wrapped()
    {
        Style s=new(typeof(TextBlock));
        s.Setters.Add(new Setter(TextBlock.TextWrappingProperty,TextWrapping.Wrap));
        s.Setters.Add(new Setter(FrameworkElement.MarginProperty,new Thickness(5)));
        return s;
    }

    internal void Acknowledge(bool value)
    {
        reviewed.IsChecked=value;
        UpdateActions();
    }

    internal void RequireCurrent()
    {
        // The layout hash is compared only when the inspection was form-based.
        if(source.Sha256!=host.RequireJob().Sha256 || (layout!=null && layoutHash!=ProductionPackage.LayoutHash(host.CurrentLayout())))
            throw new LayoutException(
                "Artwork or layout changed after this inspection opened. Close it and run Detect colour again for the current job. No cost decisions were saved.");
        if(preview==null || Failure!=null || loading || closeRequested)
            throw new LayoutException("Wait for a complete successful inspection and preview before using or saving the result.");
    }

    private void UpdateActions()
    {
        try
        {
            // RequireCurrent doubles as the test here: any exception it throws disables both
            // actions.
            RequireCurrent();
            save.IsEnabled=true;
            reviewed.IsEnabled=use!=null;
            UseButton.IsEnabled=use!=null && reviewed.IsChecked==true && Prepared!=null;
        }
        catch(Exception ex)
        {
            save.IsEnabled=false;
            UseButton.IsEnabled=false;
            // While loading or closing, the progress message is left in place.
            if(!loading && !closeRequested)
                status.Text=Failure==null?ex.Message:"Colour inspection could not finish: "+Failure;
        }
    }

    private async Task LoadAsync()
    {
        loading=true;
        status.Text="Inspecting captured PDF paint and resources…";
        try
        {
            if(layout==null)
            {
                Report=await Task.Run(()=>PdfColourInspection.Inspect(source,cancellation.Token),cancellation.Token);
                preview=source;
            }
            else
            {
                Prepared=await Task.Run(()=>PdfColourInspection.PrepareForms(source,layout,cancellation.Token),cancellation.Token);
                // The preview is the prepared PDF, so pages shown are the forms rather than the
                // source pages.
                preview=PdfJob.FromBytes(Prepared.Pdf,"exact-colour-review.pdf");
            }
            // If the window is closing, the UI is not filled; the finally block still completes
            // the close.
            if(closeRequested)return;
            PdfPageColour[] pages=Pages();
            // Rows line up with Forms because Pages takes the analyses in form order. In page
            // mode, row index 2 reads "Source page 3" followed by its label. In form mode it reads
            // the form label, then "· source 1, 4" for those source pages.
            list.ItemsSource=pages.Select((p,i)=>new ColourRow(i+1,
                                                            (Prepared==null?"Source page ":Prepared.Suggestion.Forms[i].Label+" · source ")+
                                                            string.Join(", ",Prepared==null?[i+1]:Prepared.Suggestion.Forms[i].SourcePageNumbers)
                                                                  +"\n"+Label(p),
                                                            p.SuggestColourCharge?"Colour":"Mono"));
            // Without the flag, the navigator's change would call Select before the first
            // selection below.
            syncing=true;
            Navigator.SetRange(pages.Length,1);
            syncing=false;
            Select(1);
            // Awaiting the first render keeps the summary from replacing the status before a
            // preview exists.
            await LastRender;
            status.Text=$"{pages.Length} pages/forms · {pages.Count(p=>p.Verdict==PdfColourVerdict.MonochromeCandidate)} mono candidates · " +
                        $"{pages.Count(p=>p.HasColourEvidence)} with colour evidence · {pages.Count(p=>p.Verdict==PdfColourVerdict.ManualReviewRequired)} need review. "+
                        (use==null?"Source and costs are unchanged.":"Unresolved forms are suggested as colour. No draft or saved charges have changed.");
        }
        catch(OperationCanceledException) when(closeRequested)
        {
            // Only a cancellation caused by closing is silent; any other one is recorded as a
            // Failure below.
            return;
        }
        catch(Exception ex)
        {
            Failure=ex.Message;
            status.Text="Colour inspection could not finish: "+ex.Message;
        }
        finally
        {
            loading=false;
            ready.TrySetResult();
            UpdateActions();
            FinishClose();
        }
    }

    /// <summary>
    /// Prepared forms take precedence over the page report. When neither exists the result is
    /// empty.
    /// </summary>
    private PdfPageColour[] Pages()=>Prepared?.Suggestion.Forms.Select(f=>f.Analysis).ToArray()??Report?.Pages??[];

    /// <summary>
    /// When a page needs review but also has colour evidence, both facts are shown in one label.
    /// </summary>
    private static string Label(PdfPageColour page)=>page.Verdict==PdfColourVerdict.ManualReviewRequired && page.HasColourEvidence?
        "Colour evidence + needs review":Label(page.Verdict);

    private static string Label(PdfColourVerdict verdict)=>verdict switch{
        PdfColourVerdict.MonochromeCandidate=>"Mono candidate",
        PdfColourVerdict.ColourPresent=>"Colour detected",
        _=>"Needs review"
    };

    internal void Select(int number)
    {
        if(syncing || preview==null || closeRequested)return;
        // Clamped and made zero-based: with 5 pages, 0 becomes index 0 and 99 becomes index 4.
        desired=Math.Clamp(number,1,preview.Pages.Count)-1;
        syncing=true;
        try
        {
            Navigator.Set(desired+1,false);
            list.SelectedIndex=desired;
            if(list.SelectedItem!=null)list.ScrollIntoView(list.SelectedItem);
        }
        finally
        {
            syncing=false;
        }
        PdfPageColour page=Pages()[desired];
        detail.Text=Label(page)+" · suggested "+(page.SuggestColourCharge?"colour":"mono")+" charge\n"+
                   $"{page.MonoPaints} mono paint uses · {page.ColourPaints} colour · {page.NeutralRgbPaints} neutral RGB · {page.UnresolvedPaints} unresolved\n\n"+
                   string.Join("\n\n",page.Evidence.Select(e=>$"{e.Location} · {e.Occurrences} use(s)\n{e.Detail}"));
        // If a render is already running, its loop picks up the new desired index itself.
        if(!rendering)LastRender=RenderAsync();
    }

    private async Task RenderAsync()
    {
        if(rendering || preview==null || closeRequested)return;
        rendering=true;
        try
        {
            // If the user moves on while a bitmap is loading, the finished bitmap is discarded and
            // the loop renders the newer index.
            while(!closeRequested && desired!=rendered)
            {
                int index=desired;
                BitmapSource bitmap=await host.ToolBitmapAsync(preview,index,750u);
                if(closeRequested)return;
                if(desired==index)
                {
                    image.Source=bitmap;
                    rendered=index;
                    var (width,height)=preview.Pages[index].Size(BoxKind.Trim,0);
                    // Only the first 16 characters of the PDF's SHA string are shown.
                    dimensions.Text=
                        $"{(Prepared==null?"Source page":"Exact prepared form")} {index+1} / {preview.Pages.Count} · {width:0.###} × {height:0.###} mm\nPDF SHA {preview.Sha256[..16]}… · Evidence describes resource paths, not exact object bounding boxes.";
                }
            }
        }
        catch(Exception ex)
        {
            Failure=ex.Message;
            status.Text="The exact PDF preview could not be rendered: "+ex.Message;
        }
        finally
        {
            rendering=false;
            UpdateActions();
            FinishClose();
        }
    }

    internal void UseSuggestion()
    {
        RequireCurrent();
        // Even a current result needs prepared forms, a callback and the ticked acknowledgement.
        if(Prepared==null || use==null || reviewed.IsChecked!=true)
            throw new LayoutException("Review the findings and acknowledge your printer's charging rules before using the suggestion.");
        use(Prepared.Suggestion);
        Close();
    }

    internal void SaveReport(string path)
    {
        RequireCurrent();
        // CreateNew below also fails when the file exists, so an existing report is never
        // overwritten.
        host.ProtectSource(path);
        JsonSerializerOptions options=new(){WriteIndented=true,Converters={new JsonStringEnumConverter()}};
        // In page mode forms is null, and in form mode source is null. Enums are written as their
        // names.
        byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(new{
            schema="RenraVik.ColourInspection/1",
            source=Report,
            forms=Prepared?.Suggestion,
            notice="Read-only evidence and conservative draft suggestion, not production approval or a printer billing measurement."
        },options);
        using FileStream stream=new(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);
        stream.Write(bytes);
        // Flush(true) also asks the operating system to write its buffers to disk.
        stream.Flush(true);
        status.Text="Inspection report saved. Artwork and saved costs remain unchanged.";
    }

    private void Guard(Action action)
    {
        try
        {
            action();
        }
        catch(Exception ex)
        {
            // Used around UI actions so that a failed action shows its message in the status line.
            status.Text=ex.Message;
        }
    }

    private void ClosingWindow(object? sender,System.ComponentModel.CancelEventArgs e)
    {
        if(closeApproved)return;
        closeRequested=true;
        cancellation.Cancel();
        // The close is refused for now; LoadAsync or RenderAsync calls FinishClose from its
        // finally block.
        if(loading || rendering)
        {
            e.Cancel=true;
            status.Text="Finishing the active inspection/preview before closing…";
        }
        else
        {
            closeApproved=true;
        }
    }

    private void FinishClose()
    {
        // Runs after each load or render ends and closes only if a close was asked for and no work
        // remains.
        if(closeRequested && !loading && !rendering && !closeApproved)
        {
            closeApproved=true;
            Close();
        }
    }
}
