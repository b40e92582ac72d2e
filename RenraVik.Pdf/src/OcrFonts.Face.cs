/*
 * Parses a captured OCR font after checking its bytes still match the hash it was captured with.
 */
using RenraVik.Core;

namespace RenraVik.Pdf;

public static partial class OcrFonts
{
 /// <summary>The parsed face of a captured font; bytes changed since capture are refused.</summary>
 public static TrueTypeFont Face(CapturedOcrFont font)
 {
  if(font?.Data is null||!string.Equals(Hash(font.Data),font.Sha256,StringComparison.OrdinalIgnoreCase))throw new LayoutException("The captured OCR font bytes do not match their recorded SHA-256. Choose the font again.");
  return new TrueTypeFont(font.Data,font.Name);
 }
}
