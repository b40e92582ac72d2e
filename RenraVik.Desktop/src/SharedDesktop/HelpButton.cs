/*
 * F1 in a tool window opens the manual at that tool's topic (MainWindow.OpenManual).
 */
using System.Windows.Input;

namespace SharedDesktop;

public static class HelpButton
{
    public static void Attach(Window window, string topic) => window.PreviewKeyDown += (_, e) =>
    {
        if (e.Key != Key.F1 || Application.Current?.MainWindow is not RenraVik.App.MainWindow host) return;
        host.OpenManual(topic);
        e.Handled = true;
    };
}
