/*
 * Holds the settings for standardising pages: the page selection, orientation, rotation direction,
 * target size and how artwork fits.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>
/// Defaults are page selection "all", portrait, clockwise, size kept and proportional fit, with
/// width and height null.
/// </summary>
public sealed record StandardisationOptions(
    string Pages = "all",
    StandardOrientation Orientation = StandardOrientation.Portrait,
    StandardRotationDirection Direction = StandardRotationDirection.Clockwise,
    StandardPageSize Size = StandardPageSize.Keep,
    StandardArtworkFit Artwork = StandardArtworkFit.ProportionalFit,
    double? WidthMm = null,
    double? HeightMm = null,
    double SquareToleranceMm = 0.1,
    int Version = 1);
