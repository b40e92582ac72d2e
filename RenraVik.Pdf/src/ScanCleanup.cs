/*
 * Plain records carrying cleanup settings, raw pixel buffers, deskew estimates and per-page
 * inspection findings between scan steps; only the inspection record computes anything.
 */
namespace RenraVik.Pdf;

// Face-up scanner/photo remediation. A scan is not assumed to be a perfectly straight sheet: deskew is
// explicit.
public sealed record ScanCleanupSettings(double ClockwiseDegrees = 0, double Brightness = 0, double Contrast = 0, bool Monochrome = false, int Threshold = 150);

public sealed record DeskewEstimate(double? ClockwiseDegrees, double Confidence, string Explanation);

public sealed record ScanPixels(int Width, int Height, byte[] Bgra);

/// <summary>
/// Pages holding only images or annotations need no flatten consent.
/// </summary>
public sealed record ScanPageInspection(int Page, bool HasImages, bool HasText, bool HasVectorOrUnknown, bool HasAnnotations, string Explanation)
{
    // Every page with text or vector/unknown content requires flatten consent.
    public bool NeedsFlattenConsent => HasText || HasVectorOrUnknown;
}
