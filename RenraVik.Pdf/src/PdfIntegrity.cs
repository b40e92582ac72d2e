/*
 * Inspects PDF bytes read-only and returns a report whose SHA-256 and length tie it to the exact
 * input. Inspect runs byte-level header and end-marker checks, then parses the document, flags
 * catalog features, checks each page's box and content, and adds navigation and font checks. Table
 * flattens the findings for export, and SaveProject and OpenProject wrap the source in checksummed
 * JSON. PdfIntegrityWorker runs Inspect in a child process over standard input and output with a
 * one-minute limit, and rejects any result whose hash or length differs from what it sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using RenraVik.Core;
using DesktopInterchange;

namespace RenraVik.Pdf;

/// <summary>
/// Outcome holds the literal strings "Pass", "Warning", "Error" or "Not checked". Page is 1-based,
/// or null for findings about the whole document.
/// </summary>
public sealed record IntegrityFinding(string Outcome,string Area,int? Page,string Detail,string NextAction);
public sealed record IntegrityReport(string SourceSha256,long Bytes,int Pages,DateTime CheckedUtc,IntegrityFinding[] Findings)
{
    /// <summary>
    /// Matches the exact ordinal string "Error", so any other spelling or casing of an outcome is
    /// not counted.
    /// </summary>
    public bool HasErrors=>Findings.Any(f=>f.Outcome=="Error");
    public string Summary=>
        $"{Findings.Count(f=>f.Outcome=="Error")} errors; {Findings.Count(f=>f.Outcome=="Warning")} warnings; {Findings.Count(f=>f.Outcome=="Not checked")} not checked. This is a bounded structural inspection, not PDF certification or an antivirus scan.";
}
public static class PdfIntegrity
{
    /// <summary>
    /// Checks for cancellation before each page and at the end. Progress climbs to 80 across the
    /// page loop, then jumps to 100.
    /// </summary>
    public static IntegrityReport Inspect(byte[] bytes,CancellationToken token=default,IProgress<int>? progress=null)
    {
        // The limit is 67,108,864 bytes. A null array and an oversized one get the same message.
        if(bytes is null||bytes.Length>64*1024*1024)throw new LayoutException("Choose a PDF of at most 64 MiB for structural inspection.");
        string sha=Convert.ToHexString(SHA256.HashData(bytes));var f=new List<IntegrityFinding>();
        int pages=0;
        token.ThrowIfCancellationRequested();
        // The marker may appear anywhere in the first 1,024 bytes, so a short run of leading bytes
        // before it is tolerated.
        string head=Encoding.ASCII.GetString(bytes,0,Math.Min(bytes.Length,1024));
        // This early return skips parsing and the Certification finding, and the report records 0
        // pages.
        if(!head.Contains("%PDF-",StringComparison.Ordinal)){Add("Header","Error",null,"No PDF header found in the first 1,024 bytes.","Select the original PDF or export a fresh copy from its authoring application.");return Finish();}
        // For a 10,000-byte file the window starts at 7,952 and spans 2,048 bytes. For a 500-byte
        // file it starts at 0 and spans all 500.
        string tail=Encoding.ASCII.GetString(bytes,Math.Max(0,bytes.Length-2048),Math.Min(bytes.Length,2048));
        Add("Trailer",tail.Contains("%%EOF",StringComparison.Ordinal)?"Pass":"Warning",null,tail.Contains("%%EOF",StringComparison.Ordinal)?"An end-of-file marker exists near the end; parser checks follow.":"The final 2,048 bytes contain no end marker. The file may be incomplete or have appended data.","Retain the original; compare with a fresh authoring export if unexpected.");
        try
        {
            // The stream and document are disposed when this try block ends, before the
            // Certification finding is added.
            using var stream=new MemoryStream(bytes);
            using PdfDocument document=PdfReader.Open(stream,PdfDocumentOpenMode.Import);
            pages=document.PageCount;
            // This exception falls to the outer catch and becomes a Parser Error, while pages
            // keeps the count that was read.
            if(pages<1||pages>500)throw new LayoutException("Structural inspection accepts 1–500 pages; inspect a smaller authorised copy.");
            Add("Parser","Pass",null,$"PDF parser opened {pages} pages. Opening alone does not prove every resource can render.","");
            // Only checks whether these catalog keys exist. Their contents are never read.
            foreach(var (key,area) in new[]{("/AcroForm","Interactive forms"),("/OCProperties","Optional-content layers"),("/Perms","Signature/permission records"),("/StructTreeRoot","Accessibility tags")})
                if(document.Internals.Catalog.Elements.ContainsKey(key))Add(area,"Not checked",null,"Present; this inspector does not certify this structure.","Use the authoring application's specialist validation; no flattening or repair performed.");
            foreach(string key in new[]{"/OpenAction","/AA"})if(document.Internals.Catalog.Elements.ContainsKey(key))Add("Document actions","Warning",null,"Document-level actions are present. They are not executed by this inspector.","Review the original in a trusted PDF security workflow; this is not a malware scan.");
            // Each page's geometry and content sit in their own try blocks, so one bad page
            // records an Error and the loop carries on.
            for(int index=0;index<pages;index++)
            {
                token.ThrowIfCancellationRequested();var page=document.Pages[index];
                // Rotate 270 or -90 passes, since the remainder is 0. Rotate 45 leaves 45 and adds
                // a warning.
                try{var box=page.MediaBox;if(!double.IsFinite(box.Width)||!double.IsFinite(box.Height)||box.Width<=0||box.Height<=0)throw new LayoutException("Invalid MediaBox dimensions.");Add("Page geometry","Pass",index+1,$"MediaBox {box.Width:0.##} × {box.Height:0.##} points; rotation {page.Rotate}°.","");if(page.Rotate%90!=0)Add("Page rotation","Warning",index+1,"Rotation is not a multiple of 90 degrees.","Review page orientation in the source editor.");}catch(Exception ex)when(ex is not OutOfMemoryException){Add("Page geometry","Error",index+1,"Page boxes could not be interpreted.","Re-export this page from the authoring application.");}
                try{CSequence content=ContentReader.ReadContent(page);Add("Content syntax","Pass",index+1,$"Parsed {content.Count} top-level content objects. Fonts, glyph meaning, nested codecs and rendering are not certified.","");}catch(Exception ex)when(ex is not OutOfMemoryException){Add("Content syntax","Error",index+1,"Content operators could not be parsed completely.","Re-export this page; compare a visual proof before replacing the original.");}
                // Uses integer division, so a 3-page file reports 26, 53 and 80.
                progress?.Report((index+1)*80/pages);
            }
            // Reloads the bytes for the navigation and font checks. Any failure other than
            // cancellation or out-of-memory becomes one Not checked finding, never an Error. Font
            // item pages get 1 added, matching the 1-based Page field.
            try{var loaded=PdfJob.FromBytes(bytes,"Integrity-source.pdf");var navigation=DocumentNavigation.Inspect(loaded,token,includeLinks:true);Add("Navigation inspection","Pass",null,$"Inspected {navigation.BookmarkCount} bookmarks and {navigation.LinkCount} links without following external destinations.","");foreach(var issue in navigation.Issues)Add(issue.Group,"Warning",issue.Page,issue.Detail,"Review Bookmarks & page labels or the authoring editor. No automatic repair.");var report=PrintInspection.Check(loaded,new PrintCheckOptions(3.0,false,0){Selected=["Fonts"],RequireEmbeddedFonts=true});foreach(var item in report.Items)Add("Fonts",item.Outcome==CheckOutcome.NotChecked?"Not checked":item.Outcome.ToString(),item.Page+1,item.Detail,"Inspect missing fonts/glyphs in the authoring application; no font substitution performed.");}catch(OperationCanceledException){throw;}catch(Exception ex)when(ex is not OutOfMemoryException){Add("Extended navigation/font checks","Not checked",null,"This file is outside the current print-copy inspection scope (for example interactive, encrypted or unsupported resources). Parser findings remain separate.","Use a specialist PDF validator and a visual proof; do not interpret this as corruption.");}
        }
        catch(OperationCanceledException){throw;}
        catch(Exception ex)when(ex is not OutOfMemoryException){Add("Parser","Error",null,"Could not complete this parser's inspection. The PDF may be protected, damaged, too large in page count or unsupported.","Open an authorised copy in its source application, check password/permissions and export again. Original bytes remain unchanged.");}
        // Added after both a successful parse and a parser error, but not after the early header
        // return.
        Add("Certification","Not checked",null,"PDF/A, PDF/X, digital signatures, font glyph accuracy, malware and physical print behaviour are not certified.","Use the relevant specialist validator and visually review output.");
        // The report is returned only if cancellation was not requested after the last check.
        token.ThrowIfCancellationRequested();progress?.Report(100);return new IntegrityReport(sha,bytes.Length,pages,DateTime.UtcNow,f.ToArray());
        // The parameters take area before outcome, while the record stores outcome first. Callers
        // must follow Add's order.
        void Add(string area,string outcome,int? page,string detail,string next)=>f.Add(new(outcome,area,page,detail,next));
        IntegrityReport Finish()=>new(sha,bytes.Length,0,DateTime.UtcNow,f.ToArray());
    }
    /// <summary>
    /// Columns follow the record's order. A null page becomes an empty cell.
    /// </summary>
    public static DesktopInterchange.Table Table(IntegrityReport r)=>new(["outcome","area","page","detail","next_action"],r.Findings.Select(x=>new[]{x.Outcome,x.Area,x.Page?.ToString()??"",x.Detail,x.NextAction}).ToList());
    /// <summary>
    /// System.Text.Json writes the source bytes as base64 next to their uppercase hex SHA-256, with
    /// Version fixed at 1.
    /// </summary>
    public static void SaveProject(string path,byte[] source)
    {
        if(source.Length>64*1024*1024)throw new LayoutException("Source exceeds 64 MiB.");
        Tabular.AtomicWrite(path,stream=>JsonSerializer.Serialize(stream,new{Version=1,Source=source,Sha256=Convert.ToHexString(SHA256.HashData(source))}));
    }
    public static byte[] OpenProject(string path)
    {
        // Base64 turns 64 MiB into about 85.3 MiB, so 90 MiB leaves room for the JSON wrapper and
        // rejects larger files before they are read.
        if(new FileInfo(path).Length>90L*1024*1024)throw new LayoutException("Integrity project exceeds 90 MiB.");
        using var d=JsonDocument.Parse(File.ReadAllBytes(path));
        if(d.RootElement.GetProperty("Version").GetInt32()!=1)throw new LayoutException("Unsupported integrity project version.");
        byte[] source=d.RootElement.GetProperty("Source").GetBytesFromBase64();
        // Compares the hashes as ordinal, case-sensitive strings, so the stored hash must be the
        // uppercase hex written by SaveProject.
        if(source.Length>64*1024*1024||Convert.ToHexString(SHA256.HashData(source))!=d.RootElement.GetProperty("Sha256").GetString())throw new LayoutException("Integrity source checksum/size is invalid.");
        return source;
    }

}
public static class PdfIntegrityWorker
{
    /// <summary>
    /// Helper-side entry point. It exits 0 after writing the report JSON, or 3 after writing only a
    /// generic message to standard error.
    /// </summary>
    public static async Task<int> RunAsync()
    {
        // Runs without a cancellation token. The time limit is enforced by the parent process
        // killing this one.
        try{var source=await PdfCompressionWorker.Read(Console.OpenStandardInput(),64*1024*1024,default);var report=PdfIntegrity.Inspect(source);await Console.OpenStandardOutput().WriteAsync(JsonSerializer.SerializeToUtf8Bytes(report));return 0;}
        catch(Exception ex)when(ex is not OutOfMemoryException){await Console.Error.WriteLineAsync("Structural inspection could not finish within this helper's supported input scope.");return 3;}
    }
    public static async Task<IntegrityReport> InspectAsync(byte[] source,CancellationToken cancellation=default)
    {
        // The same 64 MiB cap as Inspect, checked here before any process is started.
        if(source is null||source.Length>64*1024*1024)throw new LayoutException("Inspection source exceeds 64 MiB.");
        string helper=Path.Combine(AppContext.BaseDirectory,"RenraVikIccWorker.exe");
        if(!File.Exists(helper))throw new LayoutException("Matching PDF inspection helper is missing. Extract the complete package.");
        // Linked so that either the caller's token or the one-minute timer cancels the reads, the
        // writes and the wait.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(1));
        using var process=new System.Diagnostics.Process{StartInfo=new(helper,"--inspect-pdf-stdio"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=AppContext.BaseDirectory}};
        // If the timer fires but the caller did not cancel, the OperationCanceledException is
        // turned into a timeout LayoutException. Start, IO and JSON failures become a
        // LayoutException unless the caller cancelled.
        try
        {
            process.Start();
            // On cancellation, kills the whole process tree. Errors from a process that has
            // already exited are ignored.
            using var stop=timeout.Token.Register(()=>{try{if(!process.HasExited)process.Kill(entireProcessTree:true);}catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}});
            // Any read failure, including hitting the size limit, kills the helper before the
            // exception is rethrown.
            async Task<byte[]> Read(System.IO.Stream s,int limit){try{return await PdfCompressionWorker.Read(s,limit,timeout.Token);}catch{try{if(!process.HasExited)process.Kill(entireProcessTree:true);}catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}throw;}}
            // Both pipes are read before the input is written, so the helper cannot block on a
            // full output pipe. The caps are 16 MiB for output and 16 KiB for errors.
            var output=Read(process.StandardOutput.BaseStream,16*1024*1024);var errors=Read(process.StandardError.BaseStream,16*1024);
            // Closing standard input marks the end of the data the helper reads. The cancellation
            // check after the wait turns a timeout into an exception even if all three tasks
            // finished.
            try{await process.StandardInput.BaseStream.WriteAsync(source,timeout.Token);process.StandardInput.Close();await Task.WhenAll(output,errors,process.WaitForExitAsync(timeout.Token));timeout.Token.ThrowIfCancellationRequested();}
            finally{try{if(!process.HasExited)process.Kill(entireProcessTree:true);}catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}timeout.Cancel();try{await Task.WhenAll(output,errors);}catch(Exception ex)when(ex is OperationCanceledException or IOException or LayoutException){}}
            // Checked only after the finally block has killed any survivor and let the read tasks
            // settle.
            if(process.ExitCode!=0)throw new LayoutException("Inspection helper could not complete. No successful inspection is claimed; original retained.");
            var report=JsonSerializer.Deserialize<IntegrityReport>(await output)??throw new LayoutException("Inspection result missing.");
            // Guards against accepting a report that describes other bytes or has no findings
            // array.
            if(report.SourceSha256!=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(source))||report.Bytes!=source.Length||report.Findings is null)throw new LayoutException("Inspection result belongs to different source bytes.");
            return report;
        }
        catch(OperationCanceledException) when(!cancellation.IsCancellationRequested){throw new LayoutException("Inspection exceeded its one-minute helper limit. The helper was stopped. No successful check is claimed; use a smaller copy or specialist validator.");}
        catch(Exception ex)when(ex is System.ComponentModel.Win32Exception or IOException or JsonException){cancellation.ThrowIfCancellationRequested();throw new LayoutException("Inspection helper returned an unreadable result or could not start. Re-extract matching files; original bytes remain unchanged.");}
    }
}
