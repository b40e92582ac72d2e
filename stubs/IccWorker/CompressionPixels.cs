/*
 * STAND-IN for RenraVikIccWorker/src/CompressionPixels.cs (Windows.Graphics.Imaging decode, Fant
 * resize and JPEG encode), used by the helper's Linux build. SkiaSharp decodes the JPEG or PNG,
 * checks for one frame of the stated size, resizes with high-quality sampling, rejects any pixel
 * that is not opaque and encodes a JPEG at the requested quality; no colour management or EXIF
 * rotation is applied.
 */
using RenraVik.Core;
using SkiaSharp;

internal static class CompressionPixels
{
    internal static Task<byte[]> Jpeg(byte[] encoded, int originalWidth, int originalHeight, int width, int height, int quality)
    {
        if (originalWidth < 1 || originalHeight < 1 || (long)originalWidth * originalHeight > 16_000_000
            || width < 1 || height < 1 || width > originalWidth || height > originalHeight || quality < 40 || quality > 95)
            throw new LayoutException("Invalid compression pixel dimensions or quality.");
        using var codec = SKCodec.Create(new MemoryStream(encoded)) ?? throw new LayoutException("The encoded image cannot be decoded.");
        if (codec.FrameCount > 1 || codec.Info.Width != originalWidth || codec.Info.Height != originalHeight)
            throw new LayoutException("Encoded image dimensions disagree with its PDF dictionary.");
        using var decoded = new SKBitmap(new SKImageInfo(originalWidth, originalHeight, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        if (codec.GetPixels(decoded.Info, decoded.GetPixels()) is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
            throw new LayoutException("The encoded image cannot be decoded.");
        using var resized = decoded.Resize(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul), new SKSamplingOptions(SKCubicResampler.Mitchell))
            ?? throw new LayoutException("Unexpected resized pixel byte count.");
        var pixels = resized.Bytes;
        for (var i = 3; i < pixels.Length; i += 4)
            if (pixels[i] != 255) throw new LayoutException("Unexpected alpha pixels; transparency was not silently flattened.");
        using var jpeg = resized.Encode(SKEncodedImageFormat.Jpeg, quality);
        return Task.FromResult(jpeg.ToArray());
    }
}
