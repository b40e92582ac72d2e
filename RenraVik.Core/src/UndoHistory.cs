/*
 * Keeps the states before edits as a bounded undo stack with a matching redo stack. Undo and Redo
 * each swap the caller's current state onto the opposite stack and return the stored snapshot.
 */
namespace RenraVik.Core;

/// <summary>A deliberately small multi-level undo/redo stack for document snapshots.</summary>
public sealed class UndoHistory<T>(int capacity = 50, Func<T, long>? size = null, long maxBytes = long.MaxValue)
{
    private readonly List<(string Name, T Snapshot)> undo = [];
    private readonly List<(string Name, T Snapshot)> redo = [];
    public int UndoCount => undo.Count;
    public int RedoCount => redo.Count;
    /// <summary>
    /// LastOrDefault on an empty list gives a default tuple with a null Name, which triggers the
    /// fallback text.
    /// </summary>
    public string UndoName => undo.LastOrDefault().Name ?? "Nothing to undo";
    public string RedoName => redo.LastOrDefault().Name ?? "Nothing to redo";

    public void Push(string name, T before)
    {
        undo.Add((name, before));
        while (undo.Count > 1 && (undo.Count > capacity || (size != null && undo.Sum(e => size(e.Snapshot)) > maxBytes))) undo.RemoveAt(0);
        // A new edit discards the redo branch.
        redo.Clear();
    }
    public T Undo(T current)
    {
        // With nothing to undo, the caller's state comes back unchanged.
        if (undo.Count == 0) return current;
        var entry = undo[^1]; undo.RemoveAt(undo.Count - 1);
        redo.Add((entry.Name, current));
        return entry.Snapshot;
    }
    public T Redo(T current)
    {
        if (redo.Count == 0) return current;
        var entry = redo[^1]; redo.RemoveAt(redo.Count - 1);
        undo.Add((entry.Name, current));
        return entry.Snapshot;
    }
    public void Clear() { undo.Clear(); redo.Clear(); }
}
