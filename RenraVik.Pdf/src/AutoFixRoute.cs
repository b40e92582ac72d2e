/*
 * Describes one automatic repair route offered to users, with optional request.
 */
using RenraVik.Core;

namespace RenraVik.Pdf;

public record AutoFixRoute(string Id, string Label, string Explanation, ToolRequest? Request = null, LayoutSettings? Layout = null, string Tool = "");
