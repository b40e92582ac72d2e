/*
 * Declares the kinds of placeable object and an immutable record for one of them, defaulting to
 * an 80 by 12 box at 10,10 on all pages.
 */
namespace RenraVik.Pdf
{
    /// <summary>
    /// Declaration order fixes each kind's integer value, with Text being zero.
    /// </summary>
    public enum MergeElementKind
    {
        Text,
        Barcode,
        Rule,
        Fill,
        Image,
        Qr,
        Picture = Image,
        QrCode = Qr
    }

    /// One positioned object in a template page
    public sealed record MergeElement(
        string Id,
        MergeElementKind Kind, // text / barcode / rule / fill
        string Value, // text, "{Column}", or a #hex colour
        double X = 10,
        double Y = 10,
        double Width = 80,
        double Height = 12,
        double FontSize = 12,
        string Pages = "all",
        string Colour = "#000000", // text / shape colour
        bool Required = true,
        string WhenColumn = "", // show this element only on pages/stubs whose record has
        string WhenEquals = ""); // <column> = <value>
}
