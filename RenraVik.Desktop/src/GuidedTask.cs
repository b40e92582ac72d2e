/*
 * Holds one guided help task as a positional record of text fields and ordered step and tool
 * arrays.
 */
using System.Collections.Frozen;

namespace RenraVik.App;

/// <summary>
/// Record equality compares Steps and Tools by array reference, not by their elements.
/// </summary>
internal record GuidedTask(
    string Group,
    string Title,
    string Outcome,
    string[] Steps,
    string[] Tools,
    string Review);
