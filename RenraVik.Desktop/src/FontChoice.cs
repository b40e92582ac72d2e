/*
 * Holds a font's name, family and disk path, displayed by name alone.
 */
namespace RenraVik.App;

/// <summary>One row in the workstation font picker. Path is the source on disk.</summary>
internal record FontChoice(string Name, string Family, string Path)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print all three properties.
    /// </summary>
    public override string ToString() => Name;
}
