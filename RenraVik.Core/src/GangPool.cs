/*
 * Record holding version, revision, gang orders and press runs.
 */
namespace RenraVik.Core;

public record GangPool(int Version, int Revision, GangOrder[] Orders, GangRun[] Runs)
{
    /// <summary>
    /// Each access builds a new instance: version 1, revision 0, no entries.
    /// </summary>
    public static GangPool Empty => new(1, 0, Array.Empty<GangOrder>(), Array.Empty<GangRun>());
}
