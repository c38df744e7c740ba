using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

// The dialogs share one display and the tests share the test servers.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LANVEDOR.MailGuard.Setup.Tests;

/// <summary>The test servers' values, from environment.env, which environment.sh reads too.</summary>
internal static class TestServer
{
    static readonly Dictionary<string, string> Values = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "environment.env"))
        .Where(line => line.Contains('=')).ToDictionary(line => line[..line.IndexOf('=')], line => line[(line.IndexOf('=') + 1)..]);
    internal static string Get(string name) => Values[name];
    internal const string InputError = "Bitte die markierten Angaben prüfen.";

    /// <summary>Runs a command on this machine and returns its output; a failure fails the test.</summary>
    internal static string Run(string file, params string[] arguments)
    {
        var start = new ProcessStartInfo(file, string.Join(" ", arguments.Select(a => "\"" + a + "\"")))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.EnvironmentVariables["DISPLAY"] = Get("DISPLAY");
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, file + ": " + error);
        return output.Result;
    }

    /// <summary>The program as built in src/, beside its own configuration file.</summary>
    internal static readonly string SetupExe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "src", "bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48", "Setup.exe"));

    /// <summary>Clears earlier installations and seeds the Plesk stand-in anew.</summary>
    internal static void Reset() => Run("bash", Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "environment.sh"));

    /// <summary>Mode and owner of a file on the test server, as "700 webexample".</summary>
    internal static string Mode(string path) => Run("stat", "-c", "%a %U", path).Trim();

    internal static string Plesk(string sql) => Run("plesk", "db", "-N", "-B", "-e", sql).Trim();

    internal static string Fingerprint => Run("ssh-keygen", "-lf", Get("HOST_KEY") + ".pub").Split(' ')[1];

    /// <summary>Where the tests install, and the id the setup derives from it for its server files.</summary>
    internal static readonly string Destination = Get("VHOST_HOME") + "/mailguard";
    internal static readonly string InstallationId = Run("bash", "-c", "printf %s " + Destination + " | sha256sum")[..12];

    internal static ConnectionProfile RootProfile(string keyFile)
        => new(Get("SSH_HOST"), int.Parse(Get("SSH_PORT")), "root", "key", keyFile, Fingerprint, Destination, "");

    /// <summary>The login fields the page sends with every server action.</summary>
    internal static JsonObject Login(string username = "root", string password = "") => new()
    {
        ["host"] = Get("SSH_HOST"), ["port"] = Get("SSH_PORT"), ["username"] = username,
        ["method"] = username == "root" ? "key" : "password", ["passphrase"] = "", ["password"] = password,
        ["fingerprint"] = Fingerprint, ["hostConfirmed"] = true,
    };

    /// <summary>A small server package: the four marker files, the product marker and var/.htaccess.</summary>
    internal static string WritePackage(string folder)
    {
        foreach (var (file, text) in new[] { ("public/install.php", "<?php echo 'install';"), ("database/001_initial.sql", "CREATE TABLE t (id INT);"),
            ("app/License.php", "<?php const PRODUCT = 'lanvedor-mailguard-server';"), ("app/Updates.php", "<?php"), ("bin/check-updates.php", "<?php"), ("var/.htaccess", "Require all denied") })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file))!);
            File.WriteAllText(Path.Combine(folder, file), text);
        }
        return folder;
    }
}

/// <summary>
/// The built setup program under Mono with the WebView2 stand-in: page messages go to its standard
/// input, and its navigate, resource and message lines are collected.
/// </summary>
internal sealed class SetupProcess : IDisposable
{
    readonly Process process;
    readonly List<string> lines = new();
    int next;

    internal string Home { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mailguard-home-" + Guid.NewGuid().ToString("N"))).FullName;
    internal string ProfilePath => Path.Combine(Home, ".local", "share", "LANVEDOR Tools", "MailGuard Server", "connection.json");
    internal bool HasExited => process.WaitForExit(10_000);

    readonly string? bundled;

    /// <summary>With package, a server package lies beside the exe as its bundled Server folder.</summary>
    internal SetupProcess(bool uninstall = false, ConnectionProfile? profile = null, bool package = false)
    {
        if (package) bundled = TestServer.WritePackage(Path.Combine(Path.GetDirectoryName(TestServer.SetupExe)!, "Server"));
        if (profile is not null) new ConnectionProfileStore(ProfilePath).Save(profile);
        var start = new ProcessStartInfo("mono", "\"" + TestServer.SetupExe + "\"" + (uninstall ? " --uninstall" : ""))
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.EnvironmentVariables["HOME"] = Home;
        start.EnvironmentVariables["DISPLAY"] = TestServer.Get("DISPLAY");
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) lock (lines) { lines.Add(e.Data); Monitor.PulseAll(lines); } };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (lines) lines.Add("stderr " + e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        WaitFor("navigate ");
        if (profile is not null) Send("initialize");
    }

    internal string? Package => bundled;
    internal string[] Lines { get { lock (lines) return lines.ToArray(); } }

    internal string WaitFor(string prefix, int seconds = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        lock (lines)
            while (true)
            {
                var found = lines.FirstOrDefault(line => line.StartsWith(prefix, StringComparison.Ordinal));
                if (found is not null) return found;
                var left = until - DateTime.UtcNow;
                Assert.True(left > TimeSpan.Zero && !process.HasExited, "no line " + prefix + " in:\n" + string.Join("\n", lines));
                Monitor.Wait(lines, left);
            }
    }

    /// <summary>Posts a message as the page does and returns its id.</summary>
    internal string Post(string action, JsonObject? fields = null)
    {
        var message = fields is null ? new JsonObject() : (JsonObject)JsonNode.Parse(fields.ToJsonString())!;
        var id = (++next).ToString();
        message["id"] = id;
        message["action"] = action;
        process.StandardInput.WriteLine(message.ToJsonString());
        process.StandardInput.Flush();
        return id;
    }

    internal JsonElement Reply(string id, int seconds = 120)
        => JsonDocument.Parse(WaitFor("message {\"id\":\"" + id + "\",", seconds)["message ".Length..]).RootElement;

    internal JsonElement Send(string action, JsonObject? fields = null, int seconds = 120) => Reply(Post(action, fields), seconds);

    /// <summary>Answers the open file or folder dialog with keys, as a user would.</summary>
    internal static void Keys(string title, params string[] keys)
    {
        TestServer.Run("timeout", "30", "xdotool", "search", "--sync", "--name", title);
        Thread.Sleep(1000);
        foreach (var key in keys)
        {
            if (key.StartsWith("/")) TestServer.Run("xdotool", "type", "--delay", "20", key);
            else TestServer.Run("xdotool", "key", key);
            Thread.Sleep(700);
        }
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        process.WaitForExit(10_000);
        Directory.Delete(Home, true);
        if (bundled is not null) Directory.Delete(bundled, true);
    }
}
