/*
 * Runs a checked step sequence over a batch of in-memory PDFs and publishes the outcome. Run
 * copies each linked merge PDF once into a temporary folder and fingerprints the recipe together
 * with those captured bytes. It then applies the steps to each input and records one row per
 * input, carrying on past failures. Export and SaveProject recompute the fingerprint and stop if
 * the recipe or a merge file no longer matches what Run used, and Export also rechecks each
 * output's hash. Export builds everything in a sibling partial folder and moves it into place only
 * at the end.
 */
using System.Text;using System.Text.Json;using System.Xml.Linq;using DesktopInterchange;using RenraVik.Core;
namespace RenraVik.Pdf;
public static class PdfToolbox{public record Item(string Id,string Name,byte[] Pdf); public record Row(string Id,string Input,string SourceSha256,string Status,int FailedStep,string Detail,int OutputPages,string OutputSha256); public sealed record Result(Row[] Rows,IReadOnlyDictionary<string,byte[]> Outputs,string RecipeFingerprint);
 /// <summary>
 /// Hashes the serialized recipe plus one SHA entry per merge step, in step order, so a repeated
 /// file appears twice. With captured null the live path is read; otherwise the bytes come from the
 /// captured copy keyed by full path. A merge path missing from captured throws here.
 /// </summary>
 public static string Fingerprint(Recipe recipe,IReadOnlyDictionary<string,string>? captured=null)=>ProductionPackage.Hash(JsonSerializer.SerializeToUtf8Bytes(new{recipe,assets=recipe.Steps.Where(x=>x.Kind=="merge").Select(x=>new{x.File,sha=ProductionPackage.Hash(File.ReadAllBytes(captured is null?x.File:captured[Path.GetFullPath(x.File)]))}).ToArray()}));
 /// <summary>
 /// Builds a three-step sequence: append the PDF to all pages, rotate all pages, then extract the
 /// given range. Pages are bounded from 1 to 1000.
 /// </summary>
 public static Recipe Recipe(string name,string appendPath,int rotation,string extraction)=>new(name,[new("merge","all",0,0,0,0,"",appendPath,0),new("rotate","all",rotation,0,0,0,"","",0),new("extract",extraction,0,0,0,0,"","",0)],new LayoutSettings(),1,1000);
 public static void Validate(Recipe recipe){
  RecipeFiles.Validate(recipe);if(recipe.Steps.Length is < 1 or >20 || recipe.Steps.Any(s=>s.Kind is not("merge"or"rotate"or"extract"or"reverse")))throw new LayoutException("Document batch supports 1–20 merge, rotate, extract or reverse steps. Use the full sequence editor for other commands.");
  if(recipe.Steps.Any(s=>s.Kind!="merge"&&!string.IsNullOrEmpty(s.File)))throw new LayoutException("Only merge steps may refer to a PDF file.");
  // For example, -270 and 360 pass, while 45 and 450 are rejected.
  if(recipe.Steps.Any(s=>s.Kind=="rotate"&&(s.A%90!=0||Math.Abs(s.A)>360)))throw new LayoutException("Rotation must be a whole multiple of 90 degrees within -360 to 360.");}
 /// <summary>
 /// The sum is taken as long so large sizes cannot overflow; 33554432 is 32 MiB and 134217728 is
 /// 128 MiB. Distinct uses the default string comparer, so IDs that differ only by case count as
 /// unique.
 /// </summary>
 public static Result Run(IReadOnlyList<Item> inputs,Recipe recipe,CancellationToken token=default,IProgress<int>? progress=null){Validate(recipe);if(inputs.Count is<1or>20||inputs.Count!=inputs.Select(x=>x.Id).Distinct().Count()||inputs.Any(x=>string.IsNullOrWhiteSpace(x.Id)||x.Id.Length>80||x.Pdf.Length>33554432L)||inputs.Sum(x=>(long)x.Pdf.Length)>134217728L)throw new LayoutException("Choose 1–20 inputs with unique IDs; maximum 32 MiB each/128 MiB total.");
  // The GUID keeps concurrent runs apart, and the finally block removes the folder even when Run
  // throws.
  var temp=Path.Combine(Path.GetTempPath(),"RenraVik-Toolbox-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(temp);
  // Each distinct merge path, compared by full path ignoring case, is checked, read once and
  // parsed so an unreadable asset fails before any input is touched. It is then saved as
  // merge-0.pdf, merge-1.pdf and so on. Steps are rewritten to point at the copy, so edits to the
  // original file during the run have no effect.
  try{var merges=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);var resolved=new List<ToolRequest>();foreach(var step in recipe.Steps){token.ThrowIfCancellationRequested();if(step.Kind!="merge"){resolved.Add(step);continue;}var p=Path.GetFullPath(step.File!);if(!merges.TryGetValue(p,out var saved)){if(!p.EndsWith(".pdf",StringComparison.OrdinalIgnoreCase)||new FileInfo(p).Length>33554432L)throw new LayoutException("Merge asset must be a PDF of at most 32 MiB.");var bytes=File.ReadAllBytes(p);PdfJob.FromBytes(bytes,p);saved=Path.Combine(temp,"merge-"+merges.Count+".pdf");File.WriteAllBytes(saved,bytes);merges.Add(p,saved);}resolved.Add(step with{File=saved});}
   // The fingerprint is taken from the captured copies, so it describes exactly the bytes that
   // were merged.
   var fp=Fingerprint(recipe,merges);var rows=new List<Row>();var actual=new Dictionary<string,byte[]>();
   // Each input counts one unit for parsing plus one per step: 3 inputs with 3 steps give 12
   // units, and each report is done*100/total.
   var total=inputs.Count*(resolved.Count+1);var done=0;if(progress is not null)progress.Report(0);
   // FailedStep stays 0 for failures before any step (extension, parse, page bounds) and otherwise
   // holds the 1-based step number. Cancellation is rethrown rather than recorded. After a
   // failure, done jumps to the full unit count of every item handled so far, so skipped steps
   // still advance the progress.
   foreach(var item in inputs){token.ThrowIfCancellationRequested();var step=0;var sourceSha=ProductionPackage.Hash(item.Pdf);try{if(!item.Name.EndsWith(".pdf",StringComparison.OrdinalIgnoreCase))throw new LayoutException("Unsupported input: PDF documents only.");var doc=PdfJob.FromBytes(item.Pdf,item.Name);if(doc.Pages.Count<recipe.MinimumPages||doc.Pages.Count>recipe.MaximumPages)throw new LayoutException($"Sequence requires {recipe.MinimumPages}–{recipe.MaximumPages} source pages.");if(progress is not null)progress.Report(++done*100/total);for(var z=0;z<resolved.Count;z++){token.ThrowIfCancellationRequested();step=z+1;doc=DocumentTools.Apply(doc,resolved[z]);if(doc.Pages.Count>1000)throw new LayoutException("Document batch output limit is 1,000 pages.");if(progress is not null)progress.Report(++done*100/total);}var bytes=doc.SourceBytes();actual.Add(item.Id,bytes);rows.Add(new(item.Id,item.Name,sourceSha,"Succeeded",0,"Reading-order PDF; inspect interactive features and source navigation after edits.",doc.Pages.Count,doc.Sha256));}catch(OperationCanceledException){throw;}catch(Exception ex){rows.Add(new(item.Id,item.Name,sourceSha,"Failed",step,ex.Message,0,""));done=rows.Count*(resolved.Count+1);if(progress is not null)progress.Report(done*100/total);}}
   token.ThrowIfCancellationRequested();if(progress is not null)progress.Report(100);return new(rows.ToArray(),actual,fp);}finally{if(Directory.Exists(temp))Directory.Delete(temp,true);}}
 /// <summary>
 /// Degrees is filled only for rotate steps and uses the invariant culture, and the page bounds
 /// repeat on every row.
 /// </summary>
 public static Table Plan(Recipe recipe)=>new(["Step","Operation","Range","Degrees","LinkedFile","InputMinimumPages","InputMaximumPages"],recipe.Steps.Select((s,i)=>new[]{(i+1).ToString(),s.Kind,s.Range,s.Kind=="rotate"?s.A.ToString(System.Globalization.CultureInfo.InvariantCulture):"",s.File,recipe.MinimumPages.ToString(),recipe.MaximumPages.ToString()}).ToList());
 /// <summary>
 /// The output number counts the earlier succeeded rows, so failures use no number. For Succeeded,
 /// Failed, Succeeded the names are 001, blank, 002, which matches the counter n in Export.
 /// </summary>
 public static Table Report(Result result)=>new(["Id","Input","SourceSha256","Status","FailedStep","Detail","OutputPages","OutputSha256","OutputFile"],result.Rows.Select(x=>new[]{x.Id,x.Input,x.SourceSha256,x.Status,x.FailedStep.ToString(),x.Detail,x.OutputPages.ToString(),x.OutputSha256,x.Status=="Succeeded"?(result.Rows.TakeWhile(y=>y!=x).Count(y=>y.Status=="Succeeded")+1).ToString("D3")+"-document.pdf":""}).ToList());
 public static void Export(string folder,Result result,Recipe recipe,CancellationToken token=default,IProgress<int>? progress=null){Licensing.Require(LicenceTier.Plus,"PDF document batch export");if(File.Exists(folder)||Directory.Exists(folder))throw new LayoutException("Choose a new output folder; existing output is protected.");Validate(recipe);
  // The first check compares against the live merge files. Document writing takes progress up to
  // 60, and Math.Max avoids division by zero when nothing succeeded.
  if(result.RecipeFingerprint!=Fingerprint(recipe))throw new LayoutException("Recipe or linked merge PDF changed after review. Prepare again.");var temp=folder+".partial-"+Guid.NewGuid().ToString("N");Directory.CreateDirectory(temp);try{if(progress is not null)progress.Report(0);var n=0;foreach(var x in result.Rows)if(x.Status=="Succeeded"){token.ThrowIfCancellationRequested();var bytes=result.Outputs[x.Id];if(ProductionPackage.Hash(bytes)!=x.OutputSha256)throw new LayoutException("Reviewed result bytes changed. Prepare again.");File.WriteAllBytes(Path.Combine(temp,(++n).ToString("D3")+"-document.pdf"),bytes);if(progress is not null)progress.Report(60*n/Math.Max(1,result.Outputs.Count));}
   // Each distinct merge path, as written and ignoring case, is copied into temp as merge-01.pdf
   // onward and mapped to its final location inside folder. The map actual points at the temp
   // copies so the fingerprint can be recomputed over the copied bytes.
   var linked=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);foreach(var s in recipe.Steps.Where(x=>x.Kind=="merge")){token.ThrowIfCancellationRequested();if(!linked.ContainsKey(s.File!)){var name="merge-"+(linked.Count+1).ToString("D2")+".pdf";var saved=Path.Combine(temp,name);File.WriteAllBytes(saved,File.ReadAllBytes(s.File!));linked.Add(s.File!,Path.Combine(Path.GetFullPath(folder),name));}}var actual=linked.ToDictionary(k=>Path.GetFullPath(k.Key),v=>Path.Combine(temp,Path.GetFileName(v.Value)),StringComparer.OrdinalIgnoreCase);
   // The second check catches a merge file that changed between the first check and the copy.
   if(Fingerprint(recipe,actual)!=result.RecipeFingerprint)throw new LayoutException("Merge asset changed during publication; output discarded. Prepare again.");
   // Merge steps are repointed at the exported copies, so the plan and the saved sequence refer to
   // files inside the output folder.
   var finalRecipe=recipe with{Steps=recipe.Steps.Select(s=>s.Kind!="merge"?s:s with{File=linked[s.File!]}).ToArray()};Tabular.WriteCsv(Path.Combine(temp,"plan.csv"),Plan(finalRecipe),true);Tabular.WriteXlsx(Path.Combine(temp,"plan.xlsx"),Plan(finalRecipe));Tabular.WriteCsv(Path.Combine(temp,"results.csv"),Report(result),true);Tabular.WriteXlsx(Path.Combine(temp,"results.xlsx"),Report(result));if(progress is not null)progress.Report(85);
   File.WriteAllText(Path.Combine(temp,"results.json"),JsonSerializer.Serialize(result.Rows,new JsonSerializerOptions{WriteIndented=true}));
   RecipeFiles.Save(Path.Combine(temp,"sequence.renravikseq"),finalRecipe);
   // An IOException is retried up to five times after waits of 100, 200 … 500 ms, and only while
   // the destination is still absent. Otherwise it propagates and the catch below deletes temp.
   token.ThrowIfCancellationRequested();for(int attempt=0;;attempt++){token.ThrowIfCancellationRequested();try{Directory.Move(temp,folder);break;}catch(IOException)when(attempt<5&&!Directory.Exists(folder)){Thread.Sleep(100*(attempt+1));}}if(progress is not null)progress.Report(100);
  }catch{if(Directory.Exists(temp))Directory.Delete(temp,true);throw;}}
 /// <summary>
 /// The page bounds are stored as a JSON array in the operator-instructions field, which
 /// OpenProject reads back.
 /// </summary>
 public static void SaveProject(string path,PdfJob original,PdfJob result,Recipe recipe,string expectedFingerprint){Validate(recipe);if(Fingerprint(recipe)!=expectedFingerprint)throw new LayoutException("Linked merge asset changed after review. Prepare again.");if(File.Exists(path))throw new LayoutException("Choose a new repeat-package name.");ProductionPackage.Save(path,result,original,recipe.Layout,recipe.Steps,new(recipe.Name,"","",JsonSerializer.Serialize(new[]{recipe.MinimumPages,recipe.MaximumPages}),null,null,null,null,null),null,null,null,false);}
 public static (PdfJob Original,Recipe Recipe,OpenPackage Package)OpenProject(string path,string newAssetFolder){if(Directory.Exists(newAssetFolder)||File.Exists(newAssetFolder))throw new LayoutException("Choose a fresh asset folder for the reopened snapshot.");var package=ProductionPackage.Open(path,false);if(package.Original is null)throw new LayoutException("The repeat package has no original source for replay.");var bounds=JsonSerializer.Deserialize<int[]>(package.Manifest.Details.OperatorInstructions);if(bounds is not{Length:2})throw new LayoutException("This repeat package has no document-batch bounds.");
  // The rebuilt recipe is validated before its assets are written into the fresh folder and its
  // steps are replaced.
  var old=new Recipe(package.Manifest.Details.JobNumber,package.Manifest.Job.Commands,package.Manifest.Job.Layout,bounds[0],bounds[1]);Validate(old);var materialized=old with{Steps=ProductionPackage.MaterializeRecipeAssets(package,newAssetFolder)};return(package.Original,materialized,package);}
 /// <summary>
 /// Index 0, 1 or 2 selects a source of 12, 16 or 20 A4 pages and an appendix of 5, 8 or 12 pages.
 /// </summary>
 public static (Item[]Inputs,Recipe Recipe)Example(int index,string newFolder){if(index<0||index>2||Directory.Exists(newFolder))throw new LayoutException("Choose an example and fresh folder.");Directory.CreateDirectory(newFolder);var pages=new[]{12,16,20}[index];var append=new[]{5,8,12}[index];var tailPath=Path.Combine(newFolder,"append.pdf");File.WriteAllBytes(tailPath,DocumentTools.Sample(append,210,297,"append.pdf").SourceBytes());
  // Index 1 adds a three-byte input that cannot be parsed, between two good copies, so one Failed
  // row sits between successes.
  var source=DocumentTools.Sample(pages,210,297,"source.pdf");var items=new List<Item>{new("0001","0001 — Römer, source.pdf",source.SourceBytes())};if(index==1){items.Add(new("damaged","damaged.pdf",new byte[]{1,2,3}));items.Add(new("0002","second-good.pdf",source.SourceBytes()));}
  // Each range fits the merged length: 12+5=17 for "2,13,17", 16+8=24 for "1,17,24", and 20+12=32
  // for "20,21,32,1".
  return(items.ToArray(),Recipe(new[]{"Meeting extracts","Batch with one damaged input","Archive reading order"}[index],tailPath,index==2?180:90,new[]{"2,13,17","1,17,24","20,21,32,1"}[index]));}
}
