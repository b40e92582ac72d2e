/*
 * Turns a comparison review into shareable output, and nothing is cached, so each call rebuilds
 * from the review. Describe copies the review into plain records and leaves out overlay pixels.
 * Png repacks one page's overlay into RGB, and Html inlines those PNGs into a single page. Export
 * checks that the target path is new and then picks a writer by extension: CSV and Excel write the
 * review summary, and HTML writes the Html output.
 */
using DesktopInterchange;
using RenraVik.Core;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
namespace RenraVik.Pdf;
/// <summary>Builds descriptions, overlay images and report files from document comparison reviews.</summary>
public static class DocumentComparisonReports {
    public record Description(string Fingerprint, DocumentComparison.Options Settings, DocumentComparison.Source Left,
        DocumentComparison.Source Right, Page[] Pages, string[] Findings);
    public record Page(int Order, DocumentComparison.Pair Pair, string State, DocumentComparison.TextResult Text,
        Pixels? Visual, string[] Findings);
    /// <summary>
    /// X, Y, Right and Bottom are copied from the visual result as they are, so they stay null
    /// wherever that result leaves them null.
    /// </summary>
    public record Pixels(int Width, int Height, int ChangedPixels, double ChangedPercent, int? X, int? Y, int? Right, int? Bottom, bool DimensionsDiffer);
    /// <summary>Returns a plain data description of a review, without overlay pixels.</summary>
    public static Description Describe(DocumentComparison.Review review) => new(review.Fingerprint, review.Settings, review.Left, review.Right,
        review.Pages.Select(p => new Page(p.Order, p.Pair, p.State, p.Text, p.Visual is null ? null : new Pixels(p.Visual.Width,
            p.Visual.Height, p.Visual.ChangedPixels, p.Visual.ChangedPercent, p.Visual.X, p.Visual.Y, p.Visual.Right, p.Visual.Bottom,
            p.Visual.DimensionsDiffer), p.Findings)).ToArray(), review.Findings);
    /// <summary>Encodes the overlay of a visual result as an RGB PNG.</summary>
    public static byte[] Png(DocumentComparison.VisualResult image) {
        // The overlay holds 4 bytes per pixel in BGRA order, and the PNG gets 3 bytes per pixel in
        // RGB order with alpha dropped. For example, pixel 2 reads bytes 8 to 11 and writes bytes
        // 6 to 8, with byte 10 (red) going first.
        var rgb=new byte[image.Width*image.Height*3];
        for(int i=0;i<image.Width*image.Height;i++){rgb[i*3]=image.OverlayBgra[i*4+2];rgb[i*3+1]=image.OverlayBgra[i*4+1];rgb[i*3+2]=image.OverlayBgra[i*4];}
        return ImageWorkshop.EncodePng(image.Width, image.Height, 3, rgb);
    }
    /// <summary>Get controlled HTML-encoded text.</summary>
    public static string Html(DocumentComparison.Review review){
        // Every piece of review text passes through here before it is joined into markup, so
        // names, findings and notes cannot inject tags.
        static string E(string s)=>WebUtility.HtmlEncode(s);
        var html="<!doctype html><html lang=\"en\"><meta charset=\"utf-8\"><title>PDF comparison</title><style>body{font:16px system-ui;margin:2rem}pre{white-space:pre-wrap;overflow-wrap:anywhere}img{max-width:100%;border:1px solid #999}section{page-break-before:always}</style><h1>"+E(review.Settings.Title)+"</h1><p>"+E(review.Left.Name+" ↔ "+review.Right.Name)+"</p><pre>"+E(string.Join("\n",review.Findings))+"</pre><p>Source SHA256: "+E(review.Left.Sha256)+" / "+E(review.Right.Sha256)+"</p>";
        foreach(var p in review.Pages){
            html+="<section><h2>Pair "+p.Order+"</h2><pre>"+E(p.State+"\n"+p.Text.State+"\nNote: "+p.Pair.Note+"\n"+string.Join("\n",p.Findings.Concat(p.Text.Findings)))+"</pre>";
            // The overlay is embedded as a base64 data URI, so the page needs no separate image
            // files.
            if(p.Visual is not null)html+="<p>Changed sampled pixels: "+p.Visual.ChangedPixels+"</p><img alt=\"Red changed pixels on pale full-media context\" src=\"data:image/png;base64,"+Convert.ToBase64String(Png(p.Visual))+"\">";
            // Equal lines are skipped. Removed lines show the left text, and every other kind
            // shows the right text.
            html+="<pre>"+E(string.Join("\n",p.Text.Lines.Where(l=>l.Kind!="Equal").Select(l=>l.Kind+": "+(l.Kind=="Removed"?l.Left:l.Right))))+"</pre></section>";
        }
        return html+"</html>";
    }
    /// <summary>Writes a review report as CSV, Excel or offline HTML, chosen by the file extension.</summary>
    public static void Export(string path,DocumentComparison.Review review,CancellationToken token=default){
        // A directory at the path is rejected too, so no existing entry is ever replaced.
        if(File.Exists(path)||Directory.Exists(path))throw new LayoutException("Choose a new report filename.");
        // Lowercasing lets ".CSV" and ".Html" match the cases below.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        switch (extension) {
            case ".xlsx":
                Tabular.WriteXlsx(path, DocumentComparison.Summary(review), token);
                break;
            case ".csv":
                Tabular.WriteCsv(path, DocumentComparison.Summary(review), false, token);
                break;
            case ".html":
                // The writer uses UTF-8 without a byte order mark and leaves the stream open.
                // Disposing the writer flushes the text into the stream that Tabular.AtomicWrite
                // supplies.
                Tabular.AtomicWrite(path,s=>{using var w=new StreamWriter(s,new System.Text.UTF8Encoding(false),-1,true);w.Write(Html(review));},token);
                break;
            default:
                throw new LayoutException("Choose CSV, Excel or offline HTML.");
        }
    }
}
