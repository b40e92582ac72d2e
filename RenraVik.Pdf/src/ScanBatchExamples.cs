/*
 * Builds the three sample projects from embedded resources, creating each from the resource bytes
 * and then applying example settings through ScanBatch.Change.
 */
using RenraVik.Core;
namespace RenraVik.Pdf;
public static class ScanBatchExamples{
 public static readonly string[] Names={"Six-page tilted archive","Eight-page mixed-angle invoices","Twelve-page faint meeting records"};
 /// <summary>
 /// Expected revision 0 matches the fresh project, so each example starts at revision 1. All three
 /// use 150 DPI and 5 mm margins; contrast is 25 for the third and 5 otherwise, and only the first
 /// two estimate each page's angle.
 /// </summary>
 public static ScanBatchProject Create(int index){if(index<0||index>=Names.Length)throw new LayoutException("Choose one of the three scan-cleanup examples.");using var s=typeof(ScanBatchExamples).Assembly.GetManifestResourceStream("RenraVik.ScanBatchExample"+index)??throw new LayoutException("The scan example is missing. Extract the complete package.");using var m=new MemoryStream();s.CopyTo(m);var project=ScanBatch.Create(PdfJob.FromBytes(m.ToArray(),Names[index]),Names[index]);return ScanBatch.Change(project,new("all",150,0,0,0,index==2?25:5,false,150,5,5,5,5,index<2,false),0);}
}
public sealed record ScanBatchResponse(int Version,ScanBatchPrepared? Result,string? Error);
