/*
 * Resolves indirect PDF objects, finds a page's inherited resources, checks device colour
 * operands, and writes content-stream text that either sets a profile-based CMYK colour or
 * restores the original device colour. Result holds the paints, held pages, findings, bytes and
 * change count, and image data defaults to empty.
 */
using System.Globalization;
using System.IO.Compression;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using RenraVik.Core;
namespace RenraVik.Pdf;
internal static partial class IccPdfWalker
{
 internal sealed record Result(IccPaintConversion[] Paints,int[] HeldPages,IccVectorFinding[] Findings,byte[] Bytes,int Changes){internal IccImageUse[] Images{get;init;}=Array.Empty<IccImageUse>();internal int ChangedImages{get;init;}}
 private sealed record Colour(string Space,string[] Raw){public double[] Numbers=>Raw.Select(s=>double.Parse(s,CultureInfo.InvariantCulture)).ToArray();}
 private sealed record State(Colour Fill,Colour Stroke,string? Font=null,int TextMode=0){internal Matrix Matrix{get;init;}=new(1,0,0,1,0,0);}
 private sealed record Paint(int Start,int End,IccPaintConversion Info,Colour Fill,Colour Stroke);
 private static PdfItem Resolve(PdfItem x)=>x is PdfReference r?r.Value:x;
 private static PdfDictionary? Dict(PdfItem x)=>Resolve(x) as PdfDictionary;
 /// <summary>
 /// Climbs /Parent links until a node holds /Resources. It returns null when a node has neither,
 /// and throws on a revisited node or after 64 levels.
 /// </summary>
 private static PdfDictionary? Resources(PdfDictionary page)
 {var seen=new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
  for(int i=0;i<64;i++){ if(!seen.Add(page))throw new LayoutException("Cyclic page resource inheritance."); if(page.Elements.ContainsKey("/Resources"))return Dict(page.Elements["/Resources"])??throw new LayoutException("Malformed page resources."); var p=Dict(page.Elements["/Parent"]); if(p is null)return null; page=p;} throw new LayoutException("Page resource inheritance exceeds 64 levels.");}
 /// <summary>
 /// Copies top-level entries only, and a null source gives an empty dictionary.
 /// </summary>
 private static PdfDictionary Copy(PdfDocument pdf,PdfDictionary? d){var c=new PdfDictionary(pdf); if(d is not null)foreach(var kv in d.Elements)c.Elements[kv.Key]=kv.Value; return c;}
 private static Colour DeviceColour(string space,string[] raw)
 {int need=space switch{"/DeviceGray"=>1,"/DeviceRGB"=>3,"/DeviceCMYK"=>4,_=>throw new LayoutException("An invoked non-device/aliased colour space is not qualified for this selected-profile conversion.")};
  // Each component must parse, be finite and lie in 0 to 1. For example, /DeviceRGB with "0.2 1 0"
  // passes, while "1.5" or two components throws.
  if(raw.Length!=need||raw.Any(s=>!double.TryParse(s,NumberStyles.Float,CultureInfo.InvariantCulture,out var n)||!double.IsFinite(n)||n<0||n>1))throw new LayoutException("Device colour components are not proven finite values in the 0–1 range.");
  return new Colour(space,raw);}
 private static double OperandNumber(int i,RepairTokens.Token[] operands)=>operands[i].Number();
 private static string OperandName(int i,RepairTokens.Token[] operands)=>operands[i].Name();
 /// <summary>
 /// String tokens count when longer than two characters, and hex strings also need a non-whitespace
 /// character inside, so "&lt; &gt;" is empty. Other tokens need a child that has content.
 /// </summary>
 internal static bool HasContent(RepairTokens.Token t)=>t.Kind!='s'?t.Children!=null&&t.Children.Any(HasContent):t.Value.Length>2&&(t.Value[0]!='<'||t.Value[1..^1].Any(x=>!char.IsWhiteSpace(x)));
 private static string ProfileColour(IccColourChange? v,bool stroke,string name)=>v is null?"":name+(stroke?" CS\n":" cs\n")+string.Join(" ",v.Cmyk.Select(n=>n.ToString("0.########",CultureInfo.InvariantCulture)))+(stroke?" SCN\n":" scn\n");
 /// <summary>
 /// Any space other than RGB or Gray uses the CMYK operator.
 /// </summary>
 private static string RestoreColour(Colour colour,bool stroke)=>string.Join(' ',colour.Raw)+(colour.Space=="/DeviceRGB"?(stroke?" RG\n":" rg\n"):colour.Space=="/DeviceGray"?(stroke?" G\n":" g\n"):(stroke?" K\n":" k\n"));
}
