/*
 * Review prompts the desktop modules share: an owned question window whose buttons (Yes, No,
 * Cancel, OK) are real WPF buttons in the current language, owned tool windows, and a close
 * guard that asks before unsaved work is dropped and cancels running work instead of closing.
 */
using System.Windows.Threading;

namespace SharedDesktop;

public static class ReviewInteraction
{
    public static Window Window(Window owner, string title, double width, double height) => new()
    {
        Owner = owner, Title = title, Width = width, Height = height,
        WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false
    };

    /// <summary>Asks modally; closing the window without a button counts as Cancel (No for YesNo, OK for OK).</summary>
    public static MessageBoxResult Show(Window owner, string message, string title, MessageBoxButton buttons = MessageBoxButton.OK)
    {
        var window = Window(owner, title, 520, 240);
        window.SizeToContent = SizeToContent.Height;
        var result = buttons switch
        {
            MessageBoxButton.YesNo => MessageBoxResult.No,
            MessageBoxButton.OK => MessageBoxResult.OK,
            _ => MessageBoxResult.Cancel
        };
        var root = new StackPanel { Margin = new Thickness(18) };
        root.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        root.Children.Add(row);
        MessageBoxResult[] choices = buttons switch
        {
            MessageBoxButton.YesNoCancel => [MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel],
            MessageBoxButton.YesNo => [MessageBoxResult.Yes, MessageBoxResult.No],
            MessageBoxButton.OKCancel => [MessageBoxResult.OK, MessageBoxResult.Cancel],
            _ => [MessageBoxResult.OK]
        };
        foreach (var choice in choices)
        {
            var button = new Button
            {
                Content = DesktopLanguage.Translate(choice.ToString()), MinWidth = 90, MinHeight = 30, Margin = new Thickness(8, 0, 0, 0),
                IsDefault = choice == choices[0], IsCancel = choice == MessageBoxResult.Cancel
            };
            button.Click += (_, _) => { result = choice; window.Close(); };
            row.Children.Add(button);
        }
        window.Content = root;
        window.ShowDialog();
        return result;
    }

    /// <summary>
    /// While busy() is true a close request is refused and cancelBusy runs; otherwise the window
    /// closes only when mayClose() agrees.
    /// </summary>
    public static void InstallClose(Window window, Func<bool> mayClose, Func<bool> busy, Action cancelBusy)
    {
        window.Closing += (_, e) =>
        {
            if (busy()) { e.Cancel = true; cancelBusy(); }
            else if (!mayClose()) e.Cancel = true;
        };
    }

    /// <summary>Answers real prompts through their buttons and records the outcomes in folder.</summary>
    public static IEnumerable<string> Verify(Window owner, string folder)
    {
        var checks = new List<string>();
        foreach (var (answer, buttons) in new[] { (MessageBoxResult.Cancel, MessageBoxButton.YesNoCancel), (MessageBoxResult.No, MessageBoxButton.YesNo) })
        {
            const string title = "Review interaction check";
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            timer.Tick += (_, _) =>
            {
                var prompt = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Title == title && w.IsVisible);
                var button = prompt == null ? null : Descendants(prompt).OfType<Button>().FirstOrDefault(b => b.Content?.ToString() == DesktopLanguage.Translate(answer.ToString()));
                if (button == null) return;
                timer.Stop();
                button.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            };
            timer.Start();
            var result = Show(owner, "Verification prompt", title, buttons);
            timer.Stop();
            if (result != answer || !owner.IsEnabled) throw new Exception($"Review prompt returned {result} instead of {answer}.");
            checks.Add($"PASS review prompt {buttons} answers {answer} and leaves its owner responsive");
        }
        Directory.CreateDirectory(folder);
        File.WriteAllLines(Path.Combine(folder, "review-interaction.txt"), checks);
        return checks;
    }

    static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        yield return root;
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            foreach (var item in Descendants(child)) yield return item;
    }
}
