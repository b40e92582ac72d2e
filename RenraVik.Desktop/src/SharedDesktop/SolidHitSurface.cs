/*
 * WPF hit-tests only painted surfaces, so empty areas of a panel or border without a background
 * let clicks fall through. Enable gives each of them in a window's visual tree a transparent
 * background, so the whole surface takes the pointer.
 */
namespace SharedDesktop;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

public static class SolidHitSurface
{
    public static void Enable(Window window, bool enabled)
    {
        if (!enabled) return;
        foreach (var panel in RenraVik.App.MouseMenus.Walk<Panel>(window)) panel.Background ??= Brushes.Transparent;
        foreach (var border in RenraVik.App.MouseMenus.Walk<Border>(window)) border.Background ??= Brushes.Transparent;
    }
}
