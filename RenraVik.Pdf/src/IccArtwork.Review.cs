/*
 * Holds per-image conversion results and a whole review of an RGB-to-CMYK artwork pass, plus a
 * prepared result that keeps the source and result job hashes, the request, the review and the
 * selected paint and image ids. Each array-bearing value is cloned when stored and again when
 * read, so changes made by a caller never reach the held state.
 */
using System.Linq;
namespace RenraVik.Pdf;
public sealed record IccImageConversion(string ImageId,int Page,string ResourceName,int PixelWidth,int PixelHeight,double WidthMm,double HeightMm,double DpiX,double DpiY,string Encoding,string RgbSha256,string CmykSha256,int OriginalEncodedBytes,int ConvertedPixelBytes,string Explanation,double[] UprightQuadMm);
public sealed record IccArtworkReview(string SourceSha256,string ReviewFingerprint,IccProfileInfo SourceProfile,IccProfileInfo DestinationProfile,IccEngineInfo Engine,string Decoder,IccPaintConversion[] Paints,IccImageConversion[] Images,int[] HeldPages,IccVectorFinding[] Findings,string Scope);
/// <summary>
/// Request and Before rebuild a full copy on every read, so two reads return distinct objects.
/// </summary>
public sealed class IccArtworkPrepared{readonly IccArtworkRequest request;readonly IccArtworkReview before;readonly string[] paintIds,imageIds;internal string SourceSha{get;}internal string ResultSha{get;}public PdfJob Job{get;}public IccArtworkRequest Request=>Copy(request);public IccArtworkReview Before=>Copy(before);public string[]SelectedPaintIds=>(string[])paintIds.Clone();public string[]SelectedImageIds=>(string[])imageIds.Clone();public string PreparedFingerprint{get;}
/// <summary>
/// Counts come straight from the stored id arrays, so a repeated id is counted twice.
/// </summary>
public int ChangedPaints=>paintIds.Length;
public int ChangedImages=>imageIds.Length;
/// <summary>
/// Only the source job's hash is kept, while the result job is held whole as Job.
/// </summary>
internal IccArtworkPrepared(PdfJob source,PdfJob result,IccArtworkRequest request,IccArtworkReview before,string[]paintIds,string[]imageIds,string fingerprint){SourceSha=source.Sha256;ResultSha=result.Sha256;Job=result;this.request=Copy(request);this.before=Copy(before);this.paintIds=(string[])paintIds.Clone();this.imageIds=(string[])imageIds.Clone();PreparedFingerprint=fingerprint;}
/// <summary>
/// Pages and both profiles' byte arrays are cloned, while the names and Intent carry across
/// unchanged.
/// </summary>
internal static IccArtworkRequest Copy(IccArtworkRequest r)=>new((int[])r.Pages.Clone(),new CapturedIccProfile(r.SourceRgb.Name,(byte[])r.SourceRgb.Bytes.Clone()),new CapturedIccProfile(r.DestinationCmyk.Name,(byte[])r.DestinationCmyk.Bytes.Clone()),r.Intent);
/// <summary>
/// Findings get only a new array, so the finding objects themselves are shared with the original
/// review.
/// </summary>
internal static IccArtworkReview Copy(IccArtworkReview r)=> r with{Paints=r.Paints.Select(p=>p with{Fill=Colour(p.Fill),Stroke=Colour(p.Stroke)}).ToArray(),Images=r.Images.Select(i=>i with{UprightQuadMm=(double[])i.UprightQuadMm.Clone()}).ToArray(),HeldPages=(int[])r.HeldPages.Clone(),Findings=(IccVectorFinding[])r.Findings.Clone()};
/// <summary>
/// A null colour stays null, so a paint with no fill or stroke keeps that gap in the copy.
/// </summary>
private static IccColourChange? Colour(IccColourChange? c)=>c==null?null:new((double[])c.Rgb.Clone(),(double[])c.Cmyk.Clone());
}
