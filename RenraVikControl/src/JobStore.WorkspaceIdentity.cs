/*
 * The persisted workspace identity: workspace.json in the data folder holds a version, a random
 * 32-character lowercase hex ID and that ID's WorkspaceHandle, so a damaged or edited record is
 * refused instead of silently becoming another workspace.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenraVik.Control;

internal sealed partial class JobStore
{
  private string ReadWorkspaceIdentity(bool createIfMissing)
  {
    var path = Path.Combine(root, "workspace.json");
    CheckPath(path);
    if (!File.Exists(path))
    {
      if (!createIfMissing) throw new ControlException("WORKSPACE_IDENTITY", "The saved workspace identity is missing. Stop the service and restore its intact identity before recovering pending requests.", 409);
      var id = Guid.NewGuid().ToString("N");
      File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(new WorkspaceIdentity(1, id, WorkspaceHandle(id)), ControlJson.Options));
      return id;
    }
    WorkspaceIdentity? identity = null;
    try { if (new FileInfo(path).Length <= 4096) identity = JsonSerializer.Deserialize<WorkspaceIdentity>(File.ReadAllBytes(path), ControlJson.Options); }
    catch (JsonException) { }
    if (identity is not { Version: 1 } || identity.WorkspaceId is null || !Regex.IsMatch(identity.WorkspaceId, "\\A[a-f0-9]{32}\\z") || identity.Sha256 != WorkspaceHandle(identity.WorkspaceId))
      throw new ControlException("WORKSPACE_IDENTITY", "The saved workspace identity is damaged. Restore its intact workspace.json before using this data folder.", 500);
    return identity.WorkspaceId;
  }
}
