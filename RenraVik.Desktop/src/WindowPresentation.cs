/*
 * Applies a shared presentation to windows in the process: software rendering, hiding secondary
 * windows from the taskbar, and, on each window's first load, an icon, pixel snapping, helper
 * attachments, size limits and forced layout refreshes. Initialize must run before windows load,
 * because the Loaded class handler it registers does the per-window work.
 */
using System;using System.Linq;using System.Windows;using System.Windows.Interop;using System.Windows.Media;using System.Windows.Media.Imaging;
namespace RenraVik.App;
/// <summary>Keeps every first-class workspace in the operating system's one app, with one taskbar entry and one stable icon.</summary>
public static class WindowPresentation{
 /// <summary>
 /// An instance stored in Window.Tag marks a window already set up; it replaces any previous Tag
 /// value.
 /// </summary>
 sealed class PresentationAttached{}
 public static void Initialize(){
  RenderOptions.ProcessRenderMode=RenderMode.SoftwareOnly;
  // An implicit style applies only to plain Window instances, so subclasses get their default
  // overridden separately below.
  var style=new Style(typeof(Window));style.Setters.Add(new Setter(Window.ShowInTaskbarProperty,false));Application.Current.Resources[typeof(Window)]=style;
  // MainWindow and PortraitDocumentWindow keep their taskbar entries; OverrideMetadata throws if
  // repeated for a type, so Initialize should run once.
  foreach(var type in typeof(WindowPresentation).Assembly.GetTypes().Where(t=>t.IsSubclassOf(typeof(Window))&&t!=typeof(MainWindow)&&t!=typeof(PortraitDocumentWindow)))Window.ShowInTaskbarProperty.OverrideMetadata(type,new FrameworkPropertyMetadata(false));
  MouseMenus.Initialize();
  EventManager.RegisterClassHandler(typeof(Window),FrameworkElement.LoadedEvent,new RoutedEventHandler(OnWindowLoaded));
 }
 static void OnWindowLoaded(object sender,RoutedEventArgs e){
  if(sender is not Window w||w.Tag is PresentationAttached)return;
  w.Icon=new BitmapImage(new System.Uri("pack://application:,,,/RenraVik.Desktop;component/Branding/PrintImposer.ico"));w.Tag=new PresentationAttached();w.UseLayoutRounding=true;w.SnapsToDevicePixels=true;
  if(w.Background==null)w.Background=Brushes.White;
  if(w is not ReceiptCatalogueWindow){ContextualAutoFix.Attach(w);}
  MouseMenus.WindowActions(w);
  // Deferred so the window's visual tree exists; the Image list is copied before PreviewZoom
  // attaches to each.
  if(w is not ReceiptCatalogueWindow){w.Dispatcher.BeginInvoke(()=>{foreach(var image in MouseMenus.Walk<System.Windows.Controls.Image>(w).ToArray())PreviewZoom.Attach(image);});}
  if(PresentationSource.FromVisual(w) is HwndSource hw)hw.CompositionTarget.RenderMode=RenderMode.SoftwareOnly;
  if(w.Owner!=null&&w is not PortraitDocumentWindow){
   // Owned windows are capped at the work area, but never below 700 by 500.
   w.MaxWidth=Math.Max(700,SystemParameters.WorkArea.Width);w.MaxHeight=Math.Max(500,SystemParameters.WorkArea.Height);}
  // Queued at Render priority and visibility is checked again, since the window may be hidden
  // before the callback runs.
  void Repair(){if(!w.IsVisible)return;w.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,()=>{if(!w.IsVisible)return;w.InvalidateMeasure();w.InvalidateArrange();w.UpdateLayout();w.InvalidateVisual();if(w.Content is UIElement child)child.InvalidateVisual();});}
  w.Activated+=(_,_)=>Repair();w.StateChanged+=(_,_)=>Repair();w.SizeChanged+=(_,_)=>Repair();Repair();
 }
}
