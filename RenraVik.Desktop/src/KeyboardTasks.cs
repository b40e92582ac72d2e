/*
 * Lists the shortcut actions and default bindings, and turns user bindings into a checked,
 * normalized set. Validate calls Parse for each gesture and rejects unknown actions, repeated key
 * combinations and incomplete task bindings. It also rewrites each gesture in the converter's
 * invariant form. EditingFocus walks up from an element to tell whether key presses belong to a
 * text-editing control.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using RenraVik.Core;

namespace RenraVik.App;

internal sealed record ShortcutAction(string Id, string Title);
/// <summary>
/// TaskFile and TaskSha256 are only kept for the "task" action; Validate blanks them for all other
/// actions.
/// </summary>
public sealed record ShortcutBinding(string Action, string Gesture, string TaskFile = "", string TaskSha256 = "");

internal static class KeyboardTasks
{
    /// <summary>
    /// Tool actions use the "tool:" prefix plus the catalog Id, and a new array is built on every
    /// access.
    /// </summary>
    internal static ShortcutAction[] Actions => [
        new("open", "Open / add document"), new("save", "Save job"), new("undo", "Undo"), new("redo", "Redo"), new("print", "Direct print"), new("autosize", "Auto Fix / Auto Size"), new("fit", "Fit viewer"), new("rotate-view", "Rotate viewer"), new("task", "Saved task / sequence"),
        .. ToolCatalog.All.Select(t => new ShortcutAction("tool:" + t.Id, t.Title))];
    /// <summary>
    /// a.Id[5..] strips the five-character "tool:" prefix before asking whether the tool is
    /// allowed.
    /// </summary>
    internal static ShortcutAction[] AvailableActions => Actions.Where(a => !a.Id.StartsWith("tool:") || ProductContext.Allows(a.Id[5..])).ToArray();
    /// <summary>
    /// Redo has two defaults, and every key combination is distinct, so the defaults pass
    /// Validate's conflict check.
    /// </summary>
    internal static ShortcutBinding[] Defaults() => [
        new("open", "Ctrl+O"), new("save", "Ctrl+S"), new("undo", "Ctrl+Z"), new("redo", "Ctrl+Y"), new("redo", "Ctrl+Shift+Z"), new("print", "Ctrl+P"), new("tool:autofix", "Ctrl+Shift+F"), new("autosize", "Ctrl+Shift+A"), new("tool:document-assembly", "Ctrl+Shift+M"), new("tool:written-reports", "Ctrl+Shift+R"), new("tool:preferences", "Ctrl+Alt+P"), new("fit", "Ctrl+0")];

    internal static KeyGesture Parse(string text)
    {
        KeyGesture gesture;
        // Any conversion failure, including a null result, becomes a LayoutException that quotes
        // the entered text.
        try { gesture = (KeyGesture)(new KeyGestureConverter().ConvertFromInvariantString(text.Trim()) ?? throw new FormatException()); }
        catch { throw new LayoutException("Enter a shortcut such as Ctrl+Shift+F or F8: " + text); }
        // Examples: F5 alone passes; A alone is rejected; Ctrl+C is rejected; Ctrl+Shift+C passes
        // because the Control rule compares the modifiers exactly.
        var reserved = gesture.Key is Key.None or Key.Back or Key.Tab or Key.Enter or Key.Escape or Key.Delete or Key.F1 || gesture.Modifiers.HasFlag(ModifierKeys.Windows)
            || gesture.Modifiers == ModifierKeys.Alt && gesture.Key is Key.Space or Key.F4
            || gesture.Modifiers == ModifierKeys.Control && gesture.Key is Key.A or Key.C or Key.V or Key.X
            || gesture.Modifiers == ModifierKeys.None && gesture.Key is not (>= Key.F2 and <= Key.F12);
        if (reserved) throw new LayoutException("This key is reserved for text editing, page operations, Help or Windows. Choose a Ctrl/Alt combination or F2–F12.");
        return gesture;
    }
    internal static ShortcutBinding[] Validate(ShortcutBinding[]? bindings)
    {
        // A null array falls back to the defaults, which are then validated like user input.
        bindings ??= Defaults();
        if (bindings.Length > 200) throw new LayoutException("Use up to 200 keyboard assignments.");
        var keys = new HashSet<(Key, ModifierKeys)>(); var result = new List<ShortcutBinding>();
        foreach (var b in bindings)
        {
            if (b is null || !Actions.Any(a => a.Id == b.Action) || string.IsNullOrWhiteSpace(b.Gesture)) throw new LayoutException("Each shortcut needs a known action and key combination.");
            // Conflicts compare the parsed key and modifiers, so "ctrl+s" and "Ctrl+S" collide
            // however they are spelled.
            var g = Parse(b.Gesture); if (!keys.Add((g.Key, g.Modifiers))) throw new LayoutException("Shortcut conflict: " + b.Gesture + " is assigned more than once.");
            // A task binding needs a fully qualified path and a 64-character hexadecimal SHA-256
            // digest.
            if (b.Action == "task" && (!Path.IsPathFullyQualified(b.TaskFile) || b.TaskSha256.Length != 64 || !b.TaskSha256.All(Uri.IsHexDigit))) throw new LayoutException("Use Choose task file to capture a saved sequence for each task shortcut.");
            result.Add(b with { Gesture = new KeyGestureConverter().ConvertToInvariantString(g)!, TaskFile = b.Action=="task"?b.TaskFile:"", TaskSha256=b.Action=="task"?b.TaskSha256:"" });
        }
        return [.. result];
    }
    internal static bool EditingFocus(DependencyObject? item)
    {
        // Visual elements climb the visual tree and other elements climb the logical tree; the
        // loop stops when a parent is null.
        for (; item != null; item = item is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(item) : LogicalTreeHelper.GetParent(item))
            if (item is TextBoxBase or PasswordBox or ComboBox or DataGrid) return true; return false;
    }
}
