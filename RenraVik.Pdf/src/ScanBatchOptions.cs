/*
 * Batch-scanning settings, held as an immutable record whose defaults apply to every parameter a
 * caller omits.
 */
namespace RenraVik.Pdf;

public sealed record ScanBatchOptions(
    string Pages = "all", int Dpi = 150, int QuarterTurns = 0, double ClockwiseDegrees = 0,
    double Brightness = 0, double Contrast = 0, bool Monochrome = false, int Threshold = 150,
    double Left = 0, double Top = 0, double Right = 0, double Bottom = 0, bool EstimateEach = false,
    bool AllowFlatten = false);
