/*
 * Reviews and widens thin path strokes on selected source pages in two passes that are bound
 * together by a fingerprint. Preview validates the request, runs WhiteOverprintRepair.RunThin
 * without a selection and hashes everything the user saw into a review fingerprint. Apply re-runs
 * Preview on the same job and refuses to continue unless that fingerprint still matches. It then
 * runs RunThin again with the held pages and the explicit stroke IDs, and verifies the new PDF by
 * previewing it once more. The PDF is accepted only if every selected stroke now meets the minimum
 * and every unselected stroke is identical to before.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RenraVik.Core;
namespace RenraVik.Pdf;
/// <summary>Reviewed widening of explicitly selected thin direct-page path strokes.</summary>
public static class ThinLineRepair{
 public const string Scope="Review individual direct-page path strokes below a chosen minimum physical source-page width. Only explicitly selected supported strokes are widened; original line width is restored after each paint. Hairlines are device-dependent, not a measured zero-width mark. Unequal/sheared/singular transforms, changing path transforms and uncertain graphics effects are held. Text strokes, Forms, images, patterns and filled narrow shapes are unchanged. This is before imposition scaling, not a guarantee of device output. Widening can alter corners, joins, dashes, fine detail or clipping; inspect the exact result and a physical proof.";
 static ThinLineRepairRequest Validate(PdfJob job,ThinLineRepairRequest request){
  ArgumentNullException.ThrowIfNull(job);ArgumentNullException.ThrowIfNull(request);
  // The minimum must lie between 0.05 and 5 points inclusive. NaN and infinities fail the IsFinite
  // test before the range is checked.
  if(!double.IsFinite(request.MinimumWidthPt)||request.MinimumWidthPt<.05||request.MinimumWidthPt>5)throw new LayoutException("Choose a finite minimum from 0.05 to 5 physical source-page points. No stroke was changed.");
  // Page numbers are 1-based. Between 1 and 100 of them are allowed, and repeated pages are
  // rejected rather than merged.
  if(request.Pages is null or{Length:<1or>100}||request.Pages.Any(p=>p<1||p>job.Pages.Count)||request.Pages.Distinct().Count()!=request.Pages.Length)throw new LayoutException("Choose 1–100 distinct existing source pages. No stroke was changed.");
  // Pages are sorted so the same set always yields the same fingerprint. For example, [3,1] and
  // [1,3] both become [1,3].
  return request with{Pages=request.Pages.Order().ToArray()};
 }
 public static ThinLineRepairReview Preview(PdfJob job,ThinLineRepairRequest request,CancellationToken cancellation=default){
  request=Validate(job,request);
  var (outcome,_,strokes)=WhiteOverprintRepair.RunThin(job,request,false,null,null,cancellation);
  // The hashed object holds the source hash, request, held pages, strokes, findings and the Scope
  // text. Any change in the source, in the analysis or in the Scope wording therefore invalidates
  // an earlier review.
  var fingerprintSource=new{Version=1,SourceSha256=job.Sha256,Request=request,HeldPages=outcome.HeldPages,Strokes=strokes,Findings=outcome.Findings,Scope};
  return new(job.Sha256,request,Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(fingerprintSource))).ToLowerInvariant(),strokes.Count(s=>s.Eligible),outcome.HeldPages,strokes,outcome.Findings,Scope);
 }
 /// <summary>Apply exactly the selected supported strokes. Never selects all by default.</summary>
 public static ThinLineRepairResult Apply(PdfJob job,ThinLineRepairRequest request,string expectedReviewFingerprint,string[] selectedStrokeIds,CancellationToken cancellation=default){
  // This recomputes the review from scratch, so a review made against a different source file or
  // request cannot be applied.
  var before=Preview(job,request,cancellation);
  if(string.IsNullOrEmpty(expectedReviewFingerprint)||before.ReviewFingerprint!=expectedReviewFingerprint)throw new LayoutException("Thin-line review is out of date. Review this exact source, page set, minimum and hairline choice again; nothing was changed.");
  // This check is separate from the fingerprint check. A null or empty list is an error and is
  // never treated as "all strokes". IDs are compared ordinally and are limited to 40 characters.
  if(selectedStrokeIds is null or{Length:<1or>1000}||selectedStrokeIds.Any(s=>string.IsNullOrEmpty(s)||s.Length>40)||selectedStrokeIds.Distinct(StringComparer.Ordinal).Count()!=selectedStrokeIds.Length)throw new LayoutException("Explicitly select 1–1,000 distinct eligible StrokeIds from this review. An empty selection never means all strokes.");
  var selected=selectedStrokeIds.ToHashSet(StringComparer.Ordinal);
  // Every selected ID must exist in this review and be eligible there. Held or unknown IDs abort
  // the whole apply.
  if(selected.Any(id=>!before.Strokes.Any(s=>s.StrokeId==id&&s.Eligible)))throw new LayoutException("A selected stroke is absent or held in this exact review. Refresh and select supported strokes; no changes were saved.");
  // The request and held pages come from the fresh review rather than from the caller. Only this
  // run, with the true flag, produces the bytes that become the result.
  var (outcome,bytes,strokes)=WhiteOverprintRepair.RunThin(job,before.Request,true,before.HeldPages.ToHashSet(),selected,cancellation);
  // The number of paints reported as eligible must equal the number of selected IDs. A stroke that
  // was skipped or matched twice therefore rejects the output.
  if(outcome.EligiblePaints!=selected.Count)throw new LayoutException("Selected-stroke preparation did not match the review. No replacement was accepted.");
  PdfJob result=PdfJob.FromBytes(bytes??throw new LayoutException("Thin-line repair produced no PDF."),job.SourcePath);
  // Verification runs the same analysis on the output PDF, using the identical request.
  var after=Preview(result,before.Request,cancellation);
  if(!before.HeldPages.SequenceEqual(after.HeldPages)||before.Strokes.Length!=after.Strokes.Length)throw new LayoutException("Thin-line verification changed the inspected path/page set. No replacement was accepted.");
  foreach(var old in before.Strokes){
   var now=after.Strokes.SingleOrDefault(s=>s.StrokeId==old.StrokeId)??throw new LayoutException("A path is missing after repair.");
   // A selected stroke passes only if it is no longer eligible, is not a hairline and has a width
   // of at least the minimum minus 1e-10. For example, with a minimum of 0.25, a width of
   // 0.2499999999999 passes. An unselected stroke must keep its exact width, hairline flag and
   // eligibility.
   bool bad=selected.Contains(old.StrokeId)?
    (now.Eligible||now.Hairline||now.WidthPt is not double selectedWidth||selectedWidth<before.Request.MinimumWidthPt-1e-10):
    (now.WidthPt!=old.WidthPt||now.Hairline!=old.Hairline||now.Eligible!=old.Eligible);
   if(bad)throw new LayoutException("Thin-line verification found a selected width below target or changed an unselected stroke. No replacement was accepted.");
  }
  // Selected IDs are sorted ordinally, so the result lists them in the same order regardless of
  // how they were supplied.
  return new(result,before,after,selected.Order(StringComparer.Ordinal).ToArray(),selected.Count,
   $"Reviewed thin-line repair: {selected.Count} explicitly selected path strokes widened to at least {before.Request.MinimumWidthPt.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture)} physical source-page pt before imposition. Selected: {string.Join(", ",selected.Order(StringComparer.Ordinal))}. Source {job.Sha256}; result {result.Sha256}. Previous line widths restored after each paint. {after.EligibleStrokes} eligible unselected strokes remain; {after.HeldPages.Length} pages held. Text, Forms, images and filled narrow shapes unchanged. This is not a full preflight pass or device-output guarantee.");
 }
}
internal sealed record ThinLineRunOptions(ThinLineRepairRequest Request,HashSet<string> Selected,List<ThinLineStroke> Strokes);
internal static class ThinLineNumeric{
 internal static string Plain(double value){
  // Expands round-trip exponent notation into plain decimal digits; values without an exponent are
  // returned unchanged. For example, "1.5E-05" gives mantissa "1.5", exponent -5 and decimal place
  // 1-5=-4, which produces "0.000015".
  string s=value.ToString("R",System.Globalization.CultureInfo.InvariantCulture);int e=s.IndexOfAny(['e','E']);if(e<0)return s;
  string m=s[..e];int exp=int.Parse(s[(e+1)..],System.Globalization.CultureInfo.InvariantCulture);int dot=m.IndexOf('.');if(dot<0)dot=m.Length;
  string digits=m.Replace(".","");int place=dot+exp;
  if(place<=0)return "0."+new string('0',-place)+digits;
  // For a large exponent the digits are padded with zeros. For example, "1E+20" gives place 21 and
  // so "1" followed by 20 zeros.
  return place>=digits.Length?digits+new string('0',place-digits.Length):digits.Insert(place,".");
 }
}
/// <summary>PDF current transformation matrix [a b c d e f].</summary>
internal readonly record struct ThinLineMatrix(double A,double B,double C,double D,double E=0,double F=0)
{
 internal static ThinLineMatrix Identity=>new(1,0,0,1,0,0);
 /// <summary>
 /// The result maps a point through the given matrix first and then through this one. This is how a
 /// PDF cm operand combines with the current matrix.
 /// </summary>
 internal ThinLineMatrix Then(double a,double b,double c,double d,double e,double f)=>new(A*a+C*b,B*a+D*b,A*c+C*d,B*c+D*d,A*e+C*f+E,B*e+D*f+F);
 internal (double X,double Y) Point(double x,double y)=>(A*x+C*y+E,B*x+D*y+F);
 /// <summary>Positive isotropic scale. Rotation and reflection are allowed; shear/anisotropy/zero are rejected.</summary>
 internal double? UniformScale(){
  // The checks use exact equality. [2 0 0 2] has scale 2, [0 1 -1 0] is a rotation with scale 1,
  // and [2 0 0 1] returns null. An all-zero matrix passes the shape test but fails the lower
  // bound.
  bool rotation=A==D&&B==-C,reflection=A==-D&&B==C;
  if(!rotation&&!reflection)return null;
  double s=Math.Sqrt(A*A+B*B);
  return double.IsFinite(s)&&s>=.000001&&s<=1000000?s:null;
 }
}
