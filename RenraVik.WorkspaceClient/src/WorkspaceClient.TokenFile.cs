/*
 * Reads the running host's private token file: the same file the host was started with through
 * --token-file. Surrounding whitespace is ignored; anything else must be the token itself.
 */
using RenraVik.Control;

namespace RenraVik.WorkspaceClient;

public sealed partial class WorkspaceClient
{
    static string ReadToken(string tokenFile)
    {
        if (string.IsNullOrWhiteSpace(tokenFile) || !Path.IsPathFullyQualified(tokenFile) || !File.Exists(tokenFile))
            throw new ControlException("TOKEN_FILE", "Choose the running host's private token file by its full path.", 400);
        var token = File.ReadAllText(tokenFile).Trim();
        if (token.Length == 0 || token.Any(c => c is <= ' ' or > '~'))
            throw new ControlException("TOKEN_FILE", "The token file must hold one printable token.", 400);
        return token;
    }
}
