/*
 * Moves PDF bytes between the app and the Windows clipboard under a private registered format, so
 * Read only returns data that was placed by Write. Write validates the bytes first. It then opens
 * the clipboard for the owner window, copies the bytes into a global memory block and hands that
 * block to the clipboard. Read opens the clipboard, copies the block out, closes the clipboard and
 * then validates its copy. Both paths check size and page count through Validate, and every
 * failure surfaces as an exception.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using RenraVik.Core;

namespace RenraVik.App;
// Native PDF clipboard transfer only; no document/page processing or Edit controls.
internal static class PageClipboard
{
    /// <summary>
    /// Equals 80 × 1024 × 1024, the 80 MiB limit named in the error messages. It also keeps the
    /// (int) cast in Read within range.
    /// </summary>
    private const int MaximumBytes = 83_886_080;
    /// <summary>
    /// Registered once, when the class is first used. Registering the same name returns the same id
    /// in every process, so another RenraVik instance can read pages this one copied.
    /// </summary>
    private static readonly uint Format = RegisterClipboardFormat("RenraVik.PdfPages.v1");
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterClipboardFormat(string name);
    [DllImport("user32.dll")] private static extern bool IsClipboardFormatAvailable(uint format);
    [DllImport("user32.dll")] private static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll")] private static extern nint SetClipboardData(uint format, nint data);
    [DllImport("user32.dll")] private static extern nint GetClipboardData(uint format);
    [DllImport("kernel32.dll")] private static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")] private static extern nint GlobalLock(nint handle);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint handle);
    [DllImport("kernel32.dll")] private static extern nint GlobalFree(nint handle);
    [DllImport("kernel32.dll")] private static extern nuint GlobalSize(nint handle);
    /// <summary>
    /// True whenever the clipboard holds data in the private format. It does not open the clipboard
    /// or check the data.
    /// </summary>
    public static bool Available => IsClipboardFormatAvailable(Format);
    public static void Write(Window owner, byte[] bytes)
    {
        // Validation runs before the clipboard is opened, so rejected bytes leave the current
        // clipboard contents untouched.
        Validate(bytes);
        if (!OpenClipboard(new WindowInteropHelper(owner).Handle)) throw new LayoutException("The clipboard is busy. Try Copy again; no pages have been removed.");
        nint memory = 0;
        try
        {
            memory = GlobalAlloc(0x42, (nuint)bytes.Length);
            if (memory == 0) throw new OutOfMemoryException();
            var destination = GlobalLock(memory);
            if (destination == 0) throw new IOException("Cannot access clipboard memory.");
            try { Marshal.Copy(bytes, 0, destination, bytes.Length); } finally { GlobalUnlock(memory); }
            // EmptyClipboard runs only after the copy into the block has succeeded, so existing
            // clipboard content is cleared only when replacement data is ready.
            if (!EmptyClipboard() || SetClipboardData(Format, memory) == 0) throw new IOException("Cannot put pages on the clipboard. No pages have been removed.");
            // Once SetClipboardData succeeds, the system owns the block. Zeroing the handle stops
            // the finally from freeing memory the clipboard now holds.
            memory = 0;
        }
        finally { if (memory != 0) GlobalFree(memory); CloseClipboard(); }
    }
    public static byte[] Read(Window owner)
    {
        if (!OpenClipboard(new WindowInteropHelper(owner).Handle)) throw new LayoutException("The clipboard is busy. Try Paste again.");
        byte[] value;
        try
        {
            var source = GetClipboardData(Format);
            if (source == 0) throw new LayoutException("Copy whole pages in RenraVik first. To add another PDF, use Assemble PDFs.");
            // GlobalSize reports the size of the block, which can be larger than the number of
            // bytes written.
            ulong size = GlobalSize(source).ToUInt64();
            if (size < 8 || size > MaximumBytes) throw new LayoutException("Clipboard PDF must be between 8 bytes and 80 MiB.");
            var locked = GlobalLock(source);
            if (locked == 0) throw new IOException("Cannot read clipboard pages.");
            try { value = new byte[(int)size]; Marshal.Copy(locked, value, 0, value.Length); }
            finally { GlobalUnlock(source); }
        }
        finally { CloseClipboard(); }
        // Parsing runs after CloseClipboard, so other programs are not locked out of the clipboard
        // while a large PDF is checked.
        Validate(value);
        return value;
    }
    static void Validate(byte[] bytes)
    {
        if (bytes.Length < 8 || bytes.Length > MaximumBytes) throw new LayoutException("Copied pages exceed the 80 MiB clipboard limit.");
        // The page count comes from loading the bytes as a full PDF through PdfJob.FromBytes. A
        // 3-page document passes, while a document with no pages fails the 1-to-2,000 check.
        int pages = RenraVik.Pdf.PdfJob.FromBytes(bytes, "clipboard.pdf").Pages.Count;
        if (pages < 1 || pages > 2000) throw new LayoutException("Copy between 1 and 2,000 whole pages.");
    }
}
