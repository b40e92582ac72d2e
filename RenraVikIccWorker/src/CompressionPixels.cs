/*
 * Downscales and re-encodes one JPEG for PDF compression. It checks the caller's dimensions and
 * quality, decodes through Windows imaging, and requires one frame whose size matches the stated
 * original. It then resizes with Fant interpolation, without colour management or EXIF rotation,
 * rejects any pixel that is not fully opaque, and writes a new JPEG at the requested quality.
 */
using RenraVik.Core;
using Windows.Graphics.Imaging;

/// <summary>Windows-only pixel backend for PDF compression.</summary>
internal static class CompressionPixels
{
    internal static async Task<byte[]> Jpeg(
        byte[] encoded,
        int originalWidth,
        int originalHeight,
        int width,
        int height,
        int quality)
    {
        // The pixel product is computed as long so that large values cannot wrap around. For
        // example, 4000 by 4000 is exactly 16,000,000 and passes. The target may only shrink or
        // keep each side, and quality must be in the range 40 to 95.
        if (originalWidth < 1 || originalHeight < 1
            || (long)originalWidth * originalHeight > 16_000_000
            || width < 1 || height < 1 || width > originalWidth || height > originalHeight
            || quality < 40 || quality > 95)
        {
            throw new LayoutException("Invalid compression pixel dimensions or quality.");
        }

        using var stream = new MemoryStream(encoded);
        var decoder = await BitmapDecoder.CreateAsync(stream.AsRandomAccessStream());
        // A frame count or size that differs from the declared original means the bytes do not
        // match what the caller described, so nothing is resized.
        if (decoder.FrameCount != 1
            || decoder.PixelWidth != (uint)originalWidth
            || decoder.PixelHeight != (uint)originalHeight)
        {
            throw new LayoutException("Encoded image dimensions disagree with its PDF dictionary.");
        }
        var transform = new BitmapTransform
        {
            ScaledWidth = (uint)width,
            ScaledHeight = (uint)height,
            InterpolationMode = BitmapInterpolationMode.Fant
        };
        var provider = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight, transform,
            ExifOrientationMode.IgnoreExifOrientation,
            ColorManagementMode.DoNotColorManage);
        var pixels = provider.DetachPixelData();
        // The target sides are no larger than the checked original, so this product stays within
        // int. A 100 by 50 target must yield 20,000 bytes.
        if (pixels.Length != checked(width * height * 4))
        {
            throw new LayoutException("Unexpected resized pixel byte count.");
        }
        // Index 3 of each four-byte BGRA group is alpha. The loop inspects only those bytes.
        for (var i = 3; i < pixels.Length; i += 4)
        {
            if (pixels[i] != 255)
            {
                throw new LayoutException("Unexpected alpha pixels; transparency was not silently flattened.");
            }
        }

        using var output = new MemoryStream();
        // Quality arrives as a percentage and is passed as a fraction, so 75 becomes 0.75.
        var properties = new BitmapPropertySet
        {
            { "ImageQuality", new BitmapTypedValue(quality / 100f, Windows.Foundation.PropertyType.Single) }
        };
        var encoder = await BitmapEncoder.CreateAsync(
            BitmapEncoder.JpegEncoderId, output.AsRandomAccessStream(), properties);
        // Alpha is already proven to be 255 everywhere, so ignoring it on encode loses nothing.
        encoder.SetPixelData(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
            (uint)width, (uint)height, 96, 96, pixels);
        await encoder.FlushAsync();
        return output.ToArray();
    }
}
