/*
 * Builds the comparison window and wires its events. Two image panels sit on either side of a
 * divider, with zooms that can be kept in step, a page navigator, a highlight toggle, status text
 * and a results list. Page changes, highlight toggling and loading all call ShowPage. The scan
 * button runs Compare over every page in turn and fills the list, and selecting an entry moves the
 * navigator to that page. Closing sets the closed flag and bumps generation so work still in
 * flight drops its result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed partial class RevisionComparisonWindow
{
    public RevisionComparisonWindow(MainWindow host,PdfJob before,PdfJob after,string beforeName,string afterName)
    {
        this.host=host;this.before=before;this.after=after;Title="Compare revisions";Width=1200;Height=820;
        // Columns 0 and 2 hold the previews; column 1 holds the divider.
        left=new();right=new();Grid.SetColumn(left,0);Grid.SetColumn(right,2);
        var panels=new ContentControl{IsTabStop=false};PreviewBoard.Install(panels,left,right);
        leftZoom=new PreviewZoom(left);rightZoom=new PreviewZoom(right);
        // Two equal star columns split the width evenly around the auto-sized divider.
        var grid=new Grid(); grid.Resources[SystemColors.WindowBrushKey]=(Brush)Resources[SystemColors.WindowBrushKey];grid.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});grid.ColumnDefinitions.Add(new(){Width=GridLength.Auto});grid.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});
        // Row 0 holds the page controls, row 1 the previews and divider, row 2 the rendering bar.
        grid.RowDefinitions.Add(new(){Height=GridLength.Auto});grid.RowDefinitions.Add(new());grid.RowDefinitions.Add(new(){Height=GridLength.Auto});
        grid.Children.Add(panels);
        var divider=new Border{Width=10,Background=(Brush)Resources[SystemColors.WindowBrushKey],Cursor=Cursors.SizeWE,Child=new Rectangle{Fill=(Brush)Resources["ThemeMutedBrush"],Width=2,HorizontalAlignment=System.Windows.HorizontalAlignment.Center}};Grid.SetColumn(divider,1);Grid.SetRow(divider,1);grid.Children.Add(divider);
        var nav = PageNavigator.Create(before.Pages.Count, after.Pages.Count); navigation = nav.State;
        // Every page change re-renders, and with rapid changes ShowPage's token leaves only the
        // newest result on screen.
        navigation.Changed+=async _=>await ShowPage();
        var number=nav.Number;
        var scan=new Button{Style=ComparisonControls.Button("ScanChanges")};var sync=new CheckBox{Style=ComparisonControls.CheckBox("PreviewFitTogether"),Content=ResourceCache.String("PreviewFitTogether"),IsChecked=true};
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal }; row.Children.Add(ComparisonControls.Label("CompanyPageMustBe", 0, System.Windows.Media.Brushes.Transparent) is Label label ? label : throw new Exception(ErrorText.InternalInvalid)); nav.Install(row, 0); number.Foreground=System.Windows.Media.Brushes.White;row.Children.Add(scan);row.Children.Add(sync); Grid.SetColumnSpan(row,3);grid.Children.Add(row);
        // Whichever zoom changes, the other matches it while the fit-together box, ticked by
        // default, stays ticked.
        leftZoom.ViewChanged+=()=>{if(sync.IsChecked==true)rightZoom.Match(leftZoom);};
        rightZoom.ViewChanged+=()=>{if(sync.IsChecked==true)leftZoom.Match(rightZoom);};
        highlight=new CheckBox{Style=ComparisonControls.CheckBox("HighlightChanges"),Content=ResourceCache.String("HighlightChanges"),IsChecked=true};sizes=new TextBlock{Foreground=Brushes.White,FontFamily=new System.Windows.Media.FontFamily("SF Mono, Menlo, Consolas"),Margin=new Thickness(10,0,0,0),MaxWidth=700};
        status=new TextBlock{Text=ResourceCache.String("CompareCompletePages"),Foreground=Brushes.White,TextWrapping=System.Windows.TextWrapping.Wrap,MaxWidth=620,Margin=new Thickness(0,0,14,0)};
        var toolRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal }; toolRow.Children.Add(highlight);
        PreviewDockHost.SetDock(toolRow, DockEdge.Left); PreviewDockHost.SetPriority(toolRow, 0);
        // Entries carry 1-based page numbers, the same scale as the navigator value.
        results=new ListBox{Width=300,Background=(Brush)Resources[SystemColors.WindowBrushKey],Foreground=Brushes.White};results.SelectionChanged+=(_,_)=>{if(results.SelectedItem is PageDifference d)navigation.Set(d.Page,false);};
        var preview=new PreviewProgressGrid();preview.Handle(left);preview.Handle(right);
        Grid.SetRow(preview,2);Grid.SetColumnSpan(preview,3);grid.Children.Add(preview);
        var resultsPanel=new DockPanel();var resultsLabel = ComparisonControls.Label("DifferenceResults", 0, System.Windows.Media.Brushes.Transparent) is Label differenceLabel ? differenceLabel : throw new Exception(ErrorText.InternalInvalid); resultsPanel.Children.Add(resultsLabel);resultsPanel.Children.Add(results);
        DockPanel.SetDock(resultsPanel, Dock.Bottom);
        var function=new DockPanel();function.Children.Add(status);function.Children.Add(resultsPanel);
        var workbench=new PreviewDockHost{TopLeft=sizes,TopRight=toolRow,BottomCenter=function,Center=grid};
        Content=workbench;
        // Ready stays null until the window loads, then holds the first render.
        Loaded+=(_,__)=>Ready=ShowPage();
        // Toggling reruns Compare for the page rather than only swapping the right-hand image.
        highlight.Checked+=async(_,__)=>await ShowPage();highlight.Unchecked+=async(_,__)=>await ShowPage();
        // The scanning flag and the disabled button allow one scan at a time; clearing the list
        // leaves no selected item, so the selection handler does nothing.
        scan.Click+=async(_,__)=>{if(scanning)return;scanning=true;scan.IsEnabled=false;results.Items.Clear();try{
            // Runs to the larger page count so pages present in only one revision are listed: 4
            // pages against 6 reports pages 5 and 6 as added or removed.
            for(int page=0;page<Math.Max(before.Pages.Count,after.Pages.Count);page++){
                // Checked again after each await; returning here still runs finally, which
                // re-enables the button.
                if(closed)return;status.Text=$"Comparing page {page+1}…";
                var c=await Compare(page);
                if(closed)return;results.Items.Add(new PageDifference(page+1,c.Pixels,c.SizeChanged,c.Missing));
            }
            status.Text="Scan finished. Red areas show rendered differences at preview resolution; subtle changes, colour separations and hidden content need additional inspection.";
        }catch(Exception exception){status.Text=exception.Message;}finally{scanning=false;scan.IsEnabled=true;}};
        // Bumping generation makes any pending ShowPage discard its result.
        Closed+=(_,__)=>{closed=true;generation++;};
    }
}
