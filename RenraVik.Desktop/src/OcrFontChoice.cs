/*
 * Pairs an OCR font label with its path; lists display the label.
 */
namespace RenraVik.App;

internal sealed record OcrFontChoice(string Label, string Path)
{
    public override string ToString() => Label;
}
