/*
 * Renders one PDF page into separation rasters with an installed Ghostscript engine and turns them
 * into an ink-coverage proof. RenderAsync checks the inputs, captures the engine and profile
 * bytes, and reads the PDF's output intents. It then confirms the engine version, runs the tiffsep
 * device in a temporary folder, and accepts only separation-colour diagnostics. It maps each
 * reported colourant to exactly one plate file, computes process TAC from the first four plates,
 * and fingerprints the review. Any deviation throws LayoutException, so no partial result is ever
 * returned.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using RenraVik.Core;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Advanced;
using System.Text.Json;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace RenraVik.Pdf;

public static class GhostscriptInkProof
{
    /// <summary>
    /// Copied into every review so the recorded evidence carries its own stated limits.
    /// </summary>
    public const string Scope =
        "Actual 8-bit process and spot separation rasters produced by the identified Ghostscript engine at the selected resolution. TAC sums the composited Cyan/Magenta/Yellow/Black plate values per pixel; spot tint totals are separate and do not represent ink thickness. White process values mean no process ink; a named White spot is a distinct plate, not a guarantee of white-ink opacity. Overprint On honours document overprint; Off deliberately ignores it for comparison. The colour composite is an uncalibrated alternate-colour approximation, especially for spots/opaque white. Plate toggles show selected plate coverage, not a simulated press ink mixture. No trapping, press calibration, physical ink-order simulation, PDF/X certification or arbitrary-PDF guarantee. Warnings, missing profiles, unsupported raster formats and colourant fallback hold the result.";
    /// <summary>
    /// Plate order matters: RenderAsync puts these first, so indices 0–3 are always C, M, Y and K
    /// in the TAC loop.
    /// </summary>
    static readonly string[] ProcessNames = {"Cyan","Magenta","Yellow","Black"};
    /// <summary>
    /// Uppercase hex SHA-256, used for every hash the proof records.
    /// </summary>
    static internal string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    public static string? FindInstalledEngine()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "gs");
        // Version folders are sorted as strings in descending order, and the first whose bin
        // folder holds the executable wins; it returns null if the gs folder is absent.
        return !Directory.Exists(root) ? null : Directory.EnumerateDirectories(root).OrderByDescending(static p=>p,StringComparer.OrdinalIgnoreCase).Select(static p=>Path.Combine(p,"bin","gswin64c.exe")).FirstOrDefault(File.Exists);
    }
    public static string? SuggestedProfile(string engine)
    {
        // Goes up from bin to the engine's version folder, which is the same iccprofiles location
        // RenderAsync reads the RGB and gray defaults from.
        var path = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(engine)))!, "iccprofiles", "default_cmyk.icc");
        return File.Exists(path) ? path : null;
    }
    static byte[] Capture(string path, int maximum, string label)
    {
        // The missing-file case and the oversize case give the same message; the MiB figure is
        // integer-divided, so 134,217,728 shows as 128.
        if (!File.Exists(path)) throw new LayoutException($"Select an existing {label} within {maximum/1048576} MiB.");
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (file.Length > maximum) throw new LayoutException($"Select an existing {label} within {maximum/1048576} MiB.");
        // The length is checked on the open handle, and ReadExactly throws if fewer bytes arrive
        // than that length.
        var bytes = new byte[(int)file.Length]; file.ReadExactly(bytes); return bytes;
    }
    /// <summary>
    /// Follows an indirect reference to its object; direct values pass through unchanged.
    /// </summary>
    static PdfItem? Resolve(PdfItem? value) => value is PdfReference reference ? reference.Value : value;
    static byte[]? ProfileBytes(PdfDictionary? profile)
    {
        // Null means a registry-only intent with no embedded profile stream.
        if (profile?.Stream is null) return null;
        // Checks the raw stored size before any decoding.
        if (profile.Stream.Value.Length>4194304) throw new LayoutException("An embedded profile exceeds 4 MiB.");
        var filter = Resolve(profile.Elements["/Filter"]);
        if (filter is null) return profile.Stream.Value;
        // A one-element filter array is treated like a single filter name; longer arrays fall
        // through to the rejection below.
        if (filter is PdfArray array && array.Elements.Count==1) filter=Resolve(array.Elements[0]);
        if (filter is not PdfName name || name.Value!="/FlateDecode" || profile.Elements.ContainsKey("/DecodeParms")) throw new LayoutException("An embedded output profile uses an unsupported stream filter.");
        // Decode at most the declared profile maximum as an ICC guard; never trust
        // the object's untrusted Length, Filter dictionaries or decompressed size.
        using var source = new MemoryStream(profile.Stream.Value);
        using var decoded = new System.IO.Compression.ZLibStream(source,System.IO.Compression.CompressionMode.Decompress);
        using var output = new MemoryStream(); var buffer = new byte[8192]; int read;
        // The check runs before each write, so output never grows past the limit even when the
        // stream would inflate far beyond it.
        while ((read=decoded.Read(buffer))>0) { if (output.Length+read>4194304) throw new LayoutException("An embedded profile expands beyond 4 MiB."); output.Write(buffer,0,read); }
        return output.ToArray();
    }
    static (InkOutputIntent[] Intents,byte[]? Selected) Intents(PdfJob source,int page)
    {
        using var stream = new MemoryStream(source.SourceBytes()); using var document = PdfReader.Open(stream,PdfDocumentOpenMode.Import);
        // A page-level OutputIntents array takes precedence over the catalog's.
        var p=document.Pages[page]; var array=p.Elements.GetArray("/OutputIntents")??document.Internals.Catalog.Elements.GetArray("/OutputIntents");
        if (array?.Elements.Count>16) throw new LayoutException("Ink proof supports at most 16 reported output intents and one explicitly selected embedded condition.");
        var reported=new System.Collections.Generic.List<InkOutputIntent>(); byte[]? selected=null;
        // A missing array yields no intents and no selection.
        if (array is not null)foreach(var item in array.Elements)
        {
            if (Resolve(item) is not PdfDictionary intent) throw new LayoutException("The PDF output-intent array is malformed.");
            var profile=ProfileBytes(intent.Elements.GetDictionary("/DestOutputProfile"));
            if (profile is not null && profile.Length>4194304) throw new LayoutException("An embedded output-intent profile exceeds 4 MiB.");
            // The fourth field is the ICC header's data colour-space signature at offset 16, or
            // "unavailable" when no profile of at least 20 bytes exists.
            reported.Add(new InkOutputIntent(intent.Elements.GetString("/OutputConditionIdentifier"),intent.Elements.GetString("/Info"),profile is null?null:Hash(profile),profile is not null&&profile.Length>=20?System.Text.Encoding.ASCII.GetString(profile,16,4):"unavailable"));
            // Overwritten on each entry; it is returned only when there was exactly one intent,
            // and it is null if that intent is registry-only.
            selected=profile;
        }
        return (reported.ToArray(),reported.Count==1?selected:null);
    }
    public static async System.Threading.Tasks.Task<InkProofResult> RenderAsync(PdfJob source,InkProofOptions options,System.Threading.CancellationToken cancellation=default)
    {
        if (source.ByteLength>33_554_432L) throw new LayoutException("Ink proof accepts a captured PDF up to 32 MiB.");
        // Page is one-based. RenderingIntent 1 maps to perceptual and 0 to relative colorimetric
        // in the inspection below.
        if (options.Page<1 || options.Page>source.Pages.Count || options.Dpi<48 || options.Dpi>300 || options.RenderingIntent is<0 or>1 || !double.IsFinite(options.TacThreshold) || options.TacThreshold<1 || options.TacThreshold>400) throw new LayoutException("Choose an existing page, 48–300 DPI, perceptual/relative intent and process TAC threshold 1–400%.");
        // MediaBox size is treated as millimetres, since dividing by 25.4 gives inches. An A4 page
        // of 210×297 at 300 DPI gives ceil(2480.3)×ceil(3507.9) = 2481×3508 = 8,703,348 pixels,
        // which is under the cap.
        var size=source.Pages[options.Page-1].Size(BoxKind.MediaBox); if (Math.Ceiling(size.Width/25.4*options.Dpi)*Math.Ceiling(size.Height/25.4*options.Dpi)>16000000) throw new LayoutException("Reduce proof resolution to stay within 16 million pixels per page.");
        var engine=Path.GetFullPath(options.EnginePath); if (Path.GetFileName(engine)!="gswin64c.exe") throw new LayoutException("Select the installed 64-bit Ghostscript gswin64c.exe.");
        var library=Path.Combine(Path.GetDirectoryName(engine)!,"gsdll64.dll");
        // These bytes are hashed into the evidence and compared again after rendering to detect
        // replacement.
        var exe=Capture(engine,134_217_728,"Ghostscript executable"); var dll=Capture(library,134_217_728,"Ghostscript library");
        var outputIntents=Intents(source,options.Page-1);
        // Embedded mode needs exactly one intent that carries an embedded profile; otherwise the
        // profile comes from the chosen file.
        var cmyk=options.UseEmbeddedOutputIntent?outputIntents.Selected??throw new LayoutException("Select a PDF with exactly one embedded CMYK output-intent profile; missing, multiple or registry-only intents are held."):Capture(options.CmykProfilePath,4_194_304,"CMYK ICC profile");
        var profileName=options.UseEmbeddedOutputIntent?"Embedded output intent":Path.GetFileName(options.CmykProfilePath);
        IccProfiles.Inspect(new CapturedIccProfile(profileName,cmyk),false,options.RenderingIntent==1?IccRenderingIntent.Perceptual:IccRenderingIntent.RelativeColorimetric);
        var profiles=Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(engine))!,"iccprofiles");
        var rgb=Capture(Path.Combine(profiles,"default_rgb.icc"),4_194_304,"default RGB profile"); var gray=Capture(Path.Combine(profiles,"default_gray.icc"),4_194_304,"default gray profile");
        IccProfiles.Inspect(new CapturedIccProfile("Captured engine RGB default",rgb),true,IccRenderingIntent.RelativeColorimetric);
        // A header is 128 bytes plus a 4-byte tag count. The check requires the GRAY colour space
        // at offset 16 and the acsp signature at offset 36.
        if (gray.Length<132 || System.Text.Encoding.ASCII.GetString(gray,16,4)!="GRAY" || System.Text.Encoding.ASCII.GetString(gray,36,4)!="acsp") throw new LayoutException("The installed engine's gray default is not an ICC gray profile.");
        var folder=PdfEngineProcess.CreateWorkDirectory();
        try
        {
            // Exit code, exact stdout and empty stderr must all match the qualified version string
            // before anything is rendered.
            var version=await PdfEngineProcess.RunAsync(engine,["--version"],folder,TimeSpan.FromSeconds(10),cancellation); if (version.ExitCode!=0 || version.StandardOutput.Trim()!="10.06.0" || version.StandardError.Trim()!="") throw new LayoutException("This adapter is qualified for installed Ghostscript 10.06.0. Select that version; other engine versions require qualification.");
            var input=Path.Combine(folder,"captured.pdf"); var dest=Path.Combine(folder,"destination.icc"); var rgbPath=Path.Combine(folder,"rgb.icc"); var grayPath=Path.Combine(folder,"gray.icc");
            // The engine reads these copied bytes, not the user's files, so what it renders is
            // exactly what was hashed.
            await File.WriteAllBytesAsync(input,source.SourceBytes(),cancellation); await File.WriteAllBytesAsync(dest,cmyk,cancellation);await File.WriteAllBytesAsync(rgbPath,rgb,cancellation);await File.WriteAllBytesAsync(grayPath,gray,cancellation);
            // Single-threaded, non-antialiased, timestamp-free, uncompressed 8-bit output keeps
            // plate values exact and repeatable. With -q and PrintSpotCMYK, the only expected
            // console output is one %%SeparationColor line per colourant.
            var arguments=new System.Collections.Generic.List<string>{"-q","-dSAFER","-dBATCH","-dNOPAUSE","-dPDFSTOPONWARNING","-sDEVICE=tiffsep","-sCompression=none","-dBitsPerComponent=8","-dMaxSpots=60","-dPrintSpotCMYK=true","-dNumRenderingThreads=1","-dBufferSpace=33554432","-dMaxBitmap=33554432","-dTIFFDateTime=false","-dTextAlphaBits=1","-dGraphicsAlphaBits=1","-r"+options.Dpi,$"-dFirstPage={options.Page}",$"-dLastPage={options.Page}",$"-dRenderIntent={options.RenderingIntent}","-dBlackPtComp=0","-dOverprint=/"+(options.SimulateOverprint?"enable":"disable"),"-sDefaultRGBProfile="+rgbPath,"-sDefaultGrayProfile="+grayPath,"-sDefaultCMYKProfile="+dest,"-sOutputICCProfile="+dest,"-sOutputFile="+Path.Combine(folder,"page-%03d.tif")};
            if (options.UseEmbeddedOutputIntent)arguments.Add("-dUsePDFX3Profile=0");
            arguments.Add("-f");arguments.Add(input);
            var result=await PdfEngineProcess.RunAsync(engine,arguments,folder,TimeSpan.FromSeconds(60),cancellation);
            if (result.ExitCode!=0) throw new LayoutException("Ghostscript held this PDF: "+(result.StandardError+" "+result.StandardOutput).Trim());
            var names=new System.Collections.Generic.List<string>();
            // Stdout and stderr are both scanned, and every non-empty line must be a separation
            // report; any other text rejects the run.
            foreach (var line in (result.StandardOutput+"\n"+result.StandardError).Split('\n',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries))
            {
                var match=Regex.Match(line,"^%%SeparationColor: \"([^\"]+)\" 100% ink = [0-9]+ [0-9]+ [0-9]+ [0-9]+ CMYK$");
                if (!match.Success) throw new LayoutException("The renderer reported a warning or unsupported diagnostic; no ink result was accepted. "+line);
                var name=match.Groups[1].Value;
                // Parentheses and invalid file-name characters are refused because plate files are
                // named prefix(name).tif.
                if (name.Length>120 || name.Any(static c=>c<32 || c>126) || name.IndexOfAny(Path.GetInvalidFileNameChars())>=0 || name.Contains('(') || name.Contains(')'))throw new LayoutException("A spot colourant name cannot be mapped unambiguously to this engine's plate files.");
                // Repeated reports of the same name are kept once, using an ordinal comparison.
                if (!names.Contains(name,StringComparer.Ordinal))names.Add(name);
            }
            // Spot reports that repeat a process name are dropped, so each process plate appears
            // only once.
            var plateNames=ProcessNames.Concat(names.Where(s=>!ProcessNames.Contains(s,StringComparer.Ordinal))).ToArray();
            // Distinct names differing only by case cannot be proven unique on all
            // filesystems, so reject them.
            if (plateNames.Length>64 || plateNames.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=plateNames.Length) throw new LayoutException("Too many colourants or case-colliding spot names prevent reliable plate identity.");
            // Plate files contain '(' in their names; the composite is the only page file without
            // it.
            var composite=Directory.GetFiles(folder,"page-*.tif").Where(p=>!Path.GetFileName(p).Contains('(')).ToArray();
            if (composite.Length!=1) throw new LayoutException("The renderer did not produce exactly one complete composite page.");
            // Strips ".tif" so plate paths can be built as prefix(name).tif.
            var prefix=composite[0][..^4];
            var raster=InkProofTiff.Read(File.ReadAllBytes(composite[0]),4);
            // Compares against the unrounded expected size, allowing just over one pixel for
            // rounding.
            if (Math.Abs(raster.Width-size.Width/25.4*options.Dpi)>1.1 || Math.Abs(raster.Height-size.Height/25.4*options.Dpi)>1.1) throw new LayoutException("The raster does not match the selected upright physical MediaBox.");
            // Counts one byte per plate pixel plus four composite channels. At A4 and 300 DPI,
            // 8,703,348 × 15 stays under 134,217,728, but × 16 does not, so at most 11 plates fit.
            if ((long)raster.Width*raster.Height*(plateNames.Length+4)>134_217_728L) throw new LayoutException("The complete plate set exceeds 128 MiB. Reduce proof resolution.");
            var plates=new System.Collections.Generic.List<InkPlate>();
            foreach(var plateName in plateNames)
            {
                var path=prefix+"("+plateName+").tif";
                if (!File.Exists(path)) throw new LayoutException("The engine did not produce a uniquely identified "+plateName+" plate.");
                var plate=InkProofTiff.Read(File.ReadAllBytes(path),1);
                if (plate.Width!=raster.Width||plate.Height!=raster.Height) throw new LayoutException("Separation raster dimensions disagree.");
                // After inversion, 255 is read as full ink and 0 as none, which is the scale the
                // TAC sum assumes.
                for(int i=0;i<plate.Pixels.Length;i++) plate.Pixels[i]=(byte)(255-plate.Pixels[i]);
                plates.Add(new InkPlate(plateName,ProcessNames.Contains(plateName,StringComparer.Ordinal),plate.Pixels));
            }
            // Exactly one composite plus one file per mapped plate; any extra TIFF means a
            // colourant went unreported.
            if (Directory.GetFiles(folder,"*.tif").Length!=plates.Count+1) throw new LayoutException("Unmapped separation files were emitted; no colourant was silently discarded.");
            if (Hash(Capture(engine,134_217_728,"Ghostscript executable"))!=Hash(exe) || Hash(Capture(library,134_217_728,"Ghostscript library"))!=Hash(dll)) throw new LayoutException("The installed renderer changed during proofing. Reopen and render again.");
            // Process TAC per pixel runs from 0 to 400; for example C=255, M=255, Y=128, K=0 gives
            // 638×100/255 ≈ 250.2%. Only pixels strictly above the threshold count as over.
            double maximum=0; long over=0; for(int i=0;i<raster.Width*raster.Height;i++){ double t=(plates[0].At(i)+plates[1].At(i)+plates[2].At(i)+plates[3].At(i))*100.0/255.0; maximum=Math.Max(maximum,t);if(t>options.TacThreshold)over++; }
            var profileDescription=options.UseEmbeddedOutputIntent?"Selected embedded CMYK output intent":"Explicit CMYK source default and output condition";
            var profileEvidence=new[]{new InkProofProfile(profileName,Hash(cmyk),cmyk.Length,profileDescription),new InkProofProfile("Engine RGB default",Hash(rgb),rgb.Length,"Uncharacterized DeviceRGB input"),new InkProofProfile("Engine gray default",Hash(gray),gray.Length,"Uncharacterized DeviceGray input")};
            var engineEvidence=new InkProofEngine("GPL Ghostscript tiffsep",version.StandardOutput.Trim(),Hash(exe),Hash(dll));
            // The over value becomes a percentage of all page pixels.
            var review=new InkProofReview(source.Sha256,"",engineEvidence,options,profileEvidence,outputIntents.Intents,raster.Width,raster.Height,size.Width,size.Height,plateNames,maximum,over*100.0/(raster.Width*raster.Height),Scope);
            // The hash material bundles the review, each plate's name and hash, and the composite
            // hash.
            var material=JsonSerializer.SerializeToUtf8Bytes(new{record=review,plates=plates.Select(p=>new{p.Name,p.Sha256}),composite=Hash(raster.Pixels)});
            // The fingerprint is computed while Fingerprint is still unset, so a verifier must
            // clear it before rehashing.
            review=review with{Fingerprint=Hash(material)};
            return new InkProofResult(review,plates,raster.Pixels);
        }
        finally{PdfEngineProcess.DeleteWorkDirectory(folder);}
    }
}
