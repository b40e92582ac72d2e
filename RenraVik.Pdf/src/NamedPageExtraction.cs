/*
 * Turns a list of named page selections into separate in-memory PDF parts, then writes them
 * together into a brand-new folder. Prepare checks every name and range, extracts each part, and
 * records its size and SHA-256 in a Plan. Save then re-checks each part against those records. It
 * writes the parts and both manifests into a hidden staging folder, which is renamed to the final
 * name only once everything succeeds. Specifications can be saved and reopened, but only against
 * the source whose fingerprint they carry.
 */
using Microsoft.VisualBasic;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using RenraVik.Core;
using System.Buffers;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace RenraVik.Pdf;
public static class NamedPageExtraction
{
    public sealed record Request(string Name, string Pages);
    public sealed record Specification(int Version, string SourceSha256, string Pattern, Request[] Requests);
    public sealed record Part(int Number, string File, string Pages, int PageCount, long Bytes, string Sha256);
    /// <summary>
    /// Holds the prepared parts and their bytes side by side, in the same order, so part Number n
    /// maps to bytes[n-1].
    /// </summary>
    public sealed class Plan
    {
        private readonly byte[][] bytes;
        public string SourceSha256{get;}
        public string Pattern{get;}
        public IReadOnlyList<Part> Parts{get;}
        internal Plan(string source,string pattern,List<(Part,byte[])> results){SourceSha256=source;Pattern=pattern;Parts=Array.AsReadOnly(results.Select(x=>x.Item1).ToArray());bytes=results.Select(x=>x.Item2).ToArray();}
        /// <summary>
        /// Numbers are 1-based, and a copy is returned, so callers cannot alter the bytes that Save
        /// later verifies against the recorded hash.
        /// </summary>
        public byte[] ReadPart(int number) => number<1||number>bytes.Length?throw new ArgumentOutOfRangeException(nameof(number)):(byte[])bytes[number-1].Clone();
    }
    /// <summary>
    /// Produces uppercase hex, the same form compared in Save and written to both manifests.
    /// </summary>
    private static string Hash(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Checks a loaded or saved plan without a source document, so page ranges are only checked for
    /// presence and length here; Prepare parses them against the actual page count.
    /// </summary>
    public static void ValidateSpecification(Specification? value)
    {
        if(value==null||value.Version!=1||value.Requests==null||value.Requests.Length is <1 or >100||string.IsNullOrWhiteSpace(value.SourceSha256)||value.SourceSha256.Length!=64)throw new LayoutException("Unsupported or incomplete extraction plan.");
        var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Names are built with the same 1-based index Prepare uses, so a collision found here
        // would also fail there; comparison ignores case, matching case-insensitive file systems.
        for(int i=0;i<value.Requests.Length;i++){var r=value.Requests[i];if(r==null||string.IsNullOrWhiteSpace(r.Pages)||r.Pages.Length>16000)throw new LayoutException("Each named range needs a page selection.");if(!names.Add(FileName(r.Name,i+1,value.Pattern)))throw new LayoutException("Two output names collide. Change the names or include the sequence token.");}
    }
    public static string FileName(string name,int index,string pattern)
    {
        if(string.IsNullOrWhiteSpace(name)||name.Length>100||string.IsNullOrWhiteSpace(pattern)||pattern.Length>150)throw new LayoutException("Enter a short output name and filename pattern.");
        // For example, name "Cover", index 3 and the default pattern give "Cover-003.pdf". The
        // name is inserted first, so any token text inside a name is also replaced.
        var r=pattern.Replace("{name}",name,StringComparison.Ordinal).Replace("{n:000}",index.ToString("000",CultureInfo.InvariantCulture),StringComparison.Ordinal).Replace("{n}",index.ToString(CultureInfo.InvariantCulture),StringComparison.Ordinal);
        // Any brace left after substitution means an unknown token, which rejects patterns such as
        // "{page}.pdf". Invalid filename characters include path separators, which keeps every
        // output inside the target folder.
        if(r.Contains('{')||r.Contains('}')||!r.EndsWith(".pdf",StringComparison.OrdinalIgnoreCase)||r.Length>180||r.IndexOfAny(Path.GetInvalidFileNameChars())>=0||r==".pdf"||r=="..pdf"||r.EndsWith(' ')||r.EndsWith('.')||r.StartsWith(' '))throw new LayoutException("Use a plain PDF filename with {name}, {n} or {n:000}; no folders or other tokens.");
        // Only the text before the first dot is tested, so "con.draft.pdf" is rejected just like
        // "CON.pdf".
        if(Regex.IsMatch(Path.GetFileNameWithoutExtension(r).Split('.')[0],"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant))throw new LayoutException("The output name is reserved by Windows. Choose another name.");
        return r;
    }
    public static Plan Prepare(PdfJob source,IReadOnlyList<Request> requests,string pattern="{name}-{n:000}.pdf",CancellationToken cancellation=default,IProgress<int>? progress=null)
        {
            // Per-batch limits: 1–2000 source pages and 1–100 requests.
            if(source.Pages.Count<1||source.Pages.Count>2000||requests==null||requests.Count<1||requests.Count>100)throw new LayoutException("Use a1–2000-page source and1–100 named ranges per batch.");
            var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var work=new List<(string,string,int)>();int prepared=0;
            // All requests are validated and parsed before any extraction starts, so a bad range
            // late in the list fails quickly without producing partial results.
            for(int i=0;i<requests.Count;i++){cancellation.ThrowIfCancellationRequested();var request=requests[i]??throw new LayoutException("A named range is missing.");if(string.IsNullOrWhiteSpace(request.Pages)||request.Pages.Length>16000)throw new LayoutException("Enter an explicit page range, all, odd or even.");string name=FileName(request.Name,i+1,pattern);if(!names.Add(name))throw new LayoutException("Two output names collide. Change the names or include the sequence token.");var pages=PageRange.Parse(request.Pages,source.Pages.Count,false);if(pages.Length==0)throw new LayoutException("A range selected no pages.");
                // Keep peak memory bounded per batch (at most 10,000 pages combined
                // or 512 MiB of output) while allowing many uniquely named parts.
                prepared+=pages.Length;if(prepared>10000)throw new LayoutException("A batch can contain at most10000 output pages. Split the plan into smaller batches.");
                // PageRange.Parse yields zero-based indexes, and the stored selection is
                // one-based. For example, [0,2,2] becomes "1,3,3", keeping order and repeats
                // exactly as requested.
                work.Add((name,string.Join(",",pages.Select(p=>(p+1).ToString(CultureInfo.InvariantCulture))),pages.Length));}
            var results=new List<(Part,byte[])>();long bytesTotal=0;for(int i=0;i<work.Count;i++){
                cancellation.ThrowIfCancellationRequested();
                // Each part is extracted from the same source job through the shared "extract"
                // tool, using the explicit page list built above.
                var item=work[i];var outJob=DocumentTools.Apply(source,new ToolRequest("extract",item.Item2,0,0,0,0,"","",0));byte[] b=outJob.SourceBytes();
                cancellation.ThrowIfCancellationRequested();
                // The running total counts bytes across all parts, so the batch stops as soon as
                // the combined output passes 512 MiB.
                bytesTotal+=b.Length;if(bytesTotal>512L*1024*1024)throw new LayoutException("Prepared outputs exceed512MiB. Split the plan into smaller batches.");
                // With 3 parts, progress reports 33, 66 and 100.
                results.Add((new Part(i+1,item.Item1,item.Item2,item.Item3,b.Length,Hash(b)),b));progress?.Report((i+1)*100/work.Count);}
            return new Plan(source.Sha256,pattern,results);
        }
    /// <summary>
    /// Every field is quoted, with inner quotes doubled, so commas in file names or page lists
    /// cannot shift columns.
    /// </summary>
    public static string ManifestCsv(Plan plan)=>"File,Pages,PageCount,Bytes,SHA256\r\n"+string.Join("\r\n",plan.Parts.Select(p=>string.Join(",",new[]{p.File,p.Pages,p.PageCount.ToString(CultureInfo.InvariantCulture),p.Bytes.ToString(CultureInfo.InvariantCulture),p.Sha256}.Select(v=>"\""+v.Replace("\"","\"\"")+"\"")))) + "\r\n";
    public static string Save(Plan plan,string currentSourceHash,string parentFolder,string folderName,CancellationToken cancellation=default,IProgress<int>? progress=null)
        {
            Licensing.RequireTool("extract");
            // Refuses to save if the open source no longer matches the fingerprint captured during
            // Prepare.
            if(currentSourceHash!=plan.SourceSha256)throw new LayoutException("The source changed after preview. Prepare and review a fresh extraction.");
            if(string.IsNullOrWhiteSpace(folderName)||folderName.Length>100||folderName.IndexOfAny(Path.GetInvalidFileNameChars())>=0||folderName=="."||folderName==".."||folderName.EndsWith('.')||folderName.EndsWith(' '))throw new LayoutException("Choose a new plain output folder name.");
            string parent=Path.GetFullPath(parentFolder);if(!Directory.Exists(parent))throw new DirectoryNotFoundException("Choose an existing parent folder.");
            // The final folder must not exist yet, so earlier outputs are never overwritten.
            string final=Path.Combine(parent,folderName);if(Directory.Exists(final)||File.Exists(final))throw new IOException("Output folder already exists. Existing files are never overwritten.");
            cancellation.ThrowIfCancellationRequested();
            // The staging folder sits in the same parent with a dot-prefixed unique name, so the
            // later move is a rename within one folder.
            string temp=Path.Combine(parent,".page-extract-"+Guid.NewGuid().ToString("N")+".partial");Directory.CreateDirectory(temp);
            try{
                foreach(var p in plan.Parts){
                    cancellation.ThrowIfCancellationRequested();
                    // Re-hashing before writing catches any change to the bytes since Prepare.
                    byte[] b=plan.ReadPart(p.Number);if(Hash(b)!=p.Sha256||b.Length!=p.Bytes)throw new IOException("Prepared PDF bytes failed verification.");
                    // CreateNew fails rather than overwrite, and Flush(true) pushes the data to
                    // disk before the next part. Progress stops at 95 here.
                    using(var stream=new FileStream(Path.Combine(temp,p.File),FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(b);stream.Flush(true);}progress?.Report(p.Number*95/plan.Parts.Count);
                }
                File.WriteAllText(Path.Combine(temp,"manifest.csv"),ManifestCsv(plan),new UTF8Encoding(true));
                File.WriteAllText(Path.Combine(temp,"manifest.json"),JsonSerializer.Serialize(new{version=1,sourceSha256=plan.SourceSha256,pattern=plan.Pattern,parts=plan.Parts,scope="Explicit page order/repeats are retained. Review document-level forms, links, bookmarks, tags and signatures; extraction is not redaction."},new JsonSerializerOptions{WriteIndented=true}),new UTF8Encoding(false));
                // The final folder appears only after all parts and manifests are written. The
                // move fails if a folder with that name was created in the meantime.
                cancellation.ThrowIfCancellationRequested();Directory.Move(temp,final);return final;
            }catch{try{File.WriteAllText(Path.Combine(temp,"INCOMPLETE.txt"),"Incomplete extraction. Do not use these staging outputs as finished documents. Originals and existing output folders were preserved. Retry into a new folder.");}catch(IOException){}catch(UnauthorizedAccessException){}throw;}
        }
    /// <summary>
    /// The new content goes to a unique temporary file first. Any existing plan is copied to ".bak"
    /// before being replaced, and the finally block removes the temporary file if the move never
    /// happened.
    /// </summary>
    public static void SaveSpecification(string path,Specification value){ValidateSpecification(value);string tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(tmp,JsonSerializer.Serialize(value,new JsonSerializerOptions{WriteIndented=true}),new UTF8Encoding(false));if(File.Exists(path))File.Copy(path,path+".bak",true);File.Move(tmp,path,true);}finally{if(File.Exists(tmp))File.Delete(tmp);}}
    /// <summary>
    /// The file size is checked before reading, so oversized files are rejected without loading
    /// them. The fingerprint must match the open source before full validation runs.
    /// </summary>
    public static Specification OpenSpecification(string path,string currentSourceHash){if(new FileInfo(path).Length>2097152)throw new LayoutException("Extraction plan exceeds2MiB.");var s=JsonSerializer.Deserialize<Specification>(File.ReadAllText(path))??throw new LayoutException("Empty extraction plan.");if(s.Version!=1||s.Requests==null||s.Requests.Length is <1 or >100||s.SourceSha256!=currentSourceHash)throw new LayoutException("Open the matching source PDF before loading this extraction plan. Source fingerprints must match.");ValidateSpecification(s);return s;}
}
public sealed record NeutralRgbCleanupRequest(int[] Pages);
