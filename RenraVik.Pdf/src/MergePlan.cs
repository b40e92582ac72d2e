namespace RenraVik.Pdf
{
    /// A data merge: the template layout reproduced for every matching CSV row, in CSV row order.
    public sealed record MergePlan(
        string Name,
        MergeElement[] Elements, // freeform, evaluated on each delivered page (Pages picks which)
        string TemplatePages = "1", // pages of the template that form the base layout (e.g. "1-2")
        string Records = "all", // "all" or "0,2-5": which CSV rows to produce
        string PagesColumn = "", // a CSV column holding the row's page count ("" = one section, one template pass)
        string FilterColumn = "", // only rows where FilterColumn = FilterEquals
        string FilterEquals = "",
        string UniqueColumn = "", // dedupe on this column
        bool PadSectionsToEven = false); // append a blank back to any odd section
}
