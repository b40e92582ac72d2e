/*
 * Positional records nest field specs inside a tool spec, and record equality compares the Fields
 * array by reference.
 */
namespace RenraVik.App;

public record FieldSpec(string Key, string Label, string Value, string Hint);
public record ToolSpec(string Id, string Group, string Title, string Summary,
                       string Diagram, FieldSpec[] Fields);
