/*
 * One hot-folder queue the main window started: the watcher task and the token that stops it.
 * Running stays true until StopHotFolderAsync has awaited the work.
 */
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed class HotSession(HotFolderQueue queue, CancellationTokenSource stop)
{
    internal HotFolderQueue Queue { get; } = queue;
    internal CancellationTokenSource Stop { get; } = stop;
    internal bool Running { get; set; } = true;
    internal Task Work { get; set; } = Task.CompletedTask;
    public override string ToString() => Queue.Profile.Name + (Running ? " · watching" : " · stopped");
}
