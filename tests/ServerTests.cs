using System.Text.Json;
using System.Text.Json.Nodes;
using static LANVEDOR.MailGuard.Setup.Tests.TestServer;

namespace LANVEDOR.MailGuard.Setup.Tests;

/// <summary>The server jobs, through the running program against the test sshd and the Plesk stand-in.</summary>
public class ServerTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so Reset runs before each one; without it an
    /// earlier upload would leave the destination full and the next upload would be refused.
    /// </summary>
    public ServerTests() => Reset();

    /// <summary>
    /// The root profile with ROOT_KEY and a bundled package; Plesk changes, cron jobs and the
    /// inventory need root.
    /// </summary>
    static SetupProcess Root() => new(profile: RootProfile(Get("ROOT_KEY")), package: true);

    /// <summary>
    /// Adds the upload fields to a login body and returns the same object, so every call needs a
    /// fresh login; hostingConfirmed is always true and the parent is always example.com.
    /// </summary>
    static JsonObject Upload(JsonObject login, string url = "https://mailguard.example.com/", string hostingMode = "none", string name = "", bool resume = false)
    {
        login["destination"] = Destination;
        login["url"] = url;
        login["hostingMode"] = hostingMode;
        login["hostingParent"] = "example.com";
        login["hostingName"] = name;
        login["hostingConfirmed"] = true;
        login["resume"] = resume;
        return login;
    }

    /// <summary>
    /// The whole reply is passed as the failure message, so a failed upload shows its error text.
    /// </summary>
    static void Ok(JsonElement reply) => Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());
    /// <summary>
    /// Only the start of the error is compared, so details after the fixed sentence may change.
    /// </summary>
    static void Error(JsonElement reply, string text) => Assert.StartsWith(text, reply.GetProperty("error").GetString());
    /// <summary>
    /// Reads the file on the test server, not on the local disk.
    /// </summary>
    static string Read(string path) => Run("cat", path);

    [Fact]
    public void TestReadsPleskAndRefusesAWrongFingerprint()
    {
        using var setup = Root();
        var reply = setup.Send("test", Login());
        Assert.Equal("/root", reply.GetProperty("home").GetString());
        var hosting = reply.GetProperty("hosting");
        Assert.Equal(new[] { "example.com", "example.net" }, hosting.GetProperty("Sites").EnumerateArray().Select(s => s.GetProperty("Name").GetString()));
        Assert.True(hosting.GetProperty("CanCreateSubdomain").GetBoolean());

        var login = Login();
        // The fingerprint of a one-byte key cannot be the server's, so the login must be refused
        // before any command runs.
        login["fingerprint"] = SftpConnection.Fingerprint(new byte[] { 1 });
        Error(setup.Send("test", login), "Der Server-Fingerabdruck fehlt oder stimmt nicht überein.");
    }

    [Fact]
    public void DirectoriesListsSubfoldersAndTheNearestParentOfAMissingTarget()
    {
        using var setup = Root();
        var login = Login();
        login["path"] = Get("VHOST_HOME");
        var reply = setup.Send("directories", login);
        Assert.Contains(reply.GetProperty("directories").EnumerateArray(), d => d.GetProperty("name").GetString() == "httpdocs");
        Assert.False(reply.GetProperty("missingTarget").GetBoolean());

        // Two missing levels under the home: the reply falls back to the nearest folder that
        // exists and flags the target as missing.
        login["path"] = Get("VHOST_HOME") + "/new/folder";
        reply = setup.Send("directories", login);
        Assert.Equal(Get("VHOST_HOME"), reply.GetProperty("path").GetString());
        Assert.True(reply.GetProperty("missingTarget").GetBoolean());
    }

    [Fact]
    public void UploadAsRootWithANewSubdomainInstallsHostsAndSchedules()
    {
        using var setup = Root();
        var reply = setup.Send("upload", Upload(Login(), hostingMode: "subdomain", name: "mailguard.example.com"));
        Ok(reply);
        Assert.True(reply.GetProperty("automaticChecks").GetBoolean());
        Assert.Contains("alle 15 Minuten", reply.GetProperty("inventoryStatus").GetString());
        // Progress is printed as "message {json}"; l[8..] cuts off "message " (8 characters).
        // Distinct keeps the order of first appearance, so the assertion also fixes the order of
        // the stages.
        var stages = setup.Lines.Where(l => l.StartsWith("message {\"type\":\"progress\"")).Select(l => JsonDocument.Parse(l[8..]).RootElement.GetProperty("stage").GetString()).Distinct();
        Assert.Equal(new[] { "upload", "permissions", "complete", "hosting", "schedule" }, stages);

        var user = Get("VHOST_USER");
        Assert.Equal("<?php echo 'install';", Read(Destination + "/public/install.php"));
        // Everything belongs to the vhost user: var is 700 and the setup token 600, and the token
        // is 64 hex characters.
        Assert.Equal("700 " + user, Mode(Destination + "/var"));
        Assert.Equal("600 " + user, Mode(Destination + "/var/setup-token"));
        Assert.Matches("^[0-9a-f]{64}$", Read(Destination + "/var/setup-token"));
        // The new subdomain's web root is the public folder inside the destination, not the
        // destination itself.
        Assert.Equal(Destination + "/public", Plesk("SELECT h.www_root FROM domains d JOIN hosting h ON h.dom_id=d.id WHERE d.name='mailguard.example.com'"));
        // The uninstall plan later reports this domain and parent (see UninstallTests).
        Assert.Equal("{\"domain\":\"mailguard.example.com\",\"parent\":\"example.com\",\"created_by_mailguard\":true}", Read(Destination + "/var/hosting-origin.json"));
        Assert.Equal("600 " + user, Mode(Destination + "/var/setup-database.json"));
        var database = JsonDocument.Parse(Read(Destination + "/var/setup-database.json")).RootElement.GetProperty("name").GetString();
        // The Plesk helper prints columns separated by tabs; the database is attached to the
        // parent site, not to the new subdomain.
        Assert.Equal(database + "\texample.com", Plesk("SELECT b.name,d.name FROM data_bases b JOIN domains d ON d.id=b.dom_id"));

        // The installation id makes the cron and script file names unique, so several
        // installations on one server don't overwrite each other's schedule.
        var id = InstallationId;
        Assert.StartsWith("# LANVEDOR MailGuard Server update checker", Read("/etc/cron.d/lanvedor-mailguard-" + id));
        Assert.StartsWith("#!/usr/bin/python3", Read("/usr/local/lib/lanvedor-mailguard-inventory-" + id + ".py"));
        // The collector runs every 15 minutes as root, with python's -I flag.
        Assert.Contains("*/15 * * * * root /usr/bin/python3 -I", Read("/etc/cron.d/lanvedor-mailguard-inventory-" + id));
        var inventory = JsonDocument.Parse(Read(Destination + "/var/plesk-inventory.json")).RootElement;
        Assert.Equal(new[] { "info@example.com", "office@example.com" }, inventory.GetProperty("domains")[0].GetProperty("mailboxes").EnumerateArray().Select(m => m.GetString()));
        // After a successful upload the connection profile is saved with the destination just
        // used.
        Assert.Equal(Destination, new ConnectionProfileStore(setup.ProfilePath).Load()!.Destination);
    }

    [Fact]
    public void UploadToAnExistingSiteMovesItsDocumentRoot()
    {
        using var setup = Root();
        // In existing mode the chosen site's own document root is moved to the public folder.
        Ok(setup.Send("upload", Upload(Login(), "https://example.com/", "existing", "example.com")));
        Assert.Equal(Destination + "/public", Plesk("SELECT h.www_root FROM domains d JOIN hosting h ON h.dom_id=d.id WHERE d.name='example.com'"));
    }

    [Fact]
    public void UploadAsTheVhostUserLeavesPleskAlone()
    {
        // No saved profile; initialize runs first, then the vhost user logs in with a password
        // instead of a key.
        using var setup = new SetupProcess(package: true);
        setup.Send("initialize");
        // A snapshot of every domain and web root, compared after the upload to prove that Plesk
        // was not touched.
        var before = Plesk("SELECT d.name,h.www_root FROM domains d JOIN hosting h ON h.dom_id=d.id");
        var reply = setup.Send("upload", Upload(Login(Get("VHOST_USER"), Get("VHOST_PASSWORD"))));
        Ok(reply);
        Assert.False(reply.GetProperty("automaticChecks").GetBoolean());
        Assert.StartsWith("Der Plesk-Mailbestand konnte mit diesem Zugang nicht gelesen werden.", reply.GetProperty("inventoryStatus").GetString());
        Assert.Equal(before, Plesk("SELECT d.name,h.www_root FROM domains d JOIN hosting h ON h.dom_id=d.id"));
        Assert.Equal("600 " + Get("VHOST_USER"), Mode(Destination + "/var/setup-token"));
    }

    [Fact]
    public void ResumeCompletesItsOwnUploadAndRefusesAForeignOne()
    {
        using var setup = new SetupProcess(package: true);
        setup.Send("initialize");
        // A lambda and not one object, because Upload changes the login it is given and one node
        // would carry the resume flag over to the next call.
        var login = () => Login(Get("VHOST_USER"), Get("VHOST_PASSWORD"));
        var updates = Path.Combine(setup.Package!, "app", "Updates.php");
        File.WriteAllText(updates, "<?php\n// updates\n");
        Ok(setup.Send("upload", Upload(login())));
        // A second upload without resume is refused because the first one left files in the
        // destination.
        Error(setup.Send("upload", Upload(login())), "Der Zielordner enthält bereits Dateien.");

        // Without a previous manifest, resume takes a file that differs only in its line endings.
        File.WriteAllText(updates, "<?php\r\n// updates\r\n");
        Ok(setup.Send("upload", Upload(login(), resume: true)));
        // The resumed upload replaced the file with the CRLF version.
        Assert.Equal("<?php\r\n// updates\r\n", Read(Destination + "/app/Updates.php"));

        // A file that is not in the package makes resume refuse the whole folder, so an unrelated
        // installation is never overwritten.
        Run("bash", "-c", "echo foreign > " + Destination + "/app/Foreign.php");
        Error(setup.Send("upload", Upload(login(), resume: true)), "Die vorhandene Übertragung stimmt nicht vollständig");
    }

    [Fact]
    public void OpenInstallerNeedsAnUploadThenOpensItsInstallPage()
    {
        using var setup = new SetupProcess(package: true);
        setup.Send("initialize");
        // Before any upload there is no install page to open, so the request is refused as bad
        // input.
        Error(setup.Send("openInstaller"), InputError);

        // An https address on this machine whose port is closed: the certificate check passes at once.
        Ok(setup.Send("upload", Upload(Login(Get("VHOST_USER"), Get("VHOST_PASSWORD")), "https://localhost:9/mailguard/")));
        Ok(setup.Send("openInstaller"));
        // WaitFor returns the printed "navigate <url> <status>" line; field 1 is the address with
        // its query.
        var page = new Uri(setup.WaitFor("navigate https://localhost:9/mailguard/install.php?").Split(' ')[1]);
        // Each parameter is split once on "=", so ToDictionary throws if a name repeats.
        var query = page.Query.TrimStart('?').Split('&').ToDictionary(p => p.Split('=')[0], p => p.Split('=')[1]);
        // The token in the address must be the one written to the server, and setup_finish is a
        // 32-hex nonce like the one RuleTests passes to TryFinish.
        Assert.Equal(Read(Destination + "/var/setup-token"), query["setup_token"]);
        Assert.Matches("^[0-9a-f]{32}$", query["setup_finish"]);
        Assert.Equal("de", query["lang"]);
    }

    [Fact]
    public void SyncInventoryRepairsAccessAndRunsTheCollector()
    {
        using var setup = Root();
        Ok(setup.Send("upload", Upload(Login())));
        // Takes the vhost user's ownership away, loosens var to 755, makes License.php unreadable
        // and deletes the inventory, so syncInventory must repair all of it and then run the
        // collector.
        Run("bash", "-c", $"chown root:root {Destination}/app/License.php {Destination}/var && chmod 600 {Destination}/app/License.php && chmod 755 {Destination}/var && rm {Destination}/var/plesk-inventory.json");

        var login = Upload(Login());
        var reply = setup.Send("syncInventory", login);
        Assert.True(reply.GetProperty("automaticInventory").GetBoolean());
        Assert.Equal("Plesk collector", JsonDocument.Parse(Read(Destination + "/var/plesk-inventory.json")).RootElement.GetProperty("source").GetString());
        Assert.Equal("644 " + Get("VHOST_USER"), Mode(Destination + "/app/License.php"));
        Assert.Equal("700 " + Get("VHOST_USER"), Mode(Destination + "/var"));
    }

    [Fact]
    public void ReportKeyMayOnlyRunTheCollector()
    {
        // The using block ends the setup process before the key is set up over a separate
        // connection.
        using (var setup = Root()) Ok(setup.Send("upload", Upload(Login())));
        // The second field of the public key line is its base64 body, printed without a newline.
        var key = Run("awk", "{printf $2}", Get("ROOT_KEY") + ".pub");
        // A fake setup-report-key.php that prints a marker word, the key options, the key type,
        // the key and its comment in one line.
        File.WriteAllText(Destination + "/bin/setup-report-key.php", "<?php echo 'LANVEDOR-BERICHTSSCHLUESSEL from=\"127.0.0.1,::1\",no-port-forwarding,no-agent-forwarding,no-X11-forwarding,no-pty ssh-ed25519 " + key + " lanvedor-mailguard-bericht', PHP_EOL;");
        File.WriteAllText(Destination + "/var/config.php", "<?php return [];");
        var keys = "/root/.ssh/authorized_keys";
        // authorized_keys on root's home is saved and restored in finally; if there was none, the
        // created one is deleted.
        var saved = File.Exists(keys) ? File.ReadAllText(keys) : null;
        try
        {
            using var connection = Connect();
            Assert.True(PleskHosting.SetupReportKey(connection, Fingerprint, Destination));
            // The key gets a forced command running the collector on this destination, so it
            // cannot open a shell.
            Assert.StartsWith($"command=\"/usr/bin/python3 -I '/usr/local/lib/lanvedor-mailguard-inventory-{InstallationId}.py' '{Destination}' ",
                File.ReadAllLines(keys).Single(l => l.EndsWith(key + " lanvedor-mailguard-bericht")));
        }
        finally { if (saved is null) File.Delete(keys); else File.WriteAllText(keys, saved); }
    }

    /// <summary>
    /// A direct root connection with key login that checks the known fingerprint.
    /// </summary>
    static SftpConnection Connect() => SftpConnection.Open(new ServerLogin(Get("SSH_HOST"), int.Parse(Get("SSH_PORT")), "root", LoginMethod.PrivateKey, Get("ROOT_KEY"), "", "", Fingerprint));

    [Fact]
    public void TransferKeepsVarPrivateAndRefusesLinksAndKeysInThePackage()
    {
        var package = WritePackage(Path.Combine(Path.GetTempPath(), "mailguard-package-" + Guid.NewGuid().ToString("N")));
        // A secret inside the package's var folder must not reach the server.
        File.WriteAllText(Path.Combine(package, "var", "config.php"), "<?php // secret");
        using var connection = Connect();
        DeploymentTransfer.Install(connection.Client, package, Destination, "", true, false, (_, _) => { });
        // var/.htaccess is copied, but var/config.php is not.
        Assert.True(connection.Client.Exists(Destination + "/var/.htaccess"));
        Assert.False(connection.Client.Exists(Destination + "/var/config.php"));

        var key = Path.Combine(package, "app", "id_ed25519");
        File.WriteAllText(key, "key");
        // A private key file inside the package makes the transfer throw IOException.
        Assert.Throws<IOException>(() => DeploymentTransfer.Install(connection.Client, package, Destination + "-key", key, true, false, (_, _) => { }));
        File.Delete(key);
        // A symbolic link to /etc/passwd inside the package must be refused, not followed.
        Run("ln", "-s", "/etc/passwd", Path.Combine(package, "public", "passwd.php"));
        Assert.Throws<IOException>(() => DeploymentTransfer.Install(connection.Client, package, Destination + "-link", "", true, false, (_, _) => { }));
        // Both refused transfers leave no destination folder behind.
        Assert.False(connection.Client.Exists(Destination + "-key") || connection.Client.Exists(Destination + "-link"));
        Directory.Delete(package, true);
    }

    [Fact]
    public void HostingSelectionRefusesForeignFoldersTakenAndNestedNames()
    {
        // A subdomain taken.example.com whose web root is "taken", so that name is already in use.
        Run("plesk", "bin", "subdomain", "--create", "taken", "-domain", "example.com", "-www-root", "taken");
        using var connection = Connect();
        // A valid selection returns the parent site.
        Assert.Equal("example.com", PleskHosting.ValidateSelection(connection, Fingerprint, "example.com", "mailguard.example.com", Destination, true).Name);
        // A destination under another site's folder is refused.
        Assert.Throws<HostingOperationException>(() => PleskHosting.ValidateSelection(connection, Fingerprint, "example.com", "mailguard.example.com", "/var/www/vhosts/example.net/mailguard", true));
        Assert.Throws<HostingOperationException>(() => PleskHosting.ValidateSelection(connection, Fingerprint, "example.com", "taken.example.com", Destination, true));
        // A name two levels below the parent is refused.
        Assert.Throws<HostingOperationException>(() => PleskHosting.ValidateSelection(connection, Fingerprint, "example.com", "a.b.example.com", Destination, true));
    }
}
