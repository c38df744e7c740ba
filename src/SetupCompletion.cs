/*
 * Checks a message posted back from the web installer and, if it is valid, opens the application's
 * index page in a browser and closes setup. The sender must be the https URL of install.php,
 * resolved against the application URI. The JSON body must carry action "installation-complete"
 * and echo the 32-character nonce. Any mismatch or malformed JSON returns false without calling
 * either callback.
 */
using System.Text.Json;

namespace LANVEDOR.MailGuard.Setup;

internal static class SetupCompletion
{
    internal static bool TryFinish(
        Uri application, string nonce, string source, string message,
        Action<Uri> launchBrowser, Action closeSetup)
    {
        var installer = new Uri(application, "install.php");
        // Scheme, authority (host plus any non-default port) and path must equal the installer's
        // exactly, with no user info; query and fragment are not compared.
        if (nonce.Length != 32
            || !Uri.TryCreate(source, UriKind.Absolute, out var origin)
            || origin.Scheme != "https" || origin.Authority != installer.Authority
            || origin.AbsolutePath != installer.AbsolutePath || origin.UserInfo.Length != 0)
            return false;
        try
        {
            using var document = JsonDocument.Parse(message);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("action", out var action)
                || action.ValueKind != JsonValueKind.String
                || action.GetString() != "installation-complete"
                || !root.TryGetProperty("nonce", out var received)
                || received.ValueKind != JsonValueKind.String
                || received.GetString() != nonce) return false;
        }
        catch (JsonException) { return false; }
        // The callbacks run only after every check passes, and the browser opens before setup
        // closes.
        launchBrowser(new Uri(application, "index.php"));
        closeSetup();
        return true;
    }
}
