/*
 * Gates a reviewed OCR transcript before it is embedded as an invisible text layer. ValidateWords
 * checks the source revision, the page and word limits, and each word box. Review maps every used
 * code point to a glyph of the chosen or bundled font, applies TextHold and the embedding-flag
 * test, and collects HOLD findings. Prepare snapshots the record, reruns Review on that snapshot
 * and, only when no HOLD remains, passes it to DocumentTools.AddOcr. Capture reads a whole font
 * file within a byte budget and keys it by its SHA-256 hash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.Filters;
using RenraVik.Core;
namespace RenraVik.Pdf;

/// <summary>Reviewed OCR changes, the captured font and the exact review that authorized the new sidecar.</summary>
public sealed record OcrFontPreparation(PdfJob Document, OcrRecord Record, OcrFontReview Review);

public static partial class OcrFonts
{
 public const int MaximumFontBytes=16777216;
 /// <summary>Captures a small user-selected TTF and validates the font parser before its name/bytes can be embedded as a new invisible layer.</summary>
 public static CapturedOcrFont Capture(string path)=>CaptureBounded(path,MaximumFontBytes,null);
 /// <summary>
 /// The file is capped by the smaller of maximumBytes and MaximumFontBytes. The reading callback
 /// gets the length before any bytes are read, so a caller can charge a shared budget. The int
 /// casts hold because the length has already been limited to 16 MiB.
 /// </summary>
 internal static CapturedOcrFont CaptureBounded(string path,int maximumBytes,Action<int>? reading)
 {
  using var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
  if(input.Length<100||input.Length>MaximumFontBytes||input.Length>maximumBytes)throw new LayoutException("The static TTF is outside the 100-byte–16MiB limit or the remaining search byte budget.");
  reading?.Invoke((int)input.Length);
  var bytes=new byte[(int)input.Length];
  input.ReadExactly(bytes);
  var font=new CapturedOcrFont(Path.GetFileName(path),Hash(bytes),bytes);
  // The result is discarded; the call runs the Face parser on the bytes so the font is returned
  // only after they have been parsed.
  _=Face(font);
  return font;
 }
 static string Hash(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes));

 // Validates the reviewed pages, words and word boxes against the current source revision.
 public static void ValidateWords(PdfJob source,OcrRecord record){
  if(record.SourceSha256!=source.Sha256)throw new LayoutException("This reviewed OCR belongs to a different PDF revision. Recognise and review the current document again.");
  if(record.Pages is null||record.Pages.Length<1||record.Pages.Length>200||record.Pages.Any(p=>p is null||p.Words is null)||record.Pages.Select(p=>p.Page).Distinct().Count()!=record.Pages.Length)throw new LayoutException("Choose 1–200 distinct recognised pages.");
  var words=record.Pages.Sum(p=>(long)p.Words.Length);if(words<1||words>50000)throw new LayoutException("Review 1–50,000 OCR words per layer.");
  var fieldBudget=2000000L;
  foreach(var p in record.Pages){
   // Page is zero-based here; Review later reports pages one-based.
   if(p.Page<0||p.Page>=source.Pages.Count||!double.IsFinite(p.Angle)||Math.Abs(p.Angle)>2)throw new LayoutException("Searchable layers need a valid upright page within 2°. Straighten/reorient it, then recognise again.");
   var pageSize=source.Pages[p.Page].Size(BoxKind.Crop,0);
   // A box may overrun the crop size by 0.1 to absorb rounding: on a page 612 wide, X=600 with
   // Width=12.05 ends at 612.05 and passes, while Width=12.2 fails.
   foreach(var w in p.Words)if(w is null||string.IsNullOrWhiteSpace(w.Text)||w.Text.Length>500||!new[]{w.X,w.Y,w.Width,w.Height}.All(double.IsFinite)||w.Width<=0||w.Height<=0||w.X<0||w.Y<0||w.X+w.Width>pageSize.Width+.1||w.Y+w.Height>pageSize.Height+.1)throw new LayoutException("Each reviewed word needs 1–500 characters and a finite positive box inside its page.");
  }
  // Counts UTF-16 units (Length) across every word of every page, and runs only after all boxes
  // have passed.
  if(record.Pages.Sum(p=>(long)p.Words.Sum(w=>w.Text.Length))>fieldBudget)throw new LayoutException("Review at most two million OCR text characters per layer.");
 }
 // Conservatively holds controls, combining marks, virtual encodings and complex-script ranges.
 internal static string? TextHold(System.Text.Rune r){
  // Returns a reason to hold the code point, or null when it may be embedded. The tests run in
  // order: disallowed categories and U+FFFD, then fixed ranges that are always held, then any
  // letter outside the allowed ranges. For example, U+0301, a non-spacing mark, is held by the
  // first test, while U+00E9 is a lowercase letter at or below 0x058F and returns null.
  var c=System.Text.Rune.GetUnicodeCategory(r);int value=r.Value;
  if(c is UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.OtherNotAssigned or UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark or UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse || value==0xfffd)return "Combining marks, replacement characters, private/unassigned codes, directional controls or joining sequences need reviewed normalization/shaping; glyph coverage alone is insufficient.";
  if((value>=0x0590&&value<=0x109f)||(value>=0x1100&&value<=0x11ff)||(value>=0x1700&&value<=0x1cff)||(value>=0xfb1d&&value<=0xfdff)||(value>=0xfe70&&value<=0xfeff))return "This script needs shaping or bidirectional positioning that this layer does not implement. Keep the transcript or use a qualified language-aware OCR editor.";
  if(c is UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter or UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter && !(
    value<=0x058f||(value>=0x10a0&&value<=0x10ff)||(value>=0x1e00&&value<=0x1fff)||(value>=0x3040&&value<=0x30ff)||(value>=0x3400&&value<=0x9fff)||(value>=0xa720&&value<=0xa7ff)||(value>=0xab30&&value<=0xab6f)||(value>=0xac00&&value<=0xd7af)||(value>=0xf900&&value<=0xfaff)||(value>=0xff21&&value<=0xff5a)||(value>=0x20000&&value<=0x323af)))
   return "This script needs shaping, bidirectional or unqualified positioning support. Keep the transcript; selecting a covering font alone does not make this OCR layer dependable.";
  return null;
 }
 /// <summary>Evaluates font format, character mapping and usable glyphs. A passing result still requires review of the OCR transcript itself.</summary>
 public static OcrFontReview Review(PdfJob source,OcrRecord record)
 {
  // When the record has no font, the bundled NotoSans-Regular.ttf in the app's Fonts folder is
  // captured and reviewed instead.
  ValidateWords(source,record);var font=record.Font??Capture(Path.Combine(AppContext.BaseDirectory,"Fonts","NotoSans-Regular.ttf"));var face=Face(font);
  var findings=new List<string>();
  if(!EmbeddingAllowed(face.EmbeddingFlags))findings.Add("HOLD · This editable-PDF workflow requires installable or editable outline embedding. Restricted, preview/print-only, bitmap-only, contradictory or unknown font permissions are not accepted. Choose a permitted font; no font license is changed.");
  var used=new Dictionary<int,HashSet<int>>();
  // Maps each distinct code point to the one-based page numbers where it occurs, for the
  // per-character report.
  foreach(var page in record.Pages)foreach(var word in page.Words)foreach(var rune in word.Text.EnumerateRunes()){if(!used.TryGetValue(rune.Value,out var pages))used[rune.Value]=pages=[];pages.Add(page.Page+1);}
  if(used.Count>20000)throw new LayoutException("The OCR layer exceeds 20,000 distinct Unicode characters.");
  // Characters are checked in code-point order. A glyph index outside 1 to GlyphCount-1 replaces
  // any TextHold reason, and mapping errors from the face become a LayoutException.
  var characters=used.OrderBy(p=>p.Key).Select(p=>{int glyph;string? hold;try{glyph=face.Glyph(p.Key);}catch(Exception ex)when(ex is ArgumentException or OverflowException){throw new LayoutException("The font has an invalid used-character mapping: "+ex.Message);}hold=TextHold(new System.Text.Rune(p.Key));if(glyph<=0||glyph>=face.GlyphCount)hold="The selected font has no usable glyph for this character.";return new OcrCharacterCheck(p.Key,char.ConvertFromUtf32(p.Key),glyph,[.. p.Value.Order()],hold is null,hold??"Glyph and one-to-one Unicode mapping supported; human OCR review remains required.");}).ToArray();
  // Only the first 20 unsupported characters are spelled out in this single HOLD finding.
  if(characters.Any(c=>!c.Supported))findings.Add("HOLD · "+string.Join("; ",characters.Where(c=>!c.Supported).Take(20).Select(c=>$"U+{c.Unicode:X4} “{c.Character}” on page {string.Join(",",c.Pages)}: {c.Explanation}")));
  findings.Add("The font is captured by SHA-256 and embedded whole, including when no-subsetting is required. This is font-flag inspection, not a license purchase or a guarantee about your contract rights.");
  findings.Add("Printed artwork stays unchanged. OCR remains untagged invisible text in reviewed word order; no PDF/UA, complex-script shaping, kerning, vertical text or automatic reading-order correction is claimed.");
  // CanApply is true only when no finding starts with HOLD.
  return new(face.Name,font.Sha256,face.EmbeddingFlags,!findings.Any(f=>f.StartsWith("HOLD")),characters,[.. findings]);
 }
 /// <summary>Captures one static TrueType font and adds the reviewed invisible OCR layer, never changing the printed page.</summary>
 public static OcrFontPreparation Prepare(PdfJob source,OcrRecord record)
 {
  ValidateWords(source,record);
  var font=record.Font??Capture(Path.Combine(AppContext.BaseDirectory,"Fonts","NotoSans-Regular.ttf"));
  // Copies the page and word arrays and the font bytes, so the record that is reviewed, applied
  // and returned is one snapshot that later changes to the caller's arrays cannot reach.
  var reviewed=record with {Pages=[.. record.Pages.Select(p=>p with{Words=[.. p.Words]})],Font=font with{Data=[..font.Data]}};
  var review=Review(source,reviewed);
  // All HOLD findings are joined, one per line, into the exception message.
  if(!review.CanApply)throw new LayoutException(string.Join("\n",review.Findings.Where(f=>f.StartsWith("HOLD"))));
  return new(DocumentTools.AddOcr(source,reviewed),reviewed,review);
 }
 /// <summary>
 /// Passes when no bit outside 0x30E is set, the 0x0E bits equal 0 or 8, and bit 0x200 is clear: 0
 /// and 0x108 pass, while 4 and 0x208 fail.
 /// </summary>
 internal static bool EmbeddingAllowed(int flags)=>(flags&~0x30e)==0 && ((flags&0x0e) is 0 or 8) && (flags&0x0200)==0;
}
