/*
 * The header of one --convert-image-stdio request: the image's encoding, exact packed RGB geometry
 * and data length, followed on the wire by DataLength image bytes.
 */
namespace RenraVik.Pdf;

internal sealed record IccBitmapRequest(int Version, string Encoding, int Width, int Height, int Stride, int DataLength,
    CapturedIccProfile Source, CapturedIccProfile Destination, IccRenderingIntent Intent);
