/*
 * Packs a document, its layout, tool steps, captured OCR records and an optional timeline into one
 * zip archive, and reads such archives back. Save gathers every extra entry in a dictionary first,
 * so all limits are checked before any file is written. Open checks version, declared sizes, entry
 * names and the PDF checksum. When a timeline is present, Open accepts only entries that the
 * commands or the timeline referenced. Play applies a recipe's steps to a document.
 */
using System.IO.Compression;
using System.Text.Json;
using RenraVik.Core;

namespace RenraVik.Pdf;

public static class SavedJob
{
    public static void Save(string path, PdfJob document, LayoutSettings layout, ToolRequest[] commands,
        JobTimeline? timeline = null, bool validateLayout = true)
    {
        // Both paths are compared after full-path normalisation and ignoring case, so the job file
        // can never overwrite the source PDF.
        if (string.Equals(Path.GetFullPath(path), document.SourcePath, StringComparison.OrdinalIgnoreCase))
            throw new LayoutException("Choose a new job filename; the source PDF is protected.");
        // The imposition result is discarded; the call only serves as a check, and is skipped when
        // validateLayout is false.
        if (validateLayout) Imposer.Create(document.Pages, layout);
        if (document.ByteLength > 256L * 1024 * 1024)
            throw new LayoutException("The saved PDF exceeds 256 MiB. Divide the document before saving.");
        var records = new Dictionary<string, byte[]>();
        // Pack passes each captured OCR record to the callback. Dictionary.Add throws if an entry
        // name repeats.
        var captured = OcrRecordAssets.Pack(commands, (entry, bytes) => records.Add(entry, bytes));
        timeline?.VerifyCurrent(document, layout);
        timeline?.Write((entry, bytes) => records.Add(entry, bytes));
        // Version is 2 with no extra entries and 3 when only OCR records exist. It is 4 whenever
        // there is a timeline or sheet edits; for example, no timeline, no edits and one OCR
        // record gives 3. Open rejects archives whose version is too low for these features.
        int version = timeline is null && layout.SheetEdits is not { Length: > 0 } ? records.Count == 0 ? 2 : 3 : 4;
        byte[] settings = JsonSerializer.SerializeToUtf8Bytes(new SavedState(layout, captured, document.SourcePath, document.Sha256, version)
        {
            HasTimeline = timeline is not null
        });
        if (settings.Length > 8 * 1024 * 1024)
            throw new LayoutException("The saved job settings exceed 8 MiB. Reduce the recorded details before saving.");
        // The +2 counts document.pdf and job.json. The byte total is uncompressed: the PDF plus
        // settings plus every extra entry.
        if (records.Count + 2 > 2200 || records.Values.Sum(b => (long)b.Length)
            + document.ByteLength + settings.Length > 780L * 1024 * 1024)
            throw new LayoutException("The saved job exceeds 2,200 entries or 780 MiB including retained history.");
        // The random suffix keeps concurrent saves apart. Writing beside the target lets the
        // finished file replace it.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var output = File.Create(temporary))
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
            {
                using (Stream pdf = archive.CreateEntry("document.pdf").Open())
                    pdf.Write(document.SourceBytes());
                using (Stream job = archive.CreateEntry("job.json").Open())
                    job.Write(settings);
                foreach (var (entry, bytes) in records)
                    using (Stream stream = archive.CreateEntry(entry).Open())
                        stream.Write(bytes);
            }
            // This runs after the using blocks close, so the zip directory is flushed and the
            // handle released first. If anything fails earlier, finally deletes the partial file.
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public static (PdfJob Job, SavedState State) Open(string path, bool validateLayout = true)
    {
        using var zip = ZipFile.OpenRead(path);
        var documentEntry = zip.GetEntry("document.pdf") ?? throw new LayoutException("This is not a RenraVik job.");
        var jobEntry = zip.GetEntry("job.json") ?? throw new LayoutException("The job settings are missing.");
        // These are declared uncompressed lengths, so oversized entries are refused before
        // anything is read.
        if (documentEntry.Length > 256L * 1024 * 1024 || jobEntry.Length > 8L * 1024 * 1024)
            throw new LayoutException("The saved job exceeds the supported size.");
        using var settings = jobEntry.Open();
        var state = JsonSerializer.Deserialize<SavedState>(settings)
            ?? throw new LayoutException("The job settings are invalid.");
        if (state.Version is not (2 or 3 or 4) || state.Layout is null || state.Commands is null)
            throw new LayoutException("Unsupported job version. Use the RenraVik version that saved this job or a newer compatible release.");
        if ((state.HasTimeline || state.Layout.SheetEdits is { Length: > 0 }) && state.Version < 4)
            throw new LayoutException("Editable job steps and sheet edits require saved-job version 4.");
        var pointers = state.Commands.Select(OcrRecordAssets.Reference).Where(p => p is not null).Cast<OcrRecordAssets.Pointer>().ToArray();
        if (pointers.Length > 0 && state.Version < 3)
            throw new LayoutException("Captured OCR assets require saved-job version 3. The archive version has been changed or is inconsistent.");
        // Names are grouped ignoring case. Version 4 archives get the 2,200-entry and 780 MiB
        // limits that Save enforces; older ones get 1,200 entries and 520 MiB.
        if (zip.Entries.GroupBy(e => e.FullName, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1)
            || zip.Entries.Count > (state.Version == 4 ? 2200 : 1200)
            || zip.Entries.Sum(e => e.Length) > (state.Version == 4 ? 780L : 520L) * 1024 * 1024)
            throw new LayoutException("The saved job contains duplicate or oversized entries.");
        // The number of OCR-record entries must equal the number of command references, so an
        // extra record fails here.
        if (zip.Entries.Count(e => OcrRecordAssets.IsEntry(e.FullName)) != pointers.Length)
            throw new LayoutException("The saved job has missing or unreferenced OCR records.");
        // Each referenced record is read fully into memory, after its declared size is checked
        // against 48 MiB.
        state = state with { Commands = OcrRecordAssets.Hydrate(state.Commands, entry =>
        {
            var asset = zip.GetEntry(entry) ?? throw new LayoutException("A captured OCR record is missing from this saved job.");
            if (asset.Length > 48L * 1024 * 1024) throw new LayoutException("A captured OCR record exceeds 48 MiB.");
            using var stream = asset.Open();
            using var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            return bytes.ToArray();
        }) };
        using var original = documentEntry.Open();
        using var source = new MemoryStream();
        original.CopyTo(source);
        var document = PdfJob.FromBytes(source.ToArray(), state.SourceName);
        // Compared with the checksum stored at save time.
        if (document.Sha256 != state.Sha256) throw new LayoutException("The saved PDF does not match its job checksum.");
        if (state.HasTimeline)
        {
            // Collects every legitimate entry name: the two fixed ones, the OCR records, and each
            // asset the timeline reads under its own limit.
            var expected = new HashSet<string>(StringComparer.Ordinal) { "document.pdf", "job.json" };
            foreach (var pointer in pointers) expected.Add(pointer.Entry);
            var timeline = JobTimeline.Read((entry, limit) =>
            {
                expected.Add(entry);
                var asset = zip.GetEntry(entry) ?? throw new LayoutException("A retained job-step asset is missing.");
                if (asset.Length > limit) throw new LayoutException("A retained job-step asset is oversized.");
                using var stream = asset.Open();
                using var bytes = new MemoryStream();
                stream.CopyTo(bytes);
                return bytes.ToArray();
            });
            timeline.VerifyCurrent(document, state.Layout);
            state = state with { Timeline = timeline };
            // Any entry that is not fixed, not referenced by a command and not read by the
            // timeline is refused. This match is case-sensitive.
            if (zip.Entries.Any(entry => !expected.Contains(entry.FullName)))
                throw new LayoutException("The saved job has an unlisted retained asset.");
        }
        else if (zip.Entries.Any(e => e.FullName.StartsWith("history/", StringComparison.OrdinalIgnoreCase)))
            throw new LayoutException("The saved job has history assets without a matching history record.");
        // The same discarded check as in Save, run on the reopened pages.
        if (validateLayout) Imposer.Create(document.Pages, state.Layout);
        return (document, state);
    }

    public static PdfJob Play(PdfJob input, Recipe recipe, bool validateLayout = true)
    {
        // Null steps or a null layout raise the same message as an over-long sequence.
        if (recipe.Steps is null || recipe.Layout is null || recipe.Steps.Length > 100)
            throw new LayoutException("A sequence supports at most 100 steps.");
        if (input.Pages.Count < recipe.MinimumPages || input.Pages.Count > recipe.MaximumPages)
            throw new LayoutException($"Sequence requires {recipe.MinimumPages}–{recipe.MaximumPages} source pages.");
        var current = input;
        // Each step receives the previous step's output, so step order matters.
        foreach (var command in recipe.Steps)
            current = DocumentTools.Apply(current, command);
        // The layout is checked against the pages left after all steps, not the input pages.
        if (validateLayout) Imposer.Create(current.Pages, recipe.Layout);
        return current;
    }
}
