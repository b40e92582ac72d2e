using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace RenraVik.App;

internal sealed class EasyTextDataWindow:Window
{
 private MergeCsv? csv;
 internal GangTextData? Result{get;private set;}
 private readonly ObservableCollection<FieldRow> rows=new();
 internal EasyTextDataWindow(Window owner,GangTextData? existing,double width,double height)
 {
  Owner=owner;Title="Capture CSV · one record per complete set";Width=870;Height=570;WindowStartupLocation=WindowStartupLocation.CenterOwner;
  DockPanel root=new(){Margin=new(16)};Content=root;
  StackPanel top=new();DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);
  TextBlock info=new(){TextWrapping=TextWrapping.Wrap};GangUi.Button(top,"Choose UTF-8 CSV…",Choose);top.Children.Add(info);
  DataGrid grid=new(){ItemsSource=rows,AutoGenerateColumns=true,CanUserAddRows=true,CanUserDeleteRows=true,Margin=new(0,12,0,0)};
  StackPanel bottom=new();DockPanel.SetDock(bottom,Dock.Bottom);root.Children.Add(bottom);
  GangUi.Button(bottom,"Capture fields and records",Capture);root.Children.Add(grid);
  // Reopening with existing data rebuilds the CSV and copies each field into a new FieldRow, so
  // grid edits change only those copies.
  if(existing is not null){csv=new(existing.Headers,existing.Rows);foreach(var f in existing.Fields)rows.Add(new FieldRow{Text=f.Text,X=f.X,Y=f.Y,Width=f.Width,Height=f.Height,Points=f.Points});}
  Refresh();
  void Refresh(){info.Text=csv is null?"Choose a UTF-8 CSV with a header row.":$"{csv.Rows.Length:N0} records. Columns: "+string.Join(", ",csv.Headers.Select(h=>"{"+h+"}"))+". Put tokens in Text; coordinates and box sizes are mm from finished top-left. {record} is the set's row number.";}
  // The file is read through ReadBounded with a 4 MiB limit. A field is seeded from the first
  // header only when the grid is empty; for a 40 mm wide, 20 mm high sheet it gets Width 24 and Y
  // 6.
  void Choose(){try{var d=new OpenFileDialog{Filter="UTF-8 CSV|*.csv"};if(d.ShowDialog(this).GetValueOrDefault()){csv=VariableData.ParseCsv(VariableData.ReadBounded(d.FileName,4*1024*1024));if(rows.Count==0)rows.Add(new(){Text="{"+csv.Headers[0]+"}",Width=Math.Min(50,width-16),Y=Math.Min(30,height-14)});Refresh();}}catch(Exception ex){info.Text=ex.Message;}}
  // Both commits push cell and row edits still open in the grid into the rows before they are
  // read. Each field's text also goes through Expand, so any exception it throws blocks closing.
  void Capture(){try{grid.CommitEdit(DataGridEditingUnit.Cell,true);grid.CommitEdit(DataGridEditingUnit.Row,true);if(csv is null||rows.Count==0)throw new LayoutException("Choose CSV and add at least one field.");var fields=rows.Select(r=>new GangTextField(r.Text,r.X,r.Y,r.Width,r.Height,r.Points)).ToArray();Result=new(csv.Headers,csv.Rows,fields);GangTextData.Validate(new(){Quantity=csv.Rows.Length,Front=new("",0,width,height),Data=Result});foreach(var f in fields)VariableData.Expand(f.Text,csv,0,0,0,0);DialogResult=true;}catch(Exception ex){info.Text=ex.Message;}}
 }
 /// <summary>
 /// New grid rows start from these defaults, in mm except Points.
 /// </summary>
 internal sealed class FieldRow{public string Text{get;set;}="";public double X{get;set;}=8;public double Y{get;set;}=30;public double Width{get;set;}=50;public double Height{get;set;}=6;public double Points{get;set;}=9;}
}
