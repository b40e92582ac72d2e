/*
 * Shows standard WPF message boxes after running both text and caption through
 * DesktopLanguage.Translate, so callers pass English and operators see the current language; one
 * overload sets an owner window.
 */
namespace SharedDesktop;

using System.Windows;

public static class LocalizedDialogs
{
    /// <summary>Shows the window's captions, buttons and tooltips in the current language once it has loaded.</summary>
    public static void Attach(Window window) => window.Loaded += (_, _) => DesktopLanguage.RegisterTree(window);

    public static MessageBoxResult Show(Window owner, string text, string caption,
        MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        => MessageBox.Show(owner, DesktopLanguage.Translate(text), DesktopLanguage.Translate(caption), buttons, icon);

    public static MessageBoxResult Show(string text, string caption,
        MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        => MessageBox.Show(DesktopLanguage.Translate(text), DesktopLanguage.Translate(caption), buttons, icon);
}
