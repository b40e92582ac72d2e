/*
 * Declares an immutable page-name rule; edits make copies through with-expressions.
 */
namespace RenraVik.App;

public sealed record PageNamePreset(string Name = "New name", string Group = "General", bool Enabled = true);
