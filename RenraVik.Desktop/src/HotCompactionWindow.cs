/*
 * Lets staff preview, remove or resume removal of recovery copies for selected queue jobs through
 * HotFolderQueue. Every queue call goes through WithOperation, which allows one
 * CancellationTokenSource at a time, disables the controls while it runs and then re-enables them
 * from the current review and the selected history row. A review stores `reviewed` and writes its
 * evidence text. Apply builds a request from that review's job keys and fingerprint, and a
 * successful apply clears the review and the acknowledgement.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using RenraVik.Core;
using RenraVik.Intake;
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed partial class HotCompactionWindow:Window
{
    private readonly HotFolderQueue queue;
    private readonly ListBox jobs=new(),history=new();
    private readonly TextBox evidence,reference;
    private readonly CheckBox acknowledge=new();
    private readonly TextBlock status=new();
    private readonly Button preview,apply,resume,cancel;
    /// <summary>
    /// Non-null only while a WithOperation call runs; Busy reads it and CancelForCheck cancels
    /// through it.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// When true, the window closes in WithOperation's finally block once the current operation
    /// ends.
    /// </summary>
    private bool closingWhenIdle;
    private HotCompactionReview? reviewed;
    internal HotCompactionReview? Review=>reviewed;
    internal HotCompactionResult? LastResult{get;private set;}
    internal IReadOnlyList<HotCompactionResult> History{get;private set;}=System.Array.Empty<HotCompactionResult>();
    internal string EvidenceText=>evidence.Text;
    internal bool Busy=>operation is not null;
    /// <summary>
    /// Cancellation gets its own message so it reads differently from other failures; any other
    /// exception's message replaces the status text instead of propagating.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        try{await action();}
        catch(OperationCanceledException){status.Text="Cancelled before a cleanup intent was committed. No removal was started by this request.";}
        catch(Exception error){status.Text=error.Message;}
    }
    private async Task WithOperation(Func<CancellationToken,Task> action)
    {
        // A second call while one is running throws instead of replacing `operation`, so only one
        // token source is ever live.
        if(Busy)throw new LayoutException("Wait for the current review or cleanup, or cancel it first.");
        // The finally block clears `operation` before `using` disposes owner, so `operation` never
        // points at a disposed source.
        using var owner=new CancellationTokenSource();operation=owner;
        jobs.IsEnabled=history.IsEnabled=preview.IsEnabled=false;apply.IsEnabled=resume.IsEnabled=reference.IsEnabled=acknowledge.IsEnabled=false;cancel.IsEnabled=true;
        status.Text="Waiting for the active queue job, then verifying the exact archive. Cancel is available.";
        // The finally block runs even on failure or cancel: apply is enabled only when the stored
        // review can apply, and resume only when the selected history row is Pending.
        try{await action(owner.Token);}
        finally{operation=null;jobs.IsEnabled=history.IsEnabled=preview.IsEnabled=reference.IsEnabled=acknowledge.IsEnabled=true;cancel.IsEnabled=false;apply.IsEnabled=reviewed?.CanApply==true;resume.IsEnabled=(history.SelectedItem as ListBoxItem)?.Tag is HotCompactionResult selected&&selected.State=="Pending";if(closingWhenIdle)Close();}
    }
    internal Task LoadHistoryAsync()=>WithOperation(async token=>{await RefreshHistory(token);status.Text="Queue ownership retained. Review is read-only; cleanup needs your explicit acknowledgement.";});
    private async Task RefreshHistory(CancellationToken token)
    {
        History=await queue.ReadCompactionsAsync(token);
        history.Items.Clear();
        // Only the first 1000 rows are listed, while History keeps the full list; each item's Tag
        // holds its result, which resume reads back.
        foreach(var row in History.Take(1000))history.Items.Add(new ListBoxItem{Tag=row,Content=new TextBlock{Text=row.State+" · "+row.CreatedUtc.ToLocalTime().ToString("g")+"\n"+row.Request.OperatorReference,TextWrapping=TextWrapping.Wrap}});
    }
    internal Task ReviewAsync()=>WithOperation(async token=>{
        // Clearing the old review first means a failed or cancelled preview leaves apply disabled.
        reviewed=null;acknowledge.IsChecked=false;
        // Job keys come from each selected item's Tag string; an empty selection passes an empty
        // array.
        var keys=jobs.SelectedItems.Cast<ListBoxItem>().Select(x=>(string)x.Tag!).ToArray();
        reviewed=await queue.PreviewCompactionAsync(keys,token);
        evidence.Text=Describe(reviewed);
        status.Text=reviewed.CanApply
            ? "Review ready. Original Input PDFs and delivered PDFs stay; captured recovery copies will no longer be available. Enter your reference and acknowledge before removing them."
            : "Cleanup is held. The review explains each problem; restore exact surviving files or leave these jobs retained.";
    });
    internal Task ApplyReviewedAsync()
    {
        if(reviewed?.CanApply!=true)throw new LayoutException("Review eligible completed jobs first.");
        if(acknowledge.IsChecked!=true)throw new LayoutException("Acknowledge permanent removal after reviewing the exact copies.");
        // Each apply gets a fresh 32-hex-digit request id from Guid format "N", while resume
        // reuses the stored request and its id.
        var request=new HotCompactionRequest(reviewed.Jobs.Select(x=>x.Key).ToArray(),reviewed.Fingerprint,Guid.NewGuid().ToString("N"),reference.Text,true);
        return Apply(request);
    }
    private Task ResumeSelectedAsync()
    {
        if(((ListBoxItem?)history.SelectedItem)?.Tag is not HotCompactionResult selected||selected.State!="Pending")throw new LayoutException("Select a retained pending cleanup request.");
        // Resuming needs the same acknowledgement checkbox as a new apply.
        if(acknowledge.IsChecked!=true)throw new LayoutException("Review and acknowledge the retained cleanup request before resuming.");
        return Apply(selected.Request);
    }
    private async Task Apply(HotCompactionRequest request)
    {
        await WithOperation(async token=>{
            var result=await queue.ApplyCompactionAsync(request,token);
            LastResult=result;reviewed=null;acknowledge.IsChecked=false;
            // The refresh uses CancellationToken.None, so once the apply has returned, a cancel
            // cannot stop the list from showing the new state.
            await RefreshHistory(CancellationToken.None);
            status.Text=LastResult.Message;
            evidence.Text+="\n\n"+LastResult.State+" · "+Size(LastResult.RemovedBytes)+" recorded removed · request "+LastResult.Request.RequestId+"\n"+LastResult.Message;
        });
    }
    internal void AcknowledgeForCheck(string value){reference.Text=value;acknowledge.IsChecked=true;}
    internal void CancelForCheck()=>operation?.Cancel();
    internal void SelectPendingForCheck()=>history.SelectedItem=history.Items.Cast<ListBoxItem>().FirstOrDefault(x=>x.Tag is HotCompactionResult row&&row.State=="Pending");
    internal Task ResumeForCheck()=>ResumeSelectedAsync();
    private static string Describe(HotCompactionReview? review)
    {
        if(review is null)return "Exact reviewed file list is unavailable. Do not resume; preserve the archive for investigation.";
        var text=new StringBuilder();
        text.AppendLine(review.Notice).AppendLine().AppendLine($"REVIEWED COPIES: {Size(review.ReclaimableBytes)} · {review.Jobs.Length} selected job(s)");
        foreach(var job in review.Jobs)
        {
            text.AppendLine().AppendLine(job.SourceName+" · "+job.Status+" · storage "+job.Storage);
            foreach(var hold in job.Holds)text.AppendLine("HOLD — "+hold);
            foreach(var file in job.Remove)text.AppendLine("REMOVE recovery copy · "+file.Path+" · "+Size(file.Bytes)+"\n  SHA-256 "+file.Sha256);
            foreach(var file in job.Keep)text.AppendLine("KEEP · "+file.Path+" · "+Size(file.Bytes));
        }
        return text.AppendLine().AppendLine("Exact review fingerprint: "+review.Fingerprint).ToString();
    }
    /// <summary>
    /// For example, 1572864 gives "1,572,864 bytes (1.5 MiB)"; the MiB part shows at most three
    /// decimals.
    /// </summary>
    internal static string Size(long bytes)=>$"{bytes:N0} bytes ({bytes/1_048_576d:0.###} MiB)";
}
