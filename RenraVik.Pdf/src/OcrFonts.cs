/*
 * Records for checking a captured font against recognised text: the font bytes with their hash,
 * one result per character, and the overall review.
 */
namespace RenraVik.Pdf
{
    public sealed record CapturedOcrFont(string Name, string Sha256, byte[] Data);
    public sealed record OcrCharacterCheck(int Unicode, string Character, int Glyph, int[] Pages, bool Supported, string Explanation);
    public sealed record OcrFontReview(string FontName, string FontSha256, int EmbeddingFlags, bool CanApply,
        OcrCharacterCheck[] Characters, string[] Findings);
}
