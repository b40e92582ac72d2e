/*
 * Renames a directory into place and retries briefly while Windows reports it locked. Before every
 * attempt, cancellation is checked and the caller's validate callback runs. The rename and wait
 * steps can be injected; they default to Directory.Move and a cancellable sleep.
 */
namespace RenraVik.Control;

internal static class DirectoryCommit
{
    private const int MaxRetries = 6;

    internal static void Move(
        string source,
        string destination,
        CancellationToken cancellation,
        Action validate,
        Action<string, string>? rename = null,
        Action<int, CancellationToken>? wait = null)
    {
        rename ??= Directory.Move;
        wait ??= static (milliseconds, token) =>
        {
            // WaitOne returns true only if the token is cancelled during the wait, so a cancelled
            // wait throws and a timed-out wait simply returns.
            if (token.WaitHandle.WaitOne(milliseconds)) token.ThrowIfCancellationRequested();
        };
        for (var attempt = 0; ; attempt++)
        {
            cancellation.ThrowIfCancellationRequested();
            validate();
            try
            {
                rename(source, destination);
                return;
            }
            catch (Exception error) when (Transient(error) &&
                Directory.Exists(source) && !Directory.Exists(destination) && !File.Exists(destination))
            {
                // Attempts run from 0 to 6, which gives seven renames in total. A retry happens
                // only while the source still exists and nothing is at the destination.
                if (attempt == MaxRetries)
                    throw new DirectoryCommitException(
                        "The job could not be saved because Windows still has its new files locked. No new revision was committed. Close software holding these files, then retry the identical request with the same idempotency key.",
                        error);
                // The delay is 50 shifted left by the attempt number, capped at 400. The waits are
                // 50, 100, 200, 400, 400 and 400 ms, a total of 1550 ms.
                wait(Math.Min(50 << attempt, 400), cancellation);
            }
        }
    }

    /// <summary>
    /// The low 16 bits hold the Win32 error code: 5 is access denied, 32 is a sharing violation and
    /// 33 is a lock violation. On other systems no error counts as transient.
    /// </summary>
    private static bool Transient(Exception error) => OperatingSystem.IsWindows() &&
        (error is IOException or UnauthorizedAccessException) &&
        (error.HResult & 0xFFFF) is 5 or 32 or 33;
}

internal sealed class DirectoryCommitException : IOException
{
    public DirectoryCommitException(string message, Exception inner) : base(message, inner) { }
}
