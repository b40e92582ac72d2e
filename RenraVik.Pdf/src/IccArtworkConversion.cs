/*
 * Checks a request for chosen pages and two captured colour profiles, scans those pages, and
 * converts each eligible image occurrence and RGB paint through the profiles. It then seals the
 * whole review with a hash fingerprint. Callers run InspectAsync first, then pass that fingerprint
 * and explicit paint and image IDs to PrepareAsync. PrepareAsync re-inspects, rejects any
 * mismatch, rewrites only the selected items and requires exact change counts. Apply then hands
 * back the prepared job only while the source hash and prepared fingerprint still match.
 */
namespace RenraVik.Pdf;
public sealed record IccArtworkRequest(int[] Pages, CapturedIccProfile SourceRgb, CapturedIccProfile DestinationCmyk,
    IccRenderingIntent Intent = IccRenderingIntent.RelativeColorimetric);
public static class IccArtworkConversion
{
    /// <summary>
    /// This text is hashed into every review fingerprint, so editing it makes all earlier reviews
    /// fail the PrepareAsync check.
    /// </summary>
    public const string Scope = "Explicitly selected opaque direct-page DeviceRGB paints and baseline JFIF JPEG/simple RGB images only. Captured RGB source and CMYK destination profiles use the Windows default Microsoft CMM. Selected image occurrences are cloned locally; original pixels, placement and unselected uses remain unchanged. Output images use lossless Flate CMYK with the exact destination ICC profile and may substantially increase PDF size. JPEG container metadata is retained only in the original job; no automatic colour management/EXIF rotation is applied by the decoder. Unsupported images, Forms, masks, transparency, overprint/default spaces/output intents hold their selected page. No automatic output intent, all-job conversion, secure removal, ink-limit or billing promise, calibrated soft proof or press certification.";
    /// <summary>
    /// Throws LayoutException when the job exceeds 64 MiB or the pages are not 1–100 distinct
    /// 1-based numbers. Pages are sorted so the same set always fingerprints alike: {3,1} becomes
    /// {1,3}.
    /// </summary>
    static IccArtworkRequest Validate(PdfJob job, IccArtworkRequest r)
    {
        ArgumentNullException.ThrowIfNull(job); ArgumentNullException.ThrowIfNull(r);
        if (job.ByteLength > 64L*1024*1024) throw new RenraVik.Core.LayoutException("The combined ICC review accepts PDFs up to 64 MiB.");
        if (r.Pages == null || r.Pages.Length is < 1 or > 100 || r.Pages.Any(p=>p<1||p>job.Pages.Count) || r.Pages.Distinct().Count()!=r.Pages.Length)
            throw new RenraVik.Core.LayoutException("Choose 1–100 distinct existing pages, numbered from 1.");
        // The inspection results are discarded here. Inspect repeats the same calls to obtain the
        // values it fingerprints.
        IccProfiles.Inspect(r.SourceRgb,true,r.Intent); IccProfiles.Inspect(r.DestinationCmyk,false,r.Intent);
        return IccArtworkPrepared.Copy(r with { Pages = r.Pages.Order().ToArray() });
    }
    sealed record Inspection(IccArtworkReview Review, Dictionary<string,IccImagePixels> Pixels);
    static async Task<Inspection> Inspect(PdfJob job, IccArtworkRequest request, CancellationToken cancellation)
    {
        // The linked source stops the whole inspection after 120 seconds or when the caller
        // cancels, whichever comes first.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation); deadline.CancelAfter(TimeSpan.FromSeconds(120));
        try
    {
        // Passing no paint selection, image selection or destination bytes makes this a read-only
        // scan. PrepareAsync calls the same walker with selections to rewrite.
        var ct=deadline.Token; var scan=await Task.Run(()=>IccPdfWalker.Run(job,request.Pages,null,null,ct),ct);
        var findings=scan.Findings.ToList(); var held=scan.HeldPages.ToHashSet();
        // Keyed by DataKey so shared image data is converted once, while pixels is keyed per
        // occurrence ImageId.
        var cache = new Dictionary<string, IccImagePixels>(StringComparer.Ordinal);
        var pixels=new Dictionary<string,IccImagePixels>(StringComparer.Ordinal);
        var images=new List<IccImageConversion>(); var decoders=new SortedSet<string>(StringComparer.Ordinal);
        // Stays as this placeholder only when nothing is converted. Otherwise the last image
        // conversion or the paint conversion replaces it.
        IccEngineInfo engine=new("No native transform run (no eligible selections)", "", 0,"","", "Not applied");
        foreach(var use in scan.Images){ct.ThrowIfCancellationRequested(); if(held.Contains(use.Info.Page)) continue;
            // A conversion failure holds the occurrence's whole page, so its paints are excluded
            // too.
            try{ if(!cache.TryGetValue(use.DataKey,out var p)) { p=await IccBitmapClient.ConvertAsync(use,request,ct); cache.Add(use.DataKey,p);} images.Add(use.Info with{RgbSha256=IccImageData.Sha(p.Rgb),CmykSha256=IccImageData.Sha(p.Cmyk)});pixels.Add(use.Info.ImageId,p);decoders.Add(p.Decoder);engine=p.Engine; }
            catch(RenraVik.Core.LayoutException e){ held.Add(use.Info.Page);findings.Add(new(use.Info.Page,"image-decode-conversion-held",use.Info.ResourceName+": "+e.Message+" This page's image and paint selections are held; the original is unchanged.",true)); }
        }
        // Drops images converted before a later occurrence on the same page failed. For example,
        // image A on page 2 succeeds, then image B on page 2 is held, so A is removed here.
        images.RemoveAll(i=>held.Contains(i.Page));
        // Keeps pixels limited to images still in the review. PrepareAsync treats a missing ID as
        // held.
        foreach(var id in pixels.Keys.Where(id=>images.All(i=>i.ImageId!=id)).ToArray()) pixels.Remove(id);
        var eligible=scan.Paints.Where(p=>!held.Contains(p.Page)).ToArray();
        var colors=eligible.SelectMany(p=>new[]{p.Fill,p.Stroke}.Where(v=>v!=null).Select(v=>v!.Rgb)).ToArray();
        var mapped=Array.Empty<double[]>();
        // The quantization note about images is appended only when both paints and images were
        // converted. With images alone, engine comes from the image conversion as is.
        if(colors.Length>0){ var native=await IccWorkerClient.ConvertAsync(new(1,request.SourceRgb,request.DestinationCmyk,request.Intent,colors),ct); mapped=native.Colours;engine=native.Engine; if(images.Count>0) engine=engine with{Quantization=engine.Quantization+" Images use packed 8-bit RGB/CMYK bitmap conversion without resampling."}; }
        int q=0; var paints=eligible.Select(p=>p with{ Fill=p.Fill==null?null:new IccColourChange(p.Fill.Rgb,mapped[q++]), Stroke=p.Stroke==null?null:new IccColourChange(p.Stroke.Rgb,mapped[q++])}).ToArray();
        var source=IccProfiles.Inspect(request.SourceRgb,true,request.Intent); var destination=IccProfiles.Inspect(request.DestinationCmyk,false,request.Intent);
        var decode=decoders.Count==0?"No image decoder run":string.Join("; ",decoders);
        // Any change in source hash, pages, profiles, intent, engine, decoder, results, held
        // pages, findings or Scope yields a different fingerprint.
        var fp=IccVectorConversion.Hash(new{Version=1,Sha256=job.Sha256,Pages=request.Pages,Intent=request.Intent,Source=source,Destination=destination,Engine=engine,Decoder=decode,Paints=paints,Images=images,HeldPages=held.Order().ToArray(),Findings=findings,Scope=Scope});
        return new(new(job.Sha256,fp,source,destination,engine,decode,paints,images.ToArray(),held.Order().ToArray(),findings.ToArray(),Scope),pixels);
    } catch(OperationCanceledException) when(!cancellation.IsCancellationRequested)
    { throw new RenraVik.Core.LayoutException("The combined image/paint review exceeded its 120-second batch limit. Active helpers were stopped; select fewer pages or smaller images.");} }
    public static async Task<IccArtworkReview> InspectAsync(PdfJob job,IccArtworkRequest request,CancellationToken cancellation=default)
    { request=Validate(job,request); return (await Inspect(job,request,cancellation)).Review; }
    public static async Task<IccArtworkPrepared> PrepareAsync(PdfJob job,IccArtworkRequest request,string expectedReviewFingerprint,string[] selectedPaintIds,string[] selectedImageIds,CancellationToken cancellation=default)
    {
        // Each list may be empty, but together they must name at least one item. Paints are capped
        // at 2000 and image occurrences at 8.
        request=Validate(job,request); var paintIds=NormalizeSelection(selectedPaintIds,2000,"paint"); var imageIds=NormalizeSelection(selectedImageIds,8,"image occurrence"); if(paintIds.Length+imageIds.Length==0) throw new RenraVik.Core.LayoutException("Explicitly select at least one eligible paint or image occurrence. Nothing is selected automatically.");
        // The review is recomputed rather than trusted from the caller, so any drift since
        // InspectAsync is rejected before anything is written.
        var inspection=await Inspect(job,request,cancellation); var before=inspection.Review; if(before.ReviewFingerprint!=expectedReviewFingerprint) throw new RenraVik.Core.LayoutException("The combined ICC review no longer matches this source, pages, profiles, intent or engine/decoder. Inspect again; no PDF was changed.");
        var paints=before.Paints.ToDictionary(p=>p.PaintId,StringComparer.Ordinal); if(paintIds.Any(id=>!paints.ContainsKey(id))||imageIds.Any(id=>!inspection.Pixels.ContainsKey(id))) throw new RenraVik.Core.LayoutException("A selected paint/image ID is missing or held in this exact review. Choose only eligible current selections.");
        var selectedPaints=paintIds.ToDictionary(id=>id,id=>paints[id],StringComparer.Ordinal);
        var selectedImages=imageIds.ToDictionary(id=>id,id=>inspection.Pixels[id],StringComparer.Ordinal);
        // This rewrite runs under the caller's token only, without the 120-second deadline.
        var run=await Task.Run(()=>IccPdfWalker.Run(job,request.Pages,selectedPaints,request.DestinationCmyk.Bytes,cancellation,selectedImages:selectedImages),cancellation);
        // The counts must match exactly. A missing or extra change discards the whole result
        // rather than keeping a partial conversion.
        if(run.Bytes==null||run.Changes!=paintIds.Length||run.ChangedImages!=imageIds.Length) throw new RenraVik.Core.LayoutException("Preparation did not reproduce every selected paint/image occurrence; no partial result was accepted.");
        var result=await Task.Run(()=>PdfJob.FromBytes(run.Bytes,job.SourcePath),cancellation);
        cancellation.ThrowIfCancellationRequested();
        // Ties the prepared result to the source, the result bytes, the review and the sorted
        // selections.
        var fp=IccVectorConversion.Hash(new{Version=1,Source=job.Sha256,Result=result.Sha256,ReviewFingerprint=before.ReviewFingerprint,Paints=paintIds,Images=imageIds});
        return new(job,result,request,before,paintIds,imageIds,fp);
    }
    public static PdfJob Apply(PdfJob current,IccArtworkPrepared prepared,string expectedPreparedFingerprint)
    {
        ArgumentNullException.ThrowIfNull(current);ArgumentNullException.ThrowIfNull(prepared);
        // Rejects when the current job is no longer the prepared source, when the caller's
        // fingerprint differs, or when the carried job's hash differs from the recorded result.
        if(current.Sha256!=prepared.SourceSha||prepared.PreparedFingerprint!=expectedPreparedFingerprint||prepared.Job.Sha256!=prepared.ResultSha)
            throw new RenraVik.Core.LayoutException("The source or prepared ICC image review changed. Refresh and inspect the exact before/after PDFs before applying.");
        return prepared.Job;
    }
    internal static string[] NormalizeSelection(string[]?ids,int max,string label)
    {
        // A null array throws, while an empty array passes and means none. IDs must be non-empty,
        // at most 40 characters and ordinally distinct.
        if(ids==null||ids.Length>max||ids.Any(id=>string.IsNullOrEmpty(id)||id.Length>40)||ids.Distinct(StringComparer.Ordinal).Count()!=ids.Length)
            throw new RenraVik.Core.LayoutException($"Choose distinct explicit {label} IDs from the current review (maximum {max}). An empty array means none.");
        // Ordinal sorting makes the selection order irrelevant to the change counts and the
        // prepared fingerprint.
        return ids.Order(StringComparer.Ordinal).ToArray();
    }
}
