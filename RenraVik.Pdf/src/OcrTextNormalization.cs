/*
 * Composes each reviewed OCR word into Unicode NFC after checking the words against the source,
 * lists every word whose text changed, rebuilds page text from the composed words and repeats the
 * font review on the result, so the returned record is checked in the form it will be saved.
 */
using System.Text;
using PdfSharp.Pdf;
using RenraVik.Core;
namespace RenraVik.Pdf
{
/// <summary>One canonical equivalence correction shown before committing normalized text.</summary>
public sealed record OcrCanonicalChange(int Page,int Word,string Before,string After);
/// <summary>Complete review for a Unicode normalization of installed-font searchable text.</summary>
/// <param name="Record">The source-checked record with only exact canonical substitutions.</param>
public sealed record OcrCanonicalReview(OcrRecord Record,OcrCanonicalChange[] Changes,OcrFontReview FontReview);
/// <summary>Reviews a narrow, reversible Unicode choice rather than silently changing OCR wording or scope.</summary>
/// <remarks>OCR often emits runs of precomposed and decomposed Latin text that may display, search and sort
/// differently. NFC composes only those canonical equivalents. NFKC and expansions can restyle caller words such as
/// circled/fullwidth text, ligatures, ½ and non-breaking spaces, so are deliberately not part of this helper.
/// This helper also does not perform spelling or geometry changes.
/// No source pixel is submitted to OCR or changed by this deterministic transformation.</remarks>
public static class OcrTextNormalization
{public const string Scope="Optional Unicode NFC composition of reviewed OCR words, such as e + combining acute → é. This preserves canonical text equivalence, retains word boxes/order and leaves scan pixels unchanged. It does not perform compatibility replacement, ligature expansion, spelling correction, bidirectional layout or complex-script shaping. The resulting text must still pass the selected captured font's glyph and embedding checks.";
/// <summary>Creates a reviewed NFC project without approximating unavailable glyphs.</summary>
public static OcrCanonicalReview Review(PdfJob source,OcrRecord record)
{OcrFonts.ValidateWords(source,record);
// Filled as a side effect of the word projection, so it is complete only after the inner ToArray
// calls have run.
var changes=new List<OcrCanonicalChange>();try
{var pages=record.Pages.Select(page=>page with{Words=page.Words.Select((word,index)=>
{var normalized=word.Text.Normalize(NormalizationForm.FormC);if(normalized!=word.Text)changes.Add(new(page.Page+1,index+1,word.Text,normalized));
// Page text is rebuilt by joining the words with single spaces, so any other spacing in the
// original page text is replaced; positions are reported 1-based, so page.Page 0, word 0 is listed
// as 1,1.
return word with{Text=normalized};}).ToArray()}).Select(page=>page with{Text=string.Join(" ",page.Words.Select(w=>w.Text))}).ToArray();
// Fonts are reviewed on the composed text because composition can need a glyph, such as é, that
// the decomposed form did not.
var canonical=record with{Pages=pages};var review=OcrFonts.Review(source,canonical);return new(canonical,changes.ToArray(),review);}
catch(ArgumentException error){throw new LayoutException("OCR normalization requires valid Unicode text. Correct the reviewed words first: "+error.Message);}}}
}
