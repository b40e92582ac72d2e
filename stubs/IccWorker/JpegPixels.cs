/*
 * STAND-IN for RenraVikIccWorker/src/JpegPixels.cs (the Windows built-in JPEG codec through
 * Windows.Graphics.Imaging), used by the helper's Linux build. SkiaSharp's JPEG codec decodes one
 * frame of exactly the stated size, without colour management or EXIF rotation, rejects pixels
 * that are not opaque and returns packed RGB. Identity names this decoder, not the Windows one.
 */
using RenraVik.Core;
using SkiaSharp;

internal static class JpegPixels
{
    internal static string Identity => "SkiaSharp JPEG codec (libjpeg-turbo) " + typeof(SKCodec).Assembly.GetName().Version + "; RGBA8 straight, no colour management, EXIF orientation ignored, identity scale";

    internal static Task<byte[]> Decode(byte[] encoded, int width, int height)
    {
        using var codec = SKCodec.Create(new MemoryStream(encoded)) ?? throw new LayoutException("The JPEG cannot be decoded.");
        if (codec.EncodedFormat != SKEncodedImageFormat.Jpeg || codec.FrameCount > 1 || codec.Info.Width != width || codec.Info.Height != height)
            throw new LayoutException("The decoder found different JPEG dimensions or multiple frames; no pixels were accepted.");
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        if (codec.GetPixels(bitmap.Info, bitmap.GetPixels()) != SKCodecResult.Success) throw new LayoutException("The JPEG cannot be decoded.");
        var quad = bitmap.Bytes;
        var output = new byte[checked(width * height * 3)];
        for (int source = 0, target = 0; source < quad.Length; source += 4, target += 3)
        {
            if (quad[source + 3] != 255) throw new LayoutException("The JPEG decoder returned nonopaque pixels; transparency was not flattened.");
            output[target] = quad[source]; output[target + 1] = quad[source + 1]; output[target + 2] = quad[source + 2];
        }
        return Task.FromResult(output);
    }
}
