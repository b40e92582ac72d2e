/*
 * Holds one candidate font's coverage and embedding results; the read-only properties format the
 * counts for display, so 18 covered of 20 shows "18 / 20".
 */
using System.Text.Json;
using RenraVik.Core;
namespace RenraVik.Pdf;

public sealed record OcrFontCandidate(string Path,string FontName,string FontSha256,int TotalCharacters,int GlyphCovered,int SupportedCharacters,int EmbeddingFlags,bool EmbeddingAllowed,bool CanReview,string Explanation)
{
 public string Coverage=>$"{GlyphCovered} / {TotalCharacters}";
 public string Supported=>$"{SupportedCharacters} / {TotalCharacters}";
 public string Status=>CanReview?"All supported · review next":"HOLD";
}
