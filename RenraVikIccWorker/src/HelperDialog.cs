/*
 * Declares the Unicode user32 MessageBoxW so native message boxes can be shown.
 */
using System.Runtime.InteropServices;

internal static class HelperDialog
{
    [DllImport("user32.dll", EntryPoint = "MessageBoxW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int MessageBoxW(nint owner, string text, string caption, uint type);
}
