/*
 * Runs a setup and uninstall wizard for a server application inside a WebView2 window. The page is
 * served from embedded files under a private HTTPS origin and drives the wizard by posting JSON
 * messages that carry an id and an action. Message checks where each message came from and
 * dispatches on its action. SSH/SFTP work runs on thread-pool tasks, and each reply is a JSON
 * object with the same id, an ok flag, and either results or a localized error. Fields keep state
 * between messages: the chosen key file, the package folder, the token and URL from an upload, and
 * the uninstall plan and its report. An upload must succeed before openInstaller or openBrowser,
 * and uninstallPlan must succeed before uninstallExecute.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace LANVEDOR.MailGuard.Setup;

internal sealed class SetupWindow : Form
{
    /// <summary>
    /// Pages under this origin are served by the WebResourceRequested handler from embedded
    /// resources. It is also the only origin allowed to navigate this view or to send it messages.
    /// </summary>
    private const string ShellOrigin = "https://setup.lanvedor.local";
    private readonly WebView2 browser = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Path of the private key file, with empty meaning none. It is set by initialize (from a saved
    /// profile whose key file still exists) and by chooseKey, and Login refuses key logins while it
    /// is empty.
    /// </summary>
    private string keyFile = "";
    /// <summary>
    /// Server folder of the installation package. It starts as the bundled folder if that passes
    /// IsPackage, changes only through choosePackage, and Upload checks it again.
    /// </summary>
    private string packageFolder = "";
    /// <summary>
    /// Set from the deployment result after an upload. Together with applicationUrl it gates
    /// openInstaller and openBrowser.
    /// </summary>
    private string setupToken = "";
    /// <summary>
    /// Login and destination of the last deployment, read when the web installer finishes so the
    /// report key can be set up for root logins.
    /// </summary>
    private ServerLogin? lastLogin;
    private string lastDestination = "";
    private Uri? applicationUrl;
    /// <summary>
    /// True while an exclusive action runs. Only the handler that set it clears it, tracked by
    /// ownsBusy, so a request rejected for being busy cannot clear the flag for the running one.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Updated from the language field of each message that passes the busy check; T reads it for
    /// every text shown or sent.
    /// </summary>
    private bool english;
    private bool automaticChecks;
    /// <summary>
    /// Fixed at construction. The uninstall actions throw ArgumentException unless it is true.
    /// </summary>
    private readonly bool uninstallMode;
    private string uninstallTarget = "";
    /// <summary>
    /// Id of the last plan returned by uninstallPlan. It is cleared once uninstallExecute
    /// completes, so another execute needs a new plan.
    /// </summary>
    private string uninstallPlanId = "";
    /// <summary>
    /// Indented JSON of the last uninstall report; saveUninstallReport refuses to run while it is
    /// empty.
    /// </summary>
    private string uninstallReportText = "";
    private string inventoryStatus = "";
    private readonly ConnectionProfileStore profiles = new(null);

    /// <summary>
    /// Saves host, port, user, method ("key" or "password", the strings initialize compares
    /// against), key path, fingerprint, destination and URL. With no URL given, it keeps the stored
    /// application URL when host, port and destination all match the saved profile. For example,
    /// syncInventory for the same server and folder keeps the URL saved by the earlier upload.
    /// </summary>
    private void SaveProfile(ServerLogin login, string destination, string url = "")
    {
        try
        {
            if (url == "")
            {
                var existing = profiles.Load();
                // When no profile exists, the first comparison is false, so existing is not
                // dereferenced further.
                if (existing?.Host == login.Host && existing.Port == login.Port && existing.Destination == destination)
                    url = existing.ApplicationUrl;
            }
            // Only this one profile is written; a later save replaces what Load returns.
            profiles.Save(new ConnectionProfile(login.Host, login.Port, login.Username, login.Method == LoginMethod.PrivateKey ? "key" : "password", login.KeyFile, login.Fingerprint, destination, url));
        }
        catch (Exception error)
        {
            // Wrapping any failure lets Message tell the user that the server work finished and
            // only the local profile failed.
            throw new ProfilePersistenceException(error);
        }
    }

    /// <summary>
    /// Returns the English text when the page asked for English, otherwise the German one.
    /// </summary>
    private string T(string de, string en) => english ? en : de;

    /// <summary>
    /// Passing true opens the uninstall page and enables the uninstall actions.
    /// </summary>
    public SetupWindow(bool uninstaller = false)
    {
        uninstallMode = uninstaller;
        Text = uninstallMode ? "LANVEDOR MailGuard Server Uninstaller 0.2.4" : "LANVEDOR MailGuard Setup 0.2.4 · Schlüsselanmeldung";
        Width = 1160;
        Height = 900;
        MinimumSize = new Size(760, 640);
        WindowState = FormWindowState.Maximized;
        BackColor = Color.FromArgb(7, 13, 22);
        // The icon comes from the embedded resource "SetupIcon"; if that resource is absent, the
        // form keeps its default icon.
        using (var icon = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("SetupIcon"))
            if (icon is not null) Icon = new Icon(icon);
        Controls.Add(browser);
        // WebView2 starts in the Shown handler. Any failure there, such as a missing runtime,
        // shows one bilingual message box instead of escaping the async handler.
        Shown += async (_, _) =>
        {
            try { await Initialize(); }
            catch { MessageBox.Show("Die WebView2-Oberfläche konnte nicht gestartet werden. Bitte die Microsoft Edge WebView2 Runtime installieren. / Install the Microsoft Edge WebView2 Runtime.", "LANVEDOR MailGuard Setup", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        };
    }

    private async Task Initialize()
    {
        // The user data folder lies under the current user's local application data, so cookies
        // and cache stay per Windows user.
        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANVEDOR Tools", "MailGuard Setup", "WebView");
        await browser.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, data));
        // Hardening is applied before any filter or navigation, so the first page already runs
        // under it.
        SecureBrowser(browser.CoreWebView2);
        // Limits the request handler to the shell origin; other requests go to the network as
        // usual.
        browser.CoreWebView2.AddWebResourceRequestedFilter(ShellOrigin + "/*", CoreWebView2WebResourceContext.All);
        browser.CoreWebView2.WebResourceRequested += (_, e) =>
        {
            var uri = new Uri(e.Request.Uri);
            // Rechecks the authority, since the filter matches by pattern.
            if (uri.GetLeftPart(UriPartial.Authority) != ShellOrigin) return;
            var name = uri.AbsolutePath.TrimStart('/');
            // An empty path maps to index.html, so the root URL opens the setup page.
            if (name == "") name = "index.html";
            // Only these exact names are served. For example "/sub/app.js" gives the name
            // "sub/app.js", which is not listed and gets 404.
            if (!new[] { "index.html", "app.js", "app.css", "themes.css", "logo.png", "uninstall.html", "uninstall.js" }.Contains(name))
            { e.Response = browser.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", ""); return; }
            // Embedded resources are named "SetupUi." plus the file name; a missing resource gives
            // a null stream and status 404.
            var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("SetupUi." + name);
            // The content type comes from the extension; anything else is sent as HTML.
            var type = name.EndsWith(".png") ? "image/png" : name.EndsWith(".css") ? "text/css" : name.EndsWith(".js") ? "text/javascript" : "text/html";
            // no-store keeps stale UI out of the cache. The policy allows only same-origin
            // scripts, styles and images (plus data: images) and forbids form posts.
            e.Response = browser.CoreWebView2.Environment.CreateWebResourceResponse(
                stream, stream == null ? 404 : 200, "OK",
                $"Content-Type: {type}; charset=utf-8\r\nCache-Control: no-store\r\nContent-Security-Policy: default-src 'none'; style-src 'self'; script-src 'self'; img-src 'self' data:; base-uri 'none'; form-action 'none'");
        };
        // Cancels any navigation that leaves the shell origin, including URIs that do not parse as
        // absolute.
        browser.CoreWebView2.NavigationStarting += (_, e) => { if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) || uri.GetLeftPart(UriPartial.Authority) != ShellOrigin) e.Cancel = true; };
        browser.CoreWebView2.WebMessageReceived += Message;
        var bundled = Path.Combine(AppContext.BaseDirectory, "Server");
        // A Server folder next to the executable is used only if it has all package marker files;
        // otherwise the page must pick one.
        if (IsPackage(bundled)) packageFolder = bundled;
        // Loading the start page triggers the request handler above and, through the page, the
        // first initialize message.
        browser.Source = new Uri(ShellOrigin + (uninstallMode ? "/uninstall.html" : "/"));
    }

    /// <summary>
    /// Used for both the wizard view and the installer view. It turns off autofill, password
    /// saving, dev tools and context menus, denies every permission request and cancels every
    /// download.
    /// </summary>
    private static void SecureBrowser(CoreWebView2 core)
    {
        core.Profile.IsPasswordAutosaveEnabled = false;
        core.Profile.IsGeneralAutofillEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        core.DownloadStarting += (_, e) => e.Cancel = true;
        // Every new-window request is marked handled, so no popup opens. Only user-initiated
        // requests to two fixed product addresses go to the default browser; all others are
        // dropped.
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            if (e.IsUserInitiated && e.Uri is "https://vendor.example/product/mail-guard-server/" or "https://vendor.example/mail-guard-server-feedback/")
                Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
        };
    }

    /// <summary>
    /// Recognizes a package folder by four marker files. It checks only that they exist, not what
    /// they contain.
    /// </summary>
    private static bool IsPackage(string folder) => File.Exists(Path.Combine(folder, "public", "install.php"))
        && File.Exists(Path.Combine(folder, "database", "001_initial.sql"))
        && File.Exists(Path.Combine(folder, "app", "License.php"))
        && File.Exists(Path.Combine(folder, "app", "Updates.php"));

    /// <summary>
    /// Serializes the anonymous object with its property names as written, so replies carry id, ok
    /// and the named results.
    /// </summary>
    private void Send(object payload) => browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(payload));
    /// <summary>
    /// Returns "" for a missing or non-string property. A numeric "port": 22 therefore reads as ""
    /// and Port rejects it, so the page must send strings.
    /// </summary>
    private static string String(JsonElement data, string name) => data.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
    /// <summary>
    /// "22" gives 22; "0", "70000" or "abc" throw ArgumentException, which the user sees as "check
    /// the entered details".
    /// </summary>
    private static int Port(JsonElement data) => int.TryParse(String(data, "port"), out var port) && port is >= 1 and <= 65535 ? port : throw new ArgumentException();
    private static string Host(JsonElement data)
    {
        var host = String(data, "host").Trim();
        // The host is trimmed and must be 1 to 253 characters that Uri.CheckHostName accepts as a
        // DNS name or IP address. For example, "mail example" is Unknown and throws.
        return host is not { Length: >= 1 and <= 253 } || Uri.CheckHostName(host) == UriHostNameType.Unknown ? throw new ArgumentException() : host;
    }
    /// <summary>
    /// Builds a ServerLogin from a message. The username must be 1 to 100 characters with no
    /// control characters, and method must be "key" or "password". A key login needs a key chosen
    /// earlier in this window, because the message never supplies the key path. hostConfirmed must
    /// be the JSON literal true, not the string "true", or HostFingerprintException is raised. The
    /// fingerprint passed on is the one the page confirmed.
    /// </summary>
    private ServerLogin Login(JsonElement data)
    {
        var username = String(data, "username").Trim();
        if (username is not { Length: >= 1 and <= 100 } || username.Any(char.IsControl)) throw new ArgumentException();
        var method = String(data, "method") switch { "key" => LoginMethod.PrivateKey, "password" => LoginMethod.Password, _ => throw new ArgumentException() };
        if (method == LoginMethod.PrivateKey && keyFile == "") throw new KeyFileException();
        if (!data.TryGetProperty("hostConfirmed", out var confirmed) || confirmed.ValueKind != JsonValueKind.True) throw new HostFingerprintException();
        return new ServerLogin(Host(data), Port(data), username, method, keyFile, String(data, "passphrase"), String(data, "password"), String(data, "fingerprint").Trim());
    }

    /// <summary>
    /// As an async void event handler, it catches every exception itself and replies to the page
    /// with an error. Messages from any other origin are dropped without a reply.
    /// </summary>
    private async void Message(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var source) || source.GetLeftPart(UriPartial.Authority) != ShellOrigin) return;
        // Declared outside the try so the catch can echo the id; it stays empty if the JSON does
        // not parse.
        string id = "";
        bool ownsBusy = false;
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var data = doc.RootElement;
            id = String(data, "id");
            // The busy check runs before any dispatch, so even dialog actions are refused while an
            // exclusive action runs.
            if (busy) { Send(new { id, ok = false, error = T("Bitte den laufenden Vorgang abwarten.", "Please wait for the current operation.") }); return; }
            english = String(data, "language") == "en";
            var action = String(data, "action");
            if (action == "initialize")
            {
                ConnectionProfile? profile = null;
                var profileWarning = "";
                try { profile = profiles.Load(); }
                catch { profileWarning = T("Das gespeicherte Verbindungsprofil konnte nicht gelesen werden. Bitte den Zugang erneut auswählen.", "The saved connection profile could not be read. Select the connection again."); }
                // A saved key profile whose file is gone sets keyMissing and leaves keyFile empty,
                // so a key login fails with KeyFileException until a key is chosen again.
                var missingKey = profile?.Method == "key" && !File.Exists(profile.KeyFile);
                keyFile = profile is not null && !missingKey ? profile.KeyFile : "";
                Send(new { id, ok = true, packageFolder, profile, keyMissing = missingKey, profileError = profileWarning });
            }
            else if (action == "chooseKey")
            {
                using var selector = new OpenFileDialog { Title = T("Vorhandenen privaten SSH-Schlüssel auswählen", "Select your existing private SSH key"), Filter = "SSH-Schlüssel (*.ppk;*.pem;id_*)|*.ppk;*.pem;id_*|Alle Dateien (*.*)|*.*", CheckFileExists = true };
                // Cancelling keeps the previous key and still replies ok with it.
                if (selector.ShowDialog(this) == DialogResult.OK) keyFile = selector.FileName;
                Send(new { id, ok = true, keyFile });
            }
            else if (action == "choosePackage")
            {
                using var selector = new FolderBrowserDialog { Description = T("Server-Ordner aus dem entpackten Installationspaket wählen", "Select the Server folder from the extracted package") };
                if (selector.ShowDialog(this) == DialogResult.OK)
                {
                    // A folder that fails IsPackage throws before packageFolder changes;
                    // cancelling replies ok with the old folder.
                    if (!IsPackage(selector.SelectedPath)) throw new ArgumentException();
                    packageFolder = selector.SelectedPath;
                }
                Send(new { id, ok = true, packageFolder });
            }
            else
            {
                // Every remaining action is exclusive. Unknown actions also set busy briefly
                // before throwing, and the finally clears it.
                busy = true; ownsBusy = true;
                if (action == "validateKey")
                {
                    var phrase = String(data, "passphrase"); var key = keyFile;
                    // Loads the key only to prove the passphrase opens it and disposes it at once.
                    // The path and passphrase are copied to locals first so the background task
                    // does not read fields.
                    await Task.Run(() => { using var _ = SftpConnection.LoadKey(key, phrase); });
                    Send(new { id, ok = true });
                }
                else if (action == "fingerprint")
                {
                    var host = Host(data); var port = Port(data);
                    // Reads the fingerprint without logging in, so the page can show it for
                    // confirmation before it sends hostConfirmed.
                    var fingerprint = await Task.Run(() => SftpConnection.ReadHostFingerprint(host, port));
                    Send(new { id, ok = true, fingerprint });
                }
                else if (action == "test")
                {
                    var login = Login(data);
                    // One connection gives the login's working directory and the hosting discovery
                    // result; the connection is closed before the reply.
                    var diagnostic = await Task.Run(() => { using var connection = SftpConnection.Open(login); return (connection.Client.WorkingDirectory, Hosting: PleskHosting.Discover(connection, login.Fingerprint)); });
                    Send(new { id, ok = true, home = diagnostic.WorkingDirectory, hosting = diagnostic.Hosting });
                }
                else if (action == "directories")
                {
                    var directoryLogin = Login(data);
                    var path = String(data, "path");
                    // Lists subdirectories of the requested path over a fresh connection; the
                    // fields of the listing are passed to the page unchanged.
                    var listing = await Task.Run(() => { using var connection = SftpConnection.Open(directoryLogin); return ServerDirectoryBrowser.Read(connection.Client, path); });
                    Send(new { id, ok = true, listing.path, listing.requestedPath, listing.missingTarget, listing.directories });
                }
                else if (action == "uninstallPlan")
                {
                    if (!uninstallMode) throw new ArgumentException();
                    var uninstallLogin = Login(data); var target = String(data, "destination");
                    var result = await Task.Run(() =>
                    {
                        using var connection = SftpConnection.Open(uninstallLogin);
                        // With a blank destination, it looks for installations. Exactly one is
                        // planned directly; none or several come back as a list without a plan, so
                        // the page can ask the user to choose.
                        if (string.IsNullOrWhiteSpace(target))
                        {
                            var installations = PleskHosting.FindInstallations(connection, uninstallLogin.Fingerprint);
                            if (installations.Length != 1) return (Plan: null as JsonObject, Installations: installations);
                            target = installations[0];
                        }
                        return (Plan: PleskHosting.UninstallPlan(connection, uninstallLogin.Fingerprint, target), Installations: Array.Empty<string>());
                    });
                    if (result.Plan is null) Send(new { id, ok = true, installations = result.Installations });
                    else
                    {
                        var plan = result.Plan;
                        // The profile, target and plan id are stored only once a plan exists, so
                        // uninstallExecute can check against them.
                        SaveProfile(uninstallLogin, target);
                        uninstallTarget = target; uninstallPlanId = (string)plan["id"]!;
                        Send(new { id, ok = true, plan });
                    }
                }
                else if (action == "uninstallExecute")
                {
                    // Before any connection, execute requires uninstall mode, a pending plan, the
                    // literal confirmation word and the same destination as the plan.
                    if (!uninstallMode || uninstallPlanId == "" || String(data, "confirmation") != "MAILGUARD" || String(data, "destination") != uninstallTarget) throw new ArgumentException();
                    // Only JSON true counts as a choice; a missing or non-boolean value keeps the
                    // subdomain, and the database choice below is read the same way.
                    var removeSubdomain = data.TryGetProperty("removeSubdomain", out var subdomainChoice) && subdomainChoice.ValueKind == JsonValueKind.True;
                    var removeLogin = Login(data);
                    var report = await Task.Run(() => { using var connection = SftpConnection.Open(removeLogin); return PleskHosting.UninstallExecute(connection, removeLogin.Fingerprint, uninstallTarget, uninstallPlanId, removeSubdomain, data.TryGetProperty("removeDatabase", out var dbChoice) && dbChoice.ValueKind == JsonValueKind.True); });
                    uninstallPlanId = "";
                    // Keeps an indented copy of the report for saveUninstallReport.
                    uninstallReportText = report.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
                    Send(new { id, ok = true, report });
                }
                else if (action == "saveUninstallReport")
                {
                    if (!uninstallMode || uninstallReportText == "") throw new ArgumentException();
                    using var dialog = new SaveFileDialog { Filter = "JSON (*.json)|*.json", FileName = "LANVEDOR-MailGuard-Deinstallation.json" };
                    // Cancelling the dialog writes nothing but still replies ok.
                    if (dialog.ShowDialog(this) == DialogResult.OK) File.WriteAllText(dialog.FileName, uninstallReportText);
                    Send(new { id, ok = true });
                }
                else if (action == "closeUninstaller")
                {
                    if (!uninstallMode) throw new ArgumentException();
                    // Closing is queued with BeginInvoke so it runs after this handler returns;
                    // this action sends no reply.
                    BeginInvoke(new Action(() => Close()));
                }
                else if (action == "syncInventory")
                {
                    var inventoryLogin = Login(data);
                    var inventoryDestination = String(data, "destination");
                    // For root it first runs RepairUpdateAccess, then every login transfers the
                    // inventory. Only root tries to schedule regular collection, and a scheduling
                    // failure becomes false instead of an error.
                    var automaticInventory = await Task.Run(() => { using var connection = SftpConnection.Open(inventoryLogin); if (inventoryLogin.Username == "root") PleskHosting.RepairUpdateAccess(connection, inventoryDestination); PleskHosting.TransferInventory(connection, inventoryLogin.Fingerprint, inventoryDestination); if (inventoryLogin.Username != "root") return false; try { return PleskHosting.ScheduleInventory(connection, inventoryLogin.Fingerprint, inventoryDestination); } catch { return false; } });
                    // The profile is saved after the server work, so a failure here is shown as a
                    // local profile problem even though the inventory was sent.
                    SaveProfile(inventoryLogin, inventoryDestination, String(data, "url"));
                    Send(new { id, ok = true, automaticInventory });
                }
                else if (action == "upload")
                {
                    await Upload(data);
                    // automaticChecks and inventoryStatus are set at the end of Upload and sent
                    // with its reply.
                    Send(new { id, ok = true, automaticChecks, inventoryStatus });
                }
                else if (action == "openInstaller")
                {
                    // Both values come only from a completed deployment, so this action fails
                    // until an upload has succeeded.
                    if (applicationUrl is null || setupToken == "") throw new ArgumentException();
                    await OpenInstaller();
                    Send(new { id, ok = true });
                }
                else if (action == "buyLicense")
                {
                    Process.Start(new ProcessStartInfo("https://vendor.example/product/mail-guard-server/") { UseShellExecute = true });
                    Send(new { id, ok = true });
                }
                else if (action == "feedback")
                {
                    Process.Start(new ProcessStartInfo("https://vendor.example/mail-guard-server-feedback/") { UseShellExecute = true });
                    Send(new { id, ok = true });
                }
                else if (action == "openBrowser")
                {
                    if (applicationUrl is null || setupToken == "") throw new ArgumentException();
                    Process.Start(new ProcessStartInfo(new Uri(applicationUrl, "index.php").ToString()) { UseShellExecute = true });
                    Send(new { id, ok = true });
                }
                else throw new ArgumentException();
            }
        }
        catch (Exception exception)
        {
            // Switch arms are tested top to bottom and the first matching type wins.
            // ArgumentException sits near the end, and the default arm covers everything else,
            // including JSON parse errors.
            var message = exception switch
            {
                Renci.SshNet.Common.SftpPermissionDeniedException => T("Der Server verweigert den Zugriff auf diesen Ordner oder diese Datei. Bitte einen für diesen SSH-Benutzer freigegebenen Webspace wählen. Es wurde nichts gelöscht.", "The server denied access to this directory or file. Choose a webspace accessible to this SSH user. Nothing was deleted."),
                Renci.SshNet.Common.SftpPathNotFoundException => T("Der angeforderte Serverordner oder die Datei wurde nicht gefunden. Bitte den angezeigten Pfad prüfen; die Anmeldung allein legt noch keine Ordner an.", "The requested server directory or file was not found. Check the displayed path; signing in does not create directories."),
                System.Net.Sockets.SocketException => T("Der SSH-/SFTP-Server ist über die angegebene Adresse und den Port nicht erreichbar.", "The SSH/SFTP server cannot be reached at the given address and port."),
                Renci.SshNet.Common.SshOperationTimeoutException => T("Der Server hat nicht rechtzeitig geantwortet. Bitte die Verbindung erneut prüfen.", "The server did not respond in time. Test the connection again."),
                ProfilePersistenceException => T("Der Servervorgang wurde ausgeführt, aber das lokale Verbindungsprofil konnte nicht gespeichert werden. Bitte die Schreibrechte für dein Windows-Benutzerprofil prüfen. Die Serverinstallation nicht erneut anlegen.", "The server operation completed, but the local connection profile could not be saved. Check write access to your Windows user profile. Do not create the server installation again."),
                KeyFileException => T("Der private Schlüssel konnte nicht geöffnet werden. Bitte die richtige PPK-/OpenSSH-Datei auswählen und bei einem geschützten Schlüssel seine Passphrase eingeben. Die Datei wird nicht verändert.", "Unable to open the private key. Choose the correct PPK/OpenSSH file and enter its passphrase if protected. The file is not modified."),
                HostFingerprintException => T("Der Server-Fingerabdruck fehlt oder stimmt nicht überein. Bitte im Schritt Serverprüfung mit deiner bekannten Verbindung vergleichen und bestätigen.", "The server fingerprint is missing or does not match. Compare it with your known connection and confirm it in the server check step."),
                Renci.SshNet.Common.SshAuthenticationException => T("Der Server hat die Anmeldung abgelehnt. Benutzername und ausgewählten Schlüssel prüfen. Der zugehörige öffentliche Schlüssel muss für diesen Benutzer auf dem Server freigeschaltet sein.", "The server rejected the login. Check username and selected key. Its public key must be authorized for this user on the server."),
                DeploymentNotEmptyException => T("Der Zielordner enthält bereits Dateien. Wenn dies deine zuvor fehlgeschlagene MailGuard-Übertragung ist, wähle „Vorhandene Übertragung prüfen und fortsetzen“. Andere Dateien werden nicht überschrieben.", "The target folder already contains files. Choose a new empty folder. Existing files are not overwritten."),
                DeploymentMismatchException => T("Die vorhandene Übertragung stimmt nicht vollständig mit diesem Server-Paket überein oder enthält weitere Dateien. Nichts wurde überschrieben. Bitte den Server-Ordner aus dem aktuellen vollständigen Installationspaket verwenden.", "The existing upload does not fully match this Server package or contains extra files. Nothing was overwritten. Use the original Server folder to resume."),
                HostingOwnerException => T("Der PHP-/Hosting-Benutzer konnte aus dem Zielordner nicht ermittelt werden. Bitte den Ordner im Plesk-Webspace des Hosting-Benutzers wählen. Vorhandene Dateien wurden nicht verändert.", "Unable to identify the PHP hosting account from the target folder. Choose a directory inside the hosting user's Plesk webspace. Existing files were not changed."),
                DeploymentFinishException => T("Die Anwendungsdateien liegen auf dem Server, aber der Abschluss mit den Dateirechten ist fehlgeschlagen. Verwende nach Behebung „Vorhandene Übertragung prüfen und fortsetzen“; die Anwendung wird dabei nicht erneut hochgeladen.", "Application files are on the server but permission finalization failed. Use Verify and resume existing upload after resolving permissions; application files will not be uploaded again."),
                HostingOperationException => uninstallMode ? T("Die Installation konnte nicht geprüft werden. Bitte den tatsächlichen MailGuard-Ordner auswählen (enthält app, bin, public und var) und die Zugriffsrechte prüfen. Es wurde nichts deinstalliert.", "Unable to inspect the installation. Select the actual MailGuard directory (containing app, bin, public and var) and check access permissions. Nothing was uninstalled.") : T("Die Plesk-Einrichtung konnte nicht abgeschlossen werden. Hauptdomain, Berechtigung und vorhandene Subdomains prüfen. Wenn die Dateien bereits übertragen sind, bleiben sie erhalten. Den ausgewählten Webspace prüfen, bevor die Konfiguration erneut gestartet wird.", "Plesk configuration could not be completed. Check parent domain, permission and existing subdomains. Uploaded files are retained. Check the selected webspace before retrying configuration."),
                ArgumentException => T("Bitte die markierten Angaben prüfen. Für das Installationspaket den Server-Unterordner auswählen.", "Please check the entered details. Select the Server subfolder for the installation package."),
                _ => T("Die Verbindung oder Übertragung ist fehlgeschlagen. Serveradresse, Port, SFTP-Berechtigung und Erreichbarkeit prüfen. Bei einer Teilübertragung einen neuen leeren Zielordner wählen.", "Connection or upload failed. Check host, port, SFTP permission and connectivity. After a partial upload, choose a new empty target folder.")
            };
            // The server's own message is appended only when it is not blank and differs from the
            // default text of a new HostingOperationException.
            if (exception is HostingOperationException operation && !string.IsNullOrWhiteSpace(operation.Message) && operation.Message != new HostingOperationException().Message)
                message += " " + T("Meldung von Plesk: ", "Plesk says: ") + operation.Message;
            Send(new { id, ok = false, error = message });
        }
        finally { if (ownsBusy) busy = false; }
    }

    /// <summary>
    /// Validates the request, then uses one SFTP session to deploy the files, configure hosting,
    /// schedule jobs and import the inventory, in that order.
    /// </summary>
    private async Task Upload(JsonElement data)
    {
        var login = Login(data);
        // Trailing slashes are removed, and the path must be absolute, contain no ".." segment or
        // control characters, and not be the root. For example "/srv/mail/" becomes "/srv/mail",
        // while "/" becomes "" and "/a/../b" both throw.
        var destination = String(data, "destination").TrimEnd('/');
        if (!destination.StartsWith('/') || destination.Split('/').Any(p => p == "..") || destination.Any(char.IsControl) || destination.Trim('/') == "") throw new ArgumentException();
        if (!IsPackage(packageFolder)) throw new ArgumentException();
        var source = packageFolder;
        if (!Uri.TryCreate(String(data, "url").TrimEnd('/') + "/", UriKind.Absolute, out var url) || url.Scheme != "https" || url.UserInfo != "" || url.Query != "" || url.Fragment != "") throw new ArgumentException();
        var hostingMode = String(data, "hostingMode");
        var hostingParent = String(data, "hostingParent");
        var hostingName = String(data, "hostingName");
        // Only "existing" and "subdomain" run the hosting steps; any other mode uploads files
        // only, without the confirmation or host checks.
        var configureHosting = hostingMode is "existing" or "subdomain";
        if (configureHosting && (!data.TryGetProperty("hostingConfirmed", out var confirmed) || confirmed.ValueKind != JsonValueKind.True)) throw new ArgumentException();
        // The URL host must equal the chosen hosting name exactly, so the installer opens on the
        // site being configured.
        if (configureHosting && url.Host != hostingName) throw new ArgumentException();
        var resume = data.TryGetProperty("resume", out var resumeChoice) && resumeChoice.ValueKind == JsonValueKind.True;
        var completed = await Task.Run(() =>
        {
            DeploymentResult deployed;
            using (var session = SftpConnection.Open(login))
            {
                // The hosting selection is validated before any file is written, so a bad
                // selection fails with nothing uploaded.
                if (configureHosting) PleskHosting.ValidateSelection(session, login.Fingerprint, hostingParent, hostingName, destination, hostingMode == "subdomain");
                using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("PreviousServerManifest");
                // The embedded previous-server manifest is optional; if the resource is absent,
                // Install gets null.
                var previous = stream is null ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
                // Progress is sent to the page through BeginInvoke on the UI thread. It is capped
                // at 97 because 98 and 99 are reserved for the hosting and schedule stages.
                deployed = DeploymentTransfer.Install(session.Client, source, destination, login.KeyFile, login.Username == "root", resume, (percent, stage) => BeginInvoke(new Action(() => Send(new { type = "progress", percent = Math.Min(percent, 97), stage }))), previous);
                // Saved right after the files are in place, so a later hosting failure still
                // leaves a profile pointing at this destination.
                SaveProfile(login, destination, url.ToString());
                // Publishing the token and URL now, before the hosting steps that may throw, keeps
                // openInstaller and openBrowser usable for files already deployed.
                BeginInvoke(new Action(() => { setupToken = deployed.Token; applicationUrl = url; lastLogin = login; lastDestination = destination; }));
                if (configureHosting)
                {
                    BeginInvoke(new Action(() => Send(new { type = "progress", percent = 98, stage = "hosting" })));
                    PleskHosting.Configure(session, login.Fingerprint, hostingParent, hostingName, destination, hostingMode == "subdomain");
                    PleskHosting.RememberHosting(session, login.Fingerprint, destination, hostingName, hostingMode == "subdomain");
                    // Database preparation runs only for root. It gets the parent domain for a
                    // subdomain and the hosting name otherwise.
                    if (login.Username == "root") PleskHosting.PrepareDatabase(session, login.Fingerprint, hostingMode == "subdomain" ? hostingParent : hostingName, destination);
                }
                BeginInvoke(new Action(() => Send(new { type = "progress", percent = 99, stage = "schedule" })));
                // Short-circuits for non-root logins, which never call ScheduleUpdateCheck and
                // report false.
                var scheduled = login.Username == "root" && PleskHosting.ScheduleUpdateCheck(session, login.Fingerprint, destination);
                if (login.Username == "root") PleskHosting.SetupReportKey(session, login.Fingerprint, destination);
                var inventory = "";
                // Inventory problems never fail the upload; they only change the status text
                // returned to the page.
                try
                {
                    PleskHosting.TransferInventory(session, login.Fingerprint, destination);
                    var collector = false;
                    try { collector = login.Username == "root" && PleskHosting.ScheduleInventory(session, login.Fingerprint, destination); } catch { }
                    inventory = collector ? T("Domains und Postfächer sind übernommen und werden alle 15 Minuten automatisch aktualisiert.", "Domains and mailboxes were imported and will refresh automatically every 15 minutes.") : T("Domains und Postfächer wurden einmalig übernommen. Für regelmäßige Aktualisierung fehlt ein berechtigter Serverdienst.", "Domains and mailboxes were imported once. Automatic refresh requires an authorized server collector.");
                }
                catch { inventory = T("Der Plesk-Mailbestand konnte mit diesem Zugang nicht gelesen werden. Unter Server & DNS die Bestandsabfrage einrichten.", "Unable to read Plesk mail inventory with this login. Configure inventory under Server & DNS."); }
                return (deployed, scheduled, inventory);
            }
        });
        // This runs after the await, back on the UI thread, and repeats the token and URL with the
        // final scheduling and inventory results.
        setupToken = completed.deployed.Token; applicationUrl = url; automaticChecks = completed.scheduled; inventoryStatus = completed.inventory;
    }

    /// <summary>
    /// Sends a HEAD request with a 15-second timeout. It returns false only when the HTTP failure
    /// wraps an AuthenticationException, meaning the TLS handshake failed. Any response status, and
    /// any other error, returns true.
    /// </summary>
    private static async Task<bool> CertificateValid(Uri address)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var request = new HttpRequestMessage(HttpMethod.Head, address);
            using var response = await client.SendAsync(request);
            return true;
        }
        catch (HttpRequestException error) when (error.InnerException is System.Security.Authentication.AuthenticationException) { return false; }
        catch { return true; }
    }

    /// <summary>
    /// Opens the web installer in a second window that reuses the wizard's WebView2 environment. If
    /// needed, it waits for a valid certificate first, and it watches for the finish message.
    /// </summary>
    private async Task OpenInstaller()
    {
        var window = new Form { Text = T("LANVEDOR MailGuard · Webeinrichtung", "LANVEDOR MailGuard · Web installation"), Width = 1100, Height = 850, MinimumSize = new Size(700, 600), WindowState = FormWindowState.Maximized };
        var view = new WebView2 { Dock = DockStyle.Fill };
        window.Icon = Icon;
        window.Controls.Add(view);
        window.Show(this);
        await view.EnsureCoreWebView2Async(browser.CoreWebView2.Environment);
        // The installer view gets the same hardening as the wizard view.
        SecureBrowser(view.CoreWebView2);
        var waiting = true;
        view.CoreWebView2.NavigationStarting += (_, e) =>
        {
            // While the certificate placeholder is shown, data: and about: navigations are let
            // through so NavigateToString can display it.
            if (waiting && (e.Uri.StartsWith("data:", StringComparison.Ordinal) || e.Uri.StartsWith("about:", StringComparison.Ordinal))) return;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Authority != applicationUrl!.Authority || !uri.AbsolutePath.StartsWith(applicationUrl.AbsolutePath, StringComparison.Ordinal)) e.Cancel = true;
        };
        // Sixteen random bytes give a 32-character lowercase hex nonce. It goes into the install
        // URL, and TryFinish checks it against incoming messages.
        var finishNonce = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var finished = false;
        view.CoreWebView2.WebMessageReceived += (_, e) =>
        {
            // Once a message has finished the setup, later messages are ignored.
            if (finished) return;
            try
            {
                finished = SetupCompletion.TryFinish(applicationUrl!, finishNonce, e.Source, e.WebMessageAsJson, target =>
                {
                    // Fields are copied before use. For a root login with a destination, the
                    // report key is set up with up to 60 seconds of waiting and errors ignored,
                    // then the finished address opens in the default browser.
                    var keyLogin = lastLogin; var keyTarget = lastDestination;
                    if (keyLogin is not null && keyLogin.Username == "root" && keyTarget.Length > 0)
                    {
                        try { Task.Run(() => { using var connection = SftpConnection.Open(keyLogin); PleskHosting.SetupReportKey(connection, keyLogin.Fingerprint, keyTarget); }).Wait(TimeSpan.FromSeconds(60)); }
                        catch { }
                    }
                    Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
                }, () => BeginInvoke(new Action(() => { window.Close(); Close(); })));
            }
            catch { MessageBox.Show(window, T("MailGuard ist installiert. Der Standardbrowser konnte nicht geöffnet werden. Du kannst die angezeigte MailGuard-Webadresse im Browser öffnen.", "MailGuard is installed. Unable to open the default browser. Open the displayed MailGuard address in your browser."), "LANVEDOR MailGuard Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };
        // Until the certificate is valid, a placeholder is shown and the check repeats every five
        // seconds. Closing the window stops the wait without navigating.
        if (!await CertificateValid(applicationUrl!))
        {
            // The host is HTML-encoded because it is placed into the placeholder markup.
            var waitingHost = WebUtility.HtmlEncode(applicationUrl!.Host);
            view.NavigateToString("<!doctype html><meta charset=utf-8><body style=\"margin:0;background:#070d16;color:#e6f3ff;font-family:Segoe UI,sans-serif;display:flex;align-items:center;justify-content:center;height:100vh\"><div style=\"max-width:520px;background:#0c1624;border:1px solid #1b2d47;border-left:4px solid #18c8ff;border-radius:12px;padding:24px 28px\"><h2 style=\"margin:0 0 10px;font-size:20px;color:#18c8ff\">" + T("Sicherheitszertifikat wird eingerichtet", "Setting up the security certificate") + "</h2><p style=\"line-height:1.5;margin:0 0 10px\">" + T("Für <b>" + waitingHost + "</b> wird gerade ein kostenloses HTTPS-Zertifikat geholt. Das dauert meist unter einer Minute. Die Einrichtung geht danach von selbst weiter.", "A free HTTPS certificate is being obtained for <b>" + waitingHost + "</b>. This usually takes less than a minute. Setup continues automatically afterwards.") + "</p><p style=\"line-height:1.5;margin:0;color:#8fa7c2;font-size:13px\">" + T("Dauert es länger, zeigt die Domain vielleicht noch nicht auf diesen Server. Dann in Plesk unter SSL/TLS-Zertifikate ein Let's-Encrypt-Zertifikat für die Adresse holen.", "If it takes longer, the domain may not point to this server yet. Then get a Let's Encrypt certificate for the address in Plesk under SSL/TLS certificates.") + "</p></div></body>");
            while (!window.IsDisposed && !await CertificateValid(applicationUrl!)) await Task.Delay(5000);
            if (window.IsDisposed) return;
        }
        // From here on, only application pages may load.
        waiting = false;
        // Opens the installer with the token, the nonce and the language, such as
        // install.php?setup_token=…&setup_finish=<32 hex>&lang=de.
        view.Source = new Uri(applicationUrl!, "install.php?setup_token=" + setupToken + "&setup_finish=" + finishNonce + "&lang=" + (english ? "en" : "de"));
        // The view is disposed when its window closes.
        window.FormClosed += (_, _) => view.Dispose();
    }
}
