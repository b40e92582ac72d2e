/*
 * Keeps text recognized from page images as a versioned project and builds a new project for every
 * change instead of editing the old one. Each changing method first passes the caller's expected
 * revision through Expected. It then copies the project with the revision raised by one, a
 * timestamped history entry and new pages, and runs Validate on the copy before returning it. Find
 * maps phrase matches back to word boxes only while a page's transcript still equals its raw text,
 * and Html is built on Find. Table and ImportReviews move reviews out and back in, and the
 * examples class renders sample PDFs and image-only copies.
 */
using System.Buffers.Binary;using System.Diagnostics;using System.Globalization;using System.Numerics;using System.Security.Cryptography;using System.Text;using System.Text.Json;using System.Text.RegularExpressions;using DesktopInterchange;using PdfSharp.Drawing;using PdfSharp.Pdf;using RenraVik.Core;
namespace RenraVik.Pdf;
// Contained feature: OCR search review. Recognition remains outside this class.
public static class OcrSearch{ public const int MaxPages=40,MaxBytes=64*1024*1024,MaxPageText=20000,MaxHits=1000;
 /// <summary>
 /// Starts at revision 0 with no pages or history; the GUID uses the "N" format, which
 /// Guid.TryParse in Validate accepts.
 /// </summary>
 public static OcrSearchProject Empty()=>new(1,Guid.NewGuid().ToString("N"),0,[],[]);
 /// <summary>
 /// Gives 64 uppercase hex characters, the form the SourceSha256 check in Validate requires.
 /// </summary>
 public static string Hash(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes));
 /// <summary>
 /// Collapses every run of whitespace to one space and trims, so null and whitespace-only text both
 /// become an empty string.
 /// </summary>
 public static string Normalize(string text)=>Regex.Replace(text??"","\\s+"," ").Trim();
 /// <summary>
 /// Only reads the header: after the eight-byte PNG signature, bytes 16–19 and 20–23 hold width and
 /// height as big-endian integers, which is why at least 24 bytes are required.
 /// </summary>
 public static (int Width,int Height) PngSize(byte[] bytes){ if(bytes.Length<24||!bytes.AsSpan(0,8).SequenceEqual(new byte[] {137,80,78,71,13,10,26,10}))throw new LayoutException("OCR projects require embedded PNG page images.");
 int width=BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16,4)),height=BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20,4));
 // The long cast keeps the area from overflowing; 4000×3000 gives exactly 12,000,000 and passes,
 // while 4096×4096 gives 16,777,216 and fails.
 if(width is<1 or>4096|| height is<1 or>4096 || (long)width*height>12_000_000)throw new LayoutException("OCR page dimensions exceed the supported image limits.");return(width,height); }
 /// <summary>
 /// Every load, save, search and change runs through here, so these limits hold for any project
 /// that leaves this class.
 /// </summary>
 public static void Validate(OcrSearchProject p){ if(p is null||p.Version!=1||!Guid.TryParse(p.Identity,out _)||p.Revision<0||p.Pages is null||p.Pages.Length>MaxPages||p.History is null||p.History.Length>2000||p.History.Any(x=>x is null||x.Length>MaxPageText))throw new LayoutException("Unsupported OCR project version, identity or size.");
  if(p.Pages.Any(x=>x is null)||p.Pages.Select(x=>x.Id).Distinct(StringComparer.Ordinal).Count()!=p.Pages.Length)throw new LayoutException("OCR page identities must be unique.");long imageBytes=0;
  // Number must equal position plus one, so pages are always numbered 1..n with no gaps. Image
  // bytes are added up before each header is read, so the 40 MiB total fails early.
  for(int i=0;i<p.Pages.Length;i++){var x=p.Pages[i]; if(!Guid.TryParse(x.Id,out _)||x.Number!=i+1||string.IsNullOrWhiteSpace(x.SourceName)||x.SourceName.Length>MaxHits||x.SourceSha256 is null||!Regex.IsMatch(x.SourceSha256,"\\A[0-9A-Fa-f]{64}\\z")||string.IsNullOrWhiteSpace(x.Language)|| x.Language.Length>100||x.Png is null|| x.Png.Length>8*1024*1024||x.Words is null||x.Words.Length>5000||x.RawText is null||x.Transcript is null||x.RawText.Length>MaxPageText|| x.Transcript.Length>MaxPageText || !double.IsFinite(x.TextAngle) || Math.Abs(x.TextAngle) > 180) throw new LayoutException("OCR page metadata, text or image exceeds its limits."); imageBytes+=x.Png.Length; if(imageBytes>40L*1024*1024)throw new LayoutException("Embedded OCR images exceed 40 MiB. Use a smaller document.");var dimensions=PngSize(x.Png); if(dimensions.Width!=x.Width||dimensions.Height!=x.Height)throw new LayoutException("OCR page dimensions do not match the embedded image.");
   // Boxes are in image pixels, with a 0.1 tolerance on the right and bottom edges.
   foreach(var w in x.Words) if(w is null||string.IsNullOrWhiteSpace(w.Text)||w.Text.Length>MaxHits||new[]{w.X,w.Y,w.Width,w.Height}.Any(v=>!double.IsFinite(v))||w.X<0||w.Y<0||w.Width<=0||w.Height<=0|| w.X+w.Width>x.Width+.1||w.Y+w.Height>x.Height+.1)throw new LayoutException("OCR word boxes must stay inside their page image.");
   // Find depends on this: RawText is the normalized word texts joined by single spaces, so word
   // offsets can be rebuilt from the words alone.
   if(x.RawText!=string.Join(" ",x.Words.Select(w=>Normalize(w.Text))))throw new LayoutException("OCR raw text must match its retained word boxes.");}}
 /// <summary>
 /// The transcript starts equal to the raw text and unreviewed. Nothing is validated here; the
 /// number the caller passes must match the page's final position once WithPages validates.
 /// </summary>
 public static OcrSearchPage Page(int number,string name,string sourceHash,byte[] png,string language,OcrBox[] words,double angle=0){var size=PngSize(png);string raw=string.Join(" ",words.Select(w=>Normalize(w.Text)));return new(Guid.NewGuid().ToString("N"),number,name,sourceHash,png,size.Width,size.Height,language,words,raw,raw,false,angle);}
 /// <summary>
 /// Replaces all pages at once. History keeps only the newest 2000 entries, matching the limit in
 /// Validate.
 /// </summary>
 public static OcrSearchProject WithPages(OcrSearchProject previous,OcrSearchPage[] pages,long expected){Expected(previous,expected);var next=previous with {Revision=previous.Revision+1,Pages=pages,History=previous.History.Append(DateTimeOffset.UtcNow.ToString("O")+" | recognized source snapshot").TakeLast(2000).ToArray()};Validate(next);return next;}
 /// <summary>
 /// Optimistic concurrency check: a caller holding an older revision number is rejected instead of
 /// overwriting newer work.
 /// </summary>
 public static void Expected(OcrSearchProject project,long revision){Validate(project);if(project.Revision!=revision)throw new LayoutException("The OCR project changed. Review its current revision before applying changes.");}
 /// <summary>
 /// The transcript is stored as given; only its length is checked later by Validate.
 /// </summary>
 public static OcrSearchProject Review(OcrSearchProject project,string pageId,string transcript,bool reviewed,long expected){Expected(project,expected);if(!project.Pages.Any(p=>p.Id==pageId))throw new LayoutException("Choose a page from the current OCR project.");
  var next=project with {Revision=project.Revision+1,Pages=project.Pages.Select(p=>p.Id==pageId?p with {Transcript=transcript,Reviewed=reviewed}:p).ToArray(),History=project.History.Append(DateTimeOffset.UtcNow.ToString("O")+" | reviewed transcript | "+pageId).TakeLast(2000).ToArray()};Validate(next);return next;}
 public static OcrSearchHit[] Find(OcrSearchProject project,string query){Validate(project);query=Normalize(query);if(query.Length is<1 or>256)throw new LayoutException("Enter a search phrase between 1 and 256 characters.");var hits=new List<OcrSearchHit>();
  // Boxes are mapped only when the normalized transcript still equals RawText. Matches are
  // case-insensitive and do not overlap: "aa" in "aaaa" gives offsets 0 and 2. Each word covers
  // [offset, offset+len), and the offset moves on by len+1 for the joining space. For the words
  // "silver" (0–6) and "lantern" (7–14), the query "ver lan" at 3, ending at 10, overlaps both.
  foreach(var page in project.Pages){var search=Normalize(page.Transcript);bool boxes=search==page.RawText;for(int at=0;at<=search.Length-query.Length&&(at=search.IndexOf(query,at,StringComparison.OrdinalIgnoreCase))>=0;at+=Math.Max(1,query.Length)){var selected=new List<OcrBox>();if(boxes){int offset=0;foreach(var word in page.Words){int len=Normalize(word.Text).Length;if(offset<at+query.Length&&offset+len>at)selected.Add(word);offset+=len+1;}}
   // The snippet runs from 45 characters before the match to 70 after its end, clamped to the
   // text. The 1000-hit cap counts across all pages, so later pages may report nothing.
   int start=Math.Max(0,at-45),end=Math.Min(search.Length,at+query.Length+70);hits.Add(new(page.Id,page.Number,at,query.Length,search[start..end],boxes,selected.ToArray()));if(hits.Count==MaxHits)return hits.ToArray();}}return hits.ToArray();}
 /// <summary>
 /// The byte arrays for images are written as base64 strings, so the 64 MiB cap applies to the
 /// encoded size.
 /// </summary>
 public static byte[] Serialize(OcrSearchProject p){Validate(p);var b=JsonSerializer.SerializeToUtf8Bytes(p);if(b.Length>MaxBytes)throw new LayoutException("OCR project exceeds 64 MiB. Split the document before saving.");return b;}
 /// <summary>
 /// The size is checked before parsing, and a JSON null becomes the "Empty" error. Each image is
 /// then fully decoded. The dimension-mismatch exception thrown inside the try is caught by the
 /// same handler, so callers see the general decode message for that case too.
 /// </summary>
 public static OcrSearchProject Read(byte[] bytes){if(bytes.Length>MaxBytes)throw new LayoutException("OCR project exceeds 64 MiB.");var value=JsonSerializer.Deserialize<OcrSearchProject>(bytes)??throw new LayoutException("Empty OCR project.");Validate(value);foreach(var page in value.Pages){try{using var stream=new MemoryStream(page.Png);using var image=XImage.FromStream(stream);if(image.PixelWidth!=page.Width||image.PixelHeight!=page.Height)throw new LayoutException("Decoded OCR image dimensions mismatch.");}catch(Exception ex) when(ex is not OutOfMemoryException)
  {throw new LayoutException("An embedded OCR page image cannot be decoded. Previous work is unchanged.");}}return value;}
 /// <summary>
 /// Column order is relied on by index in ImportReviews, and Reviewed is written as lowercase
 /// "true" or "false".
 /// </summary>
 public static Table Table(OcrSearchProject p){Validate(p);return new(["PageId","Page","Source","SourceSHA256","OCRLanguage","Reviewed","RawOCR","Transcript"],p.Pages.Select(x=>new[] {x.Id,x.Number.ToString(CultureInfo.InvariantCulture),x.SourceName,x.SourceSha256,x.Language,x.Reviewed?"true":"false",x.RawText,x.Transcript}).ToList());}
 /// <summary>
 /// Headers must match exactly and in order.
 /// </summary>
 public static OcrSearchProject ImportReviews(OcrSearchProject p,Table table,long expected){Expected(p,expected);var headers=Table(p).Headers;if(!table.Headers.SequenceEqual(headers)||table.Rows.Count!=p.Pages.Length)throw new LayoutException("Import the complete OCR review table with its original headers and pages.");
  // Equal row count, unique IDs and a lookup for every page together guarantee that rows map
  // one-to-one onto pages. Columns 1–4 and 6 must match the project exactly, and column 5 must
  // parse as a bool.
  var entries=new Dictionary<string,string[]>();foreach(var r in table.Rows){if(r.Length!=headers.Length||!entries.TryAdd(r[0],r))throw new LayoutException("OCR review rows must have unique page IDs and all columns.");}var pages=p.Pages.Select(page=>{if(!entries.TryGetValue(page.Id,out var row)||row[1]!=page.Number.ToString(CultureInfo.InvariantCulture)||row[2]!=page.SourceName||row[3]!=page.SourceSha256||row[4]!=page.Language||row[6]!=page.RawText||!bool.TryParse(row[5],out _))throw new LayoutException("OCR review source metadata changed. Only Transcript and Reviewed may be edited.");return page with {Transcript=row[7],Reviewed=bool.Parse(row[5])};}).ToArray();var next=p with {Pages=pages,Revision=p.Revision+1,History=p.History.Append(DateTimeOffset.UtcNow.ToString("O")+" | imported reviewed transcripts").TakeLast(2000).ToArray()};Validate(next);return next;}
 /// <summary>
 /// Find runs first, so project and query checks apply before any HTML is built. The query is
 /// echoed as typed, not normalized.
 /// </summary>
 public static string Html(OcrSearchProject p,string query){string E(string s)=>System.Net.WebUtility.HtmlEncode(s);var hits=Find(p,query);var html=new StringBuilder("<!doctype html><meta charset='utf-8'><title>OCR search review</title><style>body{font:18px system-ui;max-width:1100px;margin:auto;padding:2em}svg{width:100%;height:auto}pre{white-space:pre-wrap;overflow-wrap:anywhere}</style><h1>OCR search review</h1><p>Query: "+E(query)+"</p><p>Local OCR; confidence unavailable. Review against originals. Edited transcript hits may have no image coordinates. First 1,000 matches at most.</p>");
  // Only pages with hits appear. The viewBox uses pixel units, so rectangles drawn from word boxes
  // line up with the image, and Invariant formatting keeps decimal points in their coordinates.
  // Words shared by several hits are drawn once per hit.
  foreach(var group in hits.GroupBy(h=>h.PageId)){var page=p.Pages.Single(x=>x.Id==group.Key);html.Append("<h2>Page "+page.Number+" — "+E(page.SourceName)+"</h2><p>"+(page.Reviewed?"Reviewed":"Unreviewed")+"</p><svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 "+page.Width+" "+page.Height+"'><image width='"+page.Width+"' height='"+page.Height+"' href='data:image/png;base64,"+Convert.ToBase64String(page.Png)+"'/>");foreach(var box in group.SelectMany(x=>x.Boxes))html.Append(FormattableString.Invariant($"<rect x='{box.X}' y='{box.Y}' width='{box.Width}' height='{box.Height}' fill='yellow' fill-opacity='.35' stroke='red'/>"));html.Append("</svg><pre>"+E(page.Transcript)+"</pre>");}return html.ToString();}
}
// Contained feature: visible deterministic OCR review examples.
public static class OcrSearchExamples{public static readonly string[] Names=["Six-page archive letters","Eight-page invoice ledger","Twelve-page meeting records"];
 /// <summary>
 /// The index selects 6, 8 or 12 pages.
 /// </summary>
 public static PdfJob Create(int index){if(index is<0 or>2)throw new LayoutException("Choose one of the three OCR examples.");DocumentTools.EnsureFont();using var source=new PdfDocument();int count=new[]{6,8,12}[index];
  // Pages are A4. Eleven body lines are drawn 35 points apart from y=105, and the third line
  // depends on the index. Only the third example adds a light-grey line at y=570.
  for(int n=1;n<=count;n++){var page=source.AddPage();page.Width=XUnit.FromMillimeter(210);page.Height=XUnit.FromMillimeter(297);using var g=XGraphics.FromPdfPage(page);var font=new XFont("Noto Sans",21);var small=new XFont("Noto Sans",15);g.DrawString(Names[index]+" — page "+n,font,XBrushes.Black,new XPoint(40,55));string[] lines=["Synthetic OCR example. No private records.","Document reference: DEMO-"+(index+1)+"-"+n.ToString("000"),"Archive date: 2026-09-01",index==0?"The silver lantern arrived at the north archive.":index==1?"Invoice total 123.45 GBP. Payment reference 000123.":"The garden committee approved the silver lantern project.","Review names, dates and amounts against this image.","OCR confidence is unavailable; all pages start unreviewed.","Page "+n+" of "+count+". Search the phrase silver lantern.","Separate copies preserve the source document.","Letters and numbers can be confused during recognition.","Keep reviewed corrections distinct from raw OCR.","This example is not an invoice, agreement or official minute."];for(int i=0;i<lines.Length;i++)g.DrawString(lines[i],small,XBrushes.Black,new XPoint(40,105+i*35));if(index==2)g.DrawString("Faint optional note: inspect uncertain text manually.",small,new XSolidBrush(XColor.FromArgb(195,195,195)),new XPoint(40,570));}
  // The stream is left open on save so its bytes can still be read afterwards.
  using var stream=new MemoryStream();source.Save(stream,false);return PdfJob.FromBytes(stream.ToArray(),"OCR-example-"+(index+1)+".pdf");}
 /// <summary>
 /// Treats each image as 150 dpi: a 1240-pixel width becomes 1240×72/150 = 595.2 points. Pages get
 /// only the image and no text layer.
 /// </summary>
 public static PdfJob ImageOnly(OcrSearchProject project){OcrSearch.Validate(project);using var source=new PdfDocument();foreach(var image in project.Pages){using var stream=new MemoryStream(image.Png);using var picture=XImage.FromStream(stream);var page=source.AddPage();page.Width=XUnit.FromPoint(image.Width*72/150.0);page.Height=XUnit.FromPoint(image.Height*72/150.0);using var g=XGraphics.FromPdfPage(page);g.DrawImage(picture,0,0,page.Width.Point,page.Height.Point);}using var output=new MemoryStream();source.Save(output,false);return PdfJob.FromBytes(output.ToArray(),"OCR-scanned-example.pdf");}}
/// <summary>
/// Bundles source bytes with their SHA-256 text, display name, kind and OCR language.
/// </summary>
public sealed record OcrSearchRequest(int Version,byte[] Source,string SourceSha256,string Name,string Kind,string Language);
