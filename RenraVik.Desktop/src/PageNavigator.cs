/*
 * Builds a horizontal page spinner made of a minus button, an editable number, a "/ total" label
 * and a plus button. The buttons, the Up/Down keys, Enter, focus loss and context-menu closing all
 * funnel into Set. Set clamps the value to 1..Maximum, redraws every control and raises Changed
 * only for user-driven changes that actually moved the page. SetRange moves the upper bound and
 * re-clamps the value without raising Changed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
namespace RenraVik.App;
// Encapsulates the page field/spinner state so validation and button updates
// remain uniform. Out-of-range input clamps.
internal sealed class PageNavigator : StackPanel
{
    readonly TextBox input;
    readonly RepeatButton less,more;
    readonly TextBlock total;
    /// <summary>
    /// True while Set rewrites the controls, so any Commit that arrives during the update does
    /// nothing.
    /// </summary>
    bool updating;
    public int Value{get;private set;}
    public int Maximum{get;private set;}
    public event Action<int>? Changed;
    public PageNavigator()
    {
        Value=1;Maximum=1;Orientation=Orientation.Horizontal;
        input=new TextBox{Text="1",Width=48,ToolTip="Page number. Enter a number, use Up/Down, or hold an arrow."};
        // Focusable=false means clicking a button does not take keyboard focus away from the
        // number field.
        less=new RepeatButton{Content="−",Width=27,Focusable=false};more=new RepeatButton{Content="+",Width=27,Focusable=false};
        total=new TextBlock{VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(4,0,6,0)};
        Children.Add(less);Children.Add(input);Children.Add(total);Children.Add(more);
        less.Click+=(_,_)=>Set(Value-1,true);more.Click+=(_,_)=>Set(Value+1,true);
        input.KeyDown+=(_,e)=>{if(e.Key==Key.Enter){Commit();e.Handled=true;}else if(e.Key is Key.Up or Key.Down){Set(Value+(e.Key==Key.Up?1:-1),true);e.Handled=true;}};
        input.LostKeyboardFocus+=(_,_)=>Commit();
        // The context menu can open while the field still has keyboard focus, in which case
        // LostKeyboardFocus never fires. Commit once after the menu has closed.
        input.ContextMenuClosing+=(_,_)=>Dispatcher.BeginInvoke(Commit);
        SetRange(1);
    }
    /// <summary>
    /// Text that does not parse falls back to the current Value, and Set then rewrites the field.
    /// Typing "abc" on page 3 therefore restores "3".
    /// </summary>
    void Commit(){if(!updating)Set(int.TryParse(input.Text,out var value)?value:Value,true);}
    /// <summary>A navigator over the page count the function gives when it is made.</summary>
    public PageNavigator(Func<int> count):this(){SetRange(count());}
    /// <summary>A navigator over the larger of the page counts, with its number field (see-through, for a dark board) for styling.</summary>
    internal static Slot Create(params int[] counts){var navigator=new PageNavigator();navigator.SetRange(counts.Max());navigator.input.Background=System.Windows.Media.Brushes.Transparent;return new(navigator,navigator.input);}
    internal sealed record Slot(PageNavigator State,TextBox Number){internal void Install(Panel panel,int margin){State.Margin=new Thickness(margin,0,0,0);panel.Children.Add(State);}}
    /// <summary>Adds the navigator to the panel and hands its page changes to the window.</summary>
    internal void Design(Panel panel,Func<int,Task> changed){panel.Children.Add(this);Changed+=async page=>await changed(page);}
    /// <summary>Hands page changes to the window and returns the navigator for its panel.</summary>
    internal PageNavigator Panel(Func<int,Task> changed,Thickness margin){Changed+=async page=>await changed(page);Margin=margin;return this;}
    /// <summary>
    /// A count of 0 still gives Maximum 1. Example: on page 7 of 10, SetRange(4) moves Value to 4
    /// without raising Changed.
    /// </summary>
    public void SetRange(int count,int? page=null){Maximum=Math.Max(1,count);MouseMenus.Numeric(input,1,Maximum,1);Set(page??Value);}
    public void Set(int page,bool notify=false)
    {
        // With Maximum 5, a request for 9 becomes 5 and a request for 0 becomes 1.
        int value=Math.Clamp(page,1,Maximum);var changed=value!=Value;Value=value;
        updating=true;input.Text=Value.ToString();total.Text="/ "+Maximum;less.IsEnabled=Value>1;more.IsEnabled=Value<Maximum;
        updating=false;if(changed&&notify)Changed?.Invoke(Value);
    }
}
