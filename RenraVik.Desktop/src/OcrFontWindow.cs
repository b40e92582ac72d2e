/*
 * A WPF window that picks a font for a PDF job's OCR record, checks the record against it and
 * builds a candidate document with a searchable layer, with before and after bitmaps of one page.
 * The font can come from the list, a file dialog or a search of local fonts. Every handler runs
 * through RunAsync, which counts active operations and lets one body run at a time. Invalidate
 * bumps a generation counter, and each async step drops its result when the counter has moved.
 * Apply needs a prepared document and the acknowledgement box, passes the document to the host and
 * then lets the window close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;
internal sealed partial class OcrFontWindow:Window
{
private readonly MainWindow host;
private readonly PdfJob source;
private readonly OcrRecord original;
private readonly CancellationTokenSource cancellation=new();
/// <summary>
/// One slot, so a second action waits here until the first one finishes.
/// </summary>
private readonly SemaphoreSlim gate=new(1,1);
private readonly Image before=new(),after=new();
internal readonly PageNavigator Pages;
internal readonly ComboBox FontInput;internal readonly Button ReviewButton,ApplyButton,FindFontsButton,CancelSearchButton,UseFontButton;
internal readonly DataGrid Suggestions;internal readonly TextBlock SearchStatus,CandidateInfo;
internal readonly Expander SearchPanel;
internal OcrFontSearchResult? SearchResult{get;private set;}
internal Func<IEnumerable<string>>? FontPaths{get;set;}
private CancellationTokenSource? searchCancellation;internal readonly CheckBox Acknowledge;
internal readonly CheckBox CanonicalInput;internal readonly TextBlock CanonicalChanges;
internal readonly TextBlock Status,Dimensions;internal readonly DataGrid CharacterGrid;
/// <summary>
/// Null means ReviewAsync captures the bundled NotoSans-Regular.ttf instead.
/// </summary>
private CapturedOcrFont? captured;
/// <summary>
/// While non-null, ReviewAsync refuses with this message; it is set before a capture starts and
/// cleared only after that capture succeeds.
/// </summary>
private string? fontHold;
/// <summary>
/// selecting stops FontChanged from reacting to selections made in code; active counts RunAsync
/// calls, including ones waiting on the gate.
/// </summary>
private bool selecting,closing,closed;private int active,generation;
private OcrFontPreparation? prepared;
internal OcrFontPreparation? Prepared=>prepared;
internal OcrFontReview? Report{get;private set;}
internal Task Ready{get;private set;}=Task.CompletedTask;
internal Task LastOperation{get;private set;}=Task.CompletedTask;
internal bool HasPreview=>before.Source is not null&&after.Source is not null;

/// <summary>
/// Bumping generation makes any review or preview still running discard its result; clearing the
/// acknowledgement means Apply needs fresh consent for every new preparation.
/// </summary>
private void Invalidate()
{
    generation++;prepared=null;Report=null;after.Source=null;CharacterGrid.ItemsSource=null;CanonicalChanges.Text="";
    Acknowledge.IsChecked=false;
    Actions();
}

private void CanonicalChoiceChanged()
{
    Invalidate();SearchResult=null;Suggestions.ItemsSource=null;
    SearchStatus.Text="Text normalization choice changed. Find fonts again to inspect this exact text, then review the actual searchable PDF.";
    Actions();
}

/// <summary>
/// The cancel button ignores the idle state because a search itself counts as active.
/// </summary>
private void Actions()
{
    var idle=active==0&&!closing;
    CanonicalInput.IsEnabled=ReviewButton.IsEnabled=Pages.IsEnabled=FontInput.IsEnabled=FindFontsButton.IsEnabled=Suggestions.IsEnabled=idle;
    ApplyButton.IsEnabled=idle&&prepared is not null&&Acknowledge.IsChecked==true;
    UseFontButton.IsEnabled=idle&&Suggestions.SelectedItem is OcrFontCandidate{FontSha256.Length:>0};
    CancelSearchButton.IsEnabled=!closing&&searchCancellation is not null&&!searchCancellation.IsCancellationRequested;
}

private void RequireCurrentSource()
{
    // Hashes are compared, so a different job loaded in the host stops the action and clears all
    // derived state first.
    if(host.RequireJob().Sha256==source.Sha256)return;
    Invalidate();SearchResult=null;Suggestions.ItemsSource=null;
    SearchStatus.Text="The working PDF has changed. These old font suggestions and previews have been discarded.";
    throw new LayoutException("The working PDF has changed. Close this font review and recognise/review the current job before searching or choosing a suggestion.");
}

internal async Task SearchFontsAsync(IEnumerable<string>? paths=null)
{
    RequireCurrentSource();
    Invalidate();SearchResult=null;Suggestions.ItemsSource=null;
    SearchPanel.IsExpanded=true;
    SearchStatus.Text="Inspecting local fonts: up to 256 files, 128 MiB of reads and a 30-second budget. A large font can exhaust the byte budget before all installed fonts are checked.";
    // Captured so a result that arrives after another invalidation is dropped.
    var token=generation;
    var canonical=CanonicalInput.IsChecked==true;
    // Linked to the window token, so closing the window also stops the search; publishing it
    // enables the cancel button.
    using var pending=CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);searchCancellation=pending;Actions();
    var progress=new Progress<OcrFontSearchProgress>(p=>{
        // Progress reports are posted and can arrive after the search ended or was superseded, so
        // stale ones are ignored.
        if(!closed&&!closing&&searchCancellation is not null&&token==generation)
            SearchStatus.Text=$"Inspected {p.Inspected} · read {p.ReadBytes/1048576.0:0.0} / 128 MiB · {p.FileName}. Cancel stops after the active font check.";
    });
    try{
        // With normalization on, coverage is checked on the normalized record, which matches the
        // text the review will use. FontPaths must be set when no paths are passed.
        var result=await Task.Run(()=>OcrFontSuggestions.Search(source,canonical?OcrTextNormalization.Review(source,original).Record:original,paths??FontPaths!(),pending.Token,progress));
        if(closing||closed||token!=generation)return;
        RequireCurrentSource();
        SearchResult=result;Suggestions.ItemsSource=result.Candidates;
        SearchStatus.Text=$"{result.Inspected} inspected · {result.ReadBytes/1048576.0:0.0} / 128 MiB read · {result.StopReason}\nResults cover inspected fonts only. Large CJK fonts may exhaust the byte budget. Choose a row, then Use selected font and run the existing complete-text PDF review.";
        if(result.Notices.Length>0)SearchStatus.Text+="\n"+string.Join(" ",result.Notices.Take(3));
    }catch(OperationCanceledException){if(!closed)SearchStatus.Text="Search cancelled. No font or PDF changed.";}
    finally{searchCancellation=null;Actions();}
}

internal async Task UseSuggestedFontAsync()
{
    RequireCurrentSource();
    var candidate=Suggestions.SelectedItem as OcrFontCandidate??throw new LayoutException("Select a font candidate first.");
    if(candidate.FontSha256.Length==0)throw new LayoutException("That candidate could not be inspected as a supported static TTF. Choose another candidate.");
    await SelectFontAsync(candidate.Path);
    RequireCurrentSource();
    // The file is captured again, so a hash that differs from the searched one means the file
    // changed; fontHold then blocks review until a new choice succeeds.
    if(captured?.Sha256!=candidate.FontSha256){Invalidate();captured=null;fontHold="The font file changed since the search. Find fonts again before choosing and reviewing it.";throw new LayoutException(fontHold);}
    SearchPanel.IsExpanded=false;
    Status.Text="Suggested font captured. Choose Review font and searchable layer to check the complete text and actual PDF; nothing has been applied.";
}

internal async Task SelectFontAsync(string? path)
{
    // Set before capture so that a failed capture leaves review blocked with this message.
    Invalidate();captured=null;fontHold="The selected font has not been captured successfully. Select the default or choose a valid static TTF, then review again.";
    if(path is not null)
    {
        captured=await Task.Run(()=>OcrFonts.Capture(path),cancellation.Token);
        selecting=true;
        // Every item must be an OcrFontChoice; a new path is added by replacing ItemsSource with
        // the extended list.
        var extra=FontInput.Items.Cast<OcrFontChoice>().ToList();
        var choice=extra.FirstOrDefault(c=>c.Path==path)??new OcrFontChoice(Path.GetFileName(path),path);
        if(!extra.Contains(choice))
        {
            extra.Add(choice);
            FontInput.ItemsSource=extra;
        }
        FontInput.SelectedItem=choice;
        selecting=false;
    }
    else
    {
        selecting=true;
        // Null path selects the first entry, leaving captured null so the bundled font is used.
        FontInput.SelectedIndex=0;
        selecting=false;
    }
    fontHold=null;
    Status.Text=captured is null
        ?"Bundled Noto selected. Review before Apply."
        :$"Captured {captured.Name} · {captured.Data.Length:N0} bytes · SHA-256 {captured.Sha256}. Review before Apply.";
}

internal async Task ReviewAsync()
{
    RequireCurrentSource();
    Invalidate();
    if(fontHold is not null)throw new LayoutException(fontHold);
    var token=generation;
    // If no font was captured, the bundled NotoSans-Regular.ttf from the application folder is
    // used.
    var font=captured??await Task.Run(()=>OcrFonts.Capture(Path.Combine(AppContext.BaseDirectory,"Fonts","NotoSans-Regular.ttf")),cancellation.Token);
    // A copy with only the font replaced; original stays untouched for later reviews.
    var candidate=original with{Font=font};
    OcrFontReview currentReport;
    if(CanonicalInput.IsChecked==true)
    {
        var review=await Task.Run(()=>OcrTextNormalization.Review(source,candidate),cancellation.Token);
        candidate=review.Record;
        currentReport=review.FontReview;
        CanonicalChanges.Text=review.Changes.Length==0
            ? "NFC review: no word changes."
            : "Review canonical changes (word boxes/order retained):\n"+string.Join("\n",review.Changes.Select(c=>$"Page {c.Page}, word {c.Word}: {c.Before} → {c.After}"));
    }
    else currentReport=await Task.Run(()=>OcrFonts.Review(source,candidate),cancellation.Token);
    cancellation.Token.ThrowIfCancellationRequested();
    // Generation is checked after each awaited step, because any of them may have been superseded.
    if(token!=generation)return;
    Report=currentReport;
    CharacterGrid.ItemsSource=currentReport.Characters.Select(c=>new{
        Unicode="U+"+c.Unicode.ToString("X4"),
        Character=c.Character,
        Glyph=c.Glyph,
        Pages=String.Join(", ",c.Pages),
        Status=c.Supported?"Covered":"HOLD",
        Explanation=c.Explanation
    }).ToArray();
    // Preparation runs only when the report allows it; otherwise prepared stays null and Apply
    // stays disabled.
    if(currentReport.CanApply)prepared=await Task.Run(()=>OcrFonts.Prepare(source,candidate),cancellation.Token);
    cancellation.Token.ThrowIfCancellationRequested();
    if(token!=generation)return;
    Status.Text=$"{currentReport.FontName} · {currentReport.Characters.Length} distinct characters · embedding flags 0x{currentReport.EmbeddingFlags:X4}\n"+
                string.Join("\n",currentReport.Findings)+
                (prepared is null?"\nChoose another font or correct the reviewed words. The PDF is unchanged.":"\nReview the report and your words/boxes, then acknowledge and Apply. OCR rebuilds pages; document-level navigation/tags are not retained by this layer workflow. Use the exact working-PDF reader export to deliver the completed text layer; screen proofs omit it.");
    // The preview refresh runs inside the same RunAsync call, so it still holds the gate.
    await ShowPagesAsync();
}

internal async Task ApplyAsync()
{
    if(prepared is null||Acknowledge.IsChecked!=true)
        throw new LayoutException("Review the searchable layer and acknowledge the OCR/font report before Apply.");
    // The serialized record goes with the document as the tool request. If the host throws,
    // closing stays false and RunAsync shows the message instead.
    await host.AcceptReviewedDocumentAsync(source,prepared.Document,"Add reviewed OCR font layer",new[]{new ToolRequest("ocr","all",0,0,0,0,JsonSerializer.Serialize(prepared.Record),"",0)});
    // The window does not close here; RunAsync closes it once active falls to zero.
    closing=true;
}

private async Task ShowPagesAsync()
{
    var token=generation;
    // Pages.Value is 1-based, so 3 becomes index 2. prepared is copied now because an invalidation
    // during the awaits would set it to null.
    var page=Pages.Value-1;var result=prepared;
    var first=await host.ToolBitmapAsync(source,page,750);
    // No prepared document gives a null after image, so HasPreview is false.
    var second=result is null?null:await host.ToolBitmapAsync(result.Document,page,750);
    cancellation.Token.ThrowIfCancellationRequested();
    // The result is also dropped if the user moved to another page while rendering.
    if(closing||closed||token!=generation||page!=Pages.Value-1)return;
    before.Source=first;after.Source=second;
    var b=source.Pages[page].Size();
    var a=result?.Document.Pages[page].Size();
    Dimensions.Text=$"Page {page+1} · before {b.Width:0.###} × {b.Height:0.###} mm · "+
        (a is null?"after: not prepared":$"after {a.Value.Width:0.###} × {a.Value.Height:0.###} mm");
}

/// <summary>
/// For example, two quick clicks raise active to 2 and the second waits on the gate. Cancellation
/// is swallowed, and other errors are shown in Status unless the window is already closed.
/// </summary>
private async Task RunAsync(Func<Task> action)
{
    active++;Actions();
    try{await gate.WaitAsync(cancellation.Token);try{cancellation.Token.ThrowIfCancellationRequested();await action();}finally{gate.Release();}}
    catch(OperationCanceledException){}
    catch(Exception exception){if(!closed)Status.Text=exception.Message;}
    finally
    {
        active--;
        if(!closed)
        {
            Actions();
            // Finishes a close that was postponed by WindowClosing or requested by ApplyAsync.
            if(closing&&active==0)Close();
        }
    }
}
private void CanonicalChecked(object sender,RoutedEventArgs e)=>CanonicalChoiceChanged();
private void CanonicalUnchecked(object sender,RoutedEventArgs e)=>CanonicalChoiceChanged();
private void SuggestionSelected(object sender,SelectionChangedEventArgs e){CandidateInfo.Text=Suggestions.SelectedItem is OcrFontCandidate c?c.Explanation+" File: "+Path.GetFileName(c.Path):"Select a candidate to read its complete coverage, permissions and shaping explanation.";Actions();}
private void FindFontsClick(object sender,RoutedEventArgs e)=>LastOperation=RunAsync(()=>SearchFontsAsync());
private void CancelSearchClick(object sender,RoutedEventArgs e)
{
    // This only requests the stop; the search ends after the font check it is running.
    searchCancellation?.Cancel();CancelSearchButton.IsEnabled=false;
    SearchStatus.Text="Cancelling after the current font check…";
}
private void UseFontClick(object sender,RoutedEventArgs e)=>LastOperation=RunAsync(UseSuggestedFontAsync);
private void FontChanged(object sender,SelectionChangedEventArgs e)
{
    if(!selecting&&FontInput.SelectedItem is OcrFontChoice choice)
        LastOperation=RunAsync(()=>SelectFontAsync(choice.Path));
}
private void BrowseFontClick(object sender,RoutedEventArgs e)
{
    // The browse button is not disabled by Actions, so this check stops a new selection during
    // other work.
    if(active>0)return;
    var dialog=new OpenFileDialog{Filter="Static TrueType font (*.ttf)|*.ttf"};
    if(dialog.ShowDialog(this)==true)
        LastOperation=RunAsync(()=>SelectFontAsync(dialog.FileName));
}
private void PageChanged(int page)=>LastOperation=RunAsync(ShowPagesAsync);
private void ReviewClick(object sender,RoutedEventArgs e)=>LastOperation=RunAsync(ReviewAsync);
private void ApplyClick(object sender,RoutedEventArgs e)=>LastOperation=RunAsync(ApplyAsync);
private void AcknowledgeChecked(object sender,RoutedEventArgs e)=>Actions();
private void AcknowledgeUnchecked(object? sender,RoutedEventArgs e)=>Actions();
/// <summary>
/// The first review runs on load with the current choice; Ready lets callers await it.
/// </summary>
private void WindowLoaded(object? sender,RoutedEventArgs e)=>Ready=LastOperation=RunAsync(ReviewAsync);
private void WindowClosing(object? sender,CancelEventArgs e)
{
    // The close is refused while work is running; the last RunAsync to finish calls Close again.
    closing=true;generation++;cancellation.Cancel();
    if(active>0)
    {
        e.Cancel=true;
        Status.Text="Waiting for the active font review / native preview to finish before closing…";
    }
}
private void WindowClosed(object? sender,EventArgs e)
{
    closed=true;
    // Disposed only after closing, once RunAsync no longer touches the UI because closed is set.
    cancellation.Dispose();
}
}
