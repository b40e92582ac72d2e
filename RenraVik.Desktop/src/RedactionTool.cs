/*
 * Lets the user mark rectangles on a PDF job's pages and has the host rebuild a rasterized,
 * sanitized copy at a chosen DPI. Every edit to the marks or the DPI runs Invalidate, which drops
 * the prepared copy, so Apply only receives a preview built from the current marks. Asynchronous
 * page renders check a generation counter and discard their result once a later render, edit or
 * close has happened.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RenraVik.Core;
using RenraVik.Pdf;
using Dialogs = SharedDesktop.LocalizedDialogs;
namespace RenraVik.App;
/// <summary>
/// Page is zero-based. X and Y run from the crop box's top-left corner, and all values use the
/// units of the page's crop-box size, not pixels.
/// </summary>
internal record RedactionArea(int Page,double X,double Y,double Width,double Height);
internal sealed class RedactionWindow:Window {
 /// <summary>
 /// prepared stays null until a build succeeds. unredacted caches the brush of the original bitmap
 /// for page unredactedPage (-1 for none), so edits can redraw without rendering again.
 /// </summary>
 readonly MainWindow host;readonly PdfJob original;readonly Canvas canvas=new();readonly PageNavigator pages;readonly List<RedactionArea> areas;readonly TextBlock status=new(),dimensions=new(){Foreground=System.Windows.Media.Brushes.DimGray};readonly TextBox dpi=new(){Text="300"};readonly Button build=new(){Content="Build sanitized preview"},apply=new(){Content="Apply true raster redaction",IsEnabled=false};readonly CheckBox confirm=new(){Content="I checked the sanitized preview and understand this replaces selected pages with fixed images."};Point? start;Rectangle? drag;PdfJob? prepared;bool closed,working,cancelled;int generation;ImageBrush? unredacted;int unredactedPage=-1;
 /// <summary>
 /// areas is a copy, so edits here leave the caller's collection unchanged.
 /// </summary>
 public RedactionWindow(MainWindow h,PdfJob j,IEnumerable<RedactionArea> existing){host=h;original=j;pages=new(()=>host.PageCount(original));areas=existing.ToList();Title="Redact pages";Width=1050;Height=790;MinWidth=780;MinHeight=620;FlowDirection=FlowDirection.LeftToRight;FocusManager.SetFocusedElement(this,pages);Dialogs.Attach(this);SharedDesktop.HelpButton.Attach(this,ResourceGuide.Topic("Redact pages…"));
  // Clear removes only the current page's rectangles, and any DPI edit invalidates a built
  // preview.
  var panel=new StackPanel{Margin=new Thickness(12),Width=250,FlowDirection=FlowDirection.LeftToRight};panel.Children.Add(new TextBlock{Text="Draw true-removal rectangles on page:",TextWrapping=TextWrapping.Wrap,FontWeight=FontWeights.SemiBold});pages.Design(panel,async d=>await ShowPage());panel.Children.Add(new TextBlock{Text="Each drag adds a red 'change to black' rectangle. Preview is recognized, then each selected page is rasterized. Export this result; do not file source-containing job packages.",TextWrapping=TextWrapping.Wrap,Foreground=System.Windows.Media.Brushes.DimGray});var undo=new Button{Content="Remove last rectangle"};undo.Click+=(_,_)=>Undo();panel.Children.Add(undo);var clear=new Button{Content="Clear this page"};clear.Click+=(_,_)=>{if(working)return;areas.RemoveAll(r=>r.Page==pages.Value-1);Invalidate();DrawAreas();};panel.Children.Add(clear);var dpiRow=new WrapPanel();dpiRow.Children.Add(new TextBlock{Text="DPI (150–600, 300 recommended):"});dpiRow.Children.Add(dpi);panel.Children.Add(dpiRow);dpi.TextChanged+=(_,_)=>Invalidate();panel.Children.Add(build);panel.Children.Add(apply);panel.Children.Add(confirm);panel.Children.Add(status);
  var previewArea=new Grid();var scroll=new ScrollViewer{Content=canvas,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};Grid.SetRow(scroll,0);previewArea.Children.Add(scroll);previewArea.Children.Add(dimensions);Content=new DockPanel{Children={panel,previewArea}};
  // Mouse capture makes the button-up arrive even when the button is released outside the canvas.
  canvas.MouseLeftButtonDown+=(_,e)=>{if(working)return;start=e.GetPosition(canvas);drag=new(){Fill=new SolidColorBrush(System.Windows.Media.Color.FromArgb(150,190,25,25)),Stroke=System.Windows.Media.Brushes.Red,StrokeThickness=1};canvas.Children.Add(drag);canvas.CaptureMouse();e.Handled=true;};
  canvas.MouseMove+=(_,e)=>{if(start is not{} s||drag is null)return;var p=e.GetPosition(canvas);Canvas.SetLeft(drag,Math.Min(s.X,p.X));Canvas.SetTop(drag,Math.Min(s.Y,p.Y));drag.Width=Math.Abs(s.X-p.X);drag.Height=Math.Abs(s.Y-p.Y);};
  // Ends are clamped to the canvas, and drags of one pixel or less in either direction are
  // dropped. Pixels become crop-box units by proportion: on a 2480-pixel-wide canvas over a
  // 210-wide crop box, x=620 gives 620/2480*210=52.5.
  canvas.MouseLeftButtonUp+=(_,e)=>{if(start is not{} s)return;var p=e.GetPosition(canvas);canvas.ReleaseMouseCapture();start=null;var x=Math.Clamp(Math.Min(s.X,p.X),0,canvas.Width);var y=Math.Clamp(Math.Min(s.Y,p.Y),0,canvas.Height);var right=Math.Clamp(Math.Max(s.X,p.X),0,canvas.Width);var bottom=Math.Clamp(Math.Max(s.Y,p.Y),0,canvas.Height);if(right-x>1&&bottom-y>1){var size=original.Pages[pages.Value-1].Size(BoxKind.CropBox);areas.Add(new(pages.Value-1,x/canvas.Width*size.Width,y/canvas.Height*size.Height,(right-x)/canvas.Width*size.Width,(bottom-y)/canvas.Height*size.Height));}Invalidate();DrawAreas();};
  // Non-numeric text throws from double.Parse and an out-of-range value throws from CheckedInt;
  // both messages go to status and leave prepared null. After the rebuild, ShowPage shows the new
  // pixels because prepared is now set.
  build.Click+=async(_,_)=>{try{working=true;cancelled=false;build.IsEnabled=dpi.IsEnabled=pages.IsEnabled=false;var d=DocumentTools.CheckedInt(double.Parse(dpi.Text),150,600,"redaction DPI");prepared=await MainWindow.RedactAsync(original,d,areas,()=>cancelled,text=>status.Text=text);if(!closed){await ShowPage();apply.IsEnabled=true;status.Text="Sanitized preview ready. Check every rectangle/page, then Apply. Export the resulting PDF; do not send its source-containing job package.";}}catch(Exception ex){prepared=null;status.Text=ex.Message;}finally{working=false;build.IsEnabled=true;dpi.IsEnabled=pages.IsEnabled=true;}};
  // Without a built preview and the tick, only a message appears. Failures keep the window open.
  apply.Click+=async(_,_)=>{try{if(prepared is null||confirm.IsChecked!=true)throw new LayoutException("Review the sanitized result and tick the explanation before applying.");await host.AcceptReviewedDocumentAsync(original,prepared,"Apply true raster redaction",[new ToolRequest("redaction","all",0,0,0,0,"Manual sanitized raster rebuild; requires a fresh interactive review on each source","")]);Close();}catch(Exception ex){status.Text=ex.Message;}};
  // A close during a build is refused but still sets cancelled, which the rebuild callback reads.
  // Closed bumps generation so pending renders are dropped.
  Closing+=(_,e)=>{cancelled=true;if(working){e.Cancel=true;status.Text="Cancelling after the current page. Close again when it finishes.";}};Closed+=(_,_)=>{closed=true;generation++;};Loaded+=(_,_)=>Ready=ShowPage();
  // Removes the last rectangle added, which may be on a page other than the one shown.
  void Undo(){if(working)return;if(areas.Count>0)areas.RemoveAt(areas.Count-1);Invalidate();DrawAreas();}
 }
 /// <summary>
 /// Stays completed until the window loads, then tracks the first page render.
 /// </summary>
 internal Task Ready {get;private set;}=Task.CompletedTask;
 /// <summary>
 /// When the cached original bitmap belongs to the current page it is reused at once instead of
 /// rendering again. Callers still run DrawAreas afterwards to repaint the overlays.
 /// </summary>
 void Invalidate(){prepared=null;apply.IsEnabled=false;generation++;if(unredactedPage==pages.Value-1&&unredacted is not null){canvas.Background=unredacted;var s=original.Pages[pages.Value-1].Size(BoxKind.CropBox);dimensions.Text=$"BEFORE / marked areas · {s.Width:0.###} × {s.Height:0.###} mm";}else if(IsLoaded)_=ShowPage();status.Text=$"{areas.Count} redaction rectangles. Build and review the sanitized result.";}
 /// <summary>
 /// The original page is always rendered so the cache stays current. Canvas size equals the
 /// bitmap's pixel size, which the proportional conversions in the mouse handlers and DrawAreas
 /// assume.
 /// </summary>
 async Task ShowPage(){var token=++generation;try{var index=pages.Value-1;var source=prepared??original;var originalBitmap=await host.ToolBitmapAsync(original,index);var bitmap=source==original?originalBitmap:await host.ToolBitmapAsync(source,index);if(closed||token!=generation)return;unredacted=new(originalBitmap){Stretch=Stretch.Fill};unredactedPage=index;var size=source.Pages[index].Size(BoxKind.CropBox);canvas.Width=bitmap.PixelWidth;canvas.Height=bitmap.PixelHeight;canvas.Background=new ImageBrush(bitmap){Stretch=Stretch.Fill};dimensions.Text=$"{(prepared is null?"BEFORE / marked areas":"AFTER / sanitized pixels")} · {size.Width:0.###} × {size.Height:0.###} mm";DrawAreas();}catch(Exception ex){if(!closed&&token==generation)status.Text=ex.Message;}}
 /// <summary>
 /// Clearing the children also removes any drag rectangle. With a preview shown, no overlays are
 /// drawn, so the sanitized pixels stay unobscured; otherwise each area is scaled back to canvas
 /// pixels, the inverse of the mouse-up conversion.
 /// </summary>
 void DrawAreas(){canvas.Children.Clear();drag=null;if(prepared is not null)return;var s=original.Pages[pages.Value-1].Size(BoxKind.CropBox);foreach(var a in areas.Where(r=>r.Page==pages.Value-1)){var rect=new Rectangle{Width=a.Width/s.Width*canvas.Width,Height=a.Height/s.Height*canvas.Height,Fill=new SolidColorBrush(System.Windows.Media.Color.FromArgb(170,190,25,25)),Stroke=System.Windows.Media.Brushes.Red};Canvas.SetLeft(rect,a.X/s.Width*canvas.Width);Canvas.SetTop(rect,a.Y/s.Height*canvas.Height);canvas.Children.Add(rect);}}
}
