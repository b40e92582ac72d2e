/*
 * Turns page-order text into zero-based page indexes for a document of count pages. Empty text,
 * "all", "odd" and "even" are answered at once. Any other text is split on commas, and each item
 * becomes one page, a range, or, when blanks is set, the placeholder -1. The local ReadPage
 * resolves numbers and LAST offsets and rejects pages outside 1..count.
 */
using System.Text.RegularExpressions;

namespace RenraVik.Core
{
    /// <summary>Parses page order text such as 4,1,2,3, 1..8, LAST..5, odd or even.</summary>
    public static class PageRange
    {
        public static int[] Parse(string expression, int count, bool blanks = false)
        {
            if (count < 1) throw new LayoutException("Open a document first.");
            expression = expression.Trim().ToLowerInvariant();
            if (expression is "" or "all") return [.. Enumerable.Range(0, count)];
            // "odd" keeps even indexes because index 0 is page 1, so count 5 with "odd" gives
            // 0,2,4, which are pages 1,3,5.
            if (expression is "odd" or "even")
                return [.. Enumerable.Range(0, count).Where(i => i % 2 == (expression == "odd" ? 0 : 1))];

            var result = new List<int>();
            foreach (string item in expression.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (blanks && item == "blank") { result.Add(-1); continue; }
                // Only the digit-dash-digit form is rewritten, so "3-6" becomes "3..6" while
                // "last-2" keeps its dash as an offset.
                string normalized = Regex.Replace(item, @"^(\d+)-(\d+)$", "$1..$2");
                string[] range = normalized.Split("..", StringSplitOptions.None);
                if (range.Length == 1)
                {
                    result.Add(ReadPage(normalized));
                }
                else if (range.Length == 2)
                {
                    int start = ReadPage(range[0]), end = ReadPage(range[1]);
                    // Descending ranges are allowed: "8..5" yields indexes 7,6,5,4. Both ends are
                    // already bounds-checked, so stepping always reaches end.
                    int step = start <= end ? 1 : -1;
                    for (int page = start; ; page += step)
                    {
                        result.Add(page);
                        if (page == end) break;
                    }
                }
                else throw new LayoutException("Use comma-separated page numbers or ranges such as 1..4, LAST..5.");
                // The limit is checked after each item has been fully added.
                if (result.Count > 2000)
                    throw new LayoutException("A page order can contain at most 2,000 pages.");
            }
            // Text such as ",," splits into no items and ends up here.
            if (result.Count == 0) throw new LayoutException("Choose at least one page.");
            return [.. result];

            int ReadPage(string value)
            {
                value = value.Trim();
                int page;
                // After "last", the rest is read as a signed offset, so "last-2" in a 10-page
                // document gives page 8, which is index 7.
                if (value.StartsWith("last"))
                {
                    page = count;
                    if (value.Length > 4)
                    {
                        if (!int.TryParse(value[4..], out int offset)) throw new LayoutException("Use LAST, LAST-1 or LAST-2.");
                        page += offset;
                    }
                }
                else if (!int.TryParse(value, out page))
                    throw new LayoutException("Use page numbers, ranges (1..4), LAST, odd or even.");
                if (page < 1 || page > count) throw new LayoutException($"Page {page} is outside this {count}-page document.");
                // Callers get zero-based indexes.
                return page - 1;
            }
        }
    }
}
