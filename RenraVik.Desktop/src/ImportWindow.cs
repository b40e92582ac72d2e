/*
 * Turns one captured customer file into a reviewed PDF candidate that the host can open for
 * imposition. On load, the source bytes are captured once, or a saved review package is reopened.
 * Each preparation then builds an ImportCandidate from those bytes, and SetCandidate stores it and
 * resets the review state. RenderAsync draws the chosen page. Any option change calls Invalidate,
 * which drops the candidate and bumps a revision counter so that a late preview is thrown away.
 * The flags busy, rendering and closing gate every action. Closing waits for running work to
 * finish, and FinishClose completes the close afterwards.
 */
namespace RenraVik.App; using RenraVik.Core;using RenraVik.Pdf;using System.Globalization;using System.IO;using System.Threading;using System.Windows;using System.Windows.Controls;
internal sealed partial class ImportWindow:Window,IContextualFix{
readonly MainWindow host;readonly String path;readonly CancellationTokenSource cancel=new();readonly TextBlock status=Label("Idle."),size=Label("No source page selected.");
readonly TextBox report=new(){IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,FontFamily=new System.Windows.Media.FontFamily("Consolas"),Height=130};
readonly StackPanel options=new();readonly System.Windows.Controls.Image image=new(){Stretch=System.Windows.Media.Stretch.Uniform,Margin=new Thickness(8)};
readonly TabControl tabs=new();internal readonly Button PrepareButton=new(){Content="Prepare for review",Margin=new Thickness(0,0,0,6)};
internal readonly Button AcceptButton=new(){Content="Open document",IsDefault=true,Height=40};readonly Button proof=new(){Content="Save exact proof"},saveReview=new(){Content="Save reviewed preparation"},saveReport=new(){Content="Save report"},resolve=new(){Content="Resolve PDF layers / forms",Visibility=Visibility.Collapsed};
readonly CheckBox acknowledge=new(){Content="I reviewed the preview/report and accept RenraVik's file findings; resolution-dependent effects and device output are unchanged"};
readonly TextBox operatorName=new(){Margin=new Thickness(0,0,0,8)},customer=new(){Margin=new Thickness(0,0,0,8)},reference=new(){Margin=new Thickness(0,0,0,8)};
readonly ComboBox engine=new(){Margin=new Thickness(0,0,0,8)},orientation=new(){Margin=new Thickness(0,0,0,8)};readonly TextBox sheets=new(){Text="all (up to 25)",Margin=new Thickness(0,0,0,8)},width=new(){Text="210",Margin=new Thickness(0,0,0,8)},height=new(){Text="297",Margin=new Thickness(0,0,0,8)};
readonly CheckBox fit=new(){Content="Fit onto one sheet",IsChecked=true},areas=new(){Content="Keep bleed/media/crop areas"},markup=new(){Content="Include visible markup"},notes=new(){Content="Include notes"},hidden=new(){Content="Include hidden slides/sheets"},customSize=new(){Content="Use custom image page size in millimetres",Margin=new Thickness(0,0,0,8)};
/// <summary>
/// viewed holds zero-based page indexes that have been shown at least once. rendered starts at -1
/// so that the first render always runs. revision only ever grows and marks which candidate a
/// render belongs to. allowClose lets the next Close pass OnClosing without being held.
/// </summary>
readonly PasswordBox password=new(){Margin=new Thickness(0,0,0,8)};readonly HashSet<Int32> viewed=new();Byte[]? original;Boolean busy,rendering,closing,allowClose;Int32 desired=0,rendered= -1;Int64 revision;String proofHash="",proofPath="";
internal ImportCandidate? Candidate{get;private set;}internal ReviewedImport? Result{get;private set;}internal PageNavigator Navigator{get;}internal Task? Ready{get;private set;}internal Task? LastRender{get;private set;}internal String Status=>status.Text;internal Int32 ViewedPages=>viewed.Count;
static TextBlock Label(String text)=>new(){Text=text,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,5,0,5)};static void Field(Panel panel,String text,Control input){panel.Children.Add(Label(text));input.Margin=new Thickness(0,0,0,6);panel.Children.Add(input);}
/// <summary>
/// Clears every piece of review state tied to the old candidate. Resetting rendered to -1 makes the
/// next RenderAsync draw even if desired is unchanged.
/// </summary>
void Invalidate(){revision++;Candidate=null;image.Source=null;viewed.Clear();proofHash=proofPath="";acknowledge.IsChecked=false;customer.Clear();reference.Clear();rendered= -1;Update();}
void Update(){var ready=Candidate is not null&&!busy&&!rendering&&!closing;PrepareButton.IsEnabled=resolve.IsEnabled=!busy&&!rendering&&!closing;options.IsEnabled=!busy&&!rendering;proof.IsEnabled=saveReview.IsEnabled=saveReport.IsEnabled=ready;AcceptButton.IsEnabled=CanAccept;Navigator.IsEnabled=ready;}
internal Boolean CanAccept=>Candidate is not null&&!busy&&!rendering&&!closing;
/// <summary>
/// A review package becomes the candidate straight away. Any other file is only captured here.
/// PrepareAsync runs after the finally block because it returns at once while busy is still true.
/// FinishClose in the finally completes a close that was asked for during capture.
/// </summary>
private async Task LoadAsync(){busy=true;Update();var prepare=false;try{if(Path.GetExtension(path).Equals(".renravikimport",StringComparison.OrdinalIgnoreCase)){SetCandidate(await Task.Run(()=>ImportReviewFiles.OpenReview(path)));LastRender=RenderAsync();await LastRender;return;}original=await ImportReviewFiles.CaptureAsync(path,cancel.Token);prepare=true;}catch(Exception ex){status.Text="Unable to read file: "+ex.Message;}finally{busy=false;Update();FinishClose();}if(prepare&&!closing)await PrepareAsync();}
/// <summary>
/// Reads the current controls on every call, so PrepareAsync calls it twice: once for conversion
/// and once for the method label.
/// </summary>
OfficeImportOptions Options()=>new((String)engine.SelectedItem!,sheets.Text.Trim(),orientation.SelectedIndex,fit.IsChecked==true,areas.IsChecked==true,markup.IsChecked==true,notes.IsChecked==true,hidden.IsChecked==true);
/// <summary>
/// Invalidate comes before the busy check is set, so a candidate from earlier options can never
/// survive a new preparation.
/// </summary>
internal async Task PrepareAsync(){if(busy||rendering||closing)return;Invalidate();busy=true;Update();status.Text="Preparing captured input. Please wait…";try{if(Path.GetExtension(path).Equals(".renravikimport",StringComparison.OrdinalIgnoreCase)){var c=await Task.Run(()=>ImportReviewFiles.OpenReview(path));SetCandidate(c);}else{var raw=original??throw new LayoutException("The original could not be captured. Close and reopen it.");if(OfficeImportConverter.Supports(path)){var c=await OfficeImportConverter.ConvertAsync(raw,path,Options(),cancel.Token);SetCandidate(new ImportCandidate(raw,path,PdfJob.FromBytes(c.Pdf,path),Options().Engine+" conversion",c.Report,true));}else if(ImagePageFiles.IsImage(path)){Double? w=null,h=null;if(customSize.IsChecked==true){if(!Double.TryParse(width.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out var widthMm)||!Double.TryParse(height.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out var heightMm))throw new LayoutException("Enter numeric image dimensions in millimetres.");w=widthMm;h=heightMm;}var frames=await Task.Run(()=>ImagePageFiles.CaptureFrames(raw,path),cancel.Token);var pdf=await Task.Run(()=>ImagePageFiles.CreateFrames(frames,w,h),cancel.Token);SetCandidate(new ImportCandidate(raw,path,pdf,"Image / TIFF to PDF",[$"All {frames.Length} frames retained in source order, without resampling their pixel grids.","RGB pixels on white. Alpha transparency composited; embedded colour profiles are not retained as print instructions. Check orientation, physical size and colour.",customSize.IsChecked==true?"Explicit common dimensions applied; unequal proportions may stretch artwork.":"Physical dimensions taken from frame resolution (96 dpi fallback). Confirm their intended size."],true));}else if(Path.GetExtension(path).Equals(".pdf",StringComparison.OrdinalIgnoreCase)){PdfJob pdf;String method;String[] extra;Boolean has;if(password.Password.Length>0){var temp=Path.Combine(Path.GetTempPath(),"RenraVik-authorised-"+Guid.NewGuid().ToString("N")+".pdf");try{await File.WriteAllBytesAsync(temp,raw,cancel.Token);pdf=PdfJob.FromBytes(PdfJob.OpenProtected(temp,password.Password).SourceBytes(),path);}finally{File.Delete(temp);}method="Authorised owner-password PDF copy";extra=["PDF permission protection removed from the authorised working copy. Original stays protected. Review appearance before printing."];has=true;}else{pdf=PdfJob.FromBytes(raw,path);method="Unchanged PDF";extra=["PDF bytes retained exactly; no conversion, flattening, colour conversion or resizing performed.","Review appearance before printing. Imported PDF validity does not certify intended appearance, bleed, ink behaviour or embedded fonts."];has=false;}if(pdf.AnnotationCount>0){extra=System.Linq.Enumerable.Concat(extra,["Annotations exist. Imposition may omit interactive or annotation appearances; check output before printing."]).ToArray();has=true;}SetCandidate(new ImportCandidate(raw,path,pdf,method,extra,has));}else throw new LayoutException("This format is not supported. Export a PDF from its authoring application.");}if(!closing){LastRender=RenderAsync();await LastRender;}}catch(OperationCanceledException){status.Text="Import cancelled; original unchanged.";}catch(Exception ex){Candidate=null;report.Text=ex.Message;status.Text="Import held: "+ex.Message+" For PDF layers/forms, use Resolve PDF layers / forms.";}finally{busy=false;Update();FinishClose();}}
/// <summary>
/// The FlatteningWindow receives the original bytes only after it has loaded. Cancelling that
/// dialog returns before Invalidate, so the current candidate stays unchanged.
/// </summary>
async Task ResolveAsync(){if(original is null||busy||rendering)return;try{var window=new FlatteningWindow(host,null){Owner=this};window.Loaded+=(_,_)=>window.ReadyForImport(original,path);if(window.ShowDialog()!=true||window.SelectedCandidate is not{}candidate)return;Invalidate();SetCandidate(new ImportCandidate(candidate.OriginalBytes,path,candidate.Document,"Explicit PDF appearance resolution",[candidate.Journal,PdfFlattening.Scope(candidate.Options.Mode),"Review layer selection, hidden content, forms, colours and any raster conversion against the customer's intent."],true));LastRender=RenderAsync();await LastRender;}catch(Exception ex){status.Text="PDF resolution held: "+ex.Message;}}
/// <summary>
/// Font findings and the document's import warnings are added to the candidate's own findings.
/// Setting original from the candidate means a reopened review package also supplies bytes for
/// ResolveAsync. The navigator is one-based, while desired is zero-based.
/// </summary>
void SetCandidate(ImportCandidate value){value=ImportReviewFiles.InspectPdfFonts(value);value=value with{Findings=[.. value.Findings,.. value.Document.ImportWarnings]};Candidate=value;original=value.Original;report.Text=value.Report;tabs.SelectedIndex=1;viewed.Clear();proofHash=proofPath="";acknowledge.IsChecked=false;customer.Clear();reference.Clear();rendered= -1;desired=0;Navigator.SetRange(value.Document.Pages.Count,1);Update();}
/// <summary>
/// Only one loop runs at a time; a second call returns at once while rendering is true. Page
/// changes made during an await are picked up by the next pass. For example: page 0 is rendering
/// when the user picks page 3, so the page 0 bitmap is discarded and page 3 is drawn next. A
/// revision change ends the loop without touching the image.
/// </summary>
internal async Task RenderAsync(){if(rendering||Candidate is null||closing)return;rendering=true;Update();var version=revision;try{while(!closing&&Candidate is not null&&desired!=rendered){var page=desired;var current=Candidate;var bitmap=await host.ToolBitmapAsync(current.Document,page,750);if(closing||version!=revision)return;if(page==desired){image.Source=bitmap;rendered=page;viewed.Add(page);var box=current.Document.Pages[page].Size(BoxKind.Media);size.Text=$"Page {page+1} / {current.Document.Pages.Count} · {box.Width:0.###} × {box.Height:0.###} mm · viewed {viewed.Count}. Candidate {current.Document.Sha256[..12]}…";status.Text="Ready. File findings are listed under Warnings. Choose Open document; no approval or saved proof is required.";}}}catch(Exception ex){image.Source=null;status.Text="Preview unavailable: "+ex.Message+". The parsed document can still be opened.";}finally{rendering=false;Update();FinishClose();}}
/// <summary>
/// The full-path comparison ignores case, so the source cannot be named as the target in any
/// spelling. FileMode.CreateNew makes an existing file fail rather than be overwritten. The saved
/// hash later goes into the receipt.
/// </summary>
internal void SaveProof(String target){var c=Candidate??throw new LayoutException("Prepare a candidate first.");if(busy||rendering)throw new LayoutException("Wait for the preview.");if(String.Equals(Path.GetFullPath(target),Path.GetFullPath(path),StringComparison.OrdinalIgnoreCase))throw new LayoutException("Keep the original; choose a new filename.");using(var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write))output.Write(c.Document.SourceBytes());proofHash=c.Document.Sha256;proofPath=Path.GetFullPath(target);Update();status.Text="Exact customer proof saved. Send it through your normal channel and record the response; saving is not approval.";}
void SaveProofClick(){try{var dialog=new Microsoft.Win32.SaveFileDialog{Filter="Customer proof PDF|*.pdf",FileName=Path.GetFileNameWithoutExtension(path)+"-CUSTOMER-PROOF.pdf"};if(dialog.ShowDialog(this)==true)SaveProof(dialog.FileName);}catch(Exception ex){status.Text=ex.Message;}}
void SaveReviewClick(){try{var dialog=new Microsoft.Win32.SaveFileDialog{Filter="Import review package|*.renravikimport",FileName=Path.GetFileNameWithoutExtension(path)+".renravikimport"};if(dialog.ShowDialog(this)==true)ImportReviewFiles.SaveReview(dialog.FileName,Candidate!);}catch(Exception ex){status.Text=ex.Message;}}
/// <summary>
/// CreateNew is used here as well, so choosing an existing report name ends in an error in the
/// status line.
/// </summary>
void SaveReportClick(){try{var dialog=new Microsoft.Win32.SaveFileDialog{Filter="Import report|*.txt",FileName=Path.GetFileNameWithoutExtension(path)+"-import-report.txt"};if(dialog.ShowDialog(this)==true)using(var w=new StreamWriter(new FileStream(dialog.FileName,FileMode.CreateNew,FileAccess.Write)))w.Write(Candidate!.Report);}catch(Exception ex){status.Text=ex.Message;}}
/// <summary>
/// The receipt stores only the file name, not the full path. proofHash is empty when no proof was
/// saved in this candidate's lifetime, because both Invalidate and SetCandidate clear it.
/// </summary>
internal ReviewedImport Accept(){if(!CanAccept)throw new LayoutException("Wait until a readable document is prepared.");var c=Candidate!;var r=new ImportReceipt(System.IO.Path.GetFileName(c.SourcePath),c.OriginalSha,c.Document.Sha256,c.Method,c.Findings,operatorName.Text.Trim(),customer.Text.Trim(),reference.Text.Trim(),proofHash,DateTimeOffset.UtcNow);var result=new ReviewedImport(c,r);ImportReviewFiles.Retain(result);return result;}
/// <summary>
/// Fills the review fields without using the UI and refreshes which buttons are enabled.
/// </summary>
internal void ReviewForCheck(String operatorValue,String customerValue="",String referenceValue=""){operatorName.Text=operatorValue;customer.Text=customerValue;reference.Text=referenceValue;acknowledge.IsChecked=true;Update();}
/// <summary>
/// Invalidate runs first so that the revision advances and any render still running for an earlier
/// candidate is dropped.
/// </summary>
internal void CandidateForCheck(ImportCandidate value){Invalidate();SetCandidate(value);}internal void InvalidateForCheck()=>Invalidate();internal void ShowApprovalForCheck()=>tabs.SelectedIndex=2;
/// <summary>
/// Prepare and Resolve are offered only while no work is running and the window is not closing.
/// Resolve is offered only while its button is visible. The manual entry is always offered.
/// </summary>
public IReadOnlyList<ContextFix> Fixes(){var result=new List<ContextFix>();if(!busy&&!rendering&&!closing){result.Add(new("Prepare and inspect this captured input","Create a candidate and show its report; the original file stays unchanged.",PrepareAsync));if(resolve.Visibility==Visibility.Visible)result.Add(new("Resolve PDF layers / forms with before-and-after review","Choose the intended visible appearance. Rasterisation remains an explicit choice and review the resulting appearance.",ResolveAsync));}result.Add(new("Import settings and supported formats","Read conversion limits, missing-engine remedies and the import warnings.",()=>{host.OpenManual("guide-import-review");return Task.CompletedTask;}));return result;}
/// <summary>
/// The first close request cancels the token and, if work is still running, holds the window open.
/// The finally block of that work then calls FinishClose to close it.
/// </summary>
void OnClosing(Object? sender,System.ComponentModel.CancelEventArgs e){if(allowClose)return;closing=true;cancel.Cancel();if(busy||rendering){e.Cancel=true;status.Text="Cancelling conversion / waiting for preview to close…";return;}allowClose=true;}
/// <summary>
/// Close is queued through the dispatcher rather than called inside the finally block of the work
/// that is ending. allowClose is set first, so that queued Close gets through OnClosing.
/// </summary>
void FinishClose(){if(closing&&!busy&&!rendering&&!allowClose){allowClose=true;Dispatcher.BeginInvoke(Close);}}
void OnReviewTextChanged(Object? sender,TextChangedEventArgs e)=>Update();void OnReviewChecked(Object? sender,RoutedEventArgs e)=>Update();void OnReviewUnchecked(Object? sender,RoutedEventArgs e)=>Update();
/// <summary>
/// Changing any conversion option throws away the candidate. Changing a review field, by contrast,
/// only refreshes which buttons are enabled.
/// </summary>
void OnOptionTextChanged(Object? sender,TextChangedEventArgs e)=>Invalidate();void OnOptionSelectionChanged(Object? sender,SelectionChangedEventArgs e)=>Invalidate();void OnSecondOptionSelectionChanged(Object? sender,SelectionChangedEventArgs e)=>Invalidate();
void OnOptionToggled(Object? sender,RoutedEventArgs e)=>Invalidate();void OnOptionChecked(Object? sender,RoutedEventArgs e)=>Invalidate();void OnOptionUnchecked(Object? sender,RoutedEventArgs e)=>Invalidate();
/// <summary>
/// The navigator reports pages from one, so page 1 becomes index 0.
/// </summary>
void OnPrepareClick(Object? sender,RoutedEventArgs e)=>Ready=PrepareAsync();void OnResolveClick(Object? sender,RoutedEventArgs e)=>Ready=ResolveAsync();void OnPageChanged(Int32 page){desired=page-1;LastRender=RenderAsync();}
void OnProofClick(Object? sender,RoutedEventArgs e)=>SaveProofClick();void OnSaveReviewClick(Object? sender,RoutedEventArgs e)=>SaveReviewClick();void OnSaveReportClick(Object? sender,RoutedEventArgs e)=>SaveReportClick();
/// <summary>
/// allowClose is set before DialogResult because setting DialogResult closes the window. Without
/// it, OnClosing would cancel the token and mark the window as closing.
/// </summary>
void OnAcceptClick(Object? sender,RoutedEventArgs e){try{Result=Accept();allowClose=true;DialogResult=true;}catch(Exception ex){status.Text=ex.Message;}}
void OnLoaded(Object? sender,RoutedEventArgs e)=>Ready=LoadAsync();
}
