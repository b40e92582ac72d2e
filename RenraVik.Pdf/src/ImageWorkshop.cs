/*
 * Checks PNG/JPEG assets against size and pixel limits, then draws them into a PDF either one
 * image per page, with the page sized from the DPI, or in a fixed grid with wrapped captions.
 * Validate runs Inspect on every asset, and Prepare, SaveProject and OpenProject all call Validate
 * first, so every entry point applies the same limits. Extract walks each page's XObject
 * resources, rebuilds supported image streams as PNG or JPEG assets through DecodeImage and
 * EncodePng, and re-checks them with Inspect. SaveExtracted writes those assets and a manifest
 * into a temporary folder and moves it to its final name only at the end.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using RenraVik.Core;
using RenraVik.Pdf;
namespace RenraVik.Pdf;

/// <summary>Image/PDF workshop: bounded decode, extraction and deterministic layout.</summary>
public static class ImageWorkshop
{
    /// <summary>
    /// Shared cap: Validate rejects projects with more assets than this, and Extract stops once
    /// this many images have been collected.
    /// </summary>
    public const int MaximumImages = 200;
    public sealed record Asset(string Name, string Caption, byte[] Bytes);
    /// <summary>
    /// Lengths are in millimetres and Dpi is pixels per inch. Mode must be "Pages" or "Contact";
    /// Columns, Rows and Captions are used only in Contact mode.
    /// </summary>
    public sealed record Options(string Mode = "Pages", double Dpi = 150, int Columns = 3, int Rows = 4,
        double PageWidth = 210, double PageHeight = 297, double Margin = 10, double Gap = 4, bool Captions = true);
    /// <summary>
    /// Only Version 1 passes Validate.
    /// </summary>
    public sealed record Project(int Version, Options Options, Asset[] Assets);
    public sealed record ImageInfo(int Number, string Name, int Width, int Height, string Sha256);
    public sealed record Extraction(Asset[] Assets, string[] Unsupported, string SourceSha256);
    /// <summary>
    /// Page is 1-based. X, Y, Width and Height are millimetres and give the drawn image rectangle
    /// inside its cell after fitting, not the whole cell.
    /// </summary>
    public sealed record LayoutCell(int Page, int Image, double X, double Y, double Width, double Height, string Caption);
    public sealed record Prepared(PdfJob Document, ImageInfo[] Images, LayoutCell[] Cells, Options Options);
    /// <summary>
    /// Upper-case hex SHA-256. It fingerprints assets in ImageInfo and is compared against
    /// Extraction.SourceSha256.
    /// </summary>
    public static string Hash(byte[] value) => Convert.ToHexString(SHA256.HashData(value));

    /// <summary>
    /// Checks the asset twice: first the dimensions read from the encoded header, before any
    /// decoding, then the pixel size PDFsharp reports after loading. Either check failing throws
    /// LayoutException.
    /// </summary>
    public static ImageInfo Inspect(Asset asset, int number)
    {
        if (asset is null || string.IsNullOrWhiteSpace(asset.Name) || asset.Name.Length > 180 ||
            asset.Caption is null || asset.Caption.Length > 240 || asset.Bytes is null ||
            asset.Bytes.Length is < 8 or > 33554432)
            throw new LayoutException("Use named PNG/JPEG images up to32MiB with captions of at most240 characters.");
        // Array length and index reads below are safe because the length check above guarantees at
        // least 8 bytes.
        bool png = asset.Bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        // A two-byte start-of-image test only. The marker walk in EncodedDimensions does the
        // stricter checking.
        bool jpeg = asset.Bytes[0] == 255 && asset.Bytes[1] == 216;
        if (!png && !jpeg) throw new LayoutException("Use PNG or JPEG encoded image data. Convert other formats through the reviewed import first.");
        // These header dimensions are checked before XImage.FromStream, so an image that claims
        // huge dimensions is rejected without being decoded.
        var encoded = EncodedDimensions(asset.Bytes, png);
        // Widened to long so the area test cannot overflow; e.g. 16000×16000 = 256,000,000 exceeds
        // the 40,000,000 limit even though each axis passes.
        if (encoded.Width < 1 || encoded.Height<1 || encoded.Width>16000 || encoded.Height>16000 || (long)encoded.Width * encoded.Height>40_000_000)
            throw new LayoutException("Encoded image dimensions exceed16000 pixels per axis or40million pixels.");
        using var input = new MemoryStream(asset.Bytes);
        using var image = XImage.FromStream(input);
        if (image.PixelWidth < 1 || image.PixelHeight < 1 || image.PixelWidth > 16000 || image.PixelHeight > 16000 ||
            (long)image.PixelWidth * image.PixelHeight > 40_000_000)
            throw new LayoutException("An image exceeds16000 pixels per axis or40million pixels.");
        return new(number, asset.Name, image.PixelWidth, image.PixelHeight, Hash(asset.Bytes));
    }

    /// <summary>
    /// Returns width and height read from the encoded header, without decoding pixels. For PNG the
    /// values sit at fixed offsets after the IHDR tag. For JPEG the code walks segments until it
    /// finds a frame segment.
    /// </summary>
    internal static (int Width, int Height) EncodedDimensions(byte[] data, bool png)
    {
        if (png)
        {
            // Needs at least 33 bytes so the fixed IHDR offsets can be read.
            if (data.Length < 33 || Encoding.ASCII.GetString(data, 12, 4) != "IHDR") throw new LayoutException("Invalid PNG header.");
            uint width = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(16,4));
            uint height = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(20,4));
            if (width>int.MaxValue || height>int.MaxValue) throw new LayoutException("PNG dimensions are too large.");
            return ((int)width, (int)height);
        }
        // JPEG walk starts after the two start bytes. Each segment must begin with a 255 byte,
        // optionally followed by padding bytes of 255.
        int index = 2;
        while (index < data.Length)
        {
            if (data[index++] != 255) throw new LayoutException("Invalid JPEG marker.");
            while (index < data.Length && data[index]==255) index++;
            if (index >= data.Length) break;
            int marker = data[index++];
            // These marker values end the walk without dimensions, which leads to the exception at
            // the end.
            if (marker is 217 or 218) break;
            // These markers carry no length field, so the walk moves straight to the next marker.
            if (marker is >= 208 and <= 215 or 1) continue;
            if (index + 2 > data.Length) break;
            // Big-endian segment length, which counts its own two bytes. A length below 2 or one
            // that runs past the buffer stops the walk.
            int length = (data[index] << 8) | data[index + 1];
            if (length < 2 || index + length > data.Length) break;
            if (marker is 192 or 193 or 194)
            {
                if (length < 8) break;
                // The segment stores height before width, so the bytes at +5/+6 become Width and
                // those at +3/+4 become Height.
                return ((data[index + 5] << 8) | data[index + 6], (data[index + 3] << 8) | data[index + 4]);
            }
            index += length;
        }
        // Reached on a truncated stream, on a marker that ends the walk, or when no frame segment
        // appears.
        throw new LayoutException("Unsupported or truncated JPEG dimensions.");
    }

    /// <summary>
    /// Returns one ImageInfo per asset, in input order and numbered from 1. Checks run from cheap
    /// to costly: project and options ranges, then the total byte size, then per-image Inspect,
    /// then the total pixel count.
    /// </summary>
    public static ImageInfo[] Validate(Project project)
    {
        if (project is null || project.Version != 1 || project.Assets is null || project.Assets.Length is < 1 or > MaximumImages || project.Options is null)
            throw new LayoutException("Use a version1 image project containing1–200 images.");
        var options = project.Options;
        if (options.Mode is not ("Pages" or "Contact") || !double.IsFinite(options.Dpi) || options.Dpi is < 36 or > 1200 ||
            options.Columns is < 1 or > 8 || options.Rows is < 1 or > 10 || !double.IsFinite(options.PageWidth) || !double.IsFinite(options.PageHeight) ||
            options.PageWidth is < 50 or > 1000 || options.PageHeight is < 50 or > 1000 ||
            !double.IsFinite(options.Margin) || options.Margin is < 0 or > 100 || !double.IsFinite(options.Gap) || options.Gap is < 0 or > 50)
            throw new LayoutException("Choose Pages or Contact,36–1200dpi and valid page/layout dimensions.");
        // Null assets are rejected here before the byte total is summed, so the sum never
        // dereferences a missing array.
        if (project.Assets.Any(a => a is null || a.Bytes is null) || project.Assets.Sum(a => (long)a.Bytes.Length) > 134_217_728)
            throw new LayoutException("The image set exceeds128MiB or contains a missing image.");
        var inspected = project.Assets.Select((a,i) => Inspect(a,i+1)).ToArray();
        // Totals across the whole set, so 200 images that each pass Inspect can still be rejected;
        // e.g. five 40-million-pixel images give 200,000,000.
        if (inspected.Sum(i => (long)i.Width * i.Height) > 160_000_000) throw new LayoutException("The image set exceeds160million decoded pixels. Use a smaller batch.");
        return inspected;
    }

    /// <summary>
    /// Validates the project, draws every asset into a new PdfDocument, and saves it to memory,
    /// returning the PDF bytes with the image info and the cell geometry. A cancellation throws
    /// OperationCanceledException between images and before saving.
    /// </summary>
    public static Prepared Prepare(Project project, CancellationToken token = default, IProgress<int>? progress = null)
    {
        var inspected = Validate(project); var options = project.Options;
        DocumentTools.EnsureFont();
        using var output = new PdfDocument { Info={Title=options.Mode=="Contact"?"Reviewed photo contact sheet":"Reviewed image pages",Subject="Original pixel grids retained; image colour/alpha follows PDFsharp decoding. Not archival colour certification."}};
        // Only one XGraphics is open at a time. It is disposed before a new page is started and
        // again in finally, so an exception or cancellation mid-loop does not leave it open.
        var cells = new List<LayoutCell>(); XGraphics? graphics=null;
        try
        {
            for (int index=0; index<project.Assets.Length; index++)
            {
                token.ThrowIfCancellationRequested();
                // Captions are drawn only in Contact mode with Captions on; in Pages mode the
                // caption slot stays empty.
                int perPage=options.Columns*options.Rows; bool contact=options.Mode=="Contact" && options.Captions;
                double cellX, cellY, cellWidth, cellHeight;
                // Pages mode sizes each page to the image at the chosen DPI, e.g. 300 px at 150
                // dpi gives 300/150×25.4 = 50.8 mm.
                if (options.Mode=="Pages") { graphics?.Dispose(); var page=output.AddPage(); cellWidth=inspected[index].Width/options.Dpi*25.4; cellHeight=inspected[index].Height/options.Dpi*25.4;
                    // Each page dimension must land between 20 and 2000 mm. A failure here aborts
                    // the whole document, not just this image.
                    if (cellWidth is<20 or>2000 || cellHeight<20 || cellHeight>2000) throw new LayoutException("The selected DPI produces a page outside20–2000mm. Adjust DPI or resize a copy.");
                    page.Width=XUnit.FromMillimeter(cellWidth); page.Height=XUnit.FromMillimeter(cellHeight); graphics=XGraphics.FromPdfPage(page); cellX=cellY=0; }
                else
                {
                    // A new grid page starts at every multiple of Columns×Rows; e.g. with 3×4,
                    // images at indexes 0, 12 and 24 open pages.
                    if (index%perPage==0) { graphics?.Dispose(); var page=output.AddPage(); page.Width=XUnit.FromMillimeter(options.PageWidth); page.Height=XUnit.FromMillimeter(options.PageHeight); graphics=XGraphics.FromPdfPage(page); }
                    // Cell size is whatever remains after margins and gaps, split evenly; for A4
                    // 210 mm, margin 10, gap 4 and 3 columns: (210−20−8)/3 ≈ 60.67 mm.
                    cellWidth=(options.PageWidth-2*options.Margin-(options.Columns-1)*options.Gap)/options.Columns;
                    cellHeight=(options.PageHeight-2*options.Margin-(options.Rows-1)*options.Gap)/options.Rows;
                    // Captioned cells need 24 mm of height so the 10 mm caption band still leaves
                    // room for the image.
                    if (cellWidth<15 || cellHeight<(contact?24:15)) throw new LayoutException("Cells are too small. Reduce rows/columns, margins or gaps.");
                    // Column comes from index % Columns and row from the position within the page;
                    // with 3 columns, index 13 (page 2) lands in column 1, row 0.
                    cellX=options.Margin+(index%options.Columns)*(cellWidth+options.Gap); cellY=options.Margin+((index%perPage)/options.Columns)*(cellHeight+options.Gap);
                }
                using var input=new MemoryStream(project.Assets[index].Bytes); using var image=XImage.FromStream(input);
                // Space for up to two 10-unit caption lines is taken from the bottom of the cell
                // before the image is fitted.
                double captionSpace=contact?10:0, contentHeight=cellHeight-captionSpace;
                // The smaller ratio keeps the aspect ratio, fitting the longer side; e.g. a
                // 180×260 image in a 60.67×56.25 area scales by 56.25/260.
                double scale=Math.Min(cellWidth/inspected[index].Width,contentHeight/inspected[index].Height);
                double drawWidth=inspected[index].Width*scale, drawHeight=inspected[index].Height*scale;
                // Centres the fitted image horizontally in the cell and vertically in the area
                // above the caption.
                double drawX=cellX+(cellWidth-drawWidth)/2, drawY=cellY+(contentHeight-drawHeight)/2;
                graphics.DrawImage(image,Units.Pt(drawX),Units.Pt(drawY),Units.Pt(drawWidth),Units.Pt(drawHeight));
                string caption=contact?project.Assets[index].Caption:"";
                if (contact)
                {
                    var font=new XFont("RenraVik Sans",8); var lines=Wrap(caption,graphics,font,Units.Pt(cellWidth));
                    // Captions that wrap beyond two lines abort the layout instead of being
                    // truncated.
                    if (lines.Count>2) throw new LayoutException($"Caption{index+1} needs more than two lines. Shorten it or widen the cell; text was not silently cut.");
                    for(int line=0;line<lines.Count;line++) graphics.DrawString(lines[line],font,XBrushes.Black,new XRect(Units.Pt(cellX),Units.Pt(cellY+cellHeight-9)+line*10,Units.Pt(cellWidth),10),XStringFormats.TopLeft);
                }
                // Page is taken from PageCount, i.e. the page just drawn. Progress is an integer
                // percentage; e.g. image 3 of 24 reports 12.
                cells.Add(new(output.PageCount,index+1,drawX,drawY,drawWidth,drawHeight,caption)); progress?.Report((index+1)*100/project.Assets.Length);
            }
        }
        finally { graphics?.Dispose(); }
        // A cancellation after the last image still stops before saving.
        token.ThrowIfCancellationRequested(); using var bytes=new MemoryStream(); output.Save(bytes,false);
        return new(PdfJob.FromBytes(bytes.ToArray(),"image-workshop.pdf"),inspected,cells.ToArray(),options);
    }

    /// <summary>
    /// Greedy character-by-character wrap. Line breaks become spaces, and a character is moved to a
    /// new line once the current line plus that character measures wider than the limit. A single
    /// over-wide character still gets its own line.
    /// </summary>
    private static List<string> Wrap(string text, XGraphics graphics, XFont font, double width)
    {
        var lines=new List<string>();string current="";
        foreach(char character in text.Replace('\r',' ').Replace('\n',' ')){string test=current+character;if(graphics.MeasureString(test,font).Width>width && current.Length>0){lines.Add(current);current=character.ToString();}else current=test;}
        if(current.Length>0) lines.Add(current); return lines;
    }

    /// <summary>
    /// Validation and the filename check both run before anything is written, so an invalid project
    /// never replaces an existing file.
    /// </summary>
    public static void SaveProject(string path, Project project) { Validate(project); if(!path.EndsWith(".imagework.json",StringComparison.OrdinalIgnoreCase)) throw new LayoutException("Use an .imagework.json project filename."); Atomic(path,JsonSerializer.SerializeToUtf8Bytes(project)); }
    public static Project OpenProject(string path)
    {
        // The file size is checked before reading the file into memory. The deserialized project
        // is then fully validated, so a hand-edited file gets the same limits as a new one.
        if(new FileInfo(path).Length>188_743_680) throw new LayoutException("Image project exceeds180MiB.");
        var project=JsonSerializer.Deserialize<Project>(File.ReadAllBytes(path)) ?? throw new LayoutException("Empty image project."); Validate(project); return project;
    }
    /// <summary>
    /// Writes to a uniquely named temporary file with CreateNew and flushes it to disk, copies any
    /// existing target to .bak, then moves the temporary file over the target.
    /// </summary>
    private static void Atomic(string path, byte[] bytes)
    {
        string temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        // If the write or move fails, finally removes the leftover temporary file; after a
        // successful move it no longer exists.
        try { using(var output=new FileStream(temporary,FileMode.CreateNew)){output.Write(bytes);output.Flush(true);} if(File.Exists(path)) File.Copy(path,path+".bak",true); File.Move(temporary,path,true); }
        finally { if(File.Exists(temporary)) File.Delete(temporary); }
    }
    public static void SavePdf(Prepared prepared, string path) { Licensing.RequireTool("extract"); prepared.Document.SaveNew(path,prepared.Document.SourceBytes(),false); }

    /// <summary>Deterministic generated examples.</summary>
    public static Asset[] Examples(int example)
    {
        // Example sets 1, 2 and 3 hold 24, 18 and 30 images. Every third image is 320×180
        // landscape and the rest are 180×260 portrait, filled with gradients from the image and
        // set numbers, so the output is the same every run.
        if (example<1 || example>3) throw new ArgumentOutOfRangeException(nameof(example));
        return Enumerable.Range(1,example==1?24:example==2?18:30).Select(n=>{int width=n%3==0?320:180,height=n%3==0?180:260;var pixels=new byte[width*height*3];for(int y=0;y<height;y++)for(int x=0;x<width;x++){int o=(y*width+x)*3;pixels[o]=(byte)((x+n*17+example*31)%256);pixels[o+1]=(byte)((y+n*9)%256);pixels[o+2]=(byte)((n*23+example*40)%256);}string caption=$"Set{example} / photo{n:00} / {(width>height?"landscape":"portrait")}";return new Asset($"example-{example}-{n:000}.png",caption,EncodePng(width,height,3,pixels));}).ToArray();
    }
    /// <summary>
    /// Writes 8-bit greyscale (1 channel) or RGB (3 channels) PNG from row-major pixels without
    /// alpha. The checked multiply rejects buffer sizes that overflow int.
    /// </summary>
    public static byte[] EncodePng(int width, int height, int channels, byte[] pixels)
    {
        if(width<1||height<1||channels is not(1 or 3)||pixels.Length!=checked(width*height*channels)) throw new LayoutException("Invalid image pixel buffer.");
        using var output=new MemoryStream(); output.Write([137,80,78,71,13,10,26,10]);
        // IHDR holds width, height, bit depth 8 and colour type 2 for RGB or 0 for greyscale. The
        // remaining bytes stay zero.
        var header=new byte[13]; Big(header,0,(uint)width);Big(header,4,(uint)height);header[8]=8;header[9]=(byte)(channels==3?2:0);Chunk(output,"IHDR",header);
        // Each row is prefixed with filter type 0 (none) and the rows are zlib-compressed into one
        // IDAT. leaveOpen keeps raw readable after the zlib stream is disposed and flushed.
        using var raw=new MemoryStream(); using(var zlib=new ZLibStream(raw,CompressionLevel.Optimal,true)) { int row=width*channels; for(int y=0;y<height;y++){zlib.WriteByte(0);zlib.Write(pixels,y*row,row);} }
        Chunk(output,"IDAT",raw.ToArray()); Chunk(output,"IEND",[]); return output.ToArray();
    }
    private static void Big(byte[]data,int at,uint n){data[at]=(byte)(n>>24);data[at+1]=(byte)(n>>16);data[at+2]=(byte)(n>>8);data[at+3]=(byte)n;}
    /// <summary>
    /// Writes one PNG chunk: length, name, data, then a bitwise CRC-32 over the name and data. The
    /// length buffer is reused for the CRC.
    /// </summary>
    private static void Chunk(Stream output,string name,byte[]data)
    {
        var nameBytes=Encoding.ASCII.GetBytes(name); var length=new byte[4]; Big(length,0,(uint)data.Length); output.Write(length);output.Write(nameBytes);output.Write(data);uint crc=uint.MaxValue;
        foreach(byte b in nameBytes.Concat(data)){crc^=b;for(int i=0;i<8;i++)crc=(crc&1)!=0?0xedb88320^(crc>>1):crc>>1;} Big(length,0,crc^uint.MaxValue);output.Write(length);
    }

    /// <summary>
    /// Follows an indirect reference to its object so dictionary and name checks see the actual
    /// value.
    /// </summary>
    private static PdfItem Resolve(PdfItem item) => item is PdfReference reference ? reference.Value : item;
    private static PdfDictionary? Dictionary(PdfItem item) => Resolve(item) as PdfDictionary;
    /// <summary>
    /// Collects each unique image XObject reachable from page resources, including inside nested
    /// Form XObjects. Images that fail checks go into the unsupported list with page and resource
    /// name. Hitting a total limit aborts the whole extraction instead.
    /// </summary>
    public static Extraction Extract(PdfJob source, CancellationToken token=default, IProgress<int>? progress=null)
    {
        using var input=new MemoryStream(source.SourceBytes()); using var document=PdfReader.Open(input,PdfDocumentOpenMode.Import);
        // seen compares by reference, so an image shared by several pages is taken once under its
        // first page. It also stops a Form that refers back to itself from being walked again.
        var assets=new List<Asset>();var skipped=new List<string>();var seen=new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);long totalBytes=0,totalPixels=0;
        try
        {
            for(int pageIndex=0;pageIndex<document.PageCount;pageIndex++) { WalkResources(document.Pages[pageIndex].Resources,pageIndex+1,0); progress?.Report((pageIndex+1)*100/document.PageCount); }
        }
        catch(ExtractionLimitException) { throw new LayoutException("Extraction exceeds200 images,128MiB encoded or160million pixels. Select fewer source pages first."); }
        // Unsupported carries one message per skipped image, in walk order.
        return new(assets.ToArray(),skipped.ToArray(),source.Sha256);

        void WalkResources(PdfDictionary? resources,int page,int depth)
        {
            token.ThrowIfCancellationRequested();
            // Thrown outside the per-image try, so excessive nesting aborts the extraction rather
            // than being listed as skipped.
            if(depth>20) throw new LayoutException("Nested PDF resources exceed20 levels. Use a simpler source copy.");
            if(Dictionary(resources?.Elements["/XObject"]) is not {} xObjects) return;
            foreach(string name in xObjects.Elements.Keys)
            {
                token.ThrowIfCancellationRequested();if(Dictionary(xObjects.Elements[name]) is not {} xObject||!seen.Add(xObject))continue;
                string subtype=xObject.Elements.GetName("/Subtype");
                // A Form without its own Resources is walked with the enclosing resources.
                if(subtype=="/Form"){WalkResources(Dictionary(xObject.Elements["/Resources"])??resources,page,depth+1);continue;}
                if(subtype!="/Image")continue;
                try
                {
                    // Totals are added before the limit check, so the image that crosses a limit
                    // triggers the abort and is not added.
                    var decoded=DecodeImage(xObject); totalBytes+=decoded.Data.Length; totalPixels+=(long)decoded.Width*decoded.Height;
                    // ExtractionLimitException is not a LayoutException, so it escapes the
                    // per-image catch and reaches the outer handler.
                    if(totalBytes>134_217_728||totalPixels>160_000_000||assets.Count>=MaximumImages) throw new ExtractionLimitException();
                    var asset=new Asset($"page-{page:0000}-image-{assets.Count+1:000}{decoded.Extension}",$"Page{page} · {decoded.Width}×{decoded.Height}px",decoded.Data);
                    // Re-reads the rebuilt bytes through Inspect. A mismatch with the PDF's Width
                    // and Height is reported as a skipped image.
                    var info=Inspect(asset,assets.Count+1);if(info.Width!=decoded.Width||info.Height!=decoded.Height)throw new LayoutException("Encoded image dimensions disagree with its PDF dictionary.");
                    assets.Add(asset);
                }
                catch(LayoutException exception){skipped.Add($"Page{page}, resource{name}: {exception.Message}");}
            }
        }
    }

    /// <summary>
    /// Accepts only 8-bit DeviceRGB or DeviceGray images without masks or Decode arrays. JPEG
    /// streams are returned unchanged; raw or Flate data is un-predicted and re-encoded as PNG.
    /// </summary>
    private static (byte[] Data,int Width,int Height,string Extension) DecodeImage(PdfDictionary image)
    {
        int width=image.Elements.GetInteger("/Width"),height=image.Elements.GetInteger("/Height");
        if(width<1||height<1||width>16000||height>16000||(long)width*height>40_000_000)throw new LayoutException("Image dimensions exceed supported bounds.");
        string[] unsupportedDictionaries=["/SMask","/Mask","/ImageMask","/Decode","/Alternates","/SMaskInData"];
        foreach(string key in unsupportedDictionaries) if(image.Elements.ContainsKey(key)) throw new LayoutException("Masks, custom Decode and alternate images need a dedicated decoder; not extracted.");
        // Anything other than a plain name, such as an array colour space, yields channels 0 and
        // is rejected below.
        string colorspace=(Resolve(image.Elements["/ColorSpace"]) as PdfName)?.Value??"";int channels=colorspace=="/DeviceRGB" ? 3 : colorspace=="/DeviceGray"?1:0;
        if(channels==0 || image.Elements.GetInteger("/BitsPerComponent")!=8)throw new LayoutException("Only8-bit DeviceRGB/DeviceGray images are supported; indexed/ICC/CMYK images are not guessed.");
        // A one-element filter array is treated like a single filter. Longer arrays or non-name
        // values become "unsupported" and fail a later check.
        var filterItem=Resolve(image.Elements["/Filter"]);if(filterItem is PdfArray filters && filters.Elements.Count==1)filterItem=Resolve(filters.Elements[0]);string filter=filterItem is PdfName filterName ? filterName.Value : filterItem is null ? "" : "unsupported";
        byte[]? encoded=image.Stream?.Value;if(encoded is null)throw new LayoutException("Missing image stream.");if(encoded.Length>33_554_432)throw new LayoutException("Encoded image exceeds32MiB.");
        // Decode parameters follow the same single-element-array rule as the filter.
        var decoded=Dictionary(image.Elements["/DecodeParms"]);if(Resolve(image.Elements["/DecodeParms"]) is PdfArray parms && parms.Elements.Count==1)decoded=Dictionary(parms.Elements[0]);
        // JPEG data passes through only with no parameters, or with ColorTransform equal to 1.
        if(filter=="/DCTDecode"){if(decoded is not null && decoded.Elements.Keys.Any(k=>k!="/ColorTransform"))throw new LayoutException("Unsupported JPEG decode parameters.");if(decoded?.Elements.ContainsKey("/ColorTransform")==true && decoded.Elements.GetInteger("/ColorTransform")!=1)throw new LayoutException("Non-default JPEG colour transform is unsupported.");return(encoded.ToArray(),width,height,".jpg");}
        if(filter is not("" or "/FlateDecode"))throw new LayoutException("Only raw, Flate and baseline JPEG streams are supported.");
        // Predictor defaults to 1. Any Colors, BitsPerComponent or Columns entry must match the
        // image itself, so the row layout computed below is exact.
        int predictor=decoded?.Elements.ContainsKey("/Predictor")==true ? decoded.Elements.GetInteger("/Predictor") : 1;if(decoded is not null && decoded.Elements.Keys.Any(k=>k is not("/Predictor"or"/Colors"or"/BitsPerComponent"or"/Columns"))|| decoded!=null&&decoded.Elements.ContainsKey("/Colors")&&decoded.Elements.GetInteger("/Colors")!=channels || decoded!=null&&decoded.Elements.ContainsKey("/BitsPerComponent")&&decoded.Elements.GetInteger("/BitsPerComponent")!=8 || decoded!=null&&decoded.Elements.ContainsKey("/Columns")&&decoded.Elements.GetInteger("/Columns")!=width)throw new LayoutException("Image predictor metadata is unsupported or inconsistent.");
        // Allows no prediction (1) or the PNG predictor range 10–15. Each PNG-predicted row starts
        // with its own type byte.
        if(predictor!=1 && predictor is<10 or>15)throw new LayoutException("Only plain rows or PNG prediction is supported.");
        // PNG prediction adds one type byte per row; e.g. width 100 RGB gives stride 300, so
        // expected is 301×100 = 30100.
        int stride=checked(width*channels),expected=checked((stride+(predictor==1?0:1))*height);byte[] plain;
        if(filter==""){if(encoded.Length!=expected)throw new LayoutException("Raw image byte count is inconsistent.");plain=encoded.ToArray();}
        else
        {
            // Decompresses exactly the expected byte count; ReadExactly throws
            // EndOfStreamException if the stream is shorter.
            plain=new byte[expected];using var input=new MemoryStream(encoded);using var zlib=new ZLibStream(input,CompressionMode.Decompress);
            // Extra data after the expected bytes is rejected too, so the byte count must match
            // exactly.
            try{zlib.ReadExactly(plain);if(zlib.ReadByte()!=-1)throw new LayoutException("Image contains surplus decompressed pixels.");}catch(InvalidDataException){throw new LayoutException("Invalid compressed image.");}catch(EndOfStreamException){throw new LayoutException("Truncated compressed image.");}
        }
        byte[] frame=new byte[checked(stride*height)];
        if(predictor==1)plain.CopyTo(frame,0);
        else for(int row=0;row<height;row++)
        {
            // Each source row is stride+1 bytes; the first byte selects the filter type, 0–4.
            int sourceRow=row*(stride+1),type=plain[sourceRow];if(type>4)throw new LayoutException("Invalid PNG row predictor.");
            for(int x=0;x<stride;x++)
            {
                // Neighbours outside the image count as 0. Left is the same channel one pixel
                // back, and up uses the row already rebuilt in frame.
                int left=x<channels?0:frame[row*stride+x-channels],up=row<=0?0:frame[(row-1)*stride+x],upLeft=row<=0||x<channels?0:frame[(row-1)*stride+x-channels];
                int value=type switch{0=>0,1=>left,2=>up,3=>(left+up)/2,4=>Paeth(left,up,upLeft),_=>0};
                // Filter addition wraps modulo 256, as PNG requires.
                frame[row*stride+x]=unchecked((byte)(plain[sourceRow+1+x]+value));
            }
        }
        return(EncodePng(width,height,channels,frame),width,height,".png");
    }
    /// <summary>
    /// Paeth predictor: picks the neighbour closest to left+up−upLeft, preferring left, then up, on
    /// ties.
    /// </summary>
    private static int Paeth(int a,int b,int c){int p=a+b-c,pa=Math.Abs(p-a),pb=Math.Abs(p-b),pc=Math.Abs(p-c);return pa<=pb&&pa<=pc?a:pb<=pc?b:c;}

    /// <summary>
    /// Writes every asset plus manifest.json into a uniquely named partial folder, then renames it
    /// to the requested folder name. The destination appears only when writing has finished, and
    /// existing paths are never overwritten.
    /// </summary>
    public static string SaveExtracted(Extraction extraction,string currentSourceHash,string parent,string folder,CancellationToken token=default,IProgress<int>? progress=null)
    {
        Licensing.RequireTool("extract");
        // Compared with the current source's hash so results extracted from an older copy of the
        // source cannot be saved.
        if(extraction.SourceSha256!=currentSourceHash)throw new LayoutException("Source changed; extract again before saving.");
        if(extraction.Assets.Length==0)throw new LayoutException("No supported embedded images were found. Read the unsupported-resource report.");if(string.IsNullOrWhiteSpace(folder)||folder.Length>100||folder.IndexOfAny(Path.GetInvalidFileNameChars())>=0||folder.EndsWith('.')||folder.EndsWith(' ')||folder is "."or"..")throw new LayoutException("Choose a plain new folder name.");
        // The destination must not exist as a folder or a file; this is checked before any folder
        // is created.
        parent=Path.GetFullPath(parent); if(!Directory.Exists(parent))throw new LayoutException("Choose an existing parent folder.");string destination=Path.Combine(parent,folder);if(Directory.Exists(destination)||File.Exists(destination))throw new IOException("Destination exists; no images were overwritten.");token.ThrowIfCancellationRequested();
        string partial=Path.Combine(parent,".image-extract-"+Guid.NewGuid().ToString("N")+".partial");Directory.CreateDirectory(partial);
        // Rejects any asset name that includes a path part or invalid characters. CreateNew fails
        // on a duplicate name instead of overwriting. Progress reaches 95 here, leaving the rest
        // for the manifest.
        try{for(int i=0;i<extraction.Assets.Length;i++){token.ThrowIfCancellationRequested();var asset=extraction.Assets[i]; if(Path.GetFileName(asset.Name)!=asset.Name || asset.Name.IndexOfAny(Path.GetInvalidFileNameChars())>=0)throw new LayoutException("Invalid extraction filename.");using var output=new FileStream(Path.Combine(partial,asset.Name),FileMode.CreateNew);output.Write(asset.Bytes);output.Flush(true);progress?.Report((i+1)*95/extraction.Assets.Length);}
            // The manifest re-runs Inspect on each asset, so its numbers, sizes and hashes
            // describe the bytes actually written.
            var manifest=new{sourceSha256=extraction.SourceSha256,images=extraction.Assets.Select((a,i)=>Inspect(a,i+1)),unsupported=extraction.Unsupported,scope="Unique reachable image resources, not page screenshots. Resources may be unused or shared by multiple pages; first page association only. Inline images and rendering effects are not extracted."};
            // The folder rename happens after the final cancellation check, so a cancelled save
            // never produces the destination folder.
            File.WriteAllText(Path.Combine(partial,"manifest.json"),JsonSerializer.Serialize(manifest,new JsonSerializerOptions{WriteIndented=true}),new UTF8Encoding(false));token.ThrowIfCancellationRequested();Directory.Move(partial,destination);return destination;}
        catch{try{File.WriteAllText(Path.Combine(partial,"INCOMPLETE.txt"),"Incomplete extraction. Originals remain unchanged. Retry into a new folder.");}catch(IOException){}catch(UnauthorizedAccessException){}throw;}
    }
    /// <summary>
    /// Used only inside Extract to break out of the resource walk once a total limit is reached.
    /// </summary>
    private sealed class ExtractionLimitException:Exception;
}
