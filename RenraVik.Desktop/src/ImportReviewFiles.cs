/*
 * Prepares reviewed imports: CaptureAsync reads a source file into memory under a 128 MiB cap, and
 * InspectPdfFonts marks the converted PDF for customer proof when its fonts are not embedded.
 * SaveReview writes the candidate as a three-entry zip (original bytes, converted PDF, JSON
 * manifest). OpenReview enforces size and entry limits on such a package, then rebuilds the
 * candidate only if both recorded SHA-256 hashes match. Retain stores the package, receipt and
 * report in a fresh folder under the data root.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.Intake;
using RenraVik.Workflow;
using Microsoft.Win32;
namespace RenraVik.App;
internal static class ImportReviewFiles
{
    /// <summary>
    /// File-dialog filter in label|patterns pairs; the first pair combines every pattern that the
    /// later groups list.
    /// </summary>
    internal const string Filter = "Supported documents|*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.docx;*.doc;*.rtf;*.odt;*.xlsx;*.xls;*.ods;*.pptx;*.ppt;*.odp;*.renravikimport|PDF|*.pdf|Images / multipage TIFF|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|Word documents|*.docx;*.doc;*.rtf;*.odt|Spreadsheets|*.xlsx;*.xls;*.ods|Presentations|*.pptx;*.ppt;*.odp|Saved import review|*.renravikimport";
    /// <summary>
    /// Scans every object for font dictionaries that FontRecovery.Embedded rejects, strips the
    /// leading slash from each BaseFont, and drops empty and duplicate names, keeping at most 100.
    /// </summary>
    internal static ImportCandidate InspectPdfFonts(ImportCandidate candidate)
    {
        using var ms = new MemoryStream(candidate.Document.SourceBytes());
        using var pdf = PdfSharp.Pdf.IO.PdfReader.Open(ms, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        var fonts = pdf.Internals.GetAllObjects().OfType<PdfSharp.Pdf.PdfDictionary>()
            .Where(d => d.Elements["/Type"] is PdfSharp.Pdf.PdfName n && n.Value == "/Font" && !FontRecovery.Embedded(d, 0))
            .Select(d => d.Elements.GetName("/BaseFont").TrimStart('/')).Where(n => n.Length > 0).Distinct().Take(100).ToArray();
        // With no unembedded fonts the same candidate is returned; otherwise a copy carries the
        // proof flag and one finding, e.g. fonts Arial and Helvetica give "...: Arial, Helvetica."
        return fonts.Length == 0 ? candidate : candidate with {
            CustomerProofRequired = true,
            Findings = [.. candidate.Findings, "Fonts not embedded in the resulting PDF: " + string.Join(", ", fonts) + ". Viewer/printer font substitution can change appearance. Check appearance or obtain embedded fonts; embedding has not been repaired automatically."]
        };
    }
    internal static async Task<byte[]> CaptureAsync(string path, CancellationToken token)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        // Checks the length before buffering, so oversized files are never copied.
        if (stream.Length > 128L * 1024 * 1024) throw new LayoutException("Reviewed import supports source files up to 128 MiB.");
        using var memory = new MemoryStream();
        await stream.CopyToAsync(memory, token);
        // Checks again after copying, because the file can grow while it is being read.
        if (memory.Length > 128L * 1024 * 1024) throw new LayoutException("Source grew beyond the import size limit.");
        return memory.ToArray();
    }
    internal static void SaveReview(string path, ImportCandidate candidate)
    {
        // Paths are normalised and compared case-insensitively, so the review can't replace its
        // own source.
        if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(candidate.SourcePath), StringComparison.OrdinalIgnoreCase)) throw new LayoutException("Keep the original. Choose a new review filename.");
        // CreateNew throws if the file exists, so no existing file is ever overwritten.
        using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
        using var zip = new ZipArchive(file, ZipArchiveMode.Create);
        void Add(string name, byte[] bytes) { using var s=zip.CreateEntry(name).Open(); s.Write(bytes); }
        Add("original.bin", candidate.Original);
        Add("candidate.pdf", candidate.Document.SourceBytes());
        // OpenReview accepts only version 1 and checks both hashes recorded here.
        Add("review.json", JsonSerializer.SerializeToUtf8Bytes(new ImportReviewManifest(1, Path.GetFileName(candidate.SourcePath), candidate.OriginalSha, candidate.Document.Sha256, candidate.Method, candidate.Findings, candidate.CustomerProofRequired)));
    }
    internal static ImportCandidate OpenReview(string path)
    {
        if (new FileInfo(path).Length > 384L * 1024 * 1024) throw new LayoutException("Import review exceeds 384 MiB.");
        using var zip = ZipFile.OpenRead(path);
        // Requires exactly three distinctly named entries whose declared sizes total at most 384
        // MiB.
        if (zip.Entries.Count != 3 || zip.Entries.Sum(e => e.Length) > 384L * 1024 * 1024 || zip.Entries.Select(e => e.FullName).Distinct().Count() != 3) throw new LayoutException("Invalid import review package.");
        byte[] Read(string name, long limit)
        {
            var e = zip.GetEntry(name) ?? throw new LayoutException("Missing review part: " + name);
            // Each part has its own cap: manifest 1 MiB, original 128 MiB, PDF 256 MiB.
            if (e.Length > limit) throw new LayoutException("Oversized review part.");
            using var s=e.Open();using var m=new MemoryStream();s.CopyTo(m);return m.ToArray();
        }
        var manifest = JsonSerializer.Deserialize<ImportReviewManifest>(Read("review.json", 1024*1024)) ?? throw new LayoutException("Missing import manifest.");
        if (manifest.Version != 1 || manifest.Findings is null || string.IsNullOrWhiteSpace(manifest.SourceName)) throw new LayoutException("Unsupported import review.");
        var original = Read("original.bin", 128L*1024*1024);
        // Only the manifest's file name is kept, placed beside the package, so any directories in
        // it are dropped.
        var candidatePdf = PdfJob.FromBytes(Read("candidate.pdf", 256L*1024*1024), Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileName(manifest.SourceName)));
        // Hex comparison is ordinal, so the manifest must hold uppercase hex as written by
        // Convert.ToHexString.
        if (Convert.ToHexString(SHA256.HashData(original)) != manifest.OriginalSha256 || candidatePdf.Sha256 != manifest.CandidateSha256) throw new LayoutException("Import review content does not match its recorded hashes.");
        // The proof flag is always true on reopen, whatever the manifest recorded.
        return new ImportCandidate(original, candidatePdf.SourcePath, candidatePdf, manifest.Method, manifest.Findings, true);
    }
    internal static string Retain(ReviewedImport reviewed)
    {
        // A new GUID folder under the document hash keeps repeated retains of one PDF apart.
        string dir=Path.Combine(ProductContext.DataRoot,"import-history",reviewed.Candidate.Document.Sha256,Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        SaveReview(Path.Combine(dir,"review.renravikimport"),reviewed.Candidate);
        File.WriteAllText(Path.Combine(dir,"receipt.json"),JsonSerializer.Serialize(reviewed.Receipt,new JsonSerializerOptions(){WriteIndented=true}));
        File.WriteAllText(Path.Combine(dir,"report.txt"),reviewed.Candidate.Report);
        return dir;
    }
}
