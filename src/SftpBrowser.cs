/*
 * Lists the real subdirectories of an absolute path on an SFTP server. When the requested path
 * does not exist, it climbs to the nearest existing ancestor and flags the listing as a missing
 * target. The result carries both the listed path and the normalized requested path.
 */
using System.Linq;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace LANVEDOR.MailGuard.Setup;

internal sealed record ServerDirectory(string name, string path);

internal sealed record ServerDirectoryListing(
    string path,
    string requestedPath,
    bool missingTarget,
    ServerDirectory[] directories
);

internal static class ServerDirectoryBrowser
{
    internal static ServerDirectoryListing Read(SftpClient client, string requested)
    {
        // A blank request falls back to the session's working directory.
        if (string.IsNullOrWhiteSpace(requested)) requested = client.WorkingDirectory;
        // Bad paths throw an ArgumentException with no message. This covers paths over 4096
        // characters, relative paths, control characters, and any "." or ".." segment.
        if (requested.Length > 4096
            || !requested.StartsWith('/')
            || requested.Any(char.IsControl)
            || requested.Split('/').Any(part => part is "." or ".."))
            throw new ArgumentException();
        // Trailing slashes are trimmed, so "/" or "///" become "/".
        var requestedPath = requested.TrimEnd('/');
        if (requestedPath == "") requestedPath = "/";
        var path = requestedPath;
        while (!client.Exists(path))
        {
            if (path == "/") throw new SftpPathNotFoundException();
            int slash = path.LastIndexOf('/');
            path = slash <= 0 ? "/" : path[..slash];
        }
        SftpFileAttributes attributes = client.GetAttributes(path);
        // The existing entry found must be a directory and not a symbolic link.
        if (!attributes.IsDirectory || attributes.IsSymbolicLink) throw new ArgumentException();
        // Symlinks and dot entries are dropped. Sorting happens before the cap, so the first 300
        // names in default string order are kept.
        ServerDirectory[] directories = client.ListDirectory(path)
            .Where(f => f.IsDirectory && !f.IsSymbolicLink && f.Name is not ("." or ".."))
            .Select(f => new ServerDirectory(f.Name, f.FullName))
            .OrderBy(f => f.name).Take(300).ToArray();
        // missingTarget is true only when the climb moved above the requested path.
        return new ServerDirectoryListing(path, requestedPath, path != requestedPath, directories);
    }
}
