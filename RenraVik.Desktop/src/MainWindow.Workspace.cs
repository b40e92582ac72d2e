/*
 * Edits a recorded command sequence: a draft list of ToolRequests plus a final sheet layout, shown
 * through list and text controls. Refresh rebuilds the list from draft and chooses a selection,
 * and ShowSelectedStep describes the selected step. BuildRecipe reads the page limits and
 * validates the result, and LoadRecipe fills the controls back from a recipe. AddButton wraps
 * async actions with error reporting, and StartNew resets the draft from the owner's current
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RenraVik.Pdf;
using RenraVik.Core;
namespace RenraVik.App;
public partial class MainWindow {
 private sealed partial class SequenceEditor {
  public ListBox list;
  public List<ToolRequest> draft;
  public TextBlock detail;
  public TextBlock layoutInfo;
  public LayoutSettings layout;
  public TextBox minimum;
  public TextBox maximum;
  public TextBox name;
  public TextBlock status;
  public MainWindow owner;
  public Window window;
  public ComboBox add;
  internal void Refresh(int selected=-1){
   list.Items.Clear();
   for(int i=0;i<draft.Count;i++){
    var tool=ToolCatalog.All.FirstOrDefault(t=>t.Id==draft[i].Kind);
    // Tag keeps the draft index; index 2 is shown as "03". Steps whose kind is absent from the
    // catalog show the raw kind.
    list.Items.Add(new ListBoxItem{Content=$"{i+1:00}   {tool?.Title??draft[i].Kind}   ·   pages {draft[i].Range}",Padding=new Thickness(10,12,10,12),Tag=i});
   }
   // The requested index is clamped into range: -1 becomes 0, and 7 with three items becomes 2.
   if(list.Items.Count>0)list.SelectedIndex=Math.Clamp(selected<0?0:selected,0,list.Items.Count-1);
   else detail.Text="No document commands yet. Add one below, or record operations from your job. A sequence can contain only a sheet layout.";
   // The sheet-layout summary is shown only outside the office context.
   layoutInfo.Text=!ProductContext.IsOffice
    ?$"FINAL SHEET LAYOUT\n{layout.Mode} · {layout.SheetWidth:0.##} × {layout.SheetHeight:0.##} mm\n{layout.Columns} columns × {layout.Rows} rows\n{layout.Box} · {layout.Scaling}\n\nLinked PDFs and CSV files must remain available. Play is one undoable change. Batch creates separate output files."
    :"DOCUMENT OUTPUT\nFull-quality working PDF in reading order. Renravik edits require RenraVik. Linked PDFs and CSV files must remain available. Play is one undoable change. Batch creates separate output files.";
  }
  internal void ShowSelectedStep(object sender,SelectionChangedEventArgs e){
   int index=list.SelectedIndex;
   // Guards against -1 or a stale index while the list is cleared or rebuilt.
   if(index<0||index>=draft.Count)return;
   detail.Text=SequenceStepDescription(draft[index]);
  }
  internal Recipe BuildRecipe(){
   int minimumPages=DocumentTools.CheckedInt(Read(minimum,"minimum pages"),1,2000,"minimum pages");
   // The maximum's lower bound is the parsed minimum, so it must be read second; a minimum of 5
   // limits the maximum to 5–2000.
   int maximumPages=DocumentTools.CheckedInt(Read(maximum,"maximum pages"),minimumPages,2000,"maximum pages");
   // ToArray copies the draft, so later edits to the list do not change this recipe's steps.
   var recipe=new Recipe(name.Text,draft.ToArray(),layout,minimumPages,maximumPages);
   RecipeFiles.Validate(recipe);
   return recipe;
  }
  internal void LoadRecipe(Recipe recipe){
   RecipeFiles.Validate(recipe);
   name.Text=recipe.Name;
   minimum.Text=recipe.MinimumPages.ToString();
   maximum.Text=recipe.MaximumPages.ToString();
   // Steps of kind "sheet-edits-v1" are dropped from the editable draft, while the layout is taken
   // separately below.
   draft=recipe.Steps.Where(c=>c.Kind!="sheet-edits-v1").ToList();
   layout=recipe.Layout;
   Refresh();
  }
  internal void AddButton(Panel parent,string title,Func<Task> action){
   var button=new Button{Content=title,ToolTip=title};
   button.Click+=async(_,_)=>{
    // Disabling the button during the await blocks a second click from starting the action again.
    button.IsEnabled=false;
    try{await action();}
    catch(Exception error){status.Text=error.Message;}
    finally{button.IsEnabled=true;}
   };
   parent.Children.Add(button);
  }
  internal Task StartNew(){
   draft=new List<ToolRequest>();
   name.Text="New sequence";
   // A new draft starts from the owner's current layout settings.
   layout=owner.ReadSettings();
   Refresh();
   status.Text="New sequence draft created. Applied job history remains retained. Add steps here or capture the current job.";
   return Task.CompletedTask;
  }
 }
}
