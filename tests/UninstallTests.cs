/*
 * Runs the real program as the uninstaller against an installation that the setup made in the
 * constructor, and checks the plan it reports and what execute removes from the folder, Plesk and
 * cron. The plan is always requested before execute, since execute only runs on the folder that
 * was planned, spelled the same way. Files and Plesk rows are read back on the test server after
 * each job.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using static LANVEDOR.MailGuard.Setup.Tests.TestServer;

namespace LANVEDOR.MailGuard.Setup.Tests;

/// <summary>The uninstall jobs, through the running uninstaller, on an installation the setup made.</summary>
public class UninstallTests
{
    /// <summary>
    /// Runs before every test: a clean server, then a root upload with a new subdomain, so each
    /// test gets a full installation with a domain, a database and cron files.
    /// </summary>
    public UninstallTests()
    {
        Reset();
        // The setup process is closed before the uninstaller starts.
        using (var setup = new SetupProcess(profile: RootProfile(Get("ROOT_KEY")), package: true))
        {
            var upload = Login();
            upload["destination"] = Destination; upload["url"] = "https://mailguard.example.com/"; upload["hostingMode"] = "subdomain";
            upload["hostingParent"] = "example.com"; upload["hostingName"] = "mailguard.example.com"; upload["hostingConfirmed"] = true;
            Assert.True(setup.Send("upload", upload).GetProperty("ok").GetBoolean());
        }
        // As the web installer leaves it.
        Run("bash", "-c", $"echo '<?php return [];' > {Destination}/var/config.php && chown {Get("VHOST_USER")}: {Destination}/var/config.php && chmod 600 {Destination}/var/config.php");
    }

    static SetupProcess Uninstaller() => new(uninstall: true, profile: RootProfile(Get("ROOT_KEY")));

    /// <summary>
    /// A login body with a destination plus any extra fields; each value is cloned because a
    /// JsonNode may have only one parent and still belongs to `more`.
    /// </summary>
    static JsonObject Target(string destination, JsonObject? more = null)
    {
        var login = Login();
        login["destination"] = destination;
        foreach (var pair in more ?? new JsonObject()) login[pair.Key] = pair.Value?.DeepClone();
        return login;
    }

    /// <summary>
    /// All database names, one per line; empty once the database is gone.
    /// </summary>
    static string Database => Plesk("SELECT name FROM data_bases");

    [Fact]
    public void PlanFindsTheInstallationOrOffersSeveral()
    {
        using var uninstaller = Uninstaller();
        // An empty destination makes the uninstaller search; with a single installation it answers
        // with its plan directly.
        var plan = uninstaller.Send("uninstallPlan", Target("")).GetProperty("plan");
        Assert.Equal(Destination, plan.GetProperty("root").GetString());

        Run("cp", "-a", Destination, Get("VHOST_HOME") + "/httpdocs/lanvedor-mailguard");
        var found = uninstaller.Send("uninstallPlan", Target("")).GetProperty("installations").EnumerateArray().Select(i => i.GetString());
        // With two installations it lists them instead of a plan, in the order given here.
        Assert.Equal(new[] { Get("VHOST_HOME") + "/httpdocs/lanvedor-mailguard", Destination }, found);
    }

    [Fact]
    public void PlanOfAFolderNamesWhatGoesAndAddsTheUninstaller()
    {
        using var uninstaller = Uninstaller();
        var plan = uninstaller.Send("uninstallPlan", Target(Destination)).GetProperty("plan");
        Assert.Equal("mailguard.example.com", plan.GetProperty("domain").GetString());
        Assert.Equal("example.com", plan.GetProperty("subdomain_parent").GetString());
        Assert.Equal(Database, plan.GetProperty("database").GetString());
        Assert.Equal("/etc/cron.d/lanvedor-mailguard-" + InstallationId, plan.GetProperty("cron").GetString());
        // Planning a folder uploads the uninstaller's two PHP files into the installation.
        Assert.True(File.Exists(Destination + "/bin/uninstall.php") && File.Exists(Destination + "/app/Uninstall.php"));
    }

    [Fact]
    public void ExecuteRemovesEverythingThenSavesTheReportAndCloses()
    {
        using var uninstaller = Uninstaller();
        uninstaller.Send("uninstallPlan", Target(Destination));
        // The confirmation word is exact; removeSubdomain and removeDatabase choose what goes
        // beyond the folder.
        var report = uninstaller.Send("uninstallExecute", Target(Destination, new JsonObject { ["confirmation"] = "MAILGUARD", ["removeSubdomain"] = true, ["removeDatabase"] = true })).GetProperty("report");
        Assert.True(report.GetProperty("success").GetBoolean(), report.ToString());
        Assert.Empty(report.GetProperty("remaining").EnumerateArray());
        Assert.False(Directory.Exists(Destination));
        // Both queries must be empty, so the concatenation is "" only when the domain and the
        // database are gone.
        Assert.Equal("", Plesk("SELECT name FROM domains WHERE name='mailguard.example.com'") + Database);
        foreach (var file in new[] { "/etc/cron.d/lanvedor-mailguard-" + InstallationId, "/etc/cron.d/lanvedor-mailguard-inventory-" + InstallationId, "/usr/local/lib/lanvedor-mailguard-inventory-" + InstallationId + ".py" })
            Assert.False(File.Exists(file), file);

        var saved = Path.Combine(uninstaller.Home, "report.json");
        // Post returns without waiting for the answer, so the save dialog can be driven before
        // Reply collects the answer.
        var id = uninstaller.Post("saveUninstallReport");
        SetupProcess.Keys("Save", saved, "Return");
        uninstaller.Reply(id);
        Assert.Equal(report.GetProperty("id").GetString(), JsonDocument.Parse(File.ReadAllText(saved)).RootElement.GetProperty("id").GetString());
        // Closing the uninstaller ends the process.
        uninstaller.Post("closeUninstaller");
        Assert.True(uninstaller.HasExited);
    }

    [Fact]
    public void ExecuteKeepsTheDatabaseWhenAsked()
    {
        using var uninstaller = Uninstaller();
        var database = Database;
        // A folder given with a trailing slash is the same installation.
        uninstaller.Send("uninstallPlan", Target(Destination + "/"));
        // With removeDatabase false the database stays, while the folder and the collector script
        // are still removed.
        var report = uninstaller.Send("uninstallExecute", Target(Destination + "/", new JsonObject { ["confirmation"] = "MAILGUARD", ["removeDatabase"] = false })).GetProperty("report");
        Assert.False(Directory.Exists(Destination), report.ToString());
        Assert.Equal(database, Database);
        Assert.False(File.Exists("/usr/local/lib/lanvedor-mailguard-inventory-" + InstallationId + ".py"), report.ToString());
    }

    [Fact]
    public void ExecuteRefusesAWrongWordOrAnotherFolder()
    {
        using var uninstaller = Uninstaller();
        uninstaller.Send("uninstallPlan", Target(Destination));
        // The lowercase word is refused, so the comparison is case-sensitive.
        var wrongWord = uninstaller.Send("uninstallExecute", Target(Destination, new JsonObject { ["confirmation"] = "mailguard", ["removeDatabase"] = true }));
        Assert.StartsWith(InputError, wrongWord.GetProperty("error").GetString());
        // The plan was made for the folder without a trailing slash; execute with the slash is
        // refused, although a slash names the same installation when used for both plan and
        // execute.
        var otherFolder = uninstaller.Send("uninstallExecute", Target(Destination + "/", new JsonObject { ["confirmation"] = "MAILGUARD", ["removeDatabase"] = true }));
        Assert.StartsWith(InputError, otherFolder.GetProperty("error").GetString());
        // After both refusals nothing was removed.
        Assert.True(File.Exists(Destination + "/var/config.php"));
        Assert.NotEqual("", Database);
    }
}
