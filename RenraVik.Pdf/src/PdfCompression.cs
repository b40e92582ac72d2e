/*
 * Produces a lossy review copy of a PDF by finding image XObjects through page resources, vetting
 * each one, and swapping in JPEG data from a caller-supplied encoder when that makes the stream
 * smaller. The public Analyse and PrepareAsync share one pipeline: Validate the options, parse an
 * in-memory copy of the snapshot, run CheckDocument, collect images with Images, then score them
 * with the private Analyse. PrepareAsync relies on the asset list having the same order and length
 * as the image list. Projects store the options and source bytes as checksummed JSON. SavePdf
 * publishes the chosen document through a partial file that is moved into place.
 */
using PdfSharp.Pdf; using PdfSharp.Pdf.IO; using PdfSharp.Pdf.Advanced; using RenraVik.Core; using System.Security.Cryptography; namespace RenraVik.Pdf;
/// <summary>
/// MaximumBytes is 64 MiB (67,108,864 bytes) and bounds input snapshots, prepared output and
/// project sources alike. MaximumPixels caps the area of a single image.
/// </summary>
public static class PdfCompression{ public const int MaximumBytes=64*1024*1024; public const int MaximumPixels=16_000_000;
 /// <summary>
 /// Resolve follows one indirect reference to its target. Dict yields null for anything that is not
 /// a dictionary after that, so callers test for null instead of type.
 /// </summary>
 static PdfItem Resolve(PdfItem v)=>v is PdfReference r?r.Value:v; static PdfDictionary? Dict(PdfItem v)=>Resolve(v) as PdfDictionary;
 /// <summary>
 /// Bounds are inclusive: 10 and 100 percent, and quality 40 and 95, are accepted. Null options
 /// fail the same way.
 /// </summary>
 public static void Validate(CompressionOptions o){if(o==null||o.ScalePercent is<10 or>100||o.JpegQuality is<40 or>95)throw new LayoutException("Choose 10–100% pixel dimensions and JPEG quality 40–95. This is a lossy image-copy operation, not print certification.");}
 /// <summary>
 /// The size and page limits come from the job's metadata rather than the parsed document. Any
 /// listed catalog key, any annotation, outlines or names reject the whole document before any
 /// image work begins.
 /// </summary>
 static void CheckDocument(PdfJob job,PdfDocument pdf){ if(job.ByteLength>MaximumBytes||job.Pages.Count>500)throw new LayoutException("Compression review supports snapshots up to 64 MiB and 500 pages. Split a reviewed copy first."); foreach(var k in new[]{"/StructTreeRoot","/Perms","/OpenAction","/AA","/AcroForm","/OCProperties"}) if(pdf.Internals.Catalog.Elements.ContainsKey(k)) throw new LayoutException("This document has tags, forms, layers, signatures or document actions requiring a specialist workflow. No compressed copy was created."); if(job.AnnotationCount>0||pdf.Internals.Catalog.Elements.ContainsKey("/Outlines")||pdf.Internals.Catalog.Elements.ContainsKey("/Names")) throw new LayoutException("This first compression workflow requires a plain print copy without links, bookmarks or named destinations. Retain the interactive original."); }
 /// <summary>
 /// Reference equality means an image shared by several pages or forms is listed once, credited to
 /// the first page where it is reached.
 /// </summary>
 static List<(PdfDictionary Image,int Page)> Images(PdfDocument pdf,CancellationToken token){var result=new List<(PdfDictionary,int)>();var seen=new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
  // Page numbers in the results are 1-based.
  for(int p=0;p<pdf.PageCount;p++)Walk(pdf.Pages[p].Resources,p+1,0);return result;
  // Form XObjects without their own /Resources reuse the parent's dictionary. Forms also go into
  // seen, so a form that refers back to itself is not walked twice. The 201st unique image throws,
  // which aborts the whole operation rather than marking one asset.
  void Walk(PdfDictionary? resources,int page,int depth){token.ThrowIfCancellationRequested(); if(depth>20)throw new LayoutException("Image resources exceed 20 nested form levels."); var x=Dict(resources?.Elements["/XObject"]);if(x==null)return;foreach(PdfItem item in x.Elements.Values){var d=Dict(item);if(d==null||!seen.Add(d))continue;var sub=d.Elements.GetName("/Subtype");if(sub=="/Image"){result.Add((d,page));if(result.Count>200)throw new LayoutException("Use a copy containing at most 200 unique image resources.");}else if(sub=="/Form")Walk(Dict(d.Elements["/Resources"])??resources,page,depth+1);}}}
 /// <summary>
 /// Each LayoutException message thrown here becomes the asset's reason in Analyse. Both axes can
 /// pass while the area fails: 12,000 × 1,400 is 16.8 million pixels, which exceeds the cap.
 /// </summary>
 static (int Width,int Height,int Channels,string Filter) InspectImage(PdfDictionary d){int width=d.Elements.GetInteger("/Width"),height=d.Elements.GetInteger("/Height");if(width<1||height<1||width>12000||height>12000||(long)width*height>MaximumPixels)throw new LayoutException("Image exceeds 12,000 pixels per axis or 16 million pixels; retained unchanged.");
  // The mere presence of any of these keys disqualifies the image, whatever its value.
  foreach(string k in new[]{"/SMask","/Mask","/ImageMask","/Decode","/Alternates","/SMaskInData","/OC"})if(d.Elements.ContainsKey(k))throw new LayoutException("Masked, alternate or specially decoded image retained unchanged.");
  // Only a plain name counts as a colour space. An array-form space resolves to something other
  // than PdfName, giving "" and therefore zero channels.
  string cs=(Resolve(d.Elements["/ColorSpace"]) as PdfName)?.Value??""; int channels=cs=="/DeviceRGB"?3:cs=="/DeviceGray"?1:0;if(channels==0||d.Elements.GetInteger("/BitsPerComponent")!=8)throw new LayoutException("Only 8-bit DeviceRGB/DeviceGray images are eligible; ICC/CMYK/indexed images retained unchanged.");
  // A one-element filter array is unwrapped. No filter means raw samples. Filter chains or
  // non-name values become "unsupported".
  PdfItem f=Resolve(d.Elements["/Filter"]);if(f is PdfArray fa&&fa.Elements.Count==1)f=Resolve(fa.Elements[0]);string filter=f switch{PdfName n=>n.Value,null=>"",_=>"unsupported"};if(!(filter is ""||filter is "/FlateDecode"or"/DCTDecode"))throw new LayoutException("Unsupported image codec retained unchanged.");
  if(d.Stream==null||d.Stream.Value.Length>32*1024*1024)throw new LayoutException("Missing or oversized image stream retained unchanged.");
  // DecodeParms may be a dictionary or a one-element array holding one.
  var parms=Dict(d.Elements["/DecodeParms"]);if(Resolve(d.Elements["/DecodeParms"]) is PdfArray pa&&pa.Elements.Count==1)parms=Dict(pa.Elements[0]);
  // DecodeParms that is present but neither a dictionary nor a PDF null object is rejected.
  if(d.Elements.ContainsKey("/DecodeParms")&&parms==null&&Resolve(d.Elements["/DecodeParms"]) is not PdfNull)throw new LayoutException("Unsupported decode parameter structure retained unchanged.");
  // JPEG streams accept only ColorTransform 1. Flate streams accept predictor 1 or the PNG
  // predictors 10–15, so TIFF predictor 2 is refused. Any other parameter must agree with the
  // image: Colors with the channel count, BitsPerComponent with 8, and Columns with the width.
  if(parms!=null){if(filter=="/DCTDecode"){if(parms.Elements.Keys.Any(k=>k!="/ColorTransform")||(parms.Elements.ContainsKey("/ColorTransform")&&parms.Elements.GetInteger("/ColorTransform")!=1))throw new LayoutException("Non-default JPEG colour transform retained unchanged.");}else{int predictor=parms.Elements.ContainsKey("/Predictor")?parms.Elements.GetInteger("/Predictor"):1;if((predictor!=1&&predictor is<10 or>15)||parms.Elements.Keys.Any(k=>k is not "/Predictor"and not "/Colors"and not "/BitsPerComponent"and not "/Columns")||(parms.Elements.ContainsKey("/Colors")&&parms.Elements.GetInteger("/Colors")!=channels)||(parms.Elements.ContainsKey("/BitsPerComponent")&&parms.Elements.GetInteger("/BitsPerComponent")!=8)||(parms.Elements.ContainsKey("/Columns")&&parms.Elements.GetInteger("/Columns")!=width))throw new LayoutException("Unsupported predictor metadata retained unchanged.");}}
  return (width,height,channels,filter);}
 /// <summary>
 /// The estimate starts from the whole file size and subtracts each eligible image's projected
 /// saving.
 /// </summary>
 static CompressionAnalysis Analyse(PdfJob job,List<(PdfDictionary Image,int Page)> images,CompressionOptions o){var assets=new List<CompressionAsset>();long after=job.ByteLength;long pixels=0;
  // At 50% scale, a 1,000,000-byte stream is projected to keep 250,000 bytes, so after drops by
  // 750,000. The pixel total is added before the 64-million check and never reduced, so once it is
  // exceeded every later eligible image is also marked unsupported.
  foreach(var (d,page) in images){try{var i=InspectImage(d);pixels+=(long)i.Width*i.Height;if(pixels>64_000_000)throw new LayoutException("Eligible decoded pixels exceed 64 million for this operation.");long old=d.Stream!.Value.Length;assets.Add(new(assets.Count+1,page,i.Width,i.Height,old,true,"Eligible; JPEG recompression can blur detail, including text embedded in scans."));after-=old-(long)(old*Math.Pow(o.ScalePercent/100.0,2));}
    catch(LayoutException e){assets.Add(new(assets.Count+1,page,d.Elements.GetInteger("/Width"),d.Elements.GetInteger("/Height"),d.Stream?.Value.Length??0,false,e.Message));}}
  // The estimate is floored at 128 bytes. Asset numbers follow list order, one asset per image.
  return new CompressionAnalysis(job.Sha256,job.ByteLength,assets.ToArray(),Math.Max(128,after),"Planning estimate scales existing eligible stream bytes by pixel-area ratio; it does not predict JPEG entropy or PDF overhead. Prepare measures the real result. Smaller size is not guaranteed. Unique resources may be reused or unused; inline images are not changed.");}
 /// <summary>
 /// Works on an in-memory copy of the snapshot bytes and never saves, so analysis changes nothing.
 /// </summary>
 public static CompressionAnalysis Analyse(PdfJob job,CompressionOptions options,CancellationToken token=default){Validate(options);using var ms=new MemoryStream(job.SourceBytes());using var pdf=PdfReader.Open(ms,PdfDocumentOpenMode.Modify);CheckDocument(job,pdf);return Analyse(job,Images(pdf,token),options);}
 /// <summary>
 /// Builds the input for the JPEG callback. DCT streams pass through as a copy, while Flate or raw
 /// samples are decoded and re-wrapped as PNG. PNG-predicted rows carry a leading filter byte, so a
 /// 100-pixel RGB image has 300-byte rows stored as 301 bytes each. Checked arithmetic raises
 /// OverflowException instead of wrapping.
 /// </summary>
 static byte[] EncodedImage(PdfDictionary d,(int Width,int Height,int Channels,string Filter)info){if(info.Filter=="/DCTDecode")return (byte[])d.Stream!.Value.Clone();var parms=Dict(d.Elements["/DecodeParms"]);if(Resolve(d.Elements["/DecodeParms"]) is PdfArray pa&&pa.Elements.Count==1)parms=Dict(pa.Elements[0]);int predictor=parms?.Elements.ContainsKey("/Predictor")==true?parms.Elements.GetInteger("/Predictor"):1;int rowBytes=checked(info.Width*info.Channels),src=checked((rowBytes+(predictor==1?0:1))*info.Height),bpp=info.Channels;byte[] source=new byte[src];
  // Raw streams must hold exactly width × height × channels bytes.
  if(info.Filter==""){if(d.Stream!.Value.Length!=src)throw new LayoutException("Raw image byte count is inconsistent; no compressed copy was accepted.");d.Stream.Value.CopyTo(source,0);}
  else using(var ms=new MemoryStream(d.Stream!.Value)){using var z=new System.IO.Compression.ZLibStream(ms,System.IO.Compression.CompressionMode.Decompress);z.ReadExactly(source);if(z.ReadByte()!=-1)throw new LayoutException("Image contains surplus decompressed pixels.");}
  // Undoes PNG row filters 0–4 using already rebuilt bytes, treating neighbours outside the image
  // as 0. The average filter uses integer division, and the sum wraps modulo 256. For predictors
  // 10–15 the per-row byte chooses the filter.
  byte[] raw=new byte[checked(rowBytes*info.Height)];if(predictor==1)source.CopyTo(raw,0);else for(int y=0;y<info.Height;y++){int start=y*(rowBytes+1),filter=source[start];if(filter>4)throw new LayoutException("Invalid image PNG predictor.");for(int x=0;x<rowBytes;x++){int left=x<bpp?0:raw[y*rowBytes+x-bpp],up=y>0?raw[(y-1)*rowBytes+x]:0,upLeft=y>0&&x>=bpp?raw[(y-1)*rowBytes+x-bpp]:0;int prediction=filter switch{0=>0,1=>left,2=>up,3=>(left+up)/2,4=>Paeth(left,up,upLeft),_=>0};raw[y*rowBytes+x]=unchecked((byte)(source[start+1+x]+prediction));}}
  return ImageWorkshop.EncodePng(info.Width,info.Height,info.Channels,raw);}
 /// <summary>
 /// Picks whichever neighbour is closest to a+b−c, preferring a and then b on ties. With a=10, b=20
 /// and c=15, p is 15 and pc is 0, so c is chosen.
 /// </summary>
 static int Paeth(int a,int b,int c){int p=a+b-c,pa=Math.Abs(p-a),pb=Math.Abs(p-b),pc=Math.Abs(p-c);return pa<=pb&&pa<=pc?a:pb<=pc?b:c;}
 /// <summary>
 /// The callback receives the source image bytes, the original width and height, the target width
 /// and height, and the quality, and must return JPEG bytes.
 /// </summary>
 public static async Task<CompressionResult> PrepareAsync(PdfJob source,CompressionOptions options,Func<byte[],int,int,int,int,int,Task<byte[]>> jpeg,CancellationToken token=default,IProgress<int>? progress=null){Validate(options);using var ms=new MemoryStream(source.SourceBytes());
  // The document is parsed and analysed afresh, so the indexes in analysis.Assets line up with
  // images.
  PdfDocument pdf; using(pdf=PdfReader.Open(ms,PdfDocumentOpenMode.Modify)){CheckDocument(source,pdf);var images=Images(pdf,token);var analysis=Analyse(source,images,options);
   // Target size truncates but never drops below 1: at 33%, a 1,001 × 3 image becomes 330 × 1. Any
   // output without the 0xFF 0xD8 start or with the wrong dimensions aborts the whole preparation.
   // Streams are replaced only when the JPEG is shorter. Progress reaches 90 across the image
   // loop.
   int changed=0;for(int i=0;i<images.Count;i++){token.ThrowIfCancellationRequested();if(analysis.Assets[i].Supported){var d=images[i].Image;var info=InspectImage(d);int width=Math.Max(1,info.Width*options.ScalePercent/100),height=Math.Max(1,info.Height*options.ScalePercent/100);var encoded=await jpeg(EncodedImage(d,info),info.Width,info.Height,width,height,options.JpegQuality);token.ThrowIfCancellationRequested();var check=ImageWorkshop.Inspect(new("compressed.jpg","",encoded),i+1);if(check.Width!=width||check.Height!=height||encoded[0]!=0xFF||encoded[1]!=0xD8)throw new LayoutException("Image codec returned an unexpected format or dimensions; result discarded.");if(encoded.Length<d.Stream!.Value.Length){d.Stream.Value=encoded;d.Elements.SetInteger("/Width",width);d.Elements.SetInteger("/Height",height);d.Elements.SetInteger("/BitsPerComponent",8);d.Elements.SetName("/ColorSpace","/DeviceRGB");d.Elements.SetName("/Filter","/DCTDecode");d.Elements.Remove("/DecodeParms");changed++;}}progress?.Report((i+1)*90/Math.Max(1,images.Count));}
   // The original is returned when nothing changed, or when the output is not smaller and
   // KeepLarger is off. The prepared size is still reported in both cases. Progress reports 100
   // only on success.
   token.ThrowIfCancellationRequested();var memory=new MemoryStream();try{pdf.Save(memory,false);if(memory.Length>MaximumBytes)throw new LayoutException("Prepared result exceeds the 64 MiB review bound; no output was published.");var prepared=PdfJob.FromBytes(memory.ToArray(),"Compressed-review.pdf");bool original=changed==0||(!options.KeepLarger&&prepared.ByteLength>=source.ByteLength);token.ThrowIfCancellationRequested();progress?.Report(100);return new CompressionResult(original?source:prepared,analysis,options,prepared.ByteLength,changed,original,original?"Original retained because no eligible stream became smaller or the whole result was not smaller. No source change.":"Prepared lossy image copy. Page geometry, text and vector content retained through PDF modification; review every page and the before/after size. Unsupported resources remain unchanged. No print, archival or colour certification.");}finally{memory.Dispose();}}
  }
 // Project JSON embeds the source snapshot and its checksum.
 public sealed record Project(int Version,CompressionOptions Options,byte[] Source,string SourceSha256);
 /// <summary>
 /// The source bytes travel inside the JSON with their checksum, written through AtomicWrite.
 /// </summary>
 public static void SaveProject(string path,PdfJob source,CompressionOptions options){Validate(options);if(source.ByteLength>MaximumBytes)throw new LayoutException("Source exceeds 64 MiB.");DesktopInterchange.Tabular.AtomicWrite(path,s=>System.Text.Json.JsonSerializer.Serialize(s,new Project(1,options,source.SourceBytes(),source.Sha256)));}
 /// <summary>
 /// System.Text.Json stores byte arrays as base64, which grows data by 4/3, so a 64 MiB source
 /// becomes about 85.3 MiB and fits under the 90 MiB file cap. The checksum recomputed by FromBytes
 /// must match the stored one.
 /// </summary>
 public static (PdfJob Job,CompressionOptions Options) OpenProject(string path){if(new FileInfo(path).Length>90L*1024*1024)throw new LayoutException("Compression project exceeds 90 MiB.");var p=System.Text.Json.JsonSerializer.Deserialize<Project>(File.ReadAllBytes(path))??throw new LayoutException("Missing compression project.");if(p.Version!=1||p.Source==null||p.Source.Length>MaximumBytes)throw new LayoutException("Unsupported or oversized compression project.");Validate(p.Options);var source=PdfJob.FromBytes(p.Source,"Compression-source.pdf");if(source.Sha256!=p.SourceSha256)throw new LayoutException("Compression source checksum does not match.");return (source,p.Options);}
 /// <summary>
 /// The tool entitlement is checked before anything is compared or written.
 /// </summary>
 public static void SavePdf(string path,CompressionResult result,string currentHash,CancellationToken token=default){Licensing.RequireTool("image-compression");
  // The analysed hash must equal the caller's current hash, and an existing path is refused. A
  // random suffix keeps partial names from colliding.
  if(result.Analysis.SourceSha256!=currentHash)throw new LayoutException("Source changed; prepare and review again.");if(File.Exists(path))throw new LayoutException("Choose a new output filename; existing files are preserved.");string partial=path+"."+Guid.NewGuid().ToString("N")+".partial";
  // CreateNew fails if the partial name already exists. Flush(true) pushes the bytes to disk
  // before the move. The move without overwrite fails if the target appeared in the meantime. The
  // finally block removes a leftover partial after failure or cancellation.
  try{token.ThrowIfCancellationRequested();using(var output=new FileStream(partial,FileMode.CreateNew,FileAccess.Write)){output.Write(result.Document.SourceBytes());output.Flush(true);}token.ThrowIfCancellationRequested();File.Move(partial,path,false);}finally{if(File.Exists(partial))File.Delete(partial);}}
}
