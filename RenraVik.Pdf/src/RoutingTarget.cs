/*
 * A tested hot-folder profile a routing rule can select, under its own identity.
 */
namespace RenraVik.Pdf;

public sealed record RoutingTarget(string Id, HotFolderProfile Profile);
