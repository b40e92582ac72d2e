/*
 * Converts finishing marks between text entries of the form kind, axis, offset separated by
 * semicolons and typed records. It checks them against a job's unrotated front size and maps them
 * onto sheet coordinates for a placement.
 */
using System.Globalization;

namespace RenraVik.Core;

public enum GangFinishKind { Fold, Perforation, Score }
public record GangFinishMark(GangFinishKind Kind, bool Vertical, double At);

/// <summary>Per-job finish geometry in unrotated artwork coordinates: "Fold,X,148.5; Perforation,Y,20; Score,X,50".</summary>
public static class GangFinishingMarks
{
    public static GangFinishMark[] Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<GangFinishMark>();
        // Only the text length is capped here; Validate enforces the count of 20.
        if (text.Length > 2000) throw new LayoutException("Use up to 20 finishing marks per job.");
        return text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(line =>
        {
            var parts = line.Split(',', StringSplitOptions.TrimEntries);
            // The kind is matched case-insensitively, and the axis must be X or Y. The offset is
            // parsed with invariant culture, so a comma cannot serve as the decimal separator.
            if (parts.Length != 3 || !Enum.TryParse<GangFinishKind>(parts[0], true, out var kind) || !new[] { "X", "Y" }.Contains(parts[1].ToUpperInvariant()) || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var at))
                throw new LayoutException("Finishing marks: use Fold,X,148.5; Perforation,Y,20; Score,X,50 (mm from unrotated finished artwork top-left).");
            // An X axis means a vertical line measured from the artwork's left edge.
            return new GangFinishMark(kind, parts[1].Equals("X", StringComparison.OrdinalIgnoreCase), at);
        }).ToArray();
    }

    public static string Text(IEnumerable<GangFinishMark> marks) =>
        string.Join("; ", marks.Select(m => $"{m.Kind},{(m.Vertical ? "X" : "Y")},{m.At.ToString("0.###", CultureInfo.InvariantCulture)}"));

    public static void Validate(GangOrder order)
    {
        if (order.FinishingMarks is null || order.FinishingMarks.Length > 20)
            throw new LayoutException("Use up to 20 finishing marks per job.");
        // The offset must lie strictly between 0 and the width for vertical marks, or the height
        // for horizontal marks. Enum.IsDefined also rejects numeric kinds that Enum.TryParse
        // accepts.
        if (order.FinishingMarks.Any(m => m is null || !Enum.IsDefined(m.Kind) || !double.IsFinite(m.At) || m.At <= 0 || m.At >= (m.Vertical ? order.Front.Width : order.Front.Height)))
            throw new LayoutException("Fold/perforation/score coordinates must lie inside the unrotated finished artwork.");
    }

    /// <summary>Rotation-aware mark projection (true=X).</summary>
    public static (bool Vertical, double Coordinate) Project(GangFinishMark mark, GangPlacement p)
    {
        if (p.Rotation == 0) return (mark.Vertical, (mark.Vertical ? p.X : p.Y) + mark.At);
        // Any non-zero rotation swaps the axes. For example, X=10, Width=100 and a horizontal mark
        // at 20 gives a vertical line at x=90.
        return mark.Vertical ? (false, p.Y + mark.At) : (true, p.X + p.Width - mark.At);
    }
}
