/*
 * Manages a Plesk server over SSH and SFTP to set up and remove an installation: reading sites and
 * mailboxes from the Plesk database, validating domain and path, setting web roots, creating a
 * database, writing inventory and origin files, installing root cron jobs and a report key, and
 * driving the PHP uninstaller. Commands run through Run on sessions from Shell, which reuse the
 * SFTP connection's details and check the host key against the caller's fingerprint. Several
 * methods derive one 12-hex-character id from the trimmed destination, so their file names must
 * agree. Discover, SetupReportKey, ScheduleUpdateCheck and PrepareDatabase return false or empty
 * on failure; the others throw.
 */
using Renci.SshNet;
using System.Reflection;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace LANVEDOR.MailGuard.Setup;

static class PleskHosting {
    /// <summary>
    /// Accepts 1 to 253 characters that start and end with a letter or digit, with letters, digits,
    /// dots and hyphens between; "a" matches through the optional group, "-x.org" fails. It does
    /// not reject empty labels such as "a..b", which ValidateDomain checks separately.
    /// </summary>
    static readonly Regex DomainName = new(@"\A[a-zA-Z0-9](?:[a-zA-Z0-9.-]{0,251}[a-zA-Z0-9])?\z");
    /// <summary>
    /// Wraps a value in single quotes for the remote POSIX shell; each embedded quote closes the
    /// span, adds an escaped quote and reopens it, so it's becomes 'it'\''s'. String values spliced
    /// into commands here go through this, while integer ids are appended bare.
    /// </summary>
    static string Quote(string value) => "'" + value.Replace("'", @"'\''") + "'";

    /// <summary>
    /// Returns stdout of one command. Output over 2,000,000 characters throws without detail before
    /// the exit status is looked at; a nonzero exit throws with stderr then stdout, trimmed and cut
    /// to 600 characters. Several callers catch this exception to fall back or return false.
    /// </summary>
    static string Run(SshClient client, string command) {
        // LC_ALL=C keeps tool messages in the C locale, so text the callers search, such as the
        // --help options, is not translated.
        using var cmd = client.CreateCommand("export LC_ALL=C; " + command);
        cmd.CommandTimeout = TimeSpan.FromSeconds(30);
        var output = cmd.Execute();
        if (output.Length > 2_000_000) throw new HostingOperationException();
        if (cmd.ExitStatus != 0) {
            var detail = (cmd.Error + "\n" + output).Trim();
            if (detail.Length > 600) detail = detail[..600];
            throw new HostingOperationException(detail);
        }
        return output;
    }

    /// <summary>
    /// Opens a second SSH session from the SFTP connection's connection info, so the same host and
    /// credentials serve shell commands. The host key is accepted only when MatchesFingerprint
    /// agrees with the caller's fingerprint, otherwise Connect fails. A failed connect disposes the
    /// client before rethrowing; on success the caller owns it, and every caller here disposes it
    /// through using.
    /// </summary>
    static SshClient Shell(SftpConnection connection, string fingerprint) {
        var shell = new SshClient(connection.Client.ConnectionInfo);
        shell.HostKeyReceived += (_, e) => e.CanTrust = SftpConnection.MatchesFingerprint(e.HostKey, fingerprint);
        try { shell.Connect(); return shell; }
        catch { shell.Dispose(); throw; }
    }

    /// <summary>
    /// Stricter than DomainName alone: at least one dot and no empty label, so "example" and
    /// "a..b.com" fail. It throws ArgumentException rather than HostingOperationException.
    /// </summary>
    static void ValidateDomain(string domain) {
        if (!domain.Contains('.') || !DomainName.IsMatch(domain) || domain.Contains("..")) throw new ArgumentException();
    }

    /// <summary>
    /// Reads every domain that has a hosting row and system user, with that user's home and web
    /// root; -N -B print headerless tab-separated rows, which the loop splits.
    /// </summary>
    static HostingSite[] ReadSites(SshClient shell) {
        var csv = Run(shell, "plesk db -N -B -e " + Quote(
            "SELECT d.name,s.home,h.www_root FROM domains d JOIN hosting h ON h.dom_id=d.id JOIN sys_users s ON s.id=h.sys_user_id ORDER BY d.name"));
        var sites = new List<HostingSite>();
        foreach (var line in csv.Split('\n', StringSplitOptions.RemoveEmptyEntries)) {
            var f = line.TrimEnd('\r').Split('\t');
            // Rows with other than three fields, a name DomainName rejects or a relative home are
            // skipped silently, unlike ReadMailInventory, which throws on a bad row.
            if (f.Length != 3 || !DomainName.IsMatch(f[0]) || !f[1].StartsWith('/'))
                continue;
            string home = f[1].TrimEnd('/');
            // An absolute web root is kept; a relative one is joined to the home. Example: home
            // "/var/www/vhosts/example.com/" and web root "httpdocs" give
            // "/var/www/vhosts/example.com/httpdocs". Names are lowercased, so callers match
            // against lowercase names.
            string document = f[2].StartsWith('/') ? f[2].TrimEnd('/') : home + "/" + f[2].Trim('/');
            sites.Add(new HostingSite(f[0].ToLowerInvariant(), home, document));
        }
        return sites.ToArray();
    }

    /// <summary>
    /// Never throws: a failure in connecting, host key check or query yields an inventory flagged
    /// false with no sites and no create ability. Creation is reported only when the help text
    /// mentions --create, -domain and -www-root, the options Configure passes.
    /// </summary>
    public static HostingInventory Discover(SftpConnection connection, string fingerprint) {
        try {
            using var shell = Shell(connection, fingerprint);
            var sites = ReadSites(shell);
            // 2>&1 captures help printed on stderr, and || true keeps a nonzero exit from making
            // Run throw.
            var subdomainHelp = Run(shell, "plesk bin subdomain --help 2>&1 || true");
            bool canCreate = subdomainHelp.Contains("--create")
                  && subdomainHelp.Contains("-domain")
                  && subdomainHelp.Contains("-www-root");
            return new HostingInventory(true, sites, canCreate);
        } catch {
            return new HostingInventory(false, Array.Empty<HostingSite>(), false);
        }
    }

    /// <summary>
    /// Looks for existing installations around each site's document root and returns their roots,
    /// deduplicated by the set and sorted ordinally.
    /// </summary>
    public static string[] FindInstallations(SftpConnection connection, string fingerprint) {
        using var shell = Shell(connection, fingerprint);
        var requested = new HashSet<string>(StringComparer.Ordinal);
        foreach (var site in ReadSites(shell)) {
            string documentRoot = site.DocumentRoot.TrimEnd('/');
            // A document root ending in "/public" points to its parent as installation root;
            // [..^7] cuts exactly the seven characters "/public", so ".../mail/public" yields
            // ".../mail".
            if (documentRoot.EndsWith("/public", StringComparison.Ordinal))
                requested.Add(documentRoot[..^7]);
            // Two more candidates per site: a fixed-named private directory beside the document
            // root and a fixed-named directory inside it.
            string parent = documentRoot[..documentRoot.LastIndexOf('/')];
            requested.Add(parent + "/lanvedor-mailguard-private");
            requested.Add(documentRoot + "/lanvedor-mailguard");
        }
        // A candidate counts only if absolute with no "." or ".." segment, with root, app,
        // app/License.php, var and var/config.php all present as non-symlinks, and License.php
        // containing the quoted product marker. Only a missing path is caught as false; other SFTP
        // errors propagate.
        return requested.Where(root => {
            try {
                if (!root.StartsWith('/') || root.Split('/').Any(p => p is "." or "..")) return false;
                foreach (var part in new[] { root, root + "/app", root + "/app/License.php", root + "/var", root + "/var/config.php" })
                    if (!connection.Client.Exists(part) || connection.Client.GetAttributes(part).IsSymbolicLink) return false;
                return connection.Client.ReadAllText(root + "/app/License.php").Contains("'lanvedor-mailguard-server'");
            } catch (Renci.SshNet.Common.SftpPathNotFoundException) { return false; }
        }).OrderBy(p => p, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Checks a user's choice of parent, name and destination before Configure acts on it, and
    /// returns the parent's site; both names are checked before any connection opens.
    /// </summary>
    public static HostingSite ValidateSelection(
        SftpConnection connection, string fingerprint, string parent, string name, string destination, bool create) {
        ValidateDomain(parent);
        ValidateDomain(name);
        using var shell = Shell(connection, fingerprint);
        var sites = ReadSites(shell);
        var host = sites.FirstOrDefault(s => s.Name == parent) ?? throw new HostingOperationException();
        // The trailing slash makes the prefix test segment-exact: home "/home/ab" accepts
        // "/home/ab/x" but not "/home/abc/x".
        string homePrefix = host.Home.TrimEnd('/') + "/";
        if (!destination.StartsWith(homePrefix, StringComparison.Ordinal) || destination.Split('/').Any(s => s is ".." or "."))
            throw new HostingOperationException();
        // Creating requires name to be one new label plus "." plus parent, the label being 1 to 63
        // letters, digits or inner hyphens, and no existing site of that name. Example: parent
        // example.com with name mail.example.com gives "mail"; "a.b.example.com" gives "a.b" and
        // fails on the dot. Without create, name must equal parent.
        if (create) {
            if (!name.EndsWith("." + parent, StringComparison.Ordinal) ||
                !Regex.IsMatch(name[..^(parent.Length + 1)], @"\A[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?\z") ||
                sites.Any(s => s.Name == name))
                throw new HostingOperationException();
        } else if (name != parent) throw new HostingOperationException();
        return host;
    }

    /// <summary>
    /// Builds the mail inventory JSON: every domain with its mailbox addresses, both sorted and
    /// deduplicated by the sorted collections.
    /// </summary>
    public static string ReadMailInventory(SftpConnection connection, string fingerprint) {
        using var shell = Shell(connection, fingerprint);
        // The postbox condition sits in the ON clause of the LEFT JOIN, so domains without
        // mailboxes are kept and COALESCE turns their missing name into an empty field.
        var csv = Run(shell, "plesk db -N -B -e " + Quote(
            "SELECT d.name,COALESCE(m.mail_name,'') FROM domains d LEFT JOIN mail m ON m.dom_id=d.id AND m.postbox='true' ORDER BY d.name,m.mail_name"));
        var map = new SortedDictionary<string, SortedSet<string>>();
        foreach (var raw in csv.Split('\n', StringSplitOptions.RemoveEmptyEntries)) {
            var f = raw.TrimEnd('\r').Split('\t');
            if (f.Length != 2 || !DomainName.IsMatch(f[0])) throw new HostingOperationException();
            string d = f[0].ToLowerInvariant();
            // The entry is created before the empty check, so a domain without mailboxes still
            // appears with an empty mailbox array.
            if (!map.TryGetValue(d, out var values)) map[d] = values = new SortedSet<string>();
            if (f[1] != "") {
                string address = f[1] + "@" + d;
                // Local part plus domain must parse to an Address equal to the input unchanged, or
                // the whole inventory fails; accepted addresses are then lowercased.
                if (!MailAddress.TryCreate(address, out var parsed) || parsed.Address != address)
                    throw new HostingOperationException();
                values.Add(address.ToLowerInvariant());
            }
        }
        return JsonSerializer.Serialize(new {
            product = "lanvedor-mailguard-server",
            schema = 1,
            source = "Plesk SSH",
            checked_at = DateTimeOffset.UtcNow,
            domains = map.Select(d => new { domain = d.Key, mailboxes = d.Value.ToArray() })
        });
    }

    /// <summary>
    /// Checks the installation, builds the inventory over a separate SSH session and replaces
    /// var/plesk-inventory.json through a temporary file, so the final name never holds a partial
    /// write.
    /// </summary>
    public static void TransferInventory(SftpConnection connection, string fingerprint, string destination) {
        var sftp = connection.Client;
        destination = destination.TrimEnd('/');
        if (!destination.StartsWith('/') || destination.Split('/').Any(s => s is "." or ".."))
            throw new HostingOperationException();
        // Each path must exist and not be a symlink, and License.php must carry the product
        // marker, before anything is written.
        foreach (var path in new[] { destination, destination + "/var", destination + "/app", destination + "/app/License.php" })
            if (!sftp.Exists(path) || sftp.GetAttributes(path).IsSymbolicLink)
                throw new HostingOperationException();
        if (!sftp.ReadAllText(destination + "/app/License.php").Contains("'lanvedor-mailguard-server'"))
            throw new HostingOperationException();
        var inventory = ReadMailInventory(connection, fingerprint);
        string final = destination + "/var/plesk-inventory.json";
        // An existing symlink at the final name is refused instead of being replaced.
        if (sftp.Exists(final) && sftp.GetAttributes(final).IsSymbolicLink) throw new HostingOperationException();
        // The random 32-hex-digit part keeps concurrent or leftover temp files from colliding.
        string temp = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            sftp.WriteAllText(temp, inventory);
            // SSH.NET reads the mode's decimal digits as octal, so PrivateFileMode (600) means
            // owner read/write only.
            sftp.ChangePermissions(temp, DeploymentTransfer.PrivateFileMode);
            var owner = sftp.GetAttributes(destination + "/var");
            var info = sftp.GetAttributes(temp);
            // User and group are copied from var only when the user id differs, so the file ends
            // up owned like its directory.
            if (info.UserId != owner.UserId) { info.UserId = owner.UserId; info.GroupId = owner.GroupId; sftp.SetAttributes(temp, info); }
            // Passing true asks SSH.NET for the POSIX rename extension, which replaces an existing
            // file; a plain SFTP rename is used when no file is there yet.
            if (sftp.Exists(final)) sftp.RenameFile(temp, final, true);
            else sftp.RenameFile(temp, final);
        } finally {
            // After a successful rename the temp name is gone, so this only removes a file left by
            // a failed step.
            if (sftp.Exists(temp)) sftp.DeleteFile(temp);
        }
    }

    /// <summary>Setzt Eigentümer und Rechte aller im eingebetteten Manifest
    /// geführten Dateien (0644), ihrer Verzeichnisse (0755, var 0700) und der
    /// Laufzeitdateien unter var (0600) auf den Eigentümer des übergeordneten
    /// Verzeichnisses.</summary>
    public static void RepairUpdateAccess(SftpConnection connection, string destination) {
        var sftp = connection.Client;
        destination = destination.TrimEnd('/');
        // Besides the absolute and segment checks, the filesystem root and any control character
        // are refused.
        if (!destination.StartsWith('/') || destination == "/" || destination.Any(char.IsControl)
            || destination.Split('/').Any(p => p is "." or ".."))
            throw new HostingOperationException();
        (int UID, int GID) owner;
        // Checks the path and each ancestor by dropping the last segment: "/a/b/c" checks
        // "/a/b/c", "/a/b" and "/a", then stops at the empty string, so "/" itself is not checked.
        // Any existing symlink on the way throws.
        void RejectLinks(string path) {
            for (string cur = path; cur.Length > 0; cur = cur.Contains('/') ? cur[..cur.LastIndexOf('/')] : "") {
                if (sftp.Exists(cur) && sftp.GetAttributes(cur).IsSymbolicLink) throw new HostingOperationException();
            }
        }
        // Sets user and group to the resolved owner, then the mode, whose decimal digits SSH.NET
        // reads as octal; it reads owner, so it may only run after owner is assigned below.
        void Set(string path, short mode) {
            var attrs = sftp.GetAttributes(path);
            attrs.UserId = owner.UID;
            attrs.GroupId = owner.GID;
            sftp.SetAttributes(path, attrs);
            sftp.ChangePermissions(path, mode);
        }
        RejectLinks(destination);
        RejectLinks(destination + "/app/License.php");
        if (!sftp.Exists(destination + "/app/License.php")
            || !sftp.ReadAllText(destination + "/app/License.php").Contains("'lanvedor-mailguard-server'"))
            throw new HostingOperationException();
        // Walks up from destination's parent to the first directory with a user id above zero.
        // Example: for "/var/www/vhosts/example.com/app" it tries "/var/www/vhosts/example.com",
        // "/var/www/vhosts", "/var/www" and "/var", never "/". If all are root-owned it throws
        // HostingOwnerException.
        string ownerPath = destination[..destination.LastIndexOf('/')];
        (int UID, int GID)? found = null;
        while (ownerPath.Length > 0) {
            var parent = sftp.GetAttributes(ownerPath);
            if (parent.UserId > 0) { found = (parent.UserId, parent.GroupId); break; }
            int pos = ownerPath.LastIndexOf('/');
            if (pos <= 0) break;
            ownerPath = ownerPath[..pos];
        }
        if (found == null) throw new HostingOwnerException();
        owner = found.Value;
        // The embedded catalogue is a JSON array of relative paths; a missing resource or null
        // result throws.
        using var catalogueStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Uninstall.Catalogue")
            ?? throw new HostingOperationException();
        var catalogue = JsonSerializer.Deserialize<string[]>(catalogueStream)
            ?? throw new HostingOperationException();
        var files = new HashSet<string>();
        var directories = new HashSet<string> { destination };
        foreach (string item in catalogue) {
            // Entries may use only letters, digits, "_", ".", "/" and "-", must be relative and
            // contain no "..", so destination + "/" + item stays below destination.
            if (!Regex.IsMatch(item, @"\A[a-zA-Z0-9_./-]+\z") || item.StartsWith('/') || item.Contains(".."))
                throw new HostingOperationException();
            string path = destination + "/" + item;
            RejectLinks(path);
            // Catalogue entries absent on the server are skipped; a present one that is a
            // directory throws.
            if (sftp.Exists(path)) {
                if (sftp.GetAttributes(path).IsDirectory) throw new HostingOperationException();
                files.Add(path);
            }
            // Collects each existing ancestor strictly below destination, so "app/Mail/X.php" adds
            // destination/app/Mail and destination/app; a non-directory on the way throws. var
            // enters this set only through a catalogue entry below it.
            for (string cur = path[..path.LastIndexOf('/')]; cur.StartsWith(destination + "/", StringComparison.Ordinal);
                 cur = cur[..cur.LastIndexOf('/')]) {
                if (sftp.Exists(cur)) {
                    if (!sftp.GetAttributes(cur).IsDirectory) throw new HostingOperationException();
                    directories.Add(cur);
                }
            }
        }
        var runtime = new HashSet<string>();
        foreach (string item in new[] { "config.php", "setup-token", "plesk-inventory.json",
            "hosting-origin.json", "hosting-sync-status.json" }) {
            string path = destination + "/var/" + item;
            RejectLinks(path);
            if (sftp.Exists(path)) {
                if (sftp.GetAttributes(path).IsDirectory) throw new HostingOperationException();
                runtime.Add(path);
            }
        }
        // Order matters: files get 644, directories 755 with var taking the private directory
        // mode, and runtime files come last, so one that is also in the catalogue ends with the
        // private file mode.
        foreach (string path in files) Set(path, 644);
        foreach (string path in directories)
            Set(path, path == destination + "/var" ? DeploymentTransfer.PrivateDirectoryMode : (short)755);
        foreach (string path in runtime) Set(path, DeploymentTransfer.PrivateFileMode);
    }

    /// <summary>
    /// Installiert den eingebetteten Inventar-Collector und den zugehörigen
    /// Cron-Eintrag als Root unter /usr/local/lib und /etc/cron.d und führt
    /// den Collector einmal aus.
    /// </summary>
    public static bool ScheduleInventory(
        SftpConnection connection, string fingerprint, string destination) {
        // Same destination checks as RepairUpdateAccess, since destination becomes part of a root
        // cron line.
        destination = destination.TrimEnd('/');
        if (!destination.StartsWith('/') || destination == "/" || destination.Any(char.IsControl)
            || destination.Split('/').Any(p => p is "." or ".."))
            throw new HostingOperationException();
        var sftp = connection.Client;
        // Root-owned files go only into directories that are real directories owned by root and
        // not writable by group or others.
        foreach (string path in new[] { "/usr", "/usr/local", "/usr/local/lib", "/etc", "/etc/cron.d" }) {
            var attrs = sftp.GetAttributes(path);
            if (!attrs.IsDirectory || attrs.IsSymbolicLink || attrs.UserId != 0 || attrs.GroupCanWrite || attrs.OthersCanWrite)
                throw new HostingOperationException();
        }
        // The collector receives var's user and group ids; a root-owned var is refused.
        var owner = sftp.GetAttributes(destination + "/var");
        if (owner.UserId <= 0) throw new HostingOperationException();
        // Uploads to a random temp name without overwrite, sets 644 and root:root, then renames
        // over the target as in TransferInventory; the finally removes the temp after any failure.
        void WriteRootFile(string target, byte[] data) {
            string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using var stream = new MemoryStream(data);
                sftp.UploadFile(stream, temp, false);
                sftp.ChangePermissions(temp, 644);
                var attrs = sftp.GetAttributes(temp);
                attrs.UserId = 0;
                attrs.GroupId = 0;
                sftp.SetAttributes(temp, attrs);
                if (sftp.Exists(target)) sftp.RenameFile(temp, target, true);
                else sftp.RenameFile(temp, target);
            } finally {
                if (sftp.Exists(temp)) sftp.DeleteFile(temp);
            }
        }
        using var shell = Shell(connection, fingerprint);
        // Run throws on a nonzero exit, so a missing or non-executable python3 stops the method
        // before anything is written.
        Run(shell, "test -x /usr/bin/python3");
        // Twelve hex characters (48 bits) of SHA-256 over the path string. UninstallExecute and
        // ScheduleUpdateCheck derive their file names the same way, so all three must hash the
        // identical string.
        // SetupReportKey names the collector in its forced command the same way.
        string id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(destination)))
            .ToLowerInvariant()[..12];
        string collector = "/usr/local/lib/lanvedor-mailguard-inventory-" + id + ".py";
        string cron = "/etc/cron.d/lanvedor-mailguard-inventory-" + id;
        using var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("Inventory.Collector")
            ?? throw new HostingOperationException();
        using var memory = new MemoryStream();
        source.CopyTo(memory);
        // Line endings become LF; with CRLF the shebang would end in "\r" and the marker check
        // below would reject the collector on the next run.
        string text = Encoding.UTF8.GetString(memory.ToArray()).Replace("\r\n", "\n");
        byte[] code = Encoding.UTF8.GetBytes(text);
        // An existing file is replaced only when root-owned, not group- or other-writable, not a
        // symlink and starting with the opening line this method writes; any other file at these
        // names makes the call throw.
        foreach (string path in new[] { collector, cron })
            if (sftp.Exists(path)) {
                var attrs = sftp.GetAttributes(path);
                if (attrs.IsSymbolicLink || attrs.UserId != 0 || attrs.GroupCanWrite || attrs.OthersCanWrite)
                    throw new HostingOperationException();
                if (path == cron
                    && !sftp.ReadAllText(path).StartsWith("# LANVEDOR MailGuard Server inventory collector\n", StringComparison.Ordinal))
                    throw new HostingOperationException();
                if (path == collector
                    && !sftp.ReadAllText(path).StartsWith("#!/usr/bin/python3\n\"\"\"Fixed read-only Plesk inventory collector.", StringComparison.Ordinal))
                    throw new HostingOperationException();
            }
        // -I runs Python isolated from environment variables and the user site directory; the
        // arguments are the quoted collector and destination plus var's numeric user and group
        // ids.
        string job = "/usr/bin/python3 -I " + Quote(collector) + " " + Quote(destination) + " "
            + owner.UserId + " " + owner.GroupId;
        // cron turns % in a command into a newline, so a job containing one is refused.
        if (job.Contains('%')) throw new HostingOperationException();
        WriteRootFile(collector, code);
        // The cron.d entry runs the job as root every 15 minutes with output discarded; its first
        // line is the marker checked above.
        WriteRootFile(cron, Encoding.UTF8.GetBytes(
            "# LANVEDOR MailGuard Server inventory collector\nSHELL=/bin/sh\nPATH=/usr/sbin:/usr/bin:/sbin:/bin\n*/15 * * * * root "
            + job + " >/dev/null 2>&1\n"));
        // The job runs once at once; a failure throws, so true is returned only after a successful
        // first run.
        Run(shell, job);
        return true;
    }

    /// <summary>
    /// Returns the first PHP binary of at least 8.2 with pdo_mysql, trying Plesk's builds in glob
    /// order and then /usr/bin/php. No match leaves empty output, which the regex rejects; the
    /// regex also limits the result to these path shapes before it is quoted into commands.
    /// </summary>
    static string FindPhp(SshClient shell) {
        string php = Run(shell, "for p in /opt/plesk/php/*/bin/php /usr/bin/php; do [ -x \"$p\" ] || continue; ok=$(\"$p\" -r 'echo PHP_VERSION_ID>=80200 && extension_loaded(\"pdo_mysql\") ? \"yes\" : \"\";'); if [ \"$ok\" = yes ]; then printf '%s' \"$p\"; break; fi; done").Trim();
        if (!Regex.IsMatch(php, @"\A/(?:opt/plesk/php/[0-9.]+/bin/php|usr/bin/php)\z"))
            throw new HostingOperationException();
        return php;
    }

    /// <summary>Ergänzt bei Bedarf die eingebetteten Uninstaller-Dateien in
    /// einer vorhandenen Installation und liefert den vom PHP-Uninstaller
    /// erzeugten Deinstallationsplan.</summary>
    public static JsonObject UninstallPlan(SftpConnection connection, string fingerprint,
                                          string destination) {
        // Installs the uninstaller files when bin/uninstall.php is missing, then asks that script
        // for a plan and checks it belongs to this installation.
        destination = destination.TrimEnd('/');
        if (!destination.StartsWith('/') || destination.Split('/').Any(p => p is "." or "..")
            || destination.Any(char.IsControl))
            throw new HostingOperationException();
        foreach (string path in new[] { destination, destination + "/bin", destination + "/app",
            destination + "/app/License.php", destination + "/var", destination + "/var/config.php" })
            if (!connection.Client.Exists(path) || connection.Client.GetAttributes(path).IsSymbolicLink)
                throw new HostingOperationException();
        if (!connection.Client.ReadAllText(destination + "/app/License.php")
                          .Contains("'lanvedor-mailguard-server'"))
            throw new HostingOperationException();
        // Each embedded resource is uploaded only where its target is missing, with 644 and var's
        // owner; an existing target must be a non-symlink with identical bytes, otherwise the call
        // throws instead of overwriting.
        if (!connection.Client.Exists(destination + "/bin/uninstall.php")) {
            var owner = connection.Client.GetAttributes(destination + "/var");
            if (!connection.Client.Exists(destination + "/installer"))
                connection.Client.CreateDirectory(destination + "/installer");
            if (connection.Client.GetAttributes(destination + "/installer").IsSymbolicLink)
                throw new HostingOperationException();
            foreach (var (resource, relative) in new[] { ("Uninstall.Library", "app/Uninstall.php"),
                ("Uninstall.Catalogue", "installer/managed-files.json"), ("Uninstall.Entry", "bin/uninstall.php") }) {
                using var source = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)
                    ?? throw new HostingOperationException();
                using var memory = new MemoryStream();
                source.CopyTo(memory);
                byte[] data = memory.ToArray();
                string target = destination + "/" + relative;
                if (connection.Client.Exists(target)) {
                    if (connection.Client.GetAttributes(target).IsSymbolicLink
                        || !connection.Client.ReadAllBytes(target).SequenceEqual(data))
                        throw new HostingOperationException();
                } else {
                    using var stream = new MemoryStream(data);
                    connection.Client.UploadFile(stream, target, false);
                    connection.Client.ChangePermissions(target, 644);
                    var attrs = connection.Client.GetAttributes(target);
                    if (attrs.UserId != owner.UserId) {
                        attrs.UserId = owner.UserId;
                        attrs.GroupId = owner.GroupId;
                        connection.Client.SetAttributes(target, attrs);
                    }
                }
            }
        }
        using var shell = Shell(connection, fingerprint);
        string php = FindPhp(shell);
        string text = Run(shell, Quote(php) + " " + Quote(destination + "/bin/uninstall.php") + " --plan");
        // AsObject throws when the output is JSON but not an object. The plan must name the
        // product and have root equal to the trimmed destination.
        var plan = JsonObject.Parse(text)?.AsObject() ?? throw new HostingOperationException();
        if ((string?)plan["product"] != "lanvedor-mailguard-server" || (string?)plan["root"] != destination)
            throw new HostingOperationException();
        return plan;
    }

    /// <summary>Führt den zuvor ermittelten Deinstallationsplan aus, entfernt
    /// die Inventar-Dateien, auf Wunsch die Subdomain, und prüft danach über
    /// SFTP, was noch vorhanden ist.</summary>
    public static JsonObject UninstallExecute(SftpConnection connection, string fingerprint,
                                              string destination, string planId, bool removeSubdomain, bool removeDatabase) {
        // Recomputes the plan and requires its id to equal planId, so execution proceeds only
        // while the installation still yields the plan the caller saw.
        destination = destination.TrimEnd('/');
        var plan = UninstallPlan(connection, fingerprint, destination);
        if ((string?)plan["id"] != planId) throw new HostingOperationException();
        if (removeSubdomain && string.IsNullOrEmpty((string?)plan["subdomain_parent"]))
            throw new HostingOperationException();
        using var shell = Shell(connection, fingerprint);
        string php = FindPhp(shell);
        // --keep-database is passed explicitly when removeDatabase is false; the subdomain flags
        // are added only on request.
        string suffix = " --confirm=MAILGUARD" + (removeDatabase ? " --remove-database"
                       : " --keep-database") + (removeSubdomain ? " --remove-subdomain --external-subdomain" : "");
        string text = Run(shell, Quote(php) + " " + Quote(destination + "/bin/uninstall.php")
                          + " --execute " + Quote(planId) + suffix);
        var result = JsonObject.Parse(text)?.AsObject() ?? throw new HostingOperationException();
        // The uninstaller's remaining array is edited in place below: entries drop out when
        // verified gone and are added when something is still present, and success is derived from
        // it at the end.
        var remaining = result["remaining"]?.AsArray() ?? throw new HostingOperationException();
        // Removes the inventory cron file and collector written by ScheduleInventory, rebuilding
        // their names from the same 12-character id.
        foreach (string item in new[] { "inventory_cron", "inventory_collector" }) {
            string id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(destination))).ToLowerInvariant()[..12];
            string expected = item == "inventory_cron"
                ? "/etc/cron.d/lanvedor-mailguard-inventory-" + id
                : "/usr/local/lib/lanvedor-mailguard-inventory-" + id + ".py";
            try {
                if (connection.Client.Exists(expected)) {
                    var attrs = connection.Client.GetAttributes(expected);
                    // A file is deleted only when it is a root-owned non-symlink starting with the
                    // marker ScheduleInventory wrote; otherwise the throw leads to the catch.
                    if (attrs.IsSymbolicLink || attrs.UserId != 0) throw new HostingOperationException();
                    string marker = item == "inventory_cron"
                        ? "# LANVEDOR MailGuard Server inventory collector\n"
                        : "#!/usr/bin/python3\n\"\"\"Fixed read-only Plesk inventory collector.";
                    if (!connection.Client.ReadAllText(expected).StartsWith(marker, StringComparison.Ordinal))
                        throw new HostingOperationException();
                    connection.Client.DeleteFile(expected);
                }
                // Once the file is gone or absent, matching remaining entries are dropped and this
                // item's result entries report removed_or_absent.
                for (int i = remaining.Count - 1; i >= 0; i--)
                    if ((string?)remaining[i] == expected) remaining.RemoveAt(i);
                foreach (var node in result["results"]!.AsArray())
                    if ((string?)node?["item"] == item) node!["status"] = "removed_or_absent";
            } catch {
                // Any failure keeps the path in remaining, adding it once if the uninstaller had
                // not listed it.
                if (!remaining.Any(n => (string?)n == expected)) remaining.Add(expected);
            }
        }
        // The subdomain is removed only when nothing else remains, and removal is confirmed by
        // rereading the sites; any failure, invalid names included, adds a "Subdomain: " entry
        // instead of throwing.
        if (removeSubdomain) {
            string domain = (string?)plan["domain"] ?? "";
            string parent = (string?)plan["subdomain_parent"] ?? "";
            try {
                if (remaining.Count > 0) throw new HostingOperationException();
                ValidateDomain(domain);
                ValidateDomain(parent);
                // The label is domain minus "." and the parent's length: domain mail.example.com
                // with parent example.com gives "mail".
                string subdomain = domain[..^(parent.Length + 1)];
                if (!Regex.IsMatch(subdomain, @"\A[a-zA-Z0-9-]{1,63}\z")) throw new HostingOperationException();
                Run(shell, "plesk bin subdomain --remove " + Quote(subdomain)
                    + " -domain " + Quote(parent));
                if (ReadSites(shell).Any(site => site.Name == domain)) throw new HostingOperationException();
                foreach (var node in result["results"]!.AsArray())
                    if ((string?)node?["item"] == "subdomain") node!["status"] = "removed";
            } catch {
                remaining.Add("Subdomain: " + domain);
            }
        }
        // Checked over SFTP apart from the uninstaller's report: a destination or plan cron file
        // that still exists is added once to remaining.
        if (connection.Client.Exists(destination) && !remaining.Any(n => (string?)n == destination))
            remaining.Add(destination);
        string? cron = (string?)plan["cron"];
        if (cron != null && connection.Client.Exists(cron) && !remaining.Any(n => (string?)n == cron))
            remaining.Add(cron);
        result["success"] = remaining.Count == 0;
        result["verified_by"] = "independent Windows SSH/SFTP connection";
        return result;
    }

    /// <summary>Speichert einmalig Domain, übergeordnete Domain und ob die
    /// Domain vom Setup angelegt wurde als Datei var/hosting-origin.json
    /// mit den Rechten 0600.</summary>
    public static void RememberHosting(SftpConnection connection, string fingerprint,
        string destination, string domain, bool created) {
        // Writes the record once; an existing file is left as is, so a later call cannot change
        // the stored origin.
        string record = destination + "/var/hosting-origin.json";
        if (connection.Client.Exists(record)) return;
        using var shell = Shell(connection, fingerprint);
        // The parent is the longest other site name that domain ends with after a dot. Example:
        // domain mail.shop.example.com with sites example.com and shop.example.com gives
        // shop.example.com; no match gives an empty string.
        string parent = ReadSites(shell).Where(s => s.Name != domain && domain.EndsWith("." + s.Name, StringComparison.Ordinal))
                                        .OrderByDescending(s => s.Name.Length).FirstOrDefault()?.Name ?? "";
        string json = JsonSerializer.Serialize(new { domain, parent, created_by_mailguard = created });
        connection.Client.WriteAllText(record, json);
        // The record gets the private file mode and, when the user id differs, var's user and
        // group.
        connection.Client.ChangePermissions(record, DeploymentTransfer.PrivateFileMode);
        var owner = connection.Client.GetAttributes(destination + "/var");
        var attrs = connection.Client.GetAttributes(record);
        if (attrs.UserId != owner.UserId) {
            attrs.UserId = owner.UserId; attrs.GroupId = owner.GroupId;
            connection.Client.SetAttributes(record, attrs);
        }
    }

    /// <summary>Aktiviert den lokalen, begrenzten Berichtsschlüssel
    /// für die aktuelle Installation.</summary>
    public static bool SetupReportKey(SftpConnection connection, string fingerprint, string destination) {
        // Any failure, including a missing config.php or setup-report-key.php, returns false
        // instead of throwing.
        try {
            using var shell = Shell(connection, fingerprint);
            if (!connection.Client.Exists(destination + "/var/config.php")
                || !connection.Client.Exists(destination + "/bin/setup-report-key.php")) return false;
            int owner = connection.Client.GetAttributes(destination + "/var").UserId;
            if (owner <= 0) return false;
            // The first colon-separated field of the passwd entry is the user name; the regex
            // limits it before it is quoted into runuser.
            string user = Run(shell, "getent passwd " + owner).Split(':')[0];
            if (!Regex.IsMatch(user, @"\A[a-zA-Z0-9_.-]{1,64}\z")) return false;
            string php = FindPhp(shell);
            // Runs the script as the installation owner and takes the first trimmed output line
            // with the fixed prefix; no such line returns false.
            string? line = Run(shell, "runuser -u " + Quote(user) + " -- " + Quote(php) + " "
                + Quote(destination + "/bin/setup-report-key.php")).Split('\n').Select(l => l.Trim())
                .FirstOrDefault(l => l.StartsWith("LANVEDOR-BERICHTSSCHLUESSEL ", StringComparison.Ordinal));
            if (line == null) return false;
            string keyLine = line["LANVEDOR-BERICHTSSCHLUESSEL ".Length..];
            // The key line must match this exact option set, an ed25519 key of 40 to 120 base64
            // characters and the fixed comment, or false is returned.
            if (!Regex.IsMatch(keyLine, @"\Afrom=""127\.0\.0\.1,::1"",no-port-forwarding,no-agent-forwarding,no-X11-forwarding,no-pty ssh-ed25519 [A-Za-z0-9+/=]{40,120} lanvedor-mailguard-bericht\z"))
                return false;
            // The key may only run the installation's root-owned inventory collector, as its cron job does.
            string id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(destination))).ToLowerInvariant()[..12];
            // Inner double quotes are backslash-escaped because authorized_keys wraps the command=
            // value in double quotes.
            keyLine = "command=\"" + ("/usr/bin/python3 -I " + Quote("/usr/local/lib/lanvedor-mailguard-inventory-" + id + ".py") + " "
                + Quote(destination) + " " + owner + " " + connection.Client.GetAttributes(destination + "/var").GroupId).Replace("\"", "\\\"") + "\"," + keyLine;
            // Die Zeile wird nur ergänzt, wenn sie noch nicht vorhanden ist.
            Run(shell, "umask 077; mkdir -p /root/.ssh && chmod 700 /root/.ssh && touch /root/.ssh/authorized_keys" +
                " && chmod 600 /root/.ssh/authorized_keys && (grep -qxF " + Quote(keyLine) + " /root/.ssh/authorized_keys" +
                " || printf '%s\\n' " + Quote(keyLine) + " >> /root/.ssh/authorized_keys)");
            // grep -c exits nonzero when it counts no match, so Run throws and the catch returns
            // false; otherwise the count is compared with "0".
            return Run(shell, "grep -cxF " + Quote(keyLine) + " /root/.ssh/authorized_keys").Trim() != "0";
        } catch { return false; }
    }

    /// <summary>Richtet den Cron-Eintrag für die Update-Prüfung (alle sechs Stunden) und den
    /// stündlichen Bericht ein. Beide Jobs laufen als Eigentümer der Installation; die Datei
    /// wird über eine temporäre Datei ersetzt.</summary>
    public static bool ScheduleUpdateCheck(SftpConnection connection, string fingerprint, string destination) {
        // Any failure returns false; a file at the target name lacking the update checker's first
        // line is not replaced and also returns false.
        try {
            using var shell = Shell(connection, fingerprint);
            int owner = connection.Client.GetAttributes(destination + "/var").UserId;
            if (owner <= 0) return false;
            string user = Run(shell, "getent passwd " + owner).Split(':')[0];
            if (!Regex.IsMatch(user, @"\A[a-zA-Z0-9_.-]{1,64}\z")) return false;
            // Same search as FindPhp, but curl and sodium must also be loaded, and a failed check
            // returns false instead of throwing.
            string php = Run(shell, "for p in /opt/plesk/php/*/bin/php /usr/bin/php; do [ -x \"$p\" ] || continue; "
                + "ok=$(\"$p\" -r 'echo PHP_VERSION_ID>=80200 && extension_loaded(\"pdo_mysql\") && extension_loaded(\"curl\") && extension_loaded(\"sodium\") ? \"yes\" : \"\";'); "
                + "if [ \"$ok\" = yes ]; then printf '%s' \"$p\"; break; fi; done").Trim();
            if (!Regex.IsMatch(php, @"\A/(?:opt/plesk/php/[0-9.]+/bin/php|usr/bin/php)\z"))
                return false;
            // The name uses the same 12-character id as the inventory files but without the
            // inventory part, so both cron files coexist.
            string id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(destination))).ToLowerInvariant()[..12];
            string target = "/etc/cron.d/lanvedor-mailguard-" + id;
            if (connection.Client.Exists(target) && !connection.Client.ReadAllText(target)
                .StartsWith("# LANVEDOR MailGuard Server update checker", StringComparison.Ordinal)) return false;
            // cron.d lines carry a user field, so both jobs run as the installation owner:
            // check-updates.php at minute 0 of every sixth hour and report.php at minute 17 of
            // every hour.
            string content = "# LANVEDOR MailGuard Server update checker\nSHELL=/bin/sh\nPATH=/usr/bin:/bin\n0 */6 * * * "
                + user + " " + Quote(php) + " " + Quote(destination + "/bin/check-updates.php") + " >/dev/null 2>&1\n"
                + "17 * * * * " + user + " " + Quote(php) + " " + Quote(destination + "/bin/report.php") + " >/dev/null 2>&1\n";
            // The fixed temp name is written, set to 644 and renamed over the target like the
            // other replacements.
            string temp = target + ".tmp";
            connection.Client.WriteAllText(temp, content);
            connection.Client.ChangePermissions(temp, 644);
            if (connection.Client.Exists(target)) connection.Client.RenameFile(temp, target, true);
            else connection.Client.RenameFile(temp, target);
            return true;
        } catch { return false; }
    }

    /// <summary>Document Root unterhalb des Hosting-Home-Verzeichnisses, relativ zu diesem.</summary>
    internal static string RelativeDocumentRoot(string home, string destination) {
        // Example: home "/var/www/vhosts/example.com/" and destination
        // "/var/www/vhosts/example.com/mg" give "mg/public". The public directory must lie
        // strictly below home with no "." or ".." segment or control character.
        home = home.TrimEnd('/');
        string publicDirectory = destination.TrimEnd('/') + "/public";
        if (!home.StartsWith('/') || home.Length == 0 || !publicDirectory.StartsWith(home + "/", StringComparison.Ordinal)
            || publicDirectory.Split('/').Any(s => s is "." or "..") || publicDirectory.Any(char.IsControl))
            throw new HostingOperationException();
        return publicDirectory[(home.Length + 1)..];
    }

    public static void Configure(SftpConnection connection, string fingerprint,
        string parent, string name, string destination, bool create) {
        // Points name's web root at destination/public, creating a subdomain when create is set,
        // then confirms it and requests a certificate. With create, name must end in "." plus
        // parent, as ValidateSelection requires.
        using var shell = Shell(connection, fingerprint);
        var host = ReadSites(shell).FirstOrDefault(s => s.Name == parent) ?? throw new HostingOperationException();
        string publicDirectory = destination.TrimEnd('/') + "/public";
        string prefix = host.Home.TrimEnd('/') + "/";
        if (!publicDirectory.StartsWith(prefix, StringComparison.Ordinal)) throw new HostingOperationException();
        string documentRoot = RelativeDocumentRoot(host.Home, destination);
        if (create) {
            string subdomain = name[..^(parent.Length + 1)];
            // The web root is passed relative to the parent's home, and PHP is switched on for the
            // new subdomain.
            Run(shell, "plesk bin subdomain --create " + Quote(subdomain) + " -domain " + Quote(parent) +
                " -www-root " + Quote(documentRoot) + " -php true");
        } else {
            Run(shell, "plesk bin site --update " + Quote(name) + " -www-root " + Quote(documentRoot));
        }
        // Rereading the sites confirms that exactly destination/public is now stored for name;
        // otherwise the call throws.
        var confirmed = ReadSites(shell).FirstOrDefault(s => s.Name == name);
        if (confirmed == null || confirmed.DocumentRoot.TrimEnd('/') != publicDirectory)
            throw new HostingOperationException();
        // The certificate result is ignored, so a failed request does not fail Configure.
        SecureWithLetsEncrypt(shell, name);
    }

    /// <summary>
    /// Creates a MySQL database and user for the installation and writes their credentials to
    /// var/setup-database.json; any failure returns false.
    /// </summary>
    public static bool PrepareDatabase(SftpConnection connection, string fingerprint, string webspace, string destination) {
        try {
            using var shell = Shell(connection, fingerprint);
            string varDir = destination.TrimEnd('/') + "/var";
            // An existing credentials file means the work is done, so true is returned without
            // creating anything.
            if (Run(shell, "test -e " + Quote(varDir + "/setup-database.json") + " && echo ja || echo nein").Trim() == "ja") return true;
            // Three random bytes give a six-hex-digit name suffix and 16 bytes a 32-hex-digit
            // password; the user name equals the database name.
            string suffix = Convert.ToHexString(RandomNumberGenerator.GetBytes(3)).ToLowerInvariant();
            string dbName = "mailguard_" + suffix;
            string password = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            string domain = webspace;
            // When creation fails, it retries on the parent domain by dropping the leftmost label
            // while two dots remain. Example: mail.shop.example.com, then shop.example.com, then
            // example.com; a failure there is rethrown and becomes false.
            while (true) {
                try { Run(shell, "plesk bin database --create " + Quote(dbName) + " -domain " + Quote(domain) + " -type mysql"); break; }
                catch (HostingOperationException) {
                    int dot = domain.IndexOf('.');
                    if (dot < 0 || domain.IndexOf('.', dot + 1) < 0) throw;
                    domain = domain[(dot + 1)..];
                }
            }
            Run(shell, "plesk bin database --update " + Quote(dbName) + " -add_user " + Quote(dbName) + " -passwd " + Quote(password));
            string json = JsonSerializer.Serialize(new { host = "localhost", port = 3306, name = dbName, user = dbName, password });
            // umask 077 creates the file without group or other access; chown then copies var's
            // owner and chmod sets 600.
            Run(shell, "umask 077; printf '%s' " + Quote(json) + " > " + Quote(varDir + "/setup-database.json") +
                " && chown --reference=" + Quote(varDir) + " " + Quote(varDir + "/setup-database.json") +
                " && chmod 600 " + Quote(varDir + "/setup-database.json"));
            return true;
        } catch { return false; }
    }

    /// <summary>
    /// Runs the Let's Encrypt extension for name outside Run, with a 180-second timeout and output
    /// discarded; only exit status 0 gives true, and any exception gives false.
    /// </summary>
    internal static bool SecureWithLetsEncrypt(SshClient shell, string name) {
        try {
            using var cmd = shell.CreateCommand("export LC_ALL=C; plesk bin extension --exec letsencrypt cli.php -d " + Quote(name) + " >/dev/null 2>&1");
            cmd.CommandTimeout = TimeSpan.FromSeconds(180);
            cmd.Execute();
            return cmd.ExitStatus == 0;
        } catch { return false; }
    }
}
