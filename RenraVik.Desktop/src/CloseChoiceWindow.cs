/*
 * Builds the close dialog entirely in code. The constructor stacks wrapped text, a save-first
 * check box and three buttons inside a scrolling panel. Each button records a CloseChoice and sets
 * DialogResult, which ends ShowDialog, and the caller then reads Choice and SaveRequested. The
 * local UpdateButtons keeps the button captions in step with the check box and reruns on every
 * Checked or Unchecked change. With no current job, saving and closing the job are disabled, so
 * only exit or cancel remain.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RenraVik.App;

internal sealed class CloseChoiceWindow : Window
{
    /// <summary>
    /// The initial IsChecked value is overwritten in the constructor from whether a job is open.
    /// </summary>
    internal readonly CheckBox SaveFirst = new() { Content = "Save a complete job package first", IsChecked = true };
    internal readonly Button JobButton = new() { Name = "CloseJobAction" };
    internal readonly Button ExitButton = new() { Name = "ExitProgramAction" };
    /// <summary>
    /// Being both default and cancel button, Enter and Esc each keep working rather than closing
    /// anything.
    /// </summary>
    internal readonly Button CancelButton = new() { Content = "Keep working", IsCancel = true, IsDefault = true };
    internal CloseChoice Choice { get; private set; }
    /// <summary>
    /// Requiring IsEnabled means a disabled box never asks for a save, even if it is checked.
    /// </summary>
    internal bool SaveRequested => SaveFirst.IsEnabled && SaveFirst.IsChecked == true;

    /// <summary>
    /// exitOnly hides the close-job button; queues feeds the hot-folder wording; documentCount
    /// above 1 switches to the all-documents wording.
    /// </summary>
    internal CloseChoiceWindow(MainWindow host, bool exitOnly, string? document, int queues, int documentCount = 1)
    {
        Owner = host;
        Title = exitOnly ? "Exit " + ProductContext.Name + "?" : "Close job or exit " + ProductContext.Name + "?";
        Width = 610; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = Brushes.White;
        var panel = new StackPanel { Margin = new Thickness(24), Background = Brushes.White };
        // Label casts Content back to this ScrollViewer and StackPanel, so this must be assigned
        // before the first Label call.
        Content = new ScrollViewer { Content = panel, Background = Brushes.White, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 680 };
        Label(exitOnly ? "Do you want to exit " + ProductContext.Name + "?" : "What would you like to close?", 23);
        Label(document == null ? "There is no current job open." : $"Current job: {document}");
        Label(ProductContext.IsOffice ? "Close current job clears its pages, preview and Undo history. Office stays open." : "Close current job clears its pages, preview and Undo history. RenraVik stays open, and its hot folders keep running.");
        // Example: queues 1 gives "1 running hot folder", queues 3 gives "3 running hot folders".
        Label(queues == 0
            ? $"Exit {ProductContext.Name} closes the application."
            : $"Exit RenraVik stops {queues} running hot folder{(queues == 1 ? "" : "s")}. Active work finishes before exit; new files wait until the queues start again. A separately launched worker is unaffected.");
        // With no job there is nothing to save, so the box is both unchecked and disabled.
        SaveFirst.IsEnabled = document != null;
        SaveFirst.IsChecked = document != null;
        SaveFirst.ToolTip = "Saves artwork, layout, linked recipe assets, production details and the current proof/approval in a .renravikpack file. Cancel the save dialog to keep working.";
        panel.Children.Add(SaveFirst);
        if (documentCount > 1) Label($"{documentCount} documents are open. Saving before exit saves all documents in one workspace. Closing the current job saves only that document.");
        Label("A job package keeps applied work for reopening. Apply or save work in any open tool window first. Existing source and exported files stay on disk. Closing without saving cannot be undone.");
        var buttons = new StackPanel();
        panel.Children.Add(buttons);
        JobButton.IsEnabled = document != null;
        JobButton.Visibility = exitOnly ? Visibility.Collapsed : Visibility.Visible;
        buttons.Children.Add(JobButton);
        buttons.Children.Add(ExitButton);
        buttons.Children.Add(CancelButton);
        SaveFirst.Checked += (_, _) => UpdateButtons();
        SaveFirst.Unchecked += (_, _) => UpdateButtons();
        // Runs once here because the two action buttons are created without any caption.
        UpdateButtons();
        JobButton.Click += (_, _) => { Choice = CloseChoice.Job; DialogResult = true; };
        ExitButton.Click += (_, _) => { Choice = CloseChoice.Program; DialogResult = true; };
        CancelButton.Click += (_, _) => { Choice = CloseChoice.Cancel; DialogResult = false; };
        // Focusing Cancel on load keeps a stray key press from closing the job or exiting.
        Loaded += (_, _) => CancelButton.Focus();

        void UpdateButtons()
        {
            JobButton.Content = SaveRequested ? "Save job & close current job" : "Close current job without saving";
            // Example: a save requested with documentCount 3 gives the save-all caption; with no
            // document, SaveRequested is false and the plain exit caption is shown.
            ExitButton.Content = SaveRequested ? documentCount > 1 ? $"Save all documents & exit {ProductContext.Name}" : $"Save job & exit {ProductContext.Name}" : document == null ? $"Exit {ProductContext.Name}" : "Exit without saving job";
        }
    }

    private void Label(string text, int size = 13) => ((StackPanel)((ScrollViewer)Content!).Content).Children.Add(new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
}

/// <summary>What the close dialog decided; Cancel is the default, so a dialog closed without a button cancels.</summary>
internal enum CloseChoice { Cancel, Job, Program }
