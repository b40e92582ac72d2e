/*
 * Packs a production setup and every distinct artwork PDF it references into one zip, reads such a
 * package back with size, checksum and page-dimension checks, and exports a complete run into a
 * fresh folder. Save writes setup.json plus one assets entry per distinct SHA-256. Open requires
 * those exact entry names and compares each stored PDF with the asset record the setup carries.
 * Export calls Save, so its output folder holds the same package next to the printed output. Save
 * and Export both build in a temporary sibling location and move it into place only after every
 * step succeeds.
 */
using System.Text.Json;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>Portable capture package containing re-inspected original PDF artwork.</summary>
public static class EasyProductionFiles
{
    private const long Maximum = 256L * 1024 * 1024;

    public static void Save(GangOrderStore store, EasyProductionSetup setup, string path)
    {
        // The result is discarded. The call comes before any file is created, so anything it
        // throws stops the save with nothing written.
        _ = EasyProduction.Create(setup);
        // A uniquely named sibling of the target lets the final move replace the file in one step,
        // so a failed save leaves any existing package untouched.
        var temporary = Path.GetFullPath(path) + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using(var zip = System.IO.Compression.ZipFile.Open(temporary, System.IO.Compression.ZipArchiveMode.Create))
            {
                using(var stream=zip.CreateEntry("setup.json").Open())
                    JsonSerializer.Serialize(stream,setup,GangOrderStore.Json);
                long total=0;
                // Artwork shared by several items or pages is stored once, keyed by its hash, so
                // the total counts each PDF only once.
                foreach(var asset in setup.Items.SelectMany(x=>GangOrderStore.Assets(x.Order)).DistinctBy(x=>x.Sha256))
                {
                    byte[] data = store.Artwork(asset).SourceBytes();
                    total += data.Length;
                    // The limit is checked before the entry is written; the throw leaves a partial
                    // temporary file that the finally block removes.
                    if(total>Maximum)
                        throw new LayoutException("Saved Easy production artwork exceeds 256 MB.");
                    using(var stream=zip.CreateEntry("assets/"+asset.Sha256.ToUpperInvariant()+".pdf").Open())
                        stream.Write(data);
                }
            }
            // The zip is disposed above, so the archive is complete before it replaces the target.
            // After a successful move the temporary path no longer exists and the cleanup does
            // nothing.
            File.Move(temporary,path,true);
        }
        finally{if(File.Exists(temporary))File.Delete(temporary);}
    }

    public static EasyProductionSetup Open(GangOrderStore store, string path)
    {
        if(new FileInfo(path).Length>Maximum)
            throw new LayoutException("Easy production package exceeds 256 MB.");
        using var zip=System.IO.Compression.ZipFile.OpenRead(path);
        // The package is rejected if it has more than 200 entries, if the sum of declared entry
        // lengths exceeds the limit, or if two names differ only in case, for example "setup.json"
        // and "SETUP.JSON".
        if (zip.Entries.Count > 200 || zip.Entries.Sum(e => e.Length) > Maximum ||
            zip.Entries.Select(e => e.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != zip.Entries.Count)
            throw new LayoutException("Invalid or oversized Easy production package.");
        var entry=zip.GetEntry("setup.json") ?? throw new LayoutException("Easy production setup is missing.");
        if(entry.Length>16L*1024*1024)
            throw new LayoutException("Easy production settings exceed 16 MB.");
        EasyProductionSetup setup;
        using(var stream=entry.Open())
            setup=JsonSerializer.Deserialize<EasyProductionSetup>(stream,GangOrderStore.Json)??
                throw new LayoutException("Empty Easy production setup.");
        // The deserialized setup goes through the same production build as Save before any artwork
        // is read.
        _ = EasyProduction.Create(setup);
        var jobs=new Dictionary<string,PdfJob>();
        // Assets are not de-duplicated here, so every page reference is checked. The jobs cache
        // makes each PDF be read and hashed only once.
        foreach(var asset in setup.Items.SelectMany(x=>GangOrderStore.Assets(x.Order)))
        {
            if(!jobs.TryGetValue(asset.Sha256,out PdfJob job))
            {
                using var stream=(zip.GetEntry("assets/"+asset.Sha256.ToUpperInvariant()+".pdf")??
                    throw new LayoutException("Captured artwork is missing.")).Open();
                using var memory=new MemoryStream();
                stream.CopyTo(memory);
                var bytes=memory.ToArray();
                if(!VariableData.Hash(bytes).Equals(asset.Sha256,StringComparison.OrdinalIgnoreCase))
                    throw new LayoutException("Captured artwork checksum failed.");
                jobs[asset.Sha256]=job=PdfJob.FromBytes(bytes,asset.Sha256+".pdf");
            }
            // The page is captured again from the stored bytes and must compare equal to the saved
            // asset record, or the package is refused.
            var recaptured=store.Capture(job,asset.Page);
            if(recaptured!=asset)
                throw new LayoutException("Saved artwork dimensions do not match.");
        }
        return setup;
    }

    public static void Export(GangOrderStore store, EasyProductionSetup setup, string folder,
        CancellationToken token=default,IProgress<string>? progress=null)
    {
        var proposal = EasyProduction.Create(setup);
        // The run carries no outcomes and a single context event, and it is passed to output
        // writing as the record of this export.
        var run = new GangRun(proposal,DateTimeOffset.UtcNow,"Easy production",
            "User-reviewed simple setup; no specialist queue reservation.",Array.Empty<GangOutcome>(),
            new[]{new GangEvent(GangStage.Context,"Easy production","Exported setup",DateTimeOffset.UtcNow)});
        var target = Path.GetFullPath(folder);
        // Only a path that is neither a folder nor a file is accepted.
        if(Directory.Exists(target)||File.Exists(target))
            throw new LayoutException("Choose a new output folder; existing work is never overwritten.");
        var temporary = target + ".easy-" + Guid.NewGuid().ToString("N");
        try {
            GangOutput.WriteOutput(store,run,temporary,true,token,progress);
            token.ThrowIfCancellationRequested();
            Save(store,setup,Path.Combine(temporary,"setup.renravikeasy"));
            var text=EasyProduction.StackDescription(proposal)+
                "\n\nThis saved setup retains the same starting numbers and captured data. Opening or exporting it again is a repeat of those identities. Change starts/data deliberately for a new run. Export does not mean printed or completed. Separate backing/cover masters use their stated copy counts.";
            File.WriteAllText(Path.Combine(temporary,"READ-ME.txt"),text);
            GangOutput.ReportPdf(text,Path.Combine(temporary,"finished-stack.pdf"));
            token.ThrowIfCancellationRequested();
            // The folder appears under its final name only after all outputs are written and no
            // cancellation was requested. On any throw, the finally block deletes the partial
            // temporary folder.
            Directory.Move(temporary,target);
        } finally {if(Directory.Exists(temporary))Directory.Delete(temporary,true);}
    }
}
