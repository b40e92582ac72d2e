/*
 * Builds the fold settings form and a window that maps the folded leaflet. FoldEditor turns its
 * text boxes and selections into a FoldSettings through Read, and raises Changed after each edit
 * unless Load is filling the fields. The same Read result feeds Folding.Template, both for the
 * inline hint and for FoldMapWindow. FoldMapWindow scales both faces to fit and then lists the
 * numbered steps. Parse or template exceptions are shown as hint text rather than escaping the
 * form.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenraVik.Core;

namespace RenraVik.App;

internal sealed class FoldEditor : StackPanel
{
    internal readonly ComboBox Scheme;internal readonly ComboBox Input;internal readonly TextBox FlatWidth,FlatHeight,Tuck;
    /// <summary>
    /// The loading flag lets Load write every field without Notify raising Changed once per field.
    /// </summary>
    internal readonly CheckBox Marks;readonly TextBlock hint;bool loading;
    internal event Action? Changed;
    internal FoldEditor()
    {
        // Read casts each selected index straight to FoldScheme or FoldInput, so the Catalogue
        // order and these two strings must stay in the same order as those enums.
        Scheme=new ComboBox{DisplayMemberPath="Name",ItemsSource=Folding.Catalogue,SelectedIndex=0}; Input=new ComboBox{ItemsSource=new[]{"Individual numbered panels","Two complete flat faces"},SelectedIndex=0}; FlatWidth=new TextBox{Text="297"};FlatHeight=new TextBox{Text="210"};Tuck=new TextBox{Text="0"};
        Marks=new CheckBox{Content="Print fold ticks outside the leaflet",IsChecked=true}; hint=new TextBlock{TextWrapping=TextWrapping.Wrap,FontSize=11,Margin=new Thickness(0,6,0,6)};
        // Field appends a label and then the control, so the call order here is the on-screen
        // order.
        Field("Folding pattern",Scheme); Field("Source PDF contains",Input); Field("Complete flat width · mm",NumericInput.Wrap(FlatWidth,40,2000)); Field("Complete flat height · mm",NumericInput.Wrap(FlatHeight,20,2000));Field("Tuck / closing allowance · mm",NumericInput.Wrap(Tuck,0,10));Tuck.ToolTip="Shorten the designated tuck panel(s) to leave room inside the fold. The pattern map shows the resulting widths. Use a measured paper dummy; this is not an automatic allowance from stock thickness.";
        FlatWidth.ToolTip=FlatHeight.ToolTip="Finished size of the entire unfolded leaflet, before external bleed and sheet marks. This is separate from the renravik size. Individual panels meet at folds without a gutter.";
        Input.ToolTip="Individual panels use the numbered map. Two flat faces means outside first, inside second, already composed to the displayed dimensions and orientations. RenraVik cannot infer which artwork is a cover.";
        Children.Add(Marks);Children.Add(hint);
        var ok=new Button{Content="Panel map & folding instructions…"};Children.Add(ok);
        // The window is built from a fresh Read. If parsing or Template throws, the message goes
        // to the hint and no window opens.
        ok.Click+=(_,_)=>{try{new FoldMapWindow(Window.GetWindow(this),Read()).Show();}catch(Exception e){hint.Text=e.Message;}};
        // The final UpdateHint fills the hint before the first edit, since the handlers only run
        // on later changes.
        foreach(var input in new[]{FlatWidth,FlatHeight,Tuck})input.TextChanged+=(_,_)=>Notify();Scheme.SelectionChanged+=(_,_)=>Notify();Input.SelectionChanged+=(_,_)=>Notify();Marks.Checked+=(_,_)=>Notify();Marks.Unchecked+=(_,_)=>Notify();UpdateHint();
    }
    void Notify(){if(loading)return;UpdateHint();Changed?.Invoke();}
    /// <summary>
    /// An exception message replaces the convention text, so the hint also acts as the validation
    /// message.
    /// </summary>
    void UpdateHint(){try{var t=Folding.Template(Read());hint.Text=t.Convention+"\nRows and columns repeat complete leaflets. Gaps separate leaflets; panels remain joined at folds.";}catch(Exception e){hint.Text=e.Message;}}
    internal FoldSettings Read()
    {
        // Parsing tries the current culture first and then the invariant one. For example, under a
        // comma-decimal culture "297.5" fails the first parse, because Float does not allow group
        // separators, and then passes as 297.5. A value that parses but is not finite, such as
        // infinity, is still rejected.
        static double Number(TextBox input,string name){if(!double.TryParse(input.Text,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.CurrentCulture,out var v)&&!double.TryParse(input.Text,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out v)||!double.IsFinite(v))throw new LayoutException("Enter a finite number for "+name+".");return v;}
        // Math.Max turns a selection of -1 (nothing chosen) into the first entry instead of an
        // invalid enum value.
        return new((FoldScheme)System.Math.Max(0,Scheme.SelectedIndex),(global::RenraVik.Core.FoldInput)System.Math.Max(0,Input.SelectedIndex),Number(FlatWidth,"flat width"),Number(FlatHeight,"flat height"),Number(Tuck,"tuck allowance"),Marks.IsChecked.GetValueOrDefault());
    }
    /// <summary>
    /// The finally block clears loading even if a setter throws, then refreshes the hint once.
    /// Changed is never raised for a load. "0.###" drops trailing zeros and rounds to three
    /// decimals.
    /// </summary>
    internal void Load(FoldSettings value){loading=true;try{Scheme.SelectedIndex=(int)value.Scheme;Input.SelectedIndex=(int)value.Input;FlatWidth.Text=value.FlatWidth.ToString("0.###");FlatHeight.Text=value.FlatHeight.ToString("0.###");Tuck.Text=value.Tuck.ToString("0.###");Marks.IsChecked=value.Marks;}finally{loading=false;UpdateHint();}}
    void Field(string label,UIElement field){Children.Add(new TextBlock{Text=label,Margin=new Thickness(0,5,0,1)});Children.Add(field);}
}
internal sealed class FoldMapWindow : Window
{
    /// <summary>
    /// Template can throw here, and the caller in FoldEditor catches it.
    /// </summary>
    internal FoldMapWindow(Window owner,FoldSettings settings)
    {
        Owner=owner;Title="Panel map & folding instructions";Width=870;Height=820;Background=Brushes.White;
        var t=Folding.Template(settings);
        var p=new StackPanel{Margin=new Thickness(22),Background=Brushes.White};
        var scroll=new ScrollViewer{Background=Brushes.White,Content=p,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        Content=scroll;
        p.Children.Add(new TextBlock{Text="Read the panels before folding",FontSize=25,FontWeight=FontWeights.SemiBold});
        p.Children.Add(new TextBlock{Text=t.Convention,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,15)});
        var faces=new Grid();faces.ColumnDefinitions.Add(new ColumnDefinition());faces.ColumnDefinitions.Add(new ColumnDefinition());p.Children.Add(faces);
        // Face is a local function that captures settings for scaling, so both faces share one
        // scale.
        Face(faces,"OUTSIDE · first flat face",t.Outside,0);Face(faces,"INSIDE · turn left to right",t.Inside,1);
        p.Children.Add(new TextBlock{Text=string.Join("\n\n",t.Instructions.Select((s,i)=>$"{i+1}. {s}")),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,14,0,8)});
        p.Children.Add(new TextBlock{Text="Green boundaries are the outer trim. Purple dashed lines are folds: do not cut them. Print a numbered sample at 100%, confirm front/back alignment, then fold it in the stated order before production.",TextWrapping=TextWrapping.Wrap});
        var close=new Button{Content="Close this map",HorizontalAlignment=HorizontalAlignment.Left};close.Click+=(_,_)=>Close();p.Children.Add(close);
        void Face(Grid host,string title,IReadOnlyList<FoldPanel> panels,int column)
        {
            var box=new StackPanel{Margin=new Thickness(0,0,12,0)};Grid.SetColumn(box,column);host.Children.Add(box);
            box.Children.Add(new TextBlock{Text=title,FontWeight=FontWeights.Bold,Margin=new Thickness(0,10,0,5)});
            // The scale is the larger one at which the whole flat sheet still fits a 375 × 265
            // box. For 297 × 210 it is min(1.2626, 1.2619) = 1.2619, giving a canvas of about
            // 374.8 × 265.
            var scale=System.Math.Min(375/settings.FlatWidth,265/settings.FlatHeight);
            var canvas=new Canvas{Width=settings.FlatWidth*scale,Height=settings.FlatHeight*scale,HorizontalAlignment=HorizontalAlignment.Left,Background=Brushes.WhiteSmoke};
            box.Children.Add(canvas);
            foreach(var panel in panels){
                var rect=new System.Windows.Controls.Border{Width=panel.Width*scale,Height=panel.Height*scale,BorderThickness=new Thickness(1),BorderBrush=Brushes.SeaGreen,Background=new SolidColorBrush(Color.FromRgb(234,246,243))};
                // A down arrow marks panels rotated 180 degrees. Every other rotation shows an up
                // arrow.
                rect.Child=new TextBlock{Text=$"{(panel.Rotation==180?"↓":"↑")}  {panel.PageNumber}\n{panel.Label}\n{panel.Width:0.##} × {panel.Height:0.##} mm",TextAlignment=TextAlignment.Center,TextWrapping=TextWrapping.Wrap,FontSize=12,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(3)};
                Canvas.SetLeft(rect,panel.X*scale);Canvas.SetTop(rect,panel.Y*scale);canvas.Children.Add(rect);
            }
            // Each distinct panel left edge past 0.001 becomes a full-height fold line,
            // deduplicated after rounding to four decimals. For example, panels at X 0, 99 and 198
            // give lines at 99 and 198.
            foreach(var x in panels.Select(p=>p.X).Where(x=>x>.001).DistinctBy(x=>Math.Round(x,4))){canvas.Children.Add(new System.Windows.Shapes.Line{X1=x*scale,Y1=0,X2=x*scale,Y2=settings.FlatHeight*scale,Stroke=Brushes.DarkOrchid,StrokeThickness=2,StrokeDashArray=new DoubleCollection(new[]{5d,3d})});}
            // Horizontal folds follow the same rule using each panel's top edge, and span the full
            // width.
            foreach(var y in panels.Select(p=>p.Y).Where(y=>y>.001).DistinctBy(y=>Math.Round(y,4))){canvas.Children.Add(new System.Windows.Shapes.Line{X1=0,Y1=y*scale,X2=settings.FlatWidth*scale,Y2=y*scale,Stroke=Brushes.DarkOrchid,StrokeThickness=2,StrokeDashArray=new DoubleCollection(new[]{5d,3d})});}
            box.Children.Add(new TextBlock{Text=$"Flat: {settings.FlatWidth:0.###} × {settings.FlatHeight:0.###} mm · arrows show the top of each original panel",TextWrapping=TextWrapping.Wrap,FontSize=11,Margin=new Thickness(0,4,0,4)});
        }
    }
}
