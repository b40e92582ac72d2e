/*
 * Renders one page of both revisions, compares them pixel by pixel and shows the outcome. Compare
 * fetches both bitmaps, checks the trim size and passes complete pairs to Difference. ShowPage
 * runs Compare for the navigator's page and fills the previews and status. A generation counter
 * and closed flag, shared with the event handlers, let a newer call or closing the window drop a
 * stale result.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

/// <summary>Two PDF revisions compared page by page, with changed pixels marked in red.</summary>
internal sealed partial class RevisionComparisonWindow : Window
{
    private readonly MainWindow host; private readonly PdfJob before,after;
    private readonly PageNavigator navigation;
    private readonly Image left,right; private readonly TextBlock sizes,status;
    private readonly CheckBox highlight; private readonly ListBox results;
    private readonly PreviewZoom leftZoom,rightZoom;
    private bool closed,scanning; private int generation;
    internal Task Ready { get; private set; }
    private async Task<Comparison> Compare(int page)
    {
        // A page index past a revision's end yields null, which marks the page as added or
        // removed.
        var a = page < before.Pages.Count ? await host.ToolBitmapAsync(before,page,750) : null;
        var b = page < after.Pages.Count ? await host.ToolBitmapAsync(after,page,750) : null;
        // Trim size counts as changed when width or height differs by more than 0.001; with either
        // page missing it stays false.
        bool sizeChanged=a!=null&&b!=null&&(Math.Abs(before.Pages[page].Size(BoxKind.Trim,0).Item1-after.Pages[page].Size(BoxKind.Trim,0).Item1)>.001||Math.Abs(before.Pages[page].Size(BoxKind.Trim,0).Item2-after.Pages[page].Size(BoxKind.Trim,0).Item2)>.001);
        // Missing is also true when both are null; Marked is then the After bitmap, which may be
        // null.
        if (a==null||b==null) return new(a,b,b!,0,sizeChanged,true);
        var (mark,diff)=Difference(a,b); return new(a,b,mark,diff,sizeChanged,false);
    }
    /// <summary>Per-pixel comparison; red marks pixels differing by more than compression noise.</summary>
    internal static (BitmapSource Marked,int Pixels) Difference(BitmapSource a,BitmapSource b)
    {
        // Both are converted to Bgra32 so every pixel is four bytes in B, G, R, A order; the
        // output takes the larger width and the larger height.
        var A=new FormatConvertedBitmap(a,PixelFormats.Bgra32,null,0); var B=new FormatConvertedBitmap(b,PixelFormats.Bgra32,null,0);
        int w=Math.Max(A.PixelWidth,B.PixelWidth),h=Math.Max(A.PixelHeight,B.PixelHeight);
        var pa=new byte[A.PixelWidth*A.PixelHeight*4]; var pb=new byte[B.PixelWidth*B.PixelHeight*4]; var output=new byte[w*h*4];
        A.CopyPixels(pa,A.PixelWidth*4,0); B.CopyPixels(pb,B.PixelWidth*4,0); int changed=0;
        for(int y=0;y<h;y++)for(int x=0;x<w;x++){
            int i=(y*w+x)*4,oa=(y*A.PixelWidth+x)*4,ob=(y*B.PixelWidth+x)*4;
            // A pixel covered by only one bitmap always counts as changed, and the absent side
            // reads as white (255).
            bool ina=x<A.PixelWidth&&y<A.PixelHeight,inb=x<B.PixelWidth&&y<B.PixelHeight; bool differ=ina!=inb;
            // The output keeps the After pixel; any channel differing by more than 12 marks it, so
            // 200 against 210 passes while 200 against 213 is marked.
            for(int c=0;c<3;c++){int va=ina?pa[oa+c]:255,vb=inb?pb[ob+c]:255;output[i+c]=(byte)vb;if(Math.Abs(va-vb)>12)differ=true;}
            // Marked pixels keep 35% of blue and green and get full red, so B=200, G=100, R=50
            // becomes 70, 35, 255; alpha is always opaque.
            output[i+3]=255; if(differ){changed++;output[i]=(byte)(output[i]*.35);output[i+1]=(byte)(output[i+1]*.35);output[i+2]=255;}
        }
        var result=BitmapSource.Create(w,h,96,96,PixelFormats.Bgra32,null,output,w*4); result.Freeze(); return(result,changed);
    }
    private async Task ShowPage()
    {
        // Navigator values are 1-based; the token lets only the latest call write to the window.
        int token=++generation,page=navigation.Value-1;
        try{var c=await Compare(page);if(closed||token!=generation)return;
            left.Source=c.Before;right.Source=highlight.IsChecked==true?c.Marked:c.After;
            sizes.Text=$"BEFORE: {P(before)} · {before.Sha256[..12]}\nAFTER: {P(after)} · {after.Sha256[..12]}";
            status.Text=c.Missing?"This page was added or removed.":$"{c.Pixels:N0} changed preview pixels. "+(c.SizeChanged?"PHYSICAL PAGE SIZE CHANGED. ":"")+"Compare complete pages; this is not a colour proof or hidden-object comparison.";
        }catch(Exception exception){if(token==generation)status.Text=exception.Message;}
        string P(PdfJob doc)=>page<doc.Pages.Count?$"{doc.Pages[page].Size(BoxKind.Trim,0).Item1:0.###} × {doc.Pages[page].Size(BoxKind.Trim,0).Item2:0.###} mm":"Page absent";
    }

    /// <summary>
    /// Scan list entry whose ToString gives the shown text, with missing taking precedence over
    /// size change, then over pixel change.
    /// </summary>
    private record PageDifference(int Page,int Pixels,bool SizeChanged,bool Missing)
    { public override string ToString()=>$"Page {Page}: "+(Missing?"added / removed":SizeChanged?"SIZE CHANGED":Pixels>0?"visual change":"same preview");}
    private record Comparison(BitmapSource Before,BitmapSource After,BitmapSource Marked,int Pixels,bool SizeChanged,bool Missing);
}
