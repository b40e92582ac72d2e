/*
 * Cover artwork placement: role, page, fit, box, offsets and scale percent.
 */
using RenraVik.Core;

namespace RenraVik.Pdf;

public record CoverArtwork(string Role, int Page = 0, CoverArtworkFit Fit = CoverArtworkFit.ActualSize, BoxKind Box = BoxKind.TrimBox, double OffsetX = 0, double OffsetY = 0, double ScalePercent = 100);
