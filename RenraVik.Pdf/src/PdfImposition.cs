/*
 * Records passing reading-order and figure alt-text data between identifiers.
 */
namespace RenraVik.Pdf;

public sealed record AccessibilitySiblingOrder(string ParentId, string[] ChildIds);
public sealed record AccessibilityFigureAlt(string NodeId, string Alt);
