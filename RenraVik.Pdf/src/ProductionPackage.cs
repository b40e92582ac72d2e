/*
 * Writes and reads zipped repeat-order packages. Save checks the request, then gathers the working
 * artwork, the optional original, the proof, finishing files, deduplicated recipe assets,
 * attachments, OCR records and timeline steps into an in-memory map of entry names to bytes. It
 * writes that map and manifest.json to a temporary file, then moves it over the target. Open
 * reverses the process: it limits entries and sizes, validates the manifest versions, checks each
 * asset's path, length and SHA-256, and then rebuilds OCR commands, the timeline, approval and
 * finishing. MaterializeRecipeAssets writes an opened package's recipe assets to disk.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using RenraVik.Core;

namespace RenraVik.Pdf;

public static class ProductionPackage
{
    /// <summary>
    /// Indented output is used only for the manifest written by Save; Open reads it with default
    /// options.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(){WriteIndented=true};
    /// <summary>
    /// Produces uppercase hex, and every checksum comparison in this class is an exact string
    /// match, so both sides must come from this method.
    /// </summary>
    public static string Hash(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Normalises the layout before hashing: SelectedPage is kept only for Single mode without
    /// RepeatAll, and IncludeLayoutInfo is forced false. For example, Single with RepeatAll and
    /// SelectedPage 5 hashes the same as SelectedPage 0.
    /// </summary>
    public static string LayoutHash(LayoutSettings layout)=>Hash(JsonSerializer.SerializeToUtf8Bytes(layout with{SelectedPage=layout.Mode==LayoutMode.Single&&!layout.RepeatAll?layout.SelectedPage:0,IncludeLayoutInfo=false}));
    public static void Save(string path,PdfJob working,PdfJob? original,LayoutSettings layout,ToolRequest[] commands,ProductionDetails details,byte[]? proof,IReadOnlyDictionary<string,string>? extras=null,JobTimeline? timeline=null,bool validateLayout=true){
        // Full paths are compared case-insensitively, so a differently cased or relative path to
        // either source PDF is still refused.
        if(string.Equals(Path.GetFullPath(path),Path.GetFullPath(working.SourcePath),StringComparison.OrdinalIgnoreCase)||(original!=null&&string.Equals(Path.GetFullPath(path),Path.GetFullPath(original.SourcePath),StringComparison.OrdinalIgnoreCase)))throw new LayoutException("Choose a new package filename; source artwork is protected.");
        // Imposer.Create is called only so that an invalid layout throws here; its result is
        // discarded.
        if(validateLayout)Imposer.Create(working.Pages,layout);
        // The working PDF does not go through Add, so its 256 MiB limit is checked separately
        // here.
        if(working.ByteLength>268435456)throw new LayoutException("The working PDF exceeds the repeat-package 256 MiB asset limit. Divide the document before saving.");
        // An approval must match the exact proof bytes and the current artwork and layout, or
        // saving stops.
        var approval=details.Approval;if(approval is not null){if(proof is null||Hash(proof)!=approval.ProofSha||!approval.Matches(working,layout))throw new LayoutException("Approval does not match this artwork, layout or proof. Generate a fresh proof and record approval, or remove the obsolete approval before packaging.");}
        Dictionary<string,byte[]> payload=new()
        {
            ["artwork/working.pdf"]=working.SourceBytes()
        };
        List<PackageAsset> assetRows=[];
        // This row takes the job's own Sha256 and ByteLength instead of hashing the payload bytes.
        assetRows.Add(new("artwork/working.pdf",Path.GetFileName(working.SourcePath),working.Sha256,working.ByteLength,"Working artwork"));
        // Add enforces the per-asset limit and the running total including the new bytes. For
        // example, 700 MiB already queued plus 100 MiB gives 800 MiB, which is over 768 MiB and is
        // rejected.
        void Add(string entry,string name,byte[] bytes,string purpose){if(bytes.Length>268435456||payload.Values.Sum(x=>(long)x.Length)+bytes.Length>805306368)throw new LayoutException("A package asset exceeds 256 MB or the total package exceeds 768 MB.");payload[entry]=bytes;assetRows.Add(new(entry,name,Hash(bytes),bytes.Length,purpose));}
        if(original is not null)Add("artwork/original.pdf",Path.GetFileName(original.SourcePath),original.SourceBytes(),"Original captured artwork");
        if(proof is not null)Add("approval/proof.pdf","Customer proof.pdf",proof,"Proof associated with this revision");
        FinishingPackageReference? finishing=null;
        // The finishing record is stored as a plan file and a guide file with their hashes in a
        // manifest reference. The record itself is removed from the saved details.
        if(details.Finishing is { } record){var verified=FinishingRetention.Verify(record);var plan=FinishingRetention.PlanBytes(verified.Guide);Add("finishing/plan.json","Finishing plan.json",plan,"Retained finishing instructions; verify currentness before use");Add("finishing/guide.pdf","Finishing guide.pdf",verified.GuidePdf,"Printable retained finishing guide; not approval or completed production");finishing=new(1,"finishing/plan.json",verified.PlanSha256,plan.Length,"finishing/guide.pdf",verified.GuidePdfSha256,verified.GuidePdf.Length,verified.Guide.BasisFingerprint);}
        // idx is shared by recipe assets and attachments, so their entry numbers never collide.
        // The seen map is keyed by path plus content hash.
        List<ToolRequest> packedCommands=[];int idx=0;Dictionary<string,string> seen=new(StringComparer.OrdinalIgnoreCase);
        var currentCommands=timeline?.CurrentCommands;
        // Commands without a file pass through unchanged. Retained timeline bytes are used only
        // when the timeline holds the same number of commands and the one at this index matches
        // once File is ignored; otherwise the file is read from disk.
        for(int i=0;i<commands.Length;i++){var command=commands[i];if(string.IsNullOrWhiteSpace(command.File)){packedCommands.Add(command);continue;}string source=Path.GetFullPath(command.File);byte[] bytes;if(timeline is not null&&currentCommands?.Length==commands.Length&&currentCommands[i] with{File=""}==command with{File=""}&&timeline.TryCapturedCommandAsset(i,out var retained))bytes=retained;else bytes=ReadAsset(source);
            // The same path with the same content reuses one entry. Two commands naming one
            // unchanged image both get assets/0001.png, for example.
            string key=source+"|"+Hash(bytes);if(!seen.TryGetValue(key,out var entry)){entry=$"assets/{++idx:0000}{Path.GetExtension(source).ToLowerInvariant()}";Add(entry,Path.GetFileName(source),bytes,"Recorded recipe asset");seen[key]=entry;}
            packedCommands.Add(command with{File=entry});
        }
        // Attachments continue the numbering. After three recipe assets, the first attachment
        // becomes attachments/0004 with its extension, and the dictionary key becomes its purpose.
        if(extras is not null)foreach(var e in extras){string entry=$"attachments/{++idx:0000}{Path.GetExtension(e.Value).ToLowerInvariant()}";Add(entry,Path.GetFileName(e.Value),ReadAsset(e.Value),e.Key);}
        // OCR packing runs on the rewritten commands, and each record it emits is added through
        // Add so the size limits apply.
        var packed=OcrRecordAssets.Pack(packedCommands.ToArray(),(entry,bytes)=>Add(entry,"Reviewed OCR record.json",bytes,"Captured reviewed OCR text and font; exact-source replay only"));
        if(payload.Values.Sum(x=>(long)x.Length)>805306368)throw new LayoutException("The repeat package exceeds 768 MB of uncompressed assets.");
        // The timeline must still describe this artwork and layout before its steps are written.
        timeline?.VerifyCurrent(working,layout);timeline?.Write((entry,bytes)=>Add(entry,Path.GetFileName(entry),bytes,"Retained editable job-step input, settings or result"));
        // Versions are chosen by content: a timeline or sheet edits need package 3 and job 4, OCR
        // references need 2 and 3, and otherwise 1 and 2. Open requires these same pairs.
        bool needsV3=packed.Any(x=>OcrRecordAssets.Reference(x)is not null);
        bool needsV4=timeline is not null||layout.SheetEdits is {Length:>0};
        var manifest=new PackageManifest(needsV4?3:needsV3?2:1,new(layout,packed,working.SourcePath,working.Sha256,needsV4?4:needsV3?3:2){HasTimeline=timeline is not null},details with{Finishing=null},assetRows.ToArray(),DateTime.UtcNow)
        {
            Finishing=finishing
        };
        // The +1 counts manifest.json and matches Open's 1,200-entry limit.
        if(payload.Count+1>1200)throw new LayoutException("The repeat package exceeds 1,200 entries including its captured OCR records. Divide the job before saving.");
        byte[] manifestBytes=JsonSerializer.SerializeToUtf8Bytes(manifest,Json);
        if(manifestBytes.Length>8388608)throw new LayoutException("The repeat package manifest exceeds 8 MiB. Reduce the saved details or divide the job before packaging.");
        // The final total includes the manifest bytes, which were not known during earlier checks.
        if(payload.Values.Sum(x=>(long)x.Length)+manifestBytes.Length>805306368)throw new LayoutException("The complete repeat package, including its manifest, exceeds 768 MiB. Divide the job before saving.");
        // The temporary file sits beside the target so the move stays in one directory.
        string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        // The archive is disposed inside the using block, which finishes the zip before the move;
        // the manifest is written last.
        try{using(var output=File.Create(temp)){using var zip=new ZipArchive(output,ZipArchiveMode.Create);foreach(var item in payload){using var s=zip.CreateEntry(item.Key,CompressionLevel.Optimal).Open();s.Write(item.Value);}using var m=zip.CreateEntry("manifest.json").Open();m.Write(manifestBytes);}
        // An existing package is replaced only after a complete write. On failure, the finally
        // block removes the partial temporary file.
        File.Move(temp,path,true);}finally{if(File.Exists(temp))File.Delete(temp);} }
    /// <summary>
    /// The size is checked from file metadata before reading, so oversized files are never loaded.
    /// </summary>
    static byte[] ReadAsset(string path){if(new FileInfo(path).Length>268435456)throw new LayoutException("A linked asset exceeds 256 MB.");return File.ReadAllBytes(path);}
    public static OpenPackage Open(string path,bool validateLayout=true){using var zip=ZipFile.OpenRead(path);
        // The sum is taken from the sizes each entry declares, before anything is decompressed.
        long unpacked=zip.Entries.Sum(e=>e.Length);
        // Entry names differing only by case count as duplicates.
        if(zip.Entries.Count>1200||unpacked>805306368||zip.Entries.GroupBy(e=>e.FullName,StringComparer.OrdinalIgnoreCase).Any(g=>g.Count()>1))throw new LayoutException("The package contains too many, oversized or duplicate entries.");
        var m=zip.GetEntry("manifest.json") ?? throw new LayoutException("This is not a repeat-order package.");
        if(m.Length>8388608)throw new LayoutException("The package manifest is oversized.");
        using var s=m.Open();var manifest=JsonSerializer.Deserialize<PackageManifest>(s) ?? throw new LayoutException("The manifest is unreadable.");
        // Asset entry names must be unique, ignoring case, and every required manifest section
        // must be present.
        if(manifest.Version is not (1 or 2 or 3) || manifest.Job?.Layout is null || manifest.Job.Commands is null || manifest.Assets is null || manifest.Details is null || manifest.Assets.Select(a=>a.Entry).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=manifest.Assets.Length)throw new LayoutException("The package version or manifest is invalid. Use a compatible RenraVik release.");
        if(manifest.Job.Version is not (2 or 3 or 4))throw new LayoutException("The repeat package has an unsupported saved-job version.");
        if((manifest.Job.HasTimeline||manifest.Job.Layout.SheetEdits is {Length:>0})&&(manifest.Version<3||manifest.Job.Version<4))throw new LayoutException("Editable job steps and sheet edits require repeat-package version 3 and saved-job version 4.");
        if(manifest.Job.Commands.Any(c=>OcrRecordAssets.Reference(c)is not null)&&(manifest.Version<2||manifest.Job.Version<3))throw new LayoutException("Captured OCR assets require repeat-package version 2 and saved-job version 3. The archive version has been changed or is inconsistent.");
        // Every asset is looked up by name below. Together with this count, that leaves no entry
        // other than manifest.json unlisted.
        if(zip.Entries.Count!=manifest.Assets.Length+1)throw new LayoutException("The package contains missing or unlisted assets. Audit the original package before opening it.");
        Dictionary<string,byte[]> assets=new(StringComparer.Ordinal);
        // Paths with a leading slash, backslashes, dot segments or colons are rejected. Length is
        // compared with the manifest before reading, and the content hash after.
        foreach(var a in manifest.Assets){if(a.Entry.StartsWith('/')||a.Entry.Contains('\\')||a.Entry.Split('/').Any(p=>p==".."||p=="."||p.Contains(':')))throw new LayoutException("The package contains an unsafe asset path.");var entry=zip.GetEntry(a.Entry)??throw new LayoutException("Missing package asset: "+a.Name);if(entry.Length!=a.Bytes||entry.Length>268435456)throw new LayoutException("Asset length mismatch: "+a.Name);using var data=entry.Open();using var ms=new MemoryStream();data.CopyTo(ms);var bytes=ms.ToArray();if(Hash(bytes)!=a.Sha256)throw new LayoutException("Checksum failed for "+a.Name+". The package is incomplete or changed.");assets.Add(a.Entry,bytes);}
        if(!assets.TryGetValue("artwork/working.pdf",out var working)||Hash(working)!=manifest.Job.Sha256)throw new LayoutException("Working artwork checksum does not match the saved job.");
        foreach(var command in manifest.Job.Commands.Where(s=>!string.IsNullOrWhiteSpace(s.File)))if(!assets.ContainsKey(command.File!))throw new LayoutException("A recipe asset is missing from the package.");
        // OCR record entries must pair one-to-one with commands that reference them.
        if(assets.Keys.Count(OcrRecordAssets.IsEntry)!=manifest.Job.Commands.Count(c=>OcrRecordAssets.Reference(c)is not null))throw new LayoutException("The repeat package has missing or unreferenced OCR records.");
        // The OCR references are replaced by their captured records; a missing entry throws.
        manifest=manifest with{Job=manifest.Job with{Commands=OcrRecordAssets.Hydrate(manifest.Job.Commands,entry=>assets.TryGetValue(entry,out var bytes)?bytes:throw new LayoutException("A captured OCR record is missing from the repeat package."))}};
        var source=PdfJob.FromBytes(working,manifest.Job.SourceName);if(validateLayout)Imposer.Create(source.Pages,manifest.Job.Layout);
        assets.TryGetValue("approval/proof.pdf",out var proof);
        if(manifest.Job.HasTimeline){
            var retained=new HashSet<string>(StringComparer.Ordinal);
            // The callback records every entry the timeline asks for, so later history files it
            // never read are detected.
            var timeline=JobTimeline.Read((entry,limit)=>{retained.Add(entry);return assets.TryGetValue(entry,out var bytes)&&bytes.Length<=limit?bytes:throw new LayoutException("A retained job-step asset is missing or oversized.");});
            if(assets.Keys.Any(e=>e.StartsWith("history/",StringComparison.OrdinalIgnoreCase)&&!retained.Contains(e)))throw new LayoutException("The repeat package has an unlisted history asset.");
            // A restored timeline must still match the reopened artwork and layout.
            timeline.VerifyCurrent(source,manifest.Job.Layout);
            manifest=manifest with{Job=manifest.Job with{Timeline=timeline}};
        }else if(assets.Keys.Any(e=>e.StartsWith("history/",StringComparison.OrdinalIgnoreCase)))throw new LayoutException("The repeat package has history assets without their retained record.");
        var approval=manifest.Details.Approval;
        if(approval is not null&&(proof is null||approval.ProofSha!=Hash(proof)||!approval.Matches(source,manifest.Job.Layout)))throw new LayoutException("The approval record does not match the packaged revision and proof.");
        // Save always clears the inline record, so an inline record here means the manifest
        // differs from what Save writes.
        if(manifest.Details.Finishing is not null)throw new FinishingException("finishing-retained-package","The package embeds an inline finishing record instead of its declared assets. Recover the complete original package.");
        // Finishing is rebuilt from its referenced assets. Finishing files without a reference are
        // refused.
        if(manifest.Finishing is { } reference)manifest=manifest with{Details=manifest.Details with{Finishing=FinishingRetention.FromPackage(reference,assets)}};
        else if(assets.Keys.Any(k=>k.StartsWith("finishing/",StringComparison.OrdinalIgnoreCase)))throw new FinishingException("finishing-retained-package","The package has finishing assets without a matching manifest reference. No orphaned instructions were accepted.");
        // The original artwork is optional; without its entry, it is null.
        var original=assets.TryGetValue("artwork/original.pdf",out var originalBytes)?PdfJob.FromBytes(originalBytes,manifest.Job.SourceName):null;
        return new(source,original,manifest,proof,assets);
    }
    /// <summary>
    /// Each distinct referenced entry is written once as asset-0001, asset-0002 and so on, keeping
    /// its extension. Files of the same name in the directory are overwritten.
    /// </summary>
    public static ToolRequest[] MaterializeRecipeAssets(OpenPackage package,string directory)
    {
        Directory.CreateDirectory(directory);
        Dictionary<string,string> map=new();
        int i=0;
        foreach(var referenced in package.Manifest.Job.Commands.Where(s=>!string.IsNullOrWhiteSpace(s.File)).Select(s=>s.File!).Distinct())
        {
            string full=Path.GetFullPath(directory);
            string destination=Path.Combine(full,$"asset-{++i:0000}{Path.GetExtension(referenced)}");
            // The lookup relies on Open having checked that every referenced file exists in the
            // package.
            var bytes=package.Assets[referenced];
            File.WriteAllBytes(destination,bytes);
            map[referenced]=destination;
        }
        // Commands are returned in their saved order, with each file name replaced by its absolute
        // written path.
        return package.Manifest.Job.Commands.Select(s=>
            !string.IsNullOrWhiteSpace(s.File)?s with{File=map[s.File]}
            :s).ToArray();
    }
}
/// <summary>
/// Both release allowances are false unless set.
/// </summary>
public sealed record ReleaseDecisions(bool AllowWarnings=false,bool AllowNotChecked=false);
