/*
 * Holds one pixel's coverage percentage per plate and its process and non-process totals.
 */
namespace RenraVik.Pdf;

public sealed record InkPointerSample(
    int X,
    int Y,
    double Xmm,
    double Ymm,
    IReadOnlyDictionary<string,double> Colourants,
    double ProcessTac,
    double AdditionalSpotTotal);
