/*
 * Pairs a source point with its target point, each given as X and Y coordinates.
 */
namespace RenraVik.Pdf;

public sealed record RegistrationPoint(
    double SourceX,
    double SourceY,
    double TargetX,
    double TargetY);
