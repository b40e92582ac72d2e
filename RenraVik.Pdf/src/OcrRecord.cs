/*
 * Recognized pages for one source hash and language, optionally with a font.
 */
using RenraVik.Core;

namespace RenraVik.Pdf;

public record OcrRecord(string SourceSha256, string Language, RecognizedPage[] Pages, CapturedOcrFont? Font = null);
