/*
 * RebaseSheets: carries one recorded step's sheet-edit change onto the current sheet edits when an
 * earlier step was changed, matching entries by identity rather than by position. Reapply replays an
 * edited draft of the steps against the snapshot it was edited from.
 */
using RenraVik.Core;

namespace RenraVik.Pdf;

public sealed partial class JobTimeline
{
    /// <summary>
    /// Replays the edited steps only while the retained history still ends at the captured
    /// document and layout, so a draft made against an older snapshot is refused.
    /// </summary>
    public static TimelineReplay Reapply(JobTimeline retained, IReadOnlyList<JobStep> draft, PdfJob current, LayoutSettings layout)
    {
        retained.VerifyCurrent(current, layout);
        return retained.Recalculate(draft);
    }

    /// <summary>
    /// Applies the step's change (before → after) to the current list: entries the step removed are
    /// removed, entries it edited take their edited value, and entries it added are inserted after
    /// the nearest preceding entry that still exists (or first). Entries the step did not touch keep
    /// their current value and order.
    /// </summary>
    static (SheetEdit[], string[]) RebaseSheets(SheetEdit[] current, string[] currentIds, SheetEdit[] before, string[] beforeIds, SheetEdit[] after, string[] afterIds)
    {
        var list = currentIds.Zip(current, (id, edit) => (Id: id, Edit: edit)).ToList();
        var previous = beforeIds.Zip(before, (id, edit) => (id, edit)).ToDictionary(p => p.id, p => p.edit);
        var kept = afterIds.ToHashSet();
        list.RemoveAll(item => previous.ContainsKey(item.Id) && !kept.Contains(item.Id));
        for (int i = 0; i < after.Length; i++)
        {
            int at = list.FindIndex(item => item.Id == afterIds[i]);
            if (previous.TryGetValue(afterIds[i], out var old))
            {
                // An entry the step left unchanged keeps whatever the current list holds.
                if (at >= 0 && old != after[i]) list[at] = (afterIds[i], after[i]);
                continue;
            }
            if (at >= 0) continue;
            int anchor = -1;
            for (int j = i - 1; j >= 0 && anchor < 0; j--) anchor = list.FindIndex(item => item.Id == afterIds[j]);
            list.Insert(anchor + 1, (afterIds[i], after[i]));
        }
        return ([.. list.Select(item => item.Edit)], [.. list.Select(item => item.Id)]);
    }
}
