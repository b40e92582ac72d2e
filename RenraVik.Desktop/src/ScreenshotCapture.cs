/*
 * Captures the whole desktop or a single WPF window as PNG bytes, and decodes PNG or JPEG bytes
 * back into a frozen bitmap. Desktop copies screen pixels through GDI into a bitmap, while Window
 * renders the window's visual tree at 96 DPI; both routes end in Encode, so every capture meets
 * the same size limit of 8000 pixels per side and 16 million pixels in total. Decode applies the
 * same limits to imported images and rejects multi-frame or non-PNG/JPEG data.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RenraVik.App;

internal static class ScreenshotCapture
{
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr window);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr window, IntPtr dc);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int metric);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out RECT rect);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int w, int h);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr value);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr target, int x, int y, int w, int h, IntPtr source, int sx, int sy, uint mode);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr value);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
    private struct RECT { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// Passes four system metric values to Capture as x, y, width and height.
    /// </summary>
    internal static byte[] Desktop() { return Capture(GetSystemMetrics(76), GetSystemMetrics(77), GetSystemMetrics(78), GetSystemMetrics(79)); }

    internal static byte[] Window(System.Windows.Window window)
    {
        // Layout runs first so that ActualWidth and ActualHeight hold current values. Only the
        // total pixel count is checked here; Encode then rejects a side over 8000, so a 9000 × 100
        // window passes this check but fails in Encode.
        window.UpdateLayout();
        int w = (int)System.Math.Ceiling(window.ActualWidth), h = (int)System.Math.Ceiling(window.ActualHeight);
        if (w < 1 || h < 1 || (long)w * h > 16_000_000) throw new System.IO.IOException("Window content exceeds capture bounds.");
        var render = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        render.Render(window); render.Freeze();
        return Encode(render);
    }

    private static byte[] Capture(int x, int y, int w, int h)
    {
        if (w < 1 || h < 1 || w > 8000 || h > 8000 || (long)w * h > 16_000_000)
            throw new System.IO.IOException("Capture is limited to 16 million pixels. Use the Windows region snip and Paste image for a smaller area.");
        // The handles are checked inside the try, so cleanup still runs for whichever handles were
        // created when a later step fails.
        var desktop = GetDC(IntPtr.Zero); var dc = CreateCompatibleDC(desktop); var bitmap = CreateCompatibleBitmap(desktop, w, h); var old = SelectObject(dc, bitmap);
        try
        {
            // If the first BitBlt mode fails, the copy is retried once with the second mode before
            // the capture is reported as failed.
            if (desktop == IntPtr.Zero || dc == IntPtr.Zero || bitmap == IntPtr.Zero || (!BitBlt(dc, 0, 0, w, h, desktop, x, y, 0x40CC0020) && !BitBlt(dc, 0, 0, w, h, desktop, x, y, 0xCC0020))) throw new System.IO.IOException("Screen capture failed. Paste a reviewed image or import a PNG instead.");
            var image = Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()); image.Freeze();
            return Encode(image);
        }
        finally
        {
            // The previous object is selected back into the DC before the bitmap is deleted, and
            // the handles are then released in reverse order of creation.
            if (old != IntPtr.Zero) SelectObject(dc, old);
            if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
            if (dc != IntPtr.Zero) DeleteDC(dc);
            if (desktop != IntPtr.Zero) ReleaseDC(IntPtr.Zero, desktop);
        }
    }

    internal static byte[] Encode(BitmapSource image)
    {
        if (image.PixelWidth < 1 || image.PixelHeight < 1 || image.PixelWidth > 8000 || image.PixelHeight > 8000 || image.PixelWidth * (long)image.PixelHeight > 16_000_000)
            throw new System.IO.IOException("Image dimensions exceed 16 million pixels.");
        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new System.IO.MemoryStream(); encoder.Save(stream); byte[] bytes = stream.ToArray();
        // The encoded bytes also pass through ScreenshotGuides.ImageSize, and its return value is
        // discarded.
        RenraVik.Pdf.ScreenshotGuides.ImageSize(bytes);
        return bytes;
    }

    internal static BitmapSource Decode(byte[] bytes)
    {
        using var stream = new System.IO.MemoryStream(bytes);
        // OnLoad reads all pixels during decoding, so the frame stays usable after the stream is
        // disposed.
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        if (decoder is not PngBitmapDecoder && decoder is not JpegBitmapDecoder || decoder.Frames.Count != 1) throw new System.IO.IOException("Choose a single-frame PNG or JPEG image.");
        var frame = decoder.Frames[0];
        if (frame.PixelWidth > 8000 || frame.PixelHeight > 8000 || frame.PixelWidth * (long)frame.PixelHeight > 16_000_000)
            throw new System.IO.IOException("Image dimensions exceed 16 million pixels.");
        frame.Freeze(); return frame;
    }
}
