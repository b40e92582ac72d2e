/*
 * Chooses the worker mode from a single exact command-line flag and hands control to a shared
 * stdio worker, passing the Windows pixel backend it needs. Unrecognised or extra arguments print
 * usage text and exit with code 2. A message box is shown as well when the process runs
 * interactively with no redirected streams. "--convert-stdio" is the one remaining mode and runs
 * the native colour worker.
 */
using RenraVik.Pdf;

internal class Program
{
    static async Task<int> Main(string[] args)
    {
        // Each pattern matches only an array with exactly one element, so any extra argument falls
        // through to the usage path.
        if (args is ["--scan-batch-stdio"])
        {
            return await ScanBatchWorker.Run(RenraVik.WindowsDelivery.ScanBatchPixels.Prepare);
        }
        if (args is ["--compare-pdf-stdio"])
        {
            return await RenraVik.Pdf.DocumentComparisonWorker.RunAsync(DocumentComparisonPixels.Render);
        }
        if (args is ["--ocr-search-stdio"])
        {
            return await RenraVik.Pdf.OcrSearchWorker.Run(RenraVik.WindowsDelivery.OcrSearchPixels.Recognize);
        }
        if (args is ["--compress-pdf-stdio"])
        {
            return await RenraVik.Pdf.PdfCompressionWorker.RunAsync(CompressionPixels.Jpeg);
        }
        if (args is ["--inspect-pdf-stdio"])
        {
            return await RenraVik.Pdf.PdfIntegrityWorker.RunAsync();
        }
        if (args is ["--convert-image-stdio"])
        {
            return await IccBitmapWorker.RunStandardInputAsync(JpegPixels.Decode, JpegPixels.Identity);
        }
        if (args is not ["--convert-stdio"])
        {
            Console.WriteLine(
                "This is RenraVik's ICC colour conversion helper.\n\n" +
                "Open RenraVikPOC.exe and a PDF. Choose Tools & sequences, then " +
                "Prepare for print, then ICC colours - photos, text & paths (or the " +
                "selected RGB paints tool). Select your RGB source and CMYK output " +
                "profiles there and review the exact result before applying.\n\n" +
                "This helper does not open jobs by itself. Keep it beside the matching " +
                "RenraVik application files, including the WinRT runtime files.");
            // The dialog appears only for an interactive Windows session with none of the standard
            // streams redirected. A process started by another program with piped streams
            // therefore only prints the text and never waits on a modal box.
            if (OperatingSystem.IsWindows()
                && Environment.UserInteractive
                && !Console.IsInputRedirected
                && !Console.IsOutputRedirected
                && !Console.IsErrorRedirected)
            {
                HelperDialog.MessageBoxW(
                    IntPtr.Zero,
                    "This is RenraVik's ICC colour conversion helper.\n\n" +
                    "Open RenraVikPOC.exe and a PDF. Choose Tools & sequences, then " +
                    "Prepare for print, then ICC colours - photos, text & paths (or the " +
                    "selected RGB paints tool). Select your RGB source and CMYK output " +
                    "profiles there and review the exact result before applying.\n\n" +
                    "This helper does not open jobs by itself. Keep it beside the matching " +
                    "RenraVik application files, including the WinRT runtime files.",
                    "RenraVik ICC conversion helper",
                    0x00000040u | 0x00010000u);
            }
            // Code 2 tells the caller that no job was run because the arguments were not accepted.
            return 2;
        }
        return await IccNativeWorker.RunStandardInputAsync();
    }
}
