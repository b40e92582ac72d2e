/*
 * Reading a retained request under its workspace lock: the envelope must be version 1, belong to
 * the workspace it is filed under and carry the checksum Save wrote, so a damaged or edited file
 * is refused instead of replayed.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RenraVik.Control;
using RenraVik.Core;

namespace RenraVik.App;

internal sealed partial class SharedRequestStore
{
    private static SharedPending? ReadLocked(string workspace, string path)
    {
        if (!File.Exists(path)) return null;
        Ordinary(path);
        if (new FileInfo(path).Length > 100L * 1024 * 1024)
            throw new LayoutException("The retained save exceeds 100 MiB and was not read.");
        SharedPendingEnvelope? envelope;
        try { envelope = JsonSerializer.Deserialize<SharedPendingEnvelope>(File.ReadAllBytes(path), ControlJson.Options); }
        catch (JsonException) { envelope = null; }
        if (envelope is not { Version: 1, Request: { } request } || request.WorkspaceId != workspace
            || Sha(JsonSerializer.SerializeToUtf8Bytes(request, ControlJson.Options)) != envelope.Sha256)
            throw new LayoutException("The retained request for this workspace is damaged or was changed outside RenraVik. It was not sent; move it aside and choose Refresh.");
        return request;
    }
}
