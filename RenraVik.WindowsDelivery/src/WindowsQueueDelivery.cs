/*
 * The queue delivery component. For a route with a credential it reads that account-protected
 * credential and encrypts the output with its security; for a route with a screen proof it renders
 * the pages (reading order from the job, press order from the exported forms) at the proof DPI,
 * draws the diagonal PROOF watermark at the chosen density and packs them with DeliveryPdf.Proof.
 * Properties, then security, are applied last. Every failure becomes a QueueDeliveryException with
 * its fixed code, and nothing weaker is delivered.
 */
using RenraVik.Core;
using RenraVik.Pdf;
using SkiaSharp;
namespace RenraVik.WindowsDelivery;
public sealed class WindowsQueueDelivery : IQueueDelivery
{
    readonly AutomationCredentialStore store;
    public WindowsQueueDelivery(AutomationCredentialStore? store = null) { this.store = store ?? new AutomationCredentialStore(); }
    public byte[] Prepare(PdfJob output, LayoutPlan plan, byte[] bytes, OutputProperties? properties, QueueDeliveryOptions route)
    {
        route.Validate();
        OutputSecurity? security = null;
        if (route.CredentialId is not null)
            try { security = store.Read(route.CredentialId).Security; }
            catch (LayoutException) { throw new QueueDeliveryException(QueueDeliveryFailure.CredentialUnavailable); }
        var result = bytes;
        if (route.ScreenProof is { } proof)
            try { result = DeliveryPdf.Proof(Render(proof.ReaderOrder ? output.SourceBytes() : bytes, proof), output, plan, proof); }
            catch (QueueDeliveryException) { throw; }
            catch (Exception ex) when (ex is not OutOfMemoryException) { throw new QueueDeliveryException(QueueDeliveryFailure.Generic); }
        return DocumentDelivery.Apply(result, properties ?? DocumentDelivery.ReadProperties(bytes), security);
    }
    /// <summary>
    /// Limits: a 64 MiB source, 1–500 pages, 128 megapixels and 192 MiB of PNG data per job. A
    /// page whose longer side would pass 8,192 pixels is rendered at a lower effective DPI.
    /// </summary>
    static List<ProofPage> Render(byte[] pdf, ProofOptions options)
    {
        if (pdf.Length > 64 * 1024 * 1024) throw new QueueDeliveryException(QueueDeliveryFailure.SourceTooLarge);
        var sizes = PDFtoImage.Conversion.GetPageSizes(pdf);
        if (sizes.Count is < 1 or > 500) throw new QueueDeliveryException(QueueDeliveryFailure.ProofPageLimit);
        var pages = new List<ProofPage>(); long pixels = 0, data = 0;
        for (var i = 0; i < sizes.Count; i++)
        {
            double width = sizes[i].Width / 72 * options.Dpi, height = sizes[i].Height / 72 * options.Dpi, scale = Math.Min(1, 8192 / Math.Max(width, height));
            int w = Math.Max(1, (int)Math.Ceiling(width * scale)), h = Math.Max(1, (int)Math.Ceiling(height * scale));
            if ((pixels += (long)w * h) > 128_000_000) throw new QueueDeliveryException(QueueDeliveryFailure.ProofPixelLimit);
            using var bitmap = PDFtoImage.Conversion.ToImage(pdf, i, options: new(Width: w, Height: h, WithAspectRatio: false, BackgroundColor: SKColors.White));
            using (var canvas = new SKCanvas(bitmap))
            // The watermark uses the application's own font (Fonts/NotoSans-Regular.ttf beside it, as the
            // proof cover does); without it no proof is made.
            using (var typeface = SKTypeface.FromFile(Path.Combine(AppContext.BaseDirectory, "Fonts", "NotoSans-Regular.ttf")) ?? throw new FileNotFoundException("The proof font is missing."))
            using (var font = new SKFont(typeface, (float)(Math.Min(w, h) / 4.0)))
            using (var paint = new SKPaint { Color = SKColors.Gray.WithAlpha((byte)Math.Round(options.Density * 2.55)), IsAntialias = true })
            {
                // The word runs corner to corner through the page centre.
                canvas.Translate(w / 2f, h / 2f); canvas.RotateDegrees((float)(-Math.Atan2(h, w) * 180 / Math.PI));
                canvas.DrawText("PROOF", 0, font.Size / 3, SKTextAlign.Center, font, paint);
            }
            using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            if ((data += png.Size) > 192L * 1024 * 1024) throw new QueueDeliveryException(QueueDeliveryFailure.ProofDataLimit);
            pages.Add(new(png.ToArray(), sizes[i].Width / 72 * 25.4, sizes[i].Height / 72 * 25.4));
        }
        return pages;
    }
}
