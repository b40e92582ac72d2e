/*
 * Maps a tool's caption to its manual topic: the manual is searched by title, so the caption is
 * used without its trailing ellipsis.
 */
namespace RenraVik.App;

internal static class ResourceGuide
{
    internal static string Topic(string caption) => caption.TrimEnd('…', '.', ' ');
}
