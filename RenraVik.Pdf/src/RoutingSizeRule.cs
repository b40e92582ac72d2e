/*
 * Physical size condition of a routing rule, measured in millimetres on the chosen box with
 * rotation and UserUnit applied.
 */
using RenraVik.Core;

namespace RenraVik.Pdf;

public sealed record RoutingSizeRule(BoxKind Box, double WidthMm, double HeightMm, RoutingOrientation Orientation, double ToleranceMm);
