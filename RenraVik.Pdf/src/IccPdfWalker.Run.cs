/*
 * Run: the walker behind ICC vector and artwork conversion. It follows each selected page's direct
 * content, lists every path or text paint whose painted sides use DeviceRGB and every directly
 * placed image, and with a selection rewrites exactly those paints (profile CMYK before, original
 * colour after) and image occurrences (a new CMYK image under the destination profile).
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using RenraVik.Core;
namespace RenraVik.Pdf;
internal static partial class IccPdfWalker
{
 const int MaxStreamBytes=16*1024*1024, MaxImagePixels=24_000_000;
 /// <summary>
 /// Null selections scan only and return no bytes. With selections and destination profile bytes
 /// the rewritten document is returned, with Changes and ChangedImages counting what was rewritten.
 /// A page that cannot be followed exactly is held whole, with a blocking finding.
 /// </summary>
 internal static Result Run(PdfJob job,int[] pages,IReadOnlyDictionary<string,IccPaintConversion>? selected,byte[]? destinationCmyk,CancellationToken cancellation,IReadOnlyDictionary<string,IccImagePixels>? selectedImages=null)
 {
  bool write=destinationCmyk is not null&&(selected is not null||selectedImages is not null);
  using var input=new MemoryStream(job.SourceBytes());
  using var pdf=PdfReader.Open(input,write?PdfDocumentOpenMode.Modify:PdfDocumentOpenMode.Import);
  var paints=new List<IccPaintConversion>(); var images=new List<IccImageUse>(); var held=new List<int>(); var findings=new List<IccVectorFinding>();
  int changes=0, changedImages=0, remainingPixels=MaxImagePixels; PdfItem? profile=null;
  foreach(int number in pages)
  {
   cancellation.ThrowIfCancellationRequested();
   var page=pdf.Pages[number-1]; var pagePaints=new List<IccPaintConversion>(); var pageImages=new List<IccImageUse>();
   try
   {
    var resources=Resources(page);
    using var content=new MemoryStream();
    var contents=Resolve(page.Elements["/Contents"]!);
    foreach(var item in contents is PdfArray array?array.Elements.ToArray():contents is null?[]:[contents]){content.Write(Decode(Dict(item)??throw new LayoutException("Page Contents holds a non-stream.")));content.WriteByte(10);}
    var bytes=content.ToArray(); var operations=RepairTokens.Parse(bytes);
    var state=new State(new("/DeviceGray",["0"]),new("/DeviceGray",["0"])); var saved=new Stack<State>(); var found=new List<Paint>(); int ordinal=0, imageOrdinal=0;
    foreach(var op in operations)
    {
     var a=op.Args; string[] Raw()=>a.Where(t=>t.Kind=='n').Select(t=>t.Value).ToArray();
     switch(op.Name)
     {
      case "q": saved.Push(state); break;
      case "Q": state=saved.Count>0?saved.Pop():throw new LayoutException("Unbalanced graphics-state restore."); break;
      case "cm": { var m=state.Matrix; double n0=OperandNumber(0,a),n1=OperandNumber(1,a),n2=OperandNumber(2,a),n3=OperandNumber(3,a),n4=OperandNumber(4,a),n5=OperandNumber(5,a);
       state=state with{Matrix=new(m.A*n0+m.C*n1,m.B*n0+m.D*n1,m.A*n2+m.C*n3,m.B*n2+m.D*n3,m.A*n4+m.C*n5+m.E,m.B*n4+m.D*n5+m.F)}; break; }
      case "g": state=state with{Fill=new("/DeviceGray",Raw())}; break; case "G": state=state with{Stroke=new("/DeviceGray",Raw())}; break;
      case "rg": state=state with{Fill=new("/DeviceRGB",Raw())}; break; case "RG": state=state with{Stroke=new("/DeviceRGB",Raw())}; break;
      case "k": state=state with{Fill=new("/DeviceCMYK",Raw())}; break; case "K": state=state with{Stroke=new("/DeviceCMYK",Raw())}; break;
      case "cs": case "CS": { var name=OperandName(0,a); var initial=name switch{"/DeviceGray"=>new[]{"0"},"/DeviceRGB"=>["0","0","0"],"/DeviceCMYK"=>["0","0","0","1"],_=>[]};
       state=op.Name=="cs"?state with{Fill=new(name,initial)}:state with{Stroke=new(name,initial)}; break; }
      case "sc": case "scn": case "SC": case "SCN": { bool stroke=char.IsUpper(op.Name[0]); var c=new Colour(a.Any(t=>t.Kind=='/')?"/Pattern":(stroke?state.Stroke:state.Fill).Space,Raw());
       state=stroke?state with{Stroke=c}:state with{Fill=c}; break; }
      case "Tf": state=state with{Font=Dict(Dict(resources?.Elements["/Font"]!)?.Elements[OperandName(0,a)]!)?.Elements.GetName("/Subtype")}; break;
      case "Tr": state=state with{TextMode=(int)OperandNumber(0,a)}; break;
      case "f": case "F": case "f*": Add(true,false,false); break;
      case "S": case "s": Add(false,true,false); break;
      case "B": case "B*": case "b": case "b*": Add(true,true,false); break;
      case "Tj": case "TJ": case "'": case "\"": if(a.Any(HasContent)){int mode=state.TextMode; Add(mode is 0 or 2 or 4 or 6,mode is 1 or 2 or 5 or 6,true);} break;
      case "sh": findings.Add(new(number,"shading-unchanged","A shading is painted; shadings are not converted and keep their colour.",false)); break;
      case "Do":
       try { var use=IccImageData.Read(resources,op,state.Matrix,number,++imageOrdinal,job.Pages[number-1],remainingPixels,cancellation); remainingPixels-=use.Info.PixelWidth*use.Info.PixelHeight; pageImages.Add(use); }
       catch(LayoutException e){ findings.Add(new(number,"image-unqualified",OperandName(0,a)+": "+e.Message,false)); }
       break;
     }
     // A painted side must be a device colour; only its DeviceRGB sides are listed for conversion.
     void Add(bool fill,bool stroke,bool text)
     {
      if(!fill&&!stroke)return;
      if(text&&state.Font is not("/Type1" or "/MMType1" or "/TrueType" or "/Type0"))throw new LayoutException("Text with a Type3 or unresolved font paints its own colours; the page is held.");
      var f=fill?DeviceColour(state.Fill.Space,state.Fill.Raw):null; var s=stroke?DeviceColour(state.Stroke.Space,state.Stroke.Raw):null;
      bool rgbFill=f?.Space=="/DeviceRGB", rgbStroke=s?.Space=="/DeviceRGB"; if(!rgbFill&&!rgbStroke)return;
      var info=new IccPaintConversion($"p{number}-paint{++ordinal}",number,$"Page {number}, operator {op.Name} at byte {op.Start}",op.Name,text,rgbFill?new(f!.Numbers,[]):null!,rgbStroke?new(s!.Numbers,[]):null,
       (text?"Text":"Path")+" paint in DeviceRGB; converted only when selected, with the original colour restored afterwards.");
      found.Add(new Paint(op.Start,op.End,info,f!,s!)); pagePaints.Add(info);
     }
    }
    if(saved.Count!=0)throw new LayoutException("Unbalanced graphics state at the end of the page content.");
    if(write)
    {
     // Insertions and image-name replacements are applied in offset order.
     var patches=new List<(int Start,int End,string Text)>(); PdfDictionary? replaced=null; string? space=null;
     PdfDictionary Own()=>replaced??=Copy(pdf,resources);
     string Space(){ if(space is not null)return space; profile??=Profile(pdf,destinationCmyk!); var own=Own(); var spaces=Copy(pdf,Dict(own.Elements["/ColorSpace"]!)); own.Elements["/ColorSpace"]=spaces;
      int i=0; do space="/RenraVikCmyk"+(++i); while(spaces.Elements.ContainsKey(space)); var array=new PdfArray(pdf); array.Elements.Add(new PdfName("/ICCBased")); array.Elements.Add(profile); spaces.Elements[space]=array; return space; }
     foreach(var p in found.Where(p=>selected?.ContainsKey(p.Info.PaintId)==true))
     {
      var chosen=selected![p.Info.PaintId]; string name=Space();
      patches.Add((p.Start,p.Start,"\n"+ProfileColour(p.Info.Fill is null?null:chosen.Fill,false,name)+ProfileColour(p.Info.Stroke is null?null:chosen.Stroke,true,name)));
      patches.Add((p.End,p.End,"\n"+(p.Info.Fill is null?"":RestoreColour(p.Fill,false))+(p.Info.Stroke is null?"":RestoreColour(p.Stroke,true))));
      changes++;
     }
     foreach(var use in pageImages.Where(u=>selectedImages?.ContainsKey(u.Info.ImageId)==true))
     {
      var pixels=selectedImages![use.Info.ImageId]; var own=Own(); var xobjects=Copy(pdf,Dict(own.Elements["/XObject"]!)); own.Elements["/XObject"]=xobjects;
      string name; int i=0; do name="/RenraVikCmykImage"+(++i); while(xobjects.Elements.ContainsKey(name));
      profile??=Profile(pdf,destinationCmyk!); var image=new PdfDictionary(pdf); image.Elements.SetName("/Type","/XObject"); image.Elements.SetName("/Subtype","/Image");
      image.Elements.SetInteger("/Width",use.Info.PixelWidth); image.Elements.SetInteger("/Height",use.Info.PixelHeight); image.Elements.SetInteger("/BitsPerComponent",8);
      var cs=new PdfArray(pdf); cs.Elements.Add(new PdfName("/ICCBased")); cs.Elements.Add(profile); image.Elements["/ColorSpace"]=cs; image.Elements.SetName("/Filter","/FlateDecode");
      image.CreateStream(Deflate(pixels.Cmyk)); pdf.Internals.AddObject(image); xobjects.Elements[name]=image.Reference;
      patches.Add((use.Start,use.End,name+" Do")); changedImages++;
     }
     if(patches.Count>0)
     {
      using var output=new MemoryStream(); int cursor=0;
      foreach(var patch in patches.OrderBy(p=>p.Start)){output.Write(bytes,cursor,patch.Start-cursor);output.Write(Encoding.ASCII.GetBytes(patch.Text));cursor=patch.End;}
      output.Write(bytes,cursor,bytes.Length-cursor);
      var stream=new PdfDictionary(pdf); stream.CreateStream(output.ToArray()); pdf.Internals.AddObject(stream); page.Elements["/Contents"]=stream.Reference;
      if(replaced is not null)page.Elements["/Resources"]=replaced;
     }
    }
    paints.AddRange(pagePaints); images.AddRange(pageImages);
   }
   catch(LayoutException e){ held.Add(number); findings.Add(new(number,"page-held",e.Message+" The whole page is held unchanged.",true)); }
  }
  byte[] result=null!;
  if(write){using var output=new MemoryStream();pdf.Save(output,false);result=output.ToArray();}
  return new([..paints],[..held],[..findings],result,changes){Images=[..images],ChangedImages=changedImages};
 }
 /// <summary>Plain or single FlateDecode content without parameters, at most 16 MiB decoded.</summary>
 static byte[] Decode(PdfDictionary stream)
 {
  if(stream.Stream is null)throw new LayoutException("A content stream is missing.");
  var filter=Resolve(stream.Elements["/Filter"]!); if(filter is PdfArray a&&a.Elements.Count==1)filter=Resolve(a.Elements[0]);
  if(filter is null)return stream.Stream.Value.Length>MaxStreamBytes?throw new LayoutException("A content stream exceeds 16 MiB."):stream.Stream.Value;
  if(filter is not PdfName{Value:"/FlateDecode" or "/Fl"}||stream.Elements.ContainsKey("/DecodeParms"))throw new LayoutException("Content uses an unsupported filter or decode parameters.");
  using var compressed=new MemoryStream(stream.Stream.Value); using var inflate=new ZLibStream(compressed,CompressionMode.Decompress); using var output=new MemoryStream();
  var buffer=new byte[16*1024]; int read; while((read=inflate.Read(buffer))>0){if(output.Length+read>MaxStreamBytes)throw new LayoutException("A content stream exceeds 16 MiB decoded.");output.Write(buffer,0,read);}
  return output.ToArray();
 }
 static byte[] Deflate(byte[] data){using var output=new MemoryStream();using(var z=new ZLibStream(output,CompressionLevel.Optimal))z.Write(data);return output.ToArray();}
 /// <summary>The destination profile as one ICCBased stream (/N 4) shared by every rewritten page.</summary>
 static PdfItem Profile(PdfDocument pdf,byte[] icc){var d=new PdfDictionary(pdf);d.Elements.SetInteger("/N",4);d.Elements.SetName("/Filter","/FlateDecode");d.CreateStream(Deflate(icc));pdf.Internals.AddObject(d);return d.Reference!;}
}
