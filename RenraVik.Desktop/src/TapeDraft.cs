/*
 * Pairs a page number with a PageRectangle in one immutable record.
 */
using RenraVik.Core;

namespace RenraVik.App;

internal record TapeDraft(int Page, PageRectangle Rectangle);
