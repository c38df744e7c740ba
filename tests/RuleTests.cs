/*
 * Checks in process, with no server, the rules the server jobs rely on: the connection profile
 * store, the acceptance of the installer's finish message, host key fingerprint matching and the
 * Plesk document root. Each case feeds one valid value and a few that break exactly one rule, so a
 * change that loosens a rule shows up as a case that no longer throws or no longer returns false.
 */
namespace LANVEDOR.MailGuard.Setup.Tests;

/// <summary>The rules the jobs rest on, in process.</summary>
public class RuleTests
{
    /// <summary>
    /// A valid baseline profile; the tests change one field at a time with `with`, so every refusal
    /// below is caused by that field alone.
    /// </summary>
    static readonly ConnectionProfile Profile = new("server.example.com", 22, "root", "key", "/keys/id_ed25519", "SHA256:abc", "/var/www/vhosts/example.com/mailguard", "https://mail.example.com/");

    [Fact]
    public void ProfileStoreRoundTripsAndRefusesBadProfiles()
    {
        // A fresh folder under the temp path that does not exist yet, so the save must also create
        // it; it is deleted at the end.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "connection.json");
        var store = new ConnectionProfileStore(path);
        store.Save(Profile);
        Assert.Equal(Profile, store.Load());
        // A relative destination and one with a ".." segment are both refused on save, not only on
        // load.
        Assert.Throws<InvalidDataException>(() => store.Save(Profile with { Destination = "var/www" }));
        Assert.Throws<InvalidDataException>(() => store.Save(Profile with { Destination = "/var/www/../etc" }));
        // 32 × 1024 + 1 = 32769 bytes, one past 32 KiB; the store is expected to refuse it with
        // InvalidDataException rather than let another exception through.
        File.WriteAllText(path, new string(' ', 32 * 1024 + 1));
        Assert.Throws<InvalidDataException>(() => store.Load());
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    const string Nonce = "0123456789abcdef0123456789abcdef";
    const string Finish = "{\"action\":\"installation-complete\",\"nonce\":\"" + Nonce + "\"}";

    /// <summary>
    /// Only the first case passes: https, the install.php page under the app address (a query such
    /// as ?lang=de is allowed), the matching nonce and complete JSON; plain http, another page, a
    /// foreign nonce or cut-off JSON are all refused.
    /// </summary>
    [Theory]
    [InlineData("https://mail.example.com/app/install.php?lang=de", Finish, true)]
    [InlineData("http://mail.example.com/app/install.php", Finish, false)]
    [InlineData("https://mail.example.com/app/index.php", Finish, false)]
    [InlineData("https://mail.example.com/app/install.php", "{\"action\":\"installation-complete\",\"nonce\":\"ffffffffffffffffffffffffffffffff\"}", false)]
    [InlineData("https://mail.example.com/app/install.php", "{\"action\":", false)]
    public void CompletionAcceptsOnlyTheInstallersFinish(string source, string message, bool accepted)
    {
        Uri? opened = null; var closed = false;
        // On success TryFinish calls the open callback with index.php beside the app address and
        // then the close callback; on refusal it calls neither, which the next two asserts check.
        Assert.Equal(accepted, SetupCompletion.TryFinish(new Uri("https://mail.example.com/app/"), Nonce, source, message, uri => opened = uri, () => closed = true));
        Assert.Equal(accepted ? "https://mail.example.com/app/index.php" : null, opened?.AbsoluteUri);
        Assert.Equal(accepted, closed);
    }

    [Fact]
    public void FingerprintMatchesOnlyItsOwnKey()
    {
        byte[] key = { 1, 2, 3 }, other = { 1, 2, 4 };
        var fingerprint = SftpConnection.Fingerprint(key);
        Assert.True(SftpConnection.MatchesFingerprint(key, fingerprint));
        Assert.False(SftpConnection.MatchesFingerprint(other, fingerprint));
        // The fingerprint reads "SHA256:" followed by base64; a different algorithm prefix or text
        // that is not base64 gives false instead of throwing.
        Assert.False(SftpConnection.MatchesFingerprint(key, fingerprint.Replace("SHA256:", "MD5:")));
        Assert.False(SftpConnection.MatchesFingerprint(key, "SHA256:not*base64"));
    }

    [Fact]
    public void DocumentRootIsThePublicFolderRelativeToTheHome()
    {
        // The trailing slash on the home folder is ignored, and the result is the destination
        // relative to the home with "/public" appended.
        Assert.Equal("mailguard/public", PleskHosting.RelativeDocumentRoot("/var/www/vhosts/example.com/", "/var/www/vhosts/example.com/mailguard"));
        // "example.community" begins with the text "example.com", so the check must compare whole
        // path segments, not a string prefix.
        Assert.Throws<HostingOperationException>(() => PleskHosting.RelativeDocumentRoot("/var/www/vhosts/example.com", "/var/www/vhosts/example.community/mailguard"));
        // A ".." segment that leaves the home is refused, even though the text starts with the
        // home.
        Assert.Throws<HostingOperationException>(() => PleskHosting.RelativeDocumentRoot("/var/www/vhosts/example.com", "/var/www/vhosts/example.com/../other"));
    }
}
