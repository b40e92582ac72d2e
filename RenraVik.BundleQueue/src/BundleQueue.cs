/*
 * Runs a polling hot-folder queue over one Input folder. Each non-hidden subfolder with a READY
 * marker is fingerprinted, captured by ReadyBundle and handed to ProductionWorkflow, and the
 * outcome is kept as a hash-sealed JSON record under a hidden state folder inside Input. One
 * SemaphoreSlim serializes scans, retries and retention maintenance, while the sync lock guards
 * the record dictionary and the running, stopping and disposed flags that other threads read.
 * Reconcile runs once, before the first scan or retry, to match saved records against what the
 * workflow can verify. Failures become Attention records plus a JSON report in the Attention
 * folder, and originals stay in Input; backup, retirement and restore go through
 * RetentionMaintenance, which binds each operation to a hash of folders, profile, record and
 * retained input.
 */
using System.Text.Json;
using RenraVik.Core;
using RenraVik.Intake;
using RenraVik.Pdf;
using RenraVik.Workflow;
using System.Security.Cryptography;using System.Text;

namespace RenraVik.BundleQueue;

/// <summary>
/// Owns the Input folder for its lifetime through a lease file. It must be disposed so that the
/// lease and the pinned folder roots are released.
/// </summary>
public sealed class BundleQueue:IDisposable,IAsyncDisposable
{
    /// <summary>
    /// The record cap applies both when loading history and when saving a new record id. The byte
    /// cap bounds each record envelope and each attention report.
    /// </summary>
    private const int MaxRecords=10000;private const int MaxStateBytes=16*1024*1024;
    /// <summary>
    /// Every hash in this class is taken over bytes serialized with these options, and stored
    /// envelopes are checked by re-serializing. Changing any option here would make existing
    /// records fail their hash check. Disallowing unmapped members also makes files with extra
    /// properties fail to load.
    /// </summary>
    private static readonly JsonSerializerOptions Json=new() {WriteIndented=true,MaxDepth=64,UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,Converters={new System.Text.Json.Serialization.JsonStringEnumConverter()}};
    /// <summary>
    /// Version must be 1 when loaded. SourceIdentity is the Observation identity the record was
    /// created for. RequestFingerprint is set by Complete from the workflow result, and retention
    /// work requires it.
    /// </summary>
    private sealed record Stored(int Version,BundleQueueRecord Record,string SourceIdentity,string? RequestFingerprint=null);
    /// <summary>
    /// Sha256 is the hex hash of the serialized Value. It is recomputed on load and before
    /// retention, so a hand-edited record is rejected.
    /// </summary>
    private sealed record Envelope(Stored Value,string Sha256);
    /// <summary>
    /// Saved on first start as folders.json. Any later start with a different Output or Attention
    /// for the same Input is refused.
    /// </summary>
    private sealed record Binding(int Version,string Input,string Output,string Attention);
    /// <summary>
    /// Identity changes when any file's path, size or write time changes, or when READY or
    /// manifest.json content changes. Problem is non-null only when the bundle could not be read.
    /// </summary>
    private sealed record Observation(string Identity,string ReadyHash,string? Problem);
    /// <summary>
    /// profileHash covers only Name and Workflow, so changing PollSeconds or the folders keeps the
    /// same hash and the same record ids.
    /// </summary>
    private readonly BundleQueueProfile profile;private readonly string profileHash,stateDirectory,recordsDirectory,profilesDirectory;
    private readonly LocalFiles roots=new();private readonly FileStream lease;private readonly ProductionWorkflow workflow;
    /// <summary>
    /// gate is held for the whole of any scan, retry or maintenance action. sync is held only
    /// briefly, to read or publish shared fields.
    /// </summary>
    private readonly SemaphoreSlim gate=new(1,1);private readonly object sync=new();private readonly Dictionary<string,Stored> records=new(StringComparer.Ordinal);
    /// <summary>
    /// reconciled is read and set only while gate is held, so Reconcile's one-time pass cannot run
    /// twice at once.
    /// </summary>
    private CancellationTokenSource? cancellation;private Task? loop;private bool stopping,disposed,reconciled;private string? lastError;
    /// <summary>
    /// Returns a deep copy, so callers cannot alter the running profile. IsRunning reports false
    /// while a stop is in progress, even before the loop task ends.
    /// </summary>
    public BundleQueueProfile Profile=>Clone(profile);public bool IsRunning{get{lock(sync)return loop is{IsCompleted:false}&&!stopping;}}
    public string? LastError{get{lock(sync)return lastError;}}
    /// <summary>
    /// Newest updates come first, and records with equal timestamps are ordered by id so the
    /// listing is stable.
    /// </summary>
    public IReadOnlyList<BundleQueueRecord> Snapshot(){lock(sync)return Array.AsReadOnly(records.Values.Select(x=>x.Record).OrderByDescending(x=>x.UpdatedUtc).ThenBy(x=>x.Id).ToArray());}
    /// <summary>
    /// Checks a copy of the profile and throws LayoutException on the first rule broken. The
    /// constructor calls it again before any folder is touched.
    /// </summary>
    public static void ValidateProfile(BundleQueueProfile supplied)
    {
        ArgumentNullException.ThrowIfNull(supplied);var p=Clone(supplied);
        if(string.IsNullOrWhiteSpace(p.Name)||p.Name.Length>200||p.PollSeconds<1||p.PollSeconds>3600)throw new LayoutException("Name the grouped workflow (1–200 characters) and choose a polling interval of 1–3,600 seconds.");
        var folders=new[]{p.Input,p.Output,p.Attention};foreach(var folder in folders)LocalFiles.ValidatePath(folder);
        // Every pair is compared both ways. For example, an Input of C:\Jobs and an Output of
        // C:\Jobs\Out is rejected, but C:\Jobs and C:\Jobs2 are accepted, because Contains appends
        // a separator before its prefix test.
        for(var i=0;i<folders.Length;i++)for(var j=i+1;j<folders.Length;j++)if(Contains(folders[i],folders[j])||Contains(folders[j],folders[i]))throw new LayoutException("Input, Output and Attention must be distinct dedicated folders; none can contain another.");
        var w=p.Workflow;if(w is null||string.IsNullOrWhiteSpace(w.Name)||w.Recipe?.Layout is null||w.Recipe.Steps is null||w.Checks is null||w.Production is null||w.Policy is null)throw new LayoutException("Choose a complete named workflow with layout, recipe, checks, production details and warning policy.");
        w.Delivery?.Validate();
        // Any step with a non-blank File is refused. The only files a queued job reads are
        // therefore those inside its own captured bundle.
        if(w.Recipe.Steps.Any(s=>s is null||!string.IsNullOrWhiteSpace(s.File)))throw new LayoutException("Grouped workflows currently reject file-bearing recipe steps (inserted PDFs, stamps, CSV, fonts or other linked files). Add PDFs to the ordered input bundle, or use a recipe without external files.");
        if(w.Recipe.MinimumPages<1||w.Recipe.MaximumPages>2000||w.Recipe.MaximumPages<w.Recipe.MinimumPages)throw new LayoutException("Workflow page limits must stay within 1–2,000 pages.");
        if(w.Production.Stock is null||w.Production.Equipment is null||w.Production.Costs is null||string.IsNullOrWhiteSpace(w.Production.Stock.Name)||w.Production.Stock.Name=="Unspecified"||string.IsNullOrWhiteSpace(w.Production.Equipment.Name)||w.Production.Equipment.Name=="Unspecified")throw new LayoutException("Select named stock and equipment and enter cost assumptions before starting a grouped workflow.");
        if(w.Production.Approval is not null)throw new LayoutException("Grouped input requires new artwork review. Remove the saved approval; this queue cannot authenticate or apply a previous job's approval.");
        // A reason is needed only when some warning or not-checked allowance is enabled. It must
        // be at least eight characters after trimming, so "ok" fails.
        if((w.Policy.AllowAllWarnings||w.Policy.AllowAllNotChecked||(w.Policy.AllowedWarningCodes?.Length??0)>0||(w.Policy.AllowedNotCheckedCodes?.Length??0)>0)&&(string.IsNullOrWhiteSpace(w.Policy.AcceptanceReason)||w.Policy.AcceptanceReason.Trim().Length<8))throw new LayoutException("Explain the explicit warning/unperformed-check policy in at least eight characters. The queue never accepts findings automatically.");
    }
    public BundleQueue(BundleQueueProfile supplied) : this(supplied, null) { }
    /// <summary>
    /// Validates and clones the profile, takes the Input lease, checks the folder binding and the
    /// retained profile, and loads every history record. Any failure releases the lease and pins
    /// and is rethrown as LayoutException.
    /// </summary>
    public BundleQueue(BundleQueueProfile supplied, IQueueDelivery? delivery)
    {
        profile=Clone(supplied);ValidateProfile(profile);
        // Paths are normalized only after validation. Every later comparison and the stored
        // binding use these full, separator-trimmed forms.
        profile=profile with {Input=Full(profile.Input),Output=Full(profile.Output),Attention=Full(profile.Attention)};
        profileHash=Hash(JsonSerializer.SerializeToUtf8Bytes(new{Name=profile.Name,Workflow=profile.Workflow},Json));
        // The state folder's name starts with a dot, so ScanOnceAsync's dot-folder skip keeps
        // queue history from being treated as a bundle.
        stateDirectory=Path.Combine(profile.Input,".renravik-bundle-queue");recordsDirectory=Path.Combine(stateDirectory,"records");profilesDirectory=Path.Combine(stateDirectory,"profiles");FileStream? started=null;
        try
        {
            // Input is pinned before the lease is opened. An IOException from the lease means
            // another worker holds this Input, and it is reported with that meaning.
            roots.Pin(profile.Input,true);try{started=LocalFiles.Lease(Path.Combine(profile.Input,".renravik-watch.lock"));}catch(IOException ex){throw new LayoutException("This Input folder is already owned by another grouped or individual-PDF worker, or its lease cannot be opened. Stop that worker before starting this queue. "+ex.Message);}roots.Pin(profile.Output,true);roots.Pin(profile.Attention,true);roots.Pin(recordsDirectory,true);roots.Pin(profilesDirectory,true);
            var binding=Path.Combine(stateDirectory,"folders.json");var expectedBinding=new Binding(1,profile.Input,profile.Output,profile.Attention);
            // The first start writes the binding. Later starts require equal paths compared
            // case-insensitively, because moving Output would orphan the outputs that earlier
            // records point to.
            if(File.Exists(binding)){var stored=JsonSerializer.Deserialize<Binding>(LocalFiles.Read(binding,8192),Json);if(stored is null||stored.Version!=1||!Equal(stored.Input,expectedBinding.Input)||!Equal(stored.Output,expectedBinding.Output)||!Equal(stored.Attention,expectedBinding.Attention))throw new LayoutException("This Input has recorded production deliveries to different Output/Attention folders. Restore those folder choices or use a new Input folder; changing output location must not silently duplicate earlier jobs.");}else LocalFiles.Atomic(binding,JsonSerializer.SerializeToUtf8Bytes(expectedBinding,Json));
            // Profiles are kept by hash. On reopen, the saved file's Name and Workflow must hash
            // back to its own file name, which detects edits to the retained profile.
            var profilePath=Path.Combine(profilesDirectory,profileHash+".json");var profileBytes=JsonSerializer.SerializeToUtf8Bytes(profile,Json);if(File.Exists(profilePath)){var existing=JsonSerializer.Deserialize<BundleQueueProfile>(LocalFiles.Read(profilePath,1_048_576),Json);if(Hash(JsonSerializer.SerializeToUtf8Bytes(new{Name=existing!.Name,Workflow=existing.Workflow},Json))!=profileHash)throw new InvalidDataException("A captured queue profile has changed. Restore the retained profile before continuing.");}else LocalFiles.Atomic(profilePath,profileBytes);
            // Each record is accepted only if its envelope hash, version, bundle name, hex fields,
            // derived id, file name, enum state, non-negative attempts and output folder all
            // agree. Its OutputDirectory must equal Destination of its own id, so a record cannot
            // point elsewhere in Output.
            foreach(var path in Directory.EnumerateFileSystemEntries(recordsDirectory)){var name=Path.GetFileName(path);if(name.StartsWith(".queue-writing-",StringComparison.Ordinal))continue;if(records.Count>=MaxRecords)throw new LayoutException("This queue has reached 10,000 history records. Use a new dedicated Input for further jobs and retain this history.");var envelope=JsonSerializer.Deserialize<Envelope>(LocalFiles.Read(path,MaxStateBytes),Json)??throw new InvalidDataException("Missing queue record.");var stored=envelope.Value;if(stored?.Record is null||envelope.Sha256!=Hash(JsonSerializer.SerializeToUtf8Bytes(stored,Json))||stored.Version!=1||!ValidName(stored.Record.BundleName)||!Hex(stored.SourceIdentity)||!Hex(stored.Record.ProfileSha256)||!Hex(stored.Record.ReadySha256)||stored.Record.Id!=Id(stored.Record.BundleName,stored.Record.ProfileSha256,stored.SourceIdentity)||Path.GetFileName(path)!=stored.Record.Id+".json"||!Enum.IsDefined(stored.Record.State)||stored.Record.Attempts<0||(stored.Record.OutputDirectory is not null&&!Equal(stored.Record.OutputDirectory,Destination(stored.Record.Id))))throw new InvalidDataException("A queue history record is damaged or points outside its assigned output.");records.Add(stored.Record.Id,stored);}
            // The lease is assigned only after every check has passed. On failure the catch below
            // disposes it instead.
            lease=started;workflow=new(profile.Output,delivery);
        }
        catch(Exception ex){started?.Dispose();roots.Dispose();if(ex is LayoutException)throw;throw new LayoutException("Grouped workflow could not start. Existing source/output files were preserved. Restore readable, intact local queue history before restarting. "+ex.Message);}
    }
    /// <summary>
    /// Calling Start again while the loop runs does nothing. Each pass scans, then waits
    /// PollSeconds. A cancellation ends the loop quietly, while any other exception ends it and is
    /// kept in LastError, after which Start can be called again.
    /// </summary>
    public void Start(){Licensing.Require(LicenceTier.Pro,"Grouped hot-folder processing");lock(sync){ThrowDisposed();if(stopping)throw new LayoutException("Wait for the current queue stop to finish.");if(loop is not null&&!loop.IsCompleted)return;cancellation?.Dispose();cancellation=new();lastError=null;var token=cancellation.Token;loop=Task.Run(async()=>{try{while(!token.IsCancellationRequested){await ScanOnceAsync().ConfigureAwait(false);await Task.Delay(TimeSpan.FromSeconds(profile.PollSeconds),token).ConfigureAwait(false);}}catch(OperationCanceledException) when(token.IsCancellationRequested){}catch(Exception ex){lock(sync)lastError="Grouped watcher stopped: "+ex.Message;}});}}
    /// <summary>
    /// Sets stopping so that queued and in-flight actions return early, waits for the loop, then
    /// takes and releases gate so any running scan, retry or maintenance has finished before
    /// stopping is cleared.
    /// </summary>
    public async Task StopAsync(){Task? active;lock(sync){if(disposed)return;stopping=true;cancellation?.Cancel();active=loop;}if(active is not null)await active.ConfigureAwait(false);await gate.WaitAsync().ConfigureAwait(false);gate.Release();lock(sync)stopping=false;}
    /// <summary>
    /// Processes new bundles in one pass under gate. A bundle whose id is already recorded is
    /// skipped, so each source revision is acted on automatically only once, even after it lands in
    /// Attention.
    /// </summary>
    public Task ScanOnceAsync()=>Run(()=>
    {
        Licensing.Require(LicenceTier.Pro,"Grouped hot-folder processing");Reconcile();
        // Folders are visited in case-insensitive name order so the processing order is
        // predictable. A stop or dispose is checked before each folder.
        var count=0;foreach(var folder in Directory.EnumerateDirectories(profile.Input).Order(StringComparer.OrdinalIgnoreCase)){lock(sync)if(stopping||disposed)return;
            if(Path.GetFileName(folder).StartsWith('.'))continue;
            // Only non-hidden folders count toward the 10,000 limit, and exceeding it aborts the
            // whole pass.
            if(++count>MaxRecords)throw new LayoutException("Input contains over 10,000 folders. Split the intake into dedicated queue folders.");
            var name=Path.GetFileName(folder);var o=Observe(folder);if(o is null)continue;
            // The id combines the upper-cased name, profile hash and source identity. Renaming
            // "Proofs" to "PROOFS" keeps the id, but touching any file gives a new one.
            var id=Id(name,profileHash,o.Identity);if(records.ContainsKey(id))continue;
            // A new identity under a name already in history is a revision. It goes to Attention
            // instead of being produced, so only an explicit Retry prints it.
            var revision=records.Values.Any(x=>string.Equals(x.Record.BundleName,name,StringComparison.OrdinalIgnoreCase));
            var stored=new Stored(1,new(id,name,BundleQueueState.Processing,"Ready bundle discovered.",null,DateTimeOffset.UtcNow,profileHash,o.ReadyHash,0),o.Identity);
            // An unreadable bundle is recorded once. Its identity is derived from the error text,
            // so the same problem yields the same id on every later pass.
            if(o.Problem is not null)Attention(stored,"input-not-ready",o.Problem);
            else if(revision)Attention(stored,"revision-changed","This bundle's source revision or saved workflow has changed. Previous records and outputs are retained. Review the intended new revision, then choose Retry explicitly; it will have a distinct output identity.");
            else Process(stored);
        }
    });
    /// <summary>
    /// Re-runs one record on request after checking its retention state and profile. If the input
    /// changed, the retry applies to the new revision's record instead of the old one.
    /// </summary>
    public Task RetryAsync(string recordId)=>Run(()=>
    {
        Reconcile();if(!records.TryGetValue(recordId,out var stored))throw new LayoutException("Choose an existing grouped-workflow record.");
        // The pattern matches only a non-null retention status whose State is not "Restored". A
        // delivery that was restored can therefore be retried.
        if(stored.Record.State==BundleQueueState.Retired||workflow.DeliveryRetention(Key(recordId))is{State:not "Restored"})throw new LayoutException("This delivery is retired or has pending retention work. Restore its exact verified backup; Retry cannot reprint or recreate it.");
        if(stored.Record.ProfileSha256!=profileHash)throw new LayoutException("This record belongs to a different saved workflow. Restore that profile or retry the new profile's distinct revision.");
        var o=Observe(Path.Combine(profile.Input,stored.Record.BundleName));
        if(o is null){Attention(stored,"input-missing","The original ready bundle is missing or READY was removed. Restore the exact retained input before retrying.");return;}
        // The old record is left as it was. An existing record for the new identity is reused,
        // otherwise a fresh record with zero attempts is created.
        if(o.Identity!=stored.SourceIdentity){var name=stored.Record.BundleName;var id=Id(name,profileHash,o.Identity);if(!records.TryGetValue(id,out stored))stored=new Stored(1,new(id,name,BundleQueueState.Processing,"Explicit retry selected a changed input revision.",null,DateTimeOffset.UtcNow,profileHash,o.ReadyHash,0),o.Identity);}
        if(stored.Record.State==BundleQueueState.Retired||workflow.DeliveryRetention(Key(stored.Record.Id))is{State:not "Restored"})throw new LayoutException("This delivery is retired or has pending retention work. Restore its exact verified backup; Retry cannot reprint or recreate it.");
        if(o.Problem is not null)Attention(stored,"input-not-ready",o.Problem);
        else Process(stored);
    });

    /// <summary>
    /// Work is skipped without error when stopping is set, so callers awaiting a scan during a stop
    /// see it complete without effect.
    /// </summary>
    private Task Run(Action action)=>Task.Run(async()=>
    {
        // Checked before waiting and again after gate is acquired, because a stop or dispose can
        // begin while this action is queued on the semaphore.
        lock(sync){ThrowDisposed();if(stopping)return;}
        await gate.WaitAsync().ConfigureAwait(false);
        try{lock(sync){ThrowDisposed();if(stopping)return;}action();}finally{gate.Release();}
    });
    /// <summary>
    /// Runs once per instance, under gate, before the first scan or retry. It settles records left
    /// Processing, Completed or Retired by an earlier run.
    /// </summary>
    private void Reconcile()
    {
        if(reconciled)return;
        foreach(var stored in records.Values.Where(x=>x.Record.State is BundleQueueState.Processing or BundleQueueState.Completed or BundleQueueState.Retired).ToArray())
        {
            try
            {
                var retention=workflow.DeliveryRetention(Key(stored.Record.Id));
                // Pending retention work is mirrored into the record and the output is not
                // inspected.
                if(retention is not null && retention.State!="Restored"){RetentionState(stored,retention);continue;}
                var existing=workflow.Inspect(Key(stored.Record.Id));
                // A stored fingerprint that differs from the verified output is treated as an
                // integrity failure. Records without a fingerprint accept the existing output and
                // gain one through Complete.
                if(existing is not null){if(stored.RequestFingerprint is not null&&stored.RequestFingerprint!=existing.RequestFingerprint)throw new InvalidDataException("The verified output no longer matches the recorded request fingerprint.");Complete(stored,existing,"Existing production output verified by all recorded hashes; no duplicate was created.");}
                else Attention(stored,"recovery-held",stored.Record.State==BundleQueueState.Completed?"Previously completed output is missing. Restore the original delivery, or explicitly Retry to recreate the same output identity after checking why it disappeared. No automatic replacement was produced.":"The previous run stopped before a completed output could be verified. Review the source and choose Retry; any already committed output will be verified and reused.");
            }
            catch(Exception ex) when(ex is WorkflowException or IOException or InvalidDataException or LayoutException or ArgumentException)
            {Attention(stored,"output-integrity","The prior output failed verification and was not overwritten. "+ex.Message);}
        }
        reconciled=true;
    }
    /// <summary>
    /// Saves a Processing record with Attempts increased before any work. If the process stops
    /// mid-run, Reconcile finds the Processing record on the next start and holds it for review.
    /// </summary>
    private void Process(Stored supplied)
    {
        var processing=supplied with{Record=supplied.Record with{State=BundleQueueState.Processing,Message="Capturing the complete ordered input, then checking and preparing production output.",UpdatedUtc=DateTimeOffset.UtcNow,Attempts=supplied.Record.Attempts+1}};Save(processing);
        try
        {
            var folder=Path.Combine(profile.Input,processing.Record.BundleName);
            // Capture happens with the folder pinned. The bundle is then observed again, so a
            // change made during capture is detected.
            using var inputControl=new LocalFiles();inputControl.Pin(folder,false);var captured=ReadyBundle.Capture(folder);
            var current=Observe(folder);
            // The identity and READY hash must match those recorded when the bundle was
            // discovered, which ties the output to the exact revision in the record.
            if(current is null||current.Problem is not null||current.Identity!=processing.SourceIdentity||captured.ReadySha256!=processing.Record.ReadySha256)throw new LayoutException("The ready bundle changed during capture. No output was produced; finish the intended revision and Retry explicitly.");
            // The workflow key is "bundle-" plus the id, so a second Produce for the same record
            // can be reported as reused instead of duplicated.
            var result=workflow.Produce(new(Key(processing.Record.Id),"bundle-"+processing.Record.Id,captured.Title,profile.Workflow,null),captured.Inputs);
            Complete(processing,result,result.Reused?"Existing checked production output verified and reused; no duplicate created.":"Checked/priced production bundle completed. Exact ordered originals, provenance, printer PDF, costs and operator ticket retained. No printing was submitted.");
        }
        catch(WorkflowException ex){Attention(processing,ex.Code,ex.Message,ex.Findings);}
        catch(Exception ex) when(ex is not OutOfMemoryException and not StackOverflowException){Attention(processing,"input-or-output",ex.Message);}
    }
    /// <summary>
    /// Stores the result's fingerprint and output folder, which later maintenance and Reconcile
    /// compare against.
    /// </summary>
    private void Complete(Stored stored,WorkflowResult result,string message){Save(stored with{RequestFingerprint=result.RequestFingerprint,Record=stored.Record with{State=BundleQueueState.Completed,Message=message,OutputDirectory=result.OutputDirectory,UpdatedUtc=DateTimeOffset.UtcNow}});}
    /// <summary>
    /// Writes the report to the Attention folder first and then saves the record. Findings are
    /// capped at 1,000 with a truncation flag, and the message at 16,000 characters.
    /// </summary>
    private void Attention(Stored stored,string code,string message,WorkflowFinding[]? findings=null)
    {
        var updated=stored with{Record=stored.Record with{State=BundleQueueState.Attention,Message=code+": "+Limit(message,16000)+" Originals remain in Input. Retry is explicit.",UpdatedUtc=DateTimeOffset.UtcNow}};
        var report=JsonSerializer.SerializeToUtf8Bytes(new{Version=1,Record=updated.Record,Code=code,Findings=(findings??[]).Take(1000).ToArray(),FindingsTruncated=(findings?.Length??0)>1000,OriginalAction="Retained in Input; never moved, deleted, submitted to a printer or automatically accepted."},Json);
        // This throw escapes Process's catch blocks. In the watcher loop it ends the loop and sets
        // LastError.
        if(report.Length>MaxStateBytes)throw new LayoutException("The attention report exceeds 16 MiB. Queue stopped without removing source files.");
        LocalFiles.Atomic(Path.Combine(profile.Attention,updated.Record.Id+".json"),report);Save(updated);
    }
    /// <summary>
    /// Writes the sealed envelope to disk before updating the dictionary, so a failed write leaves
    /// memory agreeing with the stored history.
    /// </summary>
    private void Save(Stored stored)
    {
        // The cap blocks only new ids, so records already in history can always be updated.
        if(!records.ContainsKey(stored.Record.Id)&&records.Count>=MaxRecords)throw new LayoutException("Queue history reached 10,000 records. Preserve this queue and use a new dedicated Input.");
        var json=JsonSerializer.SerializeToUtf8Bytes(new Envelope(stored,Hash(JsonSerializer.SerializeToUtf8Bytes(stored,Json))),Json);
        if(json.Length>MaxStateBytes)throw new LayoutException("Queue history record exceeds 16 MiB; no incomplete state was committed.");
        LocalFiles.Atomic(Path.Combine(recordsDirectory,stored.Record.Id+".json"),json);lock(sync)records[stored.Record.Id]=stored;
    }
    /// <summary>
    /// Returns null when the folder or its READY marker is absent, meaning the bundle is not yet
    /// ready. Read and scan failures become an Observation with a Problem.
    /// </summary>
    private static Observation? Observe(string folder)
    {
        if(!Directory.Exists(folder))return null;
        // READY is read up to 128 bytes and manifest.json up to 1 MiB. Both contents feed the
        // identity, while other files contribute only their metadata.
        try{using var guard=new LocalFiles();guard.Pin(folder,false);var ready=Path.Combine(folder,"READY");if(!File.Exists(ready)&&!Directory.Exists(ready))return null;var readyHash=Hash(LocalFiles.Read(ready,128));var manifest=LocalFiles.Read(Path.Combine(folder,"manifest.json"),1_048_576);
            // A depth-first walk in case-insensitive order pins each subfolder, refuses links and
            // junctions, and stops after 10,000 entries. Each file adds an entry of relative path,
            // length and write ticks, such as "a.pdf|2048|638…".
            var entries=new List<string>{readyHash,Hash(manifest)};var stack=new Stack<string>();stack.Push(folder);var scanned=0;while(stack.TryPop(out var directory))foreach(var child in Directory.EnumerateFileSystemEntries(directory).Order(StringComparer.OrdinalIgnoreCase)){if(++scanned>10_000)throw new InvalidDataException("Ready bundle contains more than 10,000 filesystem entries.");var attributes=File.GetAttributes(child);if((attributes&FileAttributes.ReparsePoint)!=0)throw new LayoutException("Ready bundle contains a symbolic link or junction; use ordinary local source files.");if((attributes&FileAttributes.Directory)!=0){guard.Pin(child,false);stack.Push(child);continue;}var info=new FileInfo(child);entries.Add(Path.GetRelativePath(folder,child)+"|"+info.Length+"|"+info.LastWriteTimeUtc.Ticks);}
            // The identity is the hash of the serialized entry list, so adding, removing, resizing
            // or re-saving any file changes it.
            return new(Hash(JsonSerializer.SerializeToUtf8Bytes(entries,Json)),readyHash,null);}
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or LayoutException or InvalidDataException or ArgumentException){var problem=Limit(ex.Message,4000);return new(Hash(Encoding.UTF8.GetBytes("unreadable\n"+problem)),Hash(Encoding.UTF8.GetBytes("unreadable")),problem);}
    }
    /// <summary>
    /// Deep-copies the profile through a JSON round trip with the shared options. A profile larger
    /// than 1 MiB or one that cannot be serialized becomes a LayoutException.
    /// </summary>
    private static BundleQueueProfile Clone(BundleQueueProfile p){try{var b=JsonSerializer.SerializeToUtf8Bytes(p,Json);if(b.Length>1_048_576)throw new LayoutException("A grouped workflow profile is limited to 1 MiB. Reduce embedded commands and keep artwork in the ordered input bundle.");return JsonSerializer.Deserialize<BundleQueueProfile>(b,Json)??throw new LayoutException("Workflow profile is missing.");}catch(JsonException ex){throw new LayoutException("Workflow profile cannot be captured: "+ex.Message);}}
    private static string Full(string path)=>Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    private static bool Equal(string a,string b)=>string.Equals(Full(a),Full(b),StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// True when b equals a or lies beneath it, case-insensitively.
    /// </summary>
    private static bool Contains(string a,string b)=>Equal(a,b)||Full(b).StartsWith(Full(a)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Hex accepts exactly 64 hex digits in either case. ValidName requires a single path component
    /// with no invalid characters and no trailing dot or space.
    /// </summary>
    private static bool Hex(string? s)=>s is{Length:64}&&s.All(char.IsAsciiHexDigit);private static bool ValidName(string? name)=>!string.IsNullOrWhiteSpace(name)&&name!="."&&name!=".."&&name==Path.GetFileName(name)&&name.IndexOfAny(Path.GetInvalidFileNameChars())<0&&!name.EndsWith('.')&&!name.EndsWith(' ');
    /// <summary>
    /// Returns upper-case hex. Id and Destination lower-case it, while Hex checks accept either
    /// case.
    /// </summary>
    private static string Hash(byte[] data)=>Convert.ToHexString(SHA256.HashData(data));
    private static string Id(string name,string profile,string source)=>Hash(JsonSerializer.SerializeToUtf8Bytes(new[]{name.ToUpperInvariant(),profile,source},Json)).ToLowerInvariant();
    /// <summary>
    /// Each record's output folder is "job-" plus the lower-case hash of its workflow key, so it
    /// depends only on the id.
    /// </summary>
    private static string Key(string id)=>"bundle-"+id;private string Destination(string id)=>Path.Combine(profile.Output,"job-"+Hash(Encoding.UTF8.GetBytes(Key(id))).ToLowerInvariant());
    /// <summary>
    /// Strings up to the limit pass unchanged. A 16,001-character message keeps 16,000 characters
    /// plus the omission marker.
    /// </summary>
    private static string Limit(string s,int length)=>s.Length<=length?s:s[..length]+" [further detail omitted]";
    private void ThrowDisposed(){if(disposed)throw new ObjectDisposedException(nameof(BundleQueue));}
    /// <summary>
    /// Stops the loop, then holds gate so no action runs while the flag is set, the token source is
    /// disposed and the lease and pins are released. A second call returns early.
    /// </summary>
    public async ValueTask DisposeAsync(){await StopAsync().ConfigureAwait(false);await gate.WaitAsync().ConfigureAwait(false);try{lock(sync){if(disposed)return;disposed=true;cancellation?.Dispose();lease.Dispose();roots.Dispose();}}finally{gate.Release();}}
    /// <summary>
    /// Blocks the calling thread until the asynchronous stop and dispose have finished.
    /// </summary>
    public void Dispose()=>DisposeAsync().AsTask().GetAwaiter().GetResult();
    public event Action<string>? RetentionProgress;
    /// <summary>
    /// Each handler is called separately, and its exceptions are swallowed so one failing listener
    /// neither skips the others nor aborts retention.
    /// </summary>
    private void RetentionNotify(string phase){foreach(Action<string> action in RetentionProgress?.GetInvocationList()??[]) try { action(phase); } catch (Exception) { /* Progress must never affect delivery verification. */ }}
    /// <summary>
    /// Backup is allowed only for Completed records. Retire, restore and their resumes pass
    /// synchronize so the record reflects the workflow's retention state afterward.
    /// </summary>
    public Task<byte[]> CreateDeliveryBackupAsync(string recordId,CancellationToken token=default)=>RetentionMaintenance(recordId,(b,t)=>workflow.CaptureDeliveryBackup(Key(recordId),b,t),token,true);
    public Task<GroupedRetentionReview> PreviewRetirementAsync(string recordId,string backupPath,CancellationToken token=default)=>RetentionMaintenance(recordId,(b,t)=>workflow.PreviewDeliveryRetirement(Key(recordId),b,backupPath,t),token,true);
    public Task<GroupedRetentionStatus> RetireAsync(GroupedRetirementRequest request,CancellationToken token=default)=>RetentionMaintenance(request.RecordId,(b,t)=>workflow.RetireDelivery(Key(request.RecordId),b,request,t,RetentionNotify),token,false,true);
    /// <summary>
    /// Resuming reuses the request the workflow retained for this key instead of taking a new one
    /// from the caller.
    /// </summary>
    public Task<GroupedRetentionStatus> ResumeRetirementAsync(string recordId,bool acknowledged,CancellationToken token=default){if(!acknowledged)throw new LayoutException("Read the saved retirement and acknowledge permanent removal before resuming.");return RetentionMaintenance(recordId,(b,t)=>workflow.RetireDelivery(Key(recordId),b,workflow.RetainedRetirementRequest(Key(recordId),recordId),t,RetentionNotify),token,false,true);}
    public Task<GroupedRestoreReview> PreviewRestoreAsync(string recordId,string backupPath,CancellationToken token=default)=>RetentionMaintenance(recordId,(b,t)=>workflow.PreviewDeliveryRestore(Key(recordId),b,backupPath,t),token);
    public Task<GroupedRetentionStatus> RestoreAsync(GroupedRestoreRequest request,CancellationToken token=default)=>RetentionMaintenance(request.RecordId,(b,t)=>workflow.RestoreDelivery(Key(request.RecordId),b,request,t,RetentionNotify),token,false,true);
    public Task<GroupedRetentionStatus> ResumeRestoreAsync(string recordId,bool acknowledged,CancellationToken token=default){if(!acknowledged)throw new LayoutException("Read the saved restore request and acknowledge exact restoration before resuming.");return RetentionMaintenance(recordId,(b,t)=>workflow.RestoreDelivery(Key(recordId),b,workflow.RetainedRestoreRequest(Key(recordId),recordId),t,RetentionNotify),token,false,true);}
    public Task<GroupedRetentionStatus?> RetentionStatusAsync(string recordId,CancellationToken token=default)=>RetentionMaintenance(recordId,(_,_)=>workflow.DeliveryRetention(Key(recordId)),token);
    public Task<GroupedRetentionReview?> RetainedReviewAsync(string recordId,CancellationToken token=default)=>RetentionMaintenance(recordId,(_,_)=>workflow.RetainedDeliveryReview(Key(recordId)),token);
    /// <summary>
    /// Mirrors a workflow retention status into the record. "Restored" must have an inspectable
    /// output and becomes Completed, and every other state is saved as Retired at the record's own
    /// destination.
    /// </summary>
    private void RetentionState(Stored stored,GroupedRetentionStatus result)
    {
        if(result.State=="Restored")
        {
            var restored=workflow.Inspect(Key(stored.Record.Id))??throw new LayoutException("Restored delivery is missing.");
            Complete(stored,restored,result.Message);
            return;
        }
        Save(stored with { Record=stored.Record with { State=BundleQueueState.Retired,Message=result.Message,OutputDirectory=Destination(stored.Record.Id),UpdatedUtc=result.UpdatedUtc } });
    }
    /// <summary>
    /// Validates the id, takes gate, then runs the action on the thread pool against a binding
    /// built from pinned files. The record must share the current profile hash and have a state
    /// that allows the operation.
    /// </summary>
    private async Task<T> RetentionMaintenance<T>(string recordId,Func<GroupedRetentionBinding,CancellationToken,T> action,CancellationToken token,bool completeOnly=false,bool synchronize=false)
    {
        // Rejects anything but a 64-digit hex id before any wait, so malformed ids never queue on
        // gate.
        if(!Hex(recordId))throw new LayoutException("Choose an existing grouped queue record ID.");
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            lock(sync){ThrowDisposed();if(stopping)throw new LayoutException("Queue is stopping. Wait for it to drain before storage maintenance.");}
            return await Task.Run(()=>{
                token.ThrowIfCancellationRequested();if(!records.TryGetValue(recordId,out var stored))throw new LayoutException("No such grouped queue record.");if(stored.Record.ProfileSha256!=profileHash)throw new LayoutException("Load this delivery's exact captured queue profile before storage maintenance.");
                if(completeOnly&&stored.Record.State!=BundleQueueState.Completed)throw new LayoutException("Only a completed, verified delivery qualifies for backup or a new retirement review.");
                // Attention records qualify only when the workflow already holds retention for
                // them, which lets an interrupted retirement or restore resume.
                if(stored.Record.State is not (BundleQueueState.Completed or BundleQueueState.Retired) && (stored.Record.State!=BundleQueueState.Attention||workflow.DeliveryRetention(Key(recordId))is null))throw new LayoutException("Pending and Attention deliveries are ineligible for new retention. Only an intact committed retention can resume.");
                try{using var files=new CompactionFiles();var binding=RetentionBinding(stored,files,token);return action(binding,token);}
                finally{if(synchronize){var updated=workflow.DeliveryRetention(Key(recordId));if(updated is not null)RetentionState(stored,updated);}}
            },token).ConfigureAwait(false);
        }
        finally{gate.Release();}
    }
    /// <summary>
    /// Pins the three folders, re-verifies the on-disk record against its hash and the in-memory
    /// copy, captures evidence for the binding, profile and every input file, and hashes all of it
    /// into one binding value.
    /// </summary>
    private GroupedRetentionBinding RetentionBinding(Stored stored,CompactionFiles files,CancellationToken token)
    {
        foreach(var folder in new[]{profile.Input,profile.Output,profile.Attention}){CompactionFiles.LocalFolder(folder);files.Pin(folder);}
        var recordPath=Path.Combine(recordsDirectory,stored.Record.Id+".json");var record=files.Capture(recordPath,"record.json",false,token);
        var envelope=JsonSerializer.Deserialize<Envelope>(record.Bytes(MaxStateBytes),Json)??throw new LayoutException("Queue history is missing.");
        // Both checks are needed: the hash proves the file is self-consistent, and the byte
        // comparison proves it still equals the record this instance holds.
        if(envelope.Sha256!=Hash(JsonSerializer.SerializeToUtf8Bytes(envelope.Value,Json))||!JsonSerializer.SerializeToUtf8Bytes(envelope.Value,Json).SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(stored,Json)))throw new LayoutException("Queue history changed while open; restore the exact history before storage maintenance.");
        var evidence=new List<CompactionFileEvidence>();
        foreach(var path in new[]{Path.Combine(stateDirectory,"folders.json"),Path.Combine(profilesDirectory,profileHash+".json")})evidence.Add(files.Capture(path,Path.GetFileName(path),false,token).Evidence);
        // The bundle is captured and observed again, so maintenance proceeds only while the input
        // still matches the identity and READY hash the record was created for.
        var input=Path.Combine(profile.Input,stored.Record.BundleName);files.Pin(input);ReadyBundle.Capture(input);var observation=Observe(input);
        if(observation is null||observation.Problem is not null||observation.Identity!=stored.SourceIdentity||observation.ReadyHash!=stored.Record.ReadySha256)throw new LayoutException("Original READY input no longer matches this completed queue identity. Restore it before maintenance.");
        var stack=new Stack<string>();stack.Push(input);var items=0;long bytes=0;
        // The walk uses ordinal order and stops at 4,096 entries or 256 MiB in total. Evidence
        // paths use forward slashes under "input/", so they do not depend on the platform's
        // separator.
        while(stack.TryPop(out var directory))foreach(var path in Directory.EnumerateFileSystemEntries(directory).Order(StringComparer.Ordinal)){if(++items>4096)throw new LayoutException("Retained input exceeds 4,096 entries.");if(Directory.Exists(path)){files.Pin(path);stack.Push(path);}else{var file=files.Capture(path,"input/"+Path.GetRelativePath(input,path).Replace('\\','/'),false,token);if((bytes+=file.Evidence.Bytes)>256L*1024*1024)throw new LayoutException("Retained input exceeds 256 MiB.");evidence.Add(file.Evidence);}}
        // Capturing again after the walk makes sure the bundle remained a valid ready bundle
        // throughout evidence collection.
        ReadyBundle.Capture(input);
        if(string.IsNullOrEmpty(stored.RequestFingerprint))throw new LayoutException("This legacy record has no exact request fingerprint; retention remains held.");
        // Evidence is sorted by path so the hash does not depend on traversal order. The lease
        // identity is included with its Written member set to zero, so that member cannot alter
        // the binding.
        var binding=Hash(JsonSerializer.SerializeToUtf8Bytes(new{Version=1,Input=profile.Input,Output=profile.Output,Attention=profile.Attention,Profile=profileHash,Id=stored.Record.Id,BundleName=stored.Record.BundleName,SourceIdentity=stored.SourceIdentity,ReadySha256=stored.Record.ReadySha256,RequestFingerprint=stored.RequestFingerprint,Lease=CompactionFiles.LeaseIdentity(lease.SafeFileHandle) with{Written=0},Protected=evidence.OrderBy(f=>f.Path,StringComparer.Ordinal)},Json));
        // The record file's own evidence hash is returned separately from the binding hash,
        // together with the fingerprint and folder paths the workflow's retention methods receive.
        return new(stored.Record.Id,binding,record.Evidence.Sha256,stored.RequestFingerprint,profile.Input,profile.Attention);
    }
}
