/*
 * Builds a read-only, scrollable window that explains how to run the job on press for the layout's
 * work style: a text diagram of the sheet, the gripper edge with its clearance, and pass-by-pass
 * instructions. Everything is computed once in the constructor from the settings passed in, so
 * nothing on screen changes if those settings change while the window is open.
 */
using RenraVik.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RenraVik.App;

internal sealed class PressHandlingWindow : Window
{
    public PressHandlingWindow(Window owner, LayoutSettings s)
    {
        Owner = owner;
        Title = "Press handling · " + Imposer.WorkStyleName(s.WorkStyle);
        Width = 690; Height = 620;
        Background = Brushes.White;
        var stack = new StackPanel { Margin = new Thickness(24), Background = Brushes.White };
        var scroll = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Content = scroll;
        stack.Children.Add(new TextBlock { Text = Imposer.WorkStyleName(s.WorkStyle), FontSize = 27, FontWeight = FontWeights.SemiBold });
        // Combined work styles get a single-sheet diagram, with the cut running vertically when
        // FlipAcrossWidth is true and horizontally otherwise; every other style shows separate
        // front and back forms.
        string diagram = Imposer.Combined(s.WorkStyle)
            ? (Imposer.FlipAcrossWidth(s)
                ? "┌──────────────┬──────────────┐\n│ FRONT images │ BACK images  │\n└──────────────┴──────────────┘\n               CUT"
                : "┌───────────────────────────┐\n│       FRONT images ↑      │\n├─────────── CUT ────────────┤\n│       BACK images ↓       │\n└───────────────────────────┘")
            : "FRONT FORM   →   turn sheet   →   BACK FORM";
        stack.Children.Add(new TextBlock { Text = diagram, FontFamily = new FontFamily("Consolas"), FontSize = 18, Margin = new Thickness(0, 24, 0, 24) });
        // Pass text picks the turn wording, the tumble wording or, for any other style, the
        // separate-forms note; the clearance prints with at most two decimals, so 5.0 shows as 5
        // and 2.50 as 2.5.
        stack.Children.Add(new TextBlock
        {
            Text = $"Gripper / feed edge: {s.Gripper}\nRequired clearance: {s.GripperMargin:0.##} mm\n\n" +
                (s.WorkStyle == PressWorkStyle.SheetWorkAndTurn
                    ? "PASS 1: print the whole form.\nPASS 2: turn side to side, retain the same gripper edge, change side lay, and print with the same plate set."
                    : s.WorkStyle == PressWorkStyle.SheetWorkAndTumble
                        ? "PASS 1: print the whole form.\nPASS 2: tumble end over end. The tail edge becomes the gripper. Print with the same plate set."
                        : "Use the separately labelled front and back forms. Verify the machine's feed convention with a numbered proof.") +
                "\n\nAfter both passes, cut the repeated sections apart, fold, gather and stitch in signature order. " +
                "Arrows show page heads; artwork is rotated, never mirror-written. A form means one set of plates across all required colours.\n\n" +
                "The diagram describes the current screen axes. The actual press preview shows every page number, its head arrow, the gripper edge and the centre cut.",
            TextWrapping = TextWrapping.Wrap
        });
    }
}
