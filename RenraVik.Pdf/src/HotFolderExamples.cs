/*
 * Builds ready-to-try hot-folder workflows on disk and turns queue job records into exportable
 * tables. Create checks the chosen example and parent folder, then makes a workflow folder with a
 * random suffix and its Input, Output and Attention subfolders. It writes four generated PDFs into
 * Input, then saves the profile, a readme and a fixtures manifest holding each file's hash.
 * Records sorts job records by key into fixed string columns, and Export chooses CSV or Excel
 * output from the path extension.
 */
namespace RenraVik.Pdf;

using System.Globalization;
using System.Text.Json;
using DesktopInterchange;
using RenraVik.Core;

public static class HotFolderExamples{
 /// <summary>
 /// Create depends on this order: index 0 is the only booklet layout, and index 2 is the only one
 /// that gets the broken file.
 /// </summary>
 public static readonly string[] Names=["Booklet batch — four numbered documents","Two-up sheet batch — four numbered documents","Attention handling — four valid PDFs and one broken file"];
 /// <summary>
 /// The profile is validated before any PDF is written, so a rejected profile leaves only empty
 /// folders behind. Page counts are 8, 12, 16 and 20 for the booklet example and 4, 6, 8 and 10 for
 /// the others. Hashes are taken from the bytes read back from disk. Progress reaches 20, 40, 60
 /// and 80 after each file and 100 at the end. The malformed text file is left out of
 /// fixtures.json, and the queue is never started here.
 /// </summary>
 public static HotFolderProfile Create(int index,string parent,CancellationToken token=default,IProgress<int>? progress=null){ if(index<0||index>=Names.Length) throw new LayoutException("Choose one of the three hot-folder examples."); var root=HotFolderQueue.CanonicalFolder(parent); if(!Directory.Exists(root)) throw new LayoutException("Choose an existing parent folder for this example."); var lit="HotFolderExample-"; var workflow=Path.Combine(root,lit+(index+1)+"-"+Guid.NewGuid().ToString("N").Substring(0,10)); Directory.CreateDirectory(workflow); var input=Path.Combine(workflow,"Input"); var output=Path.Combine(workflow,"Output"); var attention=Path.Combine(workflow,"Attention"); foreach(var folder in(new[]{input,output,attention})) Directory.CreateDirectory(folder); var layout=new LayoutSettings{Mode=index==0?LayoutMode.Booklet:LayoutMode.NUp,SheetWidth=420,SheetHeight=297,Rows=1,Columns=2,CropMarks=true,Left=10,Right=10,Top=10,Bottom=10}; var recipe=new Recipe(Names[index],[],layout,1,2000); var profile=new HotFolderProfile(Names[index],input,output,attention,recipe,new(0,false,0){Selected=[]},false,2,1); HotFolderQueue.Validate(profile); var fixtures=new List<object>(); for(var i=0;i<4;i++){token.ThrowIfCancellationRequested(); var pages=index==0?8+i*4:4+i*2; var name=$"Example-{index+1}-Job-{i+1}-{pages}pages.pdf"; var job=DocumentTools.Sample(pages,148,210,name); var path=Path.Combine(input,name); File.WriteAllBytes(path,job.SourceBytes()); fixtures.Add(new{name,pages,sha256=ProductionPackage.Hash(File.ReadAllBytes(path))}); progress?.Report((i+1)*20);} if(index==2) File.WriteAllText(Path.Combine(input,"Incomplete-demonstration.pdf"),"Deliberately malformed synthetic PDF to demonstrate Attention; original must remain."); Tabular.AtomicWrite(Path.Combine(workflow,"example.renravikhot"),s=>JsonSerializer.Serialize(s,profile,new JsonSerializerOptions{WriteIndented=true})); File.WriteAllText(Path.Combine(workflow,"EXAMPLE.md"),"# "+Names[index]+"\n\nSynthetic numbered PDF inputs. Queue is NOT started. Review the loaded layout/check selection, Save profile, then explicitly Start. Examples have no selected print-check groups, so they demonstrate queue/layout/recovery only, not preflight certification. Four valid originals remain in Input. Example3 also has an intentionally malformed PDF which must go to Attention without losing its original. Change source contents to submit a new job; same profile/source hash does not duplicate completed output. Different profile means new workflow and can reprocess waiting sources. No physical printer submission.\n"); File.WriteAllText(Path.Combine(workflow,"fixtures.json"),JsonSerializer.Serialize(fixtures,new JsonSerializerOptions{WriteIndented=true})); progress?.Report(100); return profile;}
 /// <summary>
 /// Timestamps are converted to UTC and written in round-trip "O" format with the invariant
 /// culture, so exported logs do not depend on the machine's locale or time zone.
 /// </summary>
 public static Table Records(IEnumerable<HotJobRecord>records)=>new(["JobKey","SourceName","SourcePath","SourceSha256","Status","Message","UpdatedUtc","OutputPath","OutputSha256","Attempts"],records.OrderBy(r=>r.Key).Select(r=>new[]{r.Key,r.SourceName,r.SourcePath,r.SourceSha,r.Status,r.Message,r.UpdatedUtc.ToUniversalTime().ToString("O",CultureInfo.InvariantCulture),r.OutputPath,r.OutputSha,r.Attempts.ToString(CultureInfo.InvariantCulture)}).ToList());
  /// <summary>
  /// The extension check ignores case, so ".CSV" and ".XLSX" are accepted. Any other extension
  /// throws without writing a file.
  /// </summary>
  public static void Export(string path,IEnumerable<HotJobRecord>records,CancellationToken token=default){var t=Records(records); if(Path.GetExtension(path).Equals(".csv",StringComparison.OrdinalIgnoreCase)) Tabular.WriteCsv(path,t,true,token); else if(Path.GetExtension(path).Equals(".xlsx",StringComparison.OrdinalIgnoreCase)) Tabular.WriteXlsx(path,t,token); else throw new LayoutException("Choose CSV or Excel queue-log export.");}
}public record HotFolderProfile(string Name,string Input,string Output,string Attention,Recipe Recipe,PrintCheckOptions Checks,bool HoldWarnings=false,int StableSeconds=5,int Version=1){
 /// <summary>
 /// Null Delivery and OutputProperties, and a false InspectFinalOutput, are left out of the saved
 /// JSON. This keeps profiles that do not use them free of those keys.
 /// </summary>
 [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]public QueueDeliveryOptions? Delivery{get;init;}
 [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]public OutputProperties? OutputProperties{get;init;}
 [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]public bool InspectFinalOutput{get;init;}
}
/// <summary>
/// Output path and hash default to empty and Attempts to zero. This suits records for jobs that
/// have not yet produced output.
/// </summary>
public record HotJobRecord(string Key,string SourceName,string SourcePath,string SourceSha,string Status,string Message,DateTime UpdatedUtc,string OutputPath="",string OutputSha="",int Attempts=0);
