namespace RenraVik.Pdf
{
    /// A parsed CSV: its headers, and each row's values.
    public sealed record MergeCsv(string[] Headers, string[][] Rows);
}
