/*
 * Builds the detail pane for a selected guided task and defines small helpers that match, apply,
 * filter and describe tools and pages. ShowSelected rebuilds the detail panel from the selected
 * list item's task: title, outcome, three fixed phase labels, numbered steps and a review note. It
 * then adds one button per permitted tool, and each button closes the window before routing to
 * export, job opening or LaunchTool. The helper classes carry their inputs in public fields, so
 * these must be set before calling their methods.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using RenraVik.Pdf;
using RenraVik.Core;
namespace RenraVik.App;
public partial class MainWindow {
 private sealed partial class GuidedTaskDetail {
  internal void ShowSelected(object sender,SelectionChangedEventArgs e){
   // Returns before clearing anything when the selection is not a ListBoxItem tagged with a
   // GuidedTask, so the previous detail stays visible.
   if((list.SelectedItem as ListBoxItem)?.Tag is not GuidedTask task)return;
   detail.Children.Clear();
   AddText(task.Title,22);
   AddText(task.Outcome,13);
   var phases=new UniformGrid{Columns=3,Margin=new Thickness(0,0,0,16)};
   foreach(var phase in new[]{"1 · Prepare","2 · Review","3 · Deliver"})phases.Children.Add(new Border{Background=new SolidColorBrush(Color.FromRgb(232,242,243)),Padding=new Thickness(10),Margin=new Thickness(0,0,6,0),Child=new TextBlock{Text=phase,FontWeight=FontWeights.SemiBold}});
   detail.Children.Add(phases);
   // Steps are numbered from 1, so Steps[1] is shown as "2. …".
   for(int i=0;i<task.Steps.Length;i++)AddText($"{i+1}. {task.Steps[i]}",13);
   detail.Children.Add(new Border{Background=new SolidColorBrush(Color.FromRgb(255,247,218)),Padding=new Thickness(12),Margin=new Thickness(0,0,0,14),Child=new TextBlock{Text=task.Review,TextWrapping=TextWrapping.Wrap}});
   AddText(owner.job==null?"Open a PDF or a saved job to enable its document tools.":"Tools for the current job: "+owner.DocumentName.Text,13);
   var tools=new WrapPanel();
   detail.Children.Add(tools);
   // "export" and "openjob" are always listed; any other id appears only when
   // ProductContext.Allows accepts it.
   foreach(var id in task.Tools.Where(id=>id is "export" or "openjob"||ProductContext.Allows(id))){
    // Other titles come from ToolCatalog through First, which throws if no catalog entry has this
    // id.
    var title=id=="export"?(ProductContext.IsOffice?"Save document PDF…":"Export / Customer proof…"):id=="openjob"?"Open saved job…":ToolCatalog.All.First(t=>t.Id==id).Title;
    // Only "openjob", "hotfolders" and "vault" are enabled without a job; every other button needs
    // owner.job to be non-null.
    var button=new Button{Content=title,Tag=id,IsEnabled=id is "openjob" or "hotfolders" or "vault"||owner.job!=null,ToolTip=id=="export"?(ProductContext.IsOffice?"Save full-quality document pages in reading order.":"Choose press sheets or a reading-order proof."):"Open "+title+". Review its settings before applying."};
    button.Click+=(_,_)=>{
     // The window closes before the chosen action starts.
     window.Close();
     if(id=="export"){owner.ExportClick(owner,new RoutedEventArgs());return;}
     if(id=="openjob"){owner.OpenJobClick(owner,new RoutedEventArgs());return;}
     owner.LaunchTool(ToolCatalog.All.First(t=>t.Id==id));
    };
    tools.Children.Add(button);
   }
  }
  /// <summary>
  /// In the office context every text block passes through OfficeTaskText first.
  /// </summary>
  internal void AddText(string text,double size=13)=>detail.Children.Add(new TextBlock{Text=ProductContext.IsOffice?OfficeTaskText(text):text,FontSize=size,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,14)});
 }
 private sealed class ToolRequestMatch {
  public ToolRequest request;
  internal bool Matches(ToolSpec t)=>t.Id==request.Kind;
 }
 private sealed class ToolApplication {
  public PdfJob input;
  public ToolRequestMatch match;
  internal PdfJob Apply()=>DocumentTools.Apply(input,match.request);
 }
 private sealed class ToolFilter {
  public string query;
  public MainWindow owner;
  /// <summary>
  /// Case-insensitive substring test on title, group and summary joined by spaces, so a query can
  /// span a field boundary; for example, "imp" matches a title "Impose".
  /// </summary>
  internal bool Matches(ToolSpec t)=>(t.Title+" "+t.Group+" "+t.Summary).Contains(query,StringComparison.OrdinalIgnoreCase);
  internal bool IsFavourite(ToolSpec t)=>owner.favourites.Contains(t.Id);
 }
 private sealed class PageItemSource {
  public MainWindow owner;
  public PdfJob current;
  internal PageItem ToItem(SourcePage p){
   // The size is read with the default BoxKind and 0 as the second argument.
   var (width,height)=p.Size(default(BoxKind),0);
   // For a 210 × 297.5 page rotated 90 degrees, Details reads "210 × 297.5 mm · 90°".
   return new PageItem{Title=owner.PageTitle(current,p.Index),ThumbnailHeight=owner.programPreferences.ThumbnailHeight,Details=$"{width:0.##} × {height:0.##} mm · {p.Rotation}°"};
  }
 }
 private sealed class PointHit {
  public Point p;
  /// <summary>
  /// The point is halved before testing, with inclusive edges; for example, (200,100) is tested as
  /// (100,50) against the placement's rectangle.
  /// </summary>
  internal bool Contains(Placement i)=>p.X/2>=i.X&&p.X/2<=i.X+i.Width&&p.Y/2>=i.Y&&p.Y/2<=i.Y+i.Height;
 }
}
