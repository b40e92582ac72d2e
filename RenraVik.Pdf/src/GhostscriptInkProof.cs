/*
 * Keeps a proof's plates and review, hands out copies of them, and builds per-pixel views from
 * them. Each plate holds one byte per pixel in row-major order and is hashed once built. Every
 * view reads all plates at y*Width+x, so the plates must match the review's dimensions. The
 * composite has four bytes per pixel.
 */
using System.Diagnostics;
using System.Text.Json;
using RenraVik.Core;

namespace RenraVik.Pdf;

public sealed class InkPlate
{
    private readonly byte[] ink;
    public string Name { get; }
    public bool Process { get; }
    public string Sha256 { get; }
    internal InkPlate(string name, bool process, byte[] pixels)
    {
        Name=name;Process=process;ink=(byte[])pixels.Clone();Sha256=GhostscriptInkProof.Hash(ink);
    }
    public byte[] InkBytes()=>(byte[])ink.Clone();
    internal byte At(int index)=>ink[index];
}
public sealed class InkProofResult
{
    private readonly InkProofReview review;
    private readonly byte[] composite;
    /// <summary>
    /// Round-tripping through JSON gives callers a copy, so they cannot change the held review
    /// through it.
    /// </summary>
    public InkProofReview Review=>JsonSerializer.Deserialize<InkProofReview>(JsonSerializer.Serialize(review))!;
    public IReadOnlyList<InkPlate> Plates { get; }
    internal InkProofResult(InkProofReview review,IReadOnlyList<InkPlate> plates,byte[] composite)
    {
        this.review=review;Plates=Array.AsReadOnly(plates.ToArray());this.composite=(byte[])composite.Clone();
    }
    public InkPointerSample Sample(int x,int y)
    {
        if(x<0||y<0||x>=review.Width||y>=review.Height)throw new LayoutException("Point inside the retained raster to inspect its colourants.");
        int index=y*review.Width+x;
        // A byte of 128 reads as about 50.2 percent; duplicate plate names make ToDictionary
        // throw.
        var values=Plates.ToDictionary(p=>p.Name,p=>p.At(index)*100.0/255,StringComparer.Ordinal);
        return new(x,y,(x+.5)*review.WidthMm/review.Width,(y+.5)*review.HeightMm/review.Height,new System.Collections.ObjectModel.ReadOnlyDictionary<string,double>(values),Plates.Where(p=>p.Process).Sum(p=>values[p.Name]),Plates.Where(p=>!p.Process).Sum(p=>values[p.Name]));
    }
    public byte[] ApproximateRgb()
    {
        var rgb=new byte[review.Width*review.Height*3];
        for(int i=0;i<review.Width*review.Height;i++)
            for(int c=0;c<3;c++)rgb[i*3+c]=(byte)((255-composite[i*4+c])*(255-composite[i*4+3])/255);
        return rgb;
    }
    public byte[] SelectedPlateGray(IReadOnlyCollection<string> enabled,bool tacHeat=false)
    {
        var active=Plates.Where(p=>enabled.Contains(p.Name,StringComparer.Ordinal)).ToArray();
        var gray=new byte[review.Width*review.Height];
        var process=Plates.Where(p=>p.Process).ToArray();
        for(int i=0;i<gray.Length;i++)
        {
            int max=0;
            // Heat mode ignores enabled and sums only process plates: a total above TacThreshold
            // percent gives 0, anything else gives 255.
            if(tacHeat){foreach(var p in process)max+=p.At(i);gray[i]=(byte)(max*100.0/255>review.Options.TacThreshold?0:255);}
            else {foreach(var p in active)max=Math.Max(max,p.At(i));gray[i]=(byte)(255-max);}
        }
        return gray;
    }
}
