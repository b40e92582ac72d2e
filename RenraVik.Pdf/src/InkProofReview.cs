/*
 * Holds a proof's review summary, which InkProofResult copies through JSON and reads for raster
 * size, millimetre size and the ink threshold.
 */
using System.Text.Json;

namespace RenraVik.Pdf;

public sealed record InkProofReview(
    string SourceSha256,
    string Fingerprint,
    InkProofEngine Engine,
    InkProofOptions Options,
    InkProofProfile[] Profiles,
    InkOutputIntent[] OutputIntents,
    int Width,
    int Height,
    double WidthMm,
    double HeightMm,
    string[] Colourants,
    double MaximumProcessTac,
    double PixelsAboveThresholdPercent,
    string Scope);
