/*
 * Decodes a JPEG into tightly packed RGB bytes for colour conversion, and reports a text identity
 * of the decoding path. The identity includes the WindowsCodecs.dll file version and the fixed
 * decode settings. Decode forces the JPEG codec, requires exactly one frame at the stated size,
 * and reads BGRA without scaling, colour management or EXIF rotation. It rejects any pixel that is
 * not opaque, then drops alpha and reorders each pixel to RGB.
 */
using System.Diagnostics;
using RenraVik.Core;
using Windows.Graphics.Imaging;

/// <summary>
/// Windows-only JPEG decoding through the built-in WIC JPEG codec and
/// Windows.Graphics.Imaging. Opaque straight pixels, DoNotColorManage,
/// IgnoreExifOrientation, identity dimensions. Any transparency is rejected
/// rather than flattened.
/// </summary>
internal static class JpegPixels
{
    internal static string Identity
    {
        get
        {
            // The version is read from the system directory on every access. If the file reports
            // no version, the text reads "unreported".
            var version = FileVersionInfo.GetVersionInfo(Path.Combine(
                Environment.SystemDirectory, "WindowsCodecs.dll"));
            return "Windows built-in JPEG / Windows.Graphics.Imaging; " +
                (version.FileVersion ?? "unreported") +
                "; RGBA8 straight, DoNotColorManage, IgnoreExifOrientation, identity scale";
        }
    }

    internal static async Task<byte[]> Decode(byte[] encoded, int width, int height)
    {
        using var stream = new MemoryStream(encoded);
        var decoder = await BitmapDecoder.CreateAsync(
            BitmapDecoder.JpegDecoderId,
            stream.AsRandomAccessStream());
        // Mismatched dimensions or several frames reject the whole image before any pixels are
        // read.
        if (decoder.FrameCount != 1
            || decoder.PixelWidth != (uint)width
            || decoder.PixelHeight != (uint)height)
        {
            throw new LayoutException(
                "Windows decoded different JPEG dimensions or multiple frames; no pixels were accepted.");
        }
        var pixels = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Straight,
            new BitmapTransform(),
            ExifOrientationMode.IgnoreExifOrientation,
            ColorManagementMode.DoNotColorManage);
        var quad = pixels.DetachPixelData();
        // For example, a 4 by 2 image must give 32 BGRA bytes, which becomes 24 RGB bytes below.
        if (quad.Length != checked(width * height * 4))
        {
            throw new LayoutException("Windows returned an unexpected JPEG pixel count.");
        }
        // checked makes an overflowing size throw instead of producing a short buffer.
        var output = new byte[checked(width * height * 3)];
        for (int source = 0, target = 0; source < quad.Length; source += 4, target += 3)
        {
            if (quad[source + 3] != 255)
            {
                throw new LayoutException(
                    "The JPEG decoder returned nonopaque pixels; transparency was not flattened.");
            }
            // The source is stored as B, G, R, A. The bytes are copied in reverse so the output
            // reads R, G, B.
            output[target] = quad[source + 2];
            output[target + 1] = quad[source + 1];
            output[target + 2] = quad[source];
        }
        return output;
    }
}
