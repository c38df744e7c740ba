using System.Text.Json;
using System.Text.Json.Nodes;
using static LANVEDOR.MailGuard.Setup.Tests.TestServer;

namespace LANVEDOR.MailGuard.Setup.Tests;

/// <summary>The local jobs, through the running program.</summary>
public class WindowTests
{
    /// <summary>
    /// The setup window loads the root page and the uninstaller uninstall.html with one more
    /// script; every resource must be answered with 200.
    /// </summary>
    [Theory]
    [InlineData(false, "https://setup.lanvedor.local/", "app.css app.js")]
    [InlineData(true, "https://setup.lanvedor.local/uninstall.html", "app.css app.js uninstall.js")]
    public void StartLoadsThePageAndItsScripts(bool uninstall, string page, string resources)
    {
        using var setup = new SetupProcess(uninstall);
        // The first navigation printed must be the page itself, already answered with 200.
        Assert.Equal("navigate " + page + " 200", setup.WaitFor("navigate "));
        foreach (var name in resources.Split(' '))
            Assert.Equal("resource https://setup.lanvedor.local/" + name + " 200", setup.WaitFor("resource https://setup.lanvedor.local/" + name));
    }

    [Fact]
    public void InitializeFindsBundledPackageAndProfile()
    {
        using var setup = new SetupProcess(profile: RootProfile(Get("ROOT_KEY")), package: true);
        var reply = setup.Send("initialize");
        Assert.Equal(setup.Package, reply.GetProperty("packageFolder").GetString());
        Assert.Equal("root", reply.GetProperty("profile").GetProperty("Username").GetString());
        // keyMissing is false because the key file named in the profile exists.
        Assert.False(reply.GetProperty("keyMissing").GetBoolean());
        Assert.Equal("", reply.GetProperty("profileError").GetString());

        // A cut-off profile file: initialize still answers, with a null profile and the error text
        // instead of failing.
        File.WriteAllText(setup.ProfilePath, "{\"Host\":");
        reply = setup.Send("initialize");
        Assert.Equal(JsonValueKind.Null, reply.GetProperty("profile").ValueKind);
        Assert.StartsWith("Das gespeicherte Verbindungsprofil", reply.GetProperty("profileError").GetString());
    }

    [Fact]
    public void ChooseKeyTakesTheFileFromTheDialog()
    {
        using var setup = new SetupProcess();
        // Post does not wait for the answer, since the dialog must be driven before Reply can
        // return.
        var id = setup.Post("chooseKey");
        SetupProcess.Keys("privaten SSH", Get("ROOT_KEY"), "Return");
        Assert.Equal(Get("ROOT_KEY"), setup.Reply(id).GetProperty("keyFile").GetString());
    }

    [Fact]
    public void ChoosePackageTakesAPackageAndRefusesAnyOtherFolder()
    {
        using var setup = new SetupProcess();
        // The folder dialog shows the tree under HOME: its only folder is picked with the arrow keys.
        var folder = WritePackage(Path.Combine(setup.Home, "Server"));
        var id = setup.Post("choosePackage");
        SetupProcess.Keys("Server-Ordner", "Down", "Right", "Right", "Right", "Right", "Return");
        Assert.Equal(folder, setup.Reply(id).GetProperty("packageFolder").GetString());

        // Without app/Updates.php the folder no longer counts as a package and is refused as bad
        // input.
        File.Delete(Path.Combine(folder, "app", "Updates.php"));
        id = setup.Post("choosePackage");
        SetupProcess.Keys("Server-Ordner", "Down", "Right", "Right", "Right", "Right", "Return");
        var reply = setup.Reply(id);
        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.StartsWith(InputError, reply.GetProperty("error").GetString());
    }

    [Fact]
    public void ValidateKeyChecksThePassphrase()
    {
        // The RSA key is passphrase-protected; validateKey only succeeds with the right
        // passphrase.
        using var setup = new SetupProcess(profile: RootProfile(Get("ROOT_RSA_KEY")));
        Assert.True(setup.Send("validateKey", new JsonObject { ["passphrase"] = Get("ROOT_RSA_PASSPHRASE") }).GetProperty("ok").GetBoolean());
        var wrong = setup.Send("validateKey", new JsonObject { ["passphrase"] = "wrong" });
        Assert.StartsWith("Der private Schlüssel konnte nicht geöffnet werden.", wrong.GetProperty("error").GetString());
    }

    [Fact]
    public void FingerprintIsTheServersHostKey()
    {
        using var setup = new SetupProcess();
        var reply = setup.Send("fingerprint", new JsonObject { ["host"] = Get("SSH_HOST"), ["port"] = Get("SSH_PORT") });
        // The reply is the fingerprint of the server's host key, the same value the other tests
        // log in with.
        Assert.Equal(Fingerprint, reply.GetProperty("fingerprint").GetString());
        // Port 0 is refused as input, and language "en" switches the error text to English.
        reply = setup.Send("fingerprint", new JsonObject { ["host"] = Get("SSH_HOST"), ["port"] = "0", ["language"] = "en" });
        Assert.StartsWith("Please check the entered details.", reply.GetProperty("error").GetString());
    }

    [Fact]
    public void SetupWindowRefusesUninstallActions()
    {
        using var setup = new SetupProcess();
        // The setup window rejects the uninstaller's actions as bad input.
        var reply = setup.Send("uninstallPlan", Login());
        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.StartsWith(InputError, reply.GetProperty("error").GetString());
    }
}
