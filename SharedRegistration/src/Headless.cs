/*
 * The desktop's window self-checks import SharedRegistration.Headless (MainWindow.PortraitDocumentView.cs) but
 * call nothing from it, so the namespace holds only this internal marker that makes it exist in
 * the assembly.
 */
namespace SharedRegistration.Headless;

internal static class HeadlessRegistration
{
}
