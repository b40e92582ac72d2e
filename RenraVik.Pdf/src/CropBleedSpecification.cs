/*
 * Immutable records with value equality describe crop-and-bleed settings and per-page box results.
 */
namespace RenraVik.Pdf;

/// <summary>
/// Defaults, 12 per side and 3 bleed, are in the unit named by Unit; nothing here converts or
/// range-checks them.
/// </summary>
public sealed record CropBleedPreset(string Name = "Print trim", string Unit = "mm", double Left = 12, double Top = 12, double Right = 12, double Bottom = 12, double Bleed = 3, bool Mirror = false, bool Marks = true, double MarkGap = 2, double MarkLength = 4);
public sealed record CropBleedSpecification(int Version, string SourceSha256, string Pages, CropBleedPreset Preset);
/// <summary>
/// Nothing here checks the trim or bleed boxes against Width and Height.
/// </summary>
public sealed record CropBleedGeometry(int Page, double Width, double Height, double TrimX, double TrimY, double TrimWidth, double TrimHeight, double BleedX, double BleedY, double BleedWidth, double BleedHeight);
