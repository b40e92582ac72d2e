/*
 * Straightens a scanned page by fitting a function that maps each position on the intended target
 * page, in millimetres, back to where it lies on the scan. Fit checks the map, solves the chosen
 * model from the point pairs and rejects fits that fold or blow up. Warp then visits every output
 * pixel, asks that function for a scan position and blends the nearest scan pixels. Identity
 * supplies a starting map whose points sit at the same relative places on both pages.
 */
using RenraVik.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
namespace RenraVik.Pdf;
public sealed record RegistrationMap(RegistrationMode Mode, double SourceWidth, double SourceHeight, double TargetWidth, double TargetHeight, RegistrationPoint[] Points);
public sealed record RegistrationFit(Func<double, double, (double X, double Y)> SampleSource, double ResidualMm);
public static class ScanRegistration
{
    /// <summary>
    /// Points are fractions of each page; for Similarity on a 200 × 300 scan and a 210 × 297
    /// target, (.1,.1) becomes source (20,30) and target (21,29.7). The default 3 × 3 grid at 0, .5
    /// and 1 is the layout Mesh requires.
    /// </summary>
    public static RegistrationMap Identity(RegistrationMode mode, double w, double h, double targetW, double targetH) { double[][] norm = mode switch
    { RegistrationMode.Translation => [[.5,.5]], RegistrationMode.Similarity => [[.1,.1],[.9,.9]], RegistrationMode.Affine => [[.1,.1],[.9,.1],[.1,.9]], RegistrationMode.Perspective => [[.1,.1],[.9,.1],[.9,.9],[.1,.9]],
      _ => [[0,0],[.5,0],[1,0],[0,.5],[.5,.5],[1,.5],[0,1],[.5,1],[1,1]] }; return new RegistrationMap(mode, w, h, targetW, targetH, norm.Select(p=>new RegistrationPoint(p[0]*w,p[1]*h,p[0]*targetW,p[1]*targetH)).ToArray()); }
    public static RegistrationFit Fit(RegistrationMap map)
    {
        double[] d = [map.SourceWidth, map.SourceHeight, map.TargetWidth, map.TargetHeight]; if (!Enum.IsDefined(map.Mode) || d.Any(v => !double.IsFinite(v) || v is < 10 or > 2000)) throw new LayoutException("Choose finite page dimensions between 10 and 2,000 mm.");
        int need = map.Mode switch { RegistrationMode.Translation => 1, RegistrationMode.Similarity => 2, RegistrationMode.Affine => 3, RegistrationMode.Perspective => 4, _ => 9 };
        // Mesh takes exactly nine pairs, in row-major grid order; the other modes take their
        // minimum up to 40 pairs, with extra pairs averaged by least squares.
        if (map.Points == null || map.Points.Length < need || map.Points.Length > 40 || map.Mode == RegistrationMode.Mesh && map.Points.Length != 9) throw new LayoutException($"{map.Mode} needs {(map.Mode == RegistrationMode.Mesh ? "exactly" : "at least")} {need} point pairs.");
        foreach (var p in map.Points) if (new[]{p.SourceX,p.SourceY,p.TargetX,p.TargetY}.Any(v=>!double.IsFinite(v)) || p.SourceX<0||p.SourceY<0||p.SourceX>map.SourceWidth||p.SourceY>map.SourceHeight||p.TargetX<0||p.TargetY<0||p.TargetX>map.TargetWidth||p.TargetY>map.TargetHeight) throw new LayoutException("All registration points must lie inside their displayed source and target pages.");
        Func<double,double,(double,double)> sample;
        // Translation averages the source-minus-target offsets, so a single pair gives an exact
        // shift.
        if (map.Mode == RegistrationMode.Mesh) sample = Mesh(map);
        else if (map.Mode == RegistrationMode.Translation) { double dx = map.Points.Average(p=>p.SourceX-p.TargetX), dy = map.Points.Average(p=>p.SourceY-p.TargetY); sample = (x,y)=>(x+dx,y+dy); }
        else { int unknowns = map.Mode == RegistrationMode.Similarity ? 4 : map.Mode == RegistrationMode.Affine ? 6 : 8; double scale = d.Max(); var rows = new List<double[]>(); var vals=new List<double>();
            foreach(var p in map.Points)
            {
                // Normalise equations for conditioning. Target carries the unknown transform; source is the corresponding sample position.
                double x=p.TargetX/scale,y=p.TargetY/scale,sx=p.SourceX/scale,sy=p.SourceY/scale;
                // Each pair adds one row for source X and one for source Y. Similarity solves sx =
                // a·x − b·y + tx. Perspective multiplies (h0·x + h1·y + h2)/(h6·x + h7·y + 1) = sx
                // through by the denominator, which makes it linear in the eight unknowns.
                if(unknowns==4){ rows.Add([x,-y,1,0]); rows.Add([y,x,0,1]); }
                else if(unknowns==6){ rows.Add([x,y,1,0,0,0]); rows.Add([0,0,0,x,y,1]); }
                else { rows.Add([x,y,1,0,0,0,-sx*x,-sx*y]); rows.Add([0,0,0,x,y,1,-sy*x,-sy*y]); }
                vals.Add(sx); vals.Add(sy);
            }
            var m=LeastSquares(rows,vals,unknowns);
            // The similarity rotation and scale do not depend on units, so only its offsets are
            // rescaled from page units to mm. Affine and perspective normalise the input and
            // rescale the output.
            if(unknowns==4) sample=(x,y)=>(m[0]*x-m[1]*y+m[2]*scale,m[1]*x+m[0]*y+m[3]*scale); else sample=(x,y)=>{x/=scale;y/=scale;double den=unknowns==8?m[6]*x+m[7]*y+1:1;return((m[0]*x+m[1]*y+m[2])*scale/den,(m[3]*x+m[4]*y+m[5])*scale/den);};
            // The denominator is linear, so its smallest value over the page is at one of the four
            // target corners; keeping every corner above .02 keeps it positive everywhere.
            if(unknowns==8 && new[]{1,1+m[6]*map.TargetWidth/scale,1+m[7]*map.TargetHeight/scale,1+m[6]*map.TargetWidth/scale+m[7]*map.TargetHeight/scale}.Min()<=.02) throw new LayoutException("Perspective mapping crosses or approaches infinity. Check the point order.");
            // On a 5 × 5 grid of target points, 0.01 mm steps give the Jacobian determinant, the
            // ratio of source area to target area. A negative value means reflection; a uniform 2×
            // enlargement gives 4, inside the accepted .01 to 100.
            for(int gy=0;gy<=4;gy++)for(int gx=0;gx<=4;gx++){var p=sample(gx*map.TargetWidth/4,gy*map.TargetHeight/4);var r=sample(gx*map.TargetWidth/4+.01,gy*map.TargetHeight/4);var u=sample(gx*map.TargetWidth/4,gy*map.TargetHeight/4+.01);double jac=((r.Item1-p.Item1)*(u.Item2-p.Item2)-(r.Item2-p.Item2)*(u.Item1-p.Item1))/.0001;if(!double.IsFinite(jac)||jac<.01||jac>100) throw new LayoutException("Registration would fold, reflect or excessively stretch the page. Check corresponding points.");}
        }
        // Root-mean-square distance in scan millimetres between each fitted point and its chosen
        // source point.
        double res=Math.Sqrt(map.Points.Average(p=>{var s=sample(p.TargetX,p.TargetY);return Math.Pow(s.Item1-p.SourceX,2)+Math.Pow(s.Item2-p.SourceY,2);}));
        return new RegistrationFit(sample,res);
    }
    static double[] LeastSquares(List<double[]> rows, List<double> values, int n)
    {
        // Builds the normal equations AᵀA·m = Aᵀb as an n × (n+1) augmented matrix.
        double[,] a=new double[n,n+1]; for(int r=0;r<rows.Count;r++)for(int i=0;i<n;i++){for(int j=0;j<n;j++)a[i,j]+=rows[r][i]*rows[r][j];a[i,n]+=rows[r][i]*values[r];}
        // Gauss–Jordan elimination with partial pivoting; a pivot below 1e-10 means the points
        // cannot fix all the unknowns.
        for(int c=0;c<n;c++){int best=c;for(int r=c+1;r<n;r++)if(Math.Abs(a[r,c])>Math.Abs(a[best,c]))best=r;if(Math.Abs(a[best,c])<1e-10)throw new LayoutException("Points are coincident, collinear or too close together. Choose widely separated fixed features.");for(int k=c;k<=n;k++)(a[c,k],a[best,k])=(a[best,k],a[c,k]);double div=a[c,c];for(int k=c;k<=n;k++)a[c,k]/=div;for(int r=0;r<n;r++)if(r!=c){double f=a[r,c];for(int k=c;k<=n;k++)a[r,k]-=f*a[c,k];}}
        return Enumerable.Range(0,n).Select(i=>a[i,n]).ToArray();
    }
    static Func<double,double,(double,double)> Mesh(RegistrationMap m)
    {
        // Twice the signed area of triangle abc; its sign shows which way the path a→b→c turns.
        static double Cross(RegistrationPoint a, RegistrationPoint b, RegistrationPoint c)=>(b.SourceX-a.SourceX)*(c.SourceY-a.SourceY)-(b.SourceY-a.SourceY)*(c.SourceX-a.SourceX);
        // Node i belongs at column i % 3 and row i / 3, so node 5 must sit at (TargetWidth,
        // TargetHeight/2).
        for(int i=0;i<9;i++){var p=m.Points[i]; if(Math.Abs(p.TargetX-(i%3)*m.TargetWidth/2)>.001||Math.Abs(p.TargetY-(i/3)*m.TargetHeight/2)>.001)throw new LayoutException("The nine target nodes must remain on the regular 3 × 3 grid. Move the corresponding source nodes to follow the scan's curvature.");}
        // Each cell, with top-left node o, is split along its a–d diagonal into triangles abd and
        // adc, the same split the sampler uses. Both must have the same turn and an area of at
        // least .01.
        for(int y=0;y<2;y++)for(int x=0;x<2;x++){int o=y*3+x;var a=m.Points[o];var b=m.Points[o+1];var c=m.Points[o+3];var d=m.Points[o+4];if(Cross(a,b,d)<.01||Cross(a,d,c)<.01)throw new LayoutException("The de-warp grid has crossed or collapsed cells. Move nodes without crossing their neighbours.");}
        // Border nodes in order around the grid's outline.
        int[] bi={0,1,2,5,8,7,6,3};
        // Compares each pair of border edges that do not share a node: j starts two edges on, and
        // the pair 0 and 7 is skipped because edge 7 ends at node 0.
        for(int i=0;i<8;i++)for(int j=i+2;j<8;j++) if(i!=0 || j!=7){
            var p1=m.Points[bi[i]];var p2=m.Points[bi[(i+1)%8]];var p3=m.Points[bi[j]];var p4=m.Points[bi[(j+1)%8]];
            // Two edges cross when each one's endpoints lie on opposite sides of, or on, the
            // other's line.
            if(Cross(p1,p2,p3)*Cross(p1,p2,p4)<=0&&Cross(p3,p4,p1)*Cross(p3,p4,p2)<=0)throw new LayoutException("The de-warp boundary crosses itself.");
        }
        return(x,y)=>
        {
            // Positions become grid units from 0 to 2; the cell index is capped at 1, so x =
            // TargetWidth gives gx = 2, cx = 1 and dx = 1.
            double gx=Math.Clamp(x/m.TargetWidth*2,0,2),gy=Math.Clamp(y/m.TargetHeight*2,0,2);int cx=Math.Min(1,(int)gx),cy=Math.Min(1,(int)gy);int i=cy*3+cx;
            double dx=gx-cx,dy=gy-cy;
            var p0=m.Points[i];var p3=m.Points[i+4];var pt=m.Points[dy<=dx?i+1:i+3];
            // Barycentric weights that sum to 1; dx = .75, dy = .25 picks node i+1 with w0 = .25,
            // wt = .5, w3 = .25.
            double w0=1-Math.Max(dx,dy),wt=Math.Abs(dx-dy),w3=Math.Min(dx,dy);
            return(w0*p0.SourceX+wt*pt.SourceX+w3*p3.SourceX,w0*p0.SourceY+wt*pt.SourceY+w3*p3.SourceY);
        };
    }
    public static ScanPixels Warp(ScanPixels input, RegistrationMap map, int dpi, CancellationToken cancellation=default)
    {
        if(input.Width<1||input.Height<1||(long)input.Width*input.Height>32_000_000L||input.Bgra.Length!=(long)input.Width*input.Height*4)throw new LayoutException("Invalid source pixels.");
        // The map is checked before the resolution, so map errors are reported first.
        var fit=Fit(map); if(dpi is<72 or>600)throw new LayoutException("Use 72–600 DPI.");
        // Millimetres to pixels, rounded up: 210 mm at 300 DPI is 2480.3, giving 2481.
        int ow=(int)Math.Ceiling(map.TargetWidth/25.4*dpi),oh=(int)Math.Ceiling(map.TargetHeight/25.4*dpi);
        if(ow>16000||oh>16000||(long)ow*oh>32_000_000L) throw new LayoutException("Output exceeds 32 million pixels or 16,000 pixels per edge. Reduce DPI.");
        byte[] b=new byte[ow*oh*4];
        for(int oy=0;oy<oh;oy++)
        {
            // Cancellation is checked once per output row.
            cancellation.ThrowIfCancellationRequested();
            for(int ox=0;ox<ow;ox++)
            {
                // Samples at the centre of each output pixel, converted to target millimetres.
                var s=fit.SampleSource((ox+.5)*map.TargetWidth/ow,(oy+.5)*map.TargetHeight/oh);
                // Pixel centres: pixel i spans i..i+1, so its centre is i+.5.
                double px=s.X*input.Width/map.SourceWidth-.5,py=s.Y*input.Height/map.SourceHeight-.5;
                int i=((oy*ow)+ox)*4;
                // Positions outside the scan's outer pixel edges become opaque white.
                if(!double.IsFinite(px)||!double.IsFinite(py)||px<-.5||py<-.5||px>input.Width-.5||py>input.Height-.5){b[i]=b[i+1]=b[i+2]=b[i+3]=255;continue;}
                // The half-pixel border strip is clamped so it repeats the edge pixels.
                px=Math.Clamp(px,0,input.Width-1);py=Math.Clamp(py,0,input.Height-1);
                int x0=(int)px,y0=(int)py,x1=Math.Min(x0+1,input.Width-1),y1=Math.Min(y0+1,input.Height-1);double fx=px-x0,fy=py-y0;
                // Bilinear blend of the four neighbours for the three colour channels; alpha is
                // always set to 255.
                for(int c=0;c<3;c++){double t=(1-fy)*((1-fx)*input.Bgra[(y0*input.Width+x0)*4+c]+fx*input.Bgra[(y0*input.Width+x1)*4+c])+fy*((1-fx)*input.Bgra[(y1*input.Width+x0)*4+c]+fx*input.Bgra[(y1*input.Width+x1)*4+c]);b[i+c]=(byte)Math.Clamp(Math.Round(t),0,255);}
                b[i+3]=255;
            }
        }
        return new ScanPixels(ow,oh,b);
    }
}
