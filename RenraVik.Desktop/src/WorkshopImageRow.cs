/*
 * Holds one workshop image's name, caption, encoded bytes and pixel size, and packs the first
 * three into an ImageWorkshop.Asset.
 */
using System.Windows;
using RenraVik.Core;
using RenraVik.Pdf;
using WpfPoint = System.Windows.Point;

namespace RenraVik.App;

internal sealed class WorkshopImageRow
{
    public string Name { get; set; } = "";
    public string Caption { get; set; } = "";
    public byte[] Bytes { get; set; } = Array.Empty<byte>();
    public int Width { get; set; }
    public int Height { get; set; }

    internal ImageWorkshop.Asset Asset() => new(Name, Caption, Bytes);
}
