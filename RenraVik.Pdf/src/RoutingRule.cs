/*
 * One routing condition set: an optional filename glob, a page-count range and an optional
 * physical size on one explicit page box, pointing at the RoutingTarget it selects.
 */
namespace RenraVik.Pdf;

public sealed record RoutingRule(string Id, string Name, string ProfileId, string? FilenamePattern, int? MinimumPages, int? MaximumPages, RoutingSizeRule? Size, bool Enabled);
