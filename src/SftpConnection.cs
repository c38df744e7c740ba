/*
 * Opens SFTP sessions using a private key or a password. A server is accepted only when the
 * SHA-256 of its host key matches the fingerprint in the login. A server's fingerprint can also be
 * read without logging in, in the same format the match expects. Key loading failures surface as
 * KeyFileException and host key mismatches as HostFingerprintException. A connection owns its
 * client and any loaded key and disposes both.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Security;

namespace LANVEDOR.MailGuard.Setup;

internal enum LoginMethod
{
    PrivateKey = 0,
    Password = 1,
}

internal sealed record ServerLogin(
    string Host,
    int Port,
    string Username,
    LoginMethod Method,
    string KeyFile,
    string Passphrase,
    string Password,
    string Fingerprint
);

internal sealed class KeyFileException : Exception
{
    public KeyFileException() : base()
    {
    }
}

internal sealed class HostFingerprintException : Exception
{
    public HostFingerprintException() : base()
    {
    }
}

internal sealed class SftpConnection : IDisposable
{
    /// <summary>
    /// Kept so Dispose can release the loaded key along with the client.
    /// </summary>
    private readonly PrivateKeyFile? key;

    public SftpClient Client { get; }

    private SftpConnection(SftpClient client, PrivateKeyFile? key)
    {
        Client = client;
        this.key = key;
    }

    private sealed class PreferredKeySource : IPrivateKeySource
    {
        public PreferredKeySource(PrivateKeyFile key)
        {
            // OrderBy is stable: rsa-sha2-512 comes first, then rsa-sha2-256, then all others in
            // their original order, then ssh-rsa last.
            HostKeyAlgorithms = key.HostKeyAlgorithms
                .OrderBy(a => a.Name == "rsa-sha2-512" ? 0
                    : a.Name == "rsa-sha2-256" ? 1 : a.Name == "ssh-rsa" ? 3 : 2)
                .ToArray();
        }

        public IReadOnlyCollection<HostAlgorithm> HostKeyAlgorithms { get; }
    }

    internal static PrivateKeyFile LoadKey(string file, string passphrase)
    {
        try
        {
            // Missing files or files over 1 MiB are rejected before parsing. An empty passphrase
            // selects the unencrypted constructor.
            if (!File.Exists(file) || new FileInfo(file).Length > 1024 * 1024)
                throw new KeyFileException();
            return string.IsNullOrEmpty(passphrase)
                ? new PrivateKeyFile(file) : new PrivateKeyFile(file, passphrase);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Every failure except out-of-memory becomes a KeyFileException with no details.
            throw new KeyFileException();
        }
    }

    /// <summary>
    /// A 32-byte hash encodes to 44 base64 characters ending in one "="; trimming leaves 43.
    /// </summary>
    internal static string Fingerprint(byte[] hostKey)
        => "SHA256:" + Convert.ToBase64String(SHA256.HashData(hostKey)).TrimEnd('=');

    internal static bool MatchesFingerprint(byte[] hostKey, string expected)
    {
        if (!expected.StartsWith("SHA256:", StringComparison.Ordinal)) return false;
        try
        {
            // Exactly one "=" is re-added, so the expected value is accepted with or without
            // padding. A decoded length other than 32 bytes compares unequal, and bad base64
            // returns false.
            return CryptographicOperations.FixedTimeEquals(
                SHA256.HashData(hostKey),
                Convert.FromBase64String(expected[7..].TrimEnd('=') + "="));
        }
        catch (FormatException) { return false; }
    }

    public static SftpConnection Open(ServerLogin login)
    {
        PrivateKeyFile? privateKey = null;
        SftpClient? client = null;
        var wrongHost = false;
        try
        {
            // privateKey is assigned inside the expression so the catch can dispose it if a later
            // step fails.
            AuthenticationMethod authentication =
                login.Method == LoginMethod.PrivateKey
                ? new PrivateKeyAuthenticationMethod(
                    login.Username, new PreferredKeySource(privateKey = LoadKey(
                        login.KeyFile, login.Passphrase)))
                : new PasswordAuthenticationMethod(login.Username, login.Password);
            // Connecting times out after 15 seconds and each SFTP operation after 30.
            client = new SftpClient(new ConnectionInfo(login.Host, login.Port,
                login.Username, authentication)
            { Timeout = TimeSpan.FromSeconds(15) })
            { OperationTimeout = TimeSpan.FromSeconds(30) };
            // Records the rejection so the catch can replace the resulting connect failure with
            // HostFingerprintException.
            client.HostKeyReceived += (_, e) =>
            {
                e.CanTrust = MatchesFingerprint(e.HostKey, login.Fingerprint);
                wrongHost = !e.CanTrust;
            };
            client.Connect();
            return new SftpConnection(client, privateKey);
        }
        catch
        {
            client?.Dispose();
            privateKey?.Dispose();
            // Only a rejected host key is translated; every other failure is rethrown unchanged.
            if (wrongHost) throw new HostFingerprintException();
            throw;
        }
    }

    /// <summary>
    /// Uses the none method and always refuses the host key, so the handshake stops once the key is
    /// seen. The SshException this causes is swallowed only after a fingerprint was captured;
    /// otherwise IOException is thrown.
    /// </summary>
    public static string ReadHostFingerprint(string host, int port)
    {
        string? fingerprint = null;
        using var client = new SftpClient(
            new ConnectionInfo(host, port, "host-key-check",
                new NoneAuthenticationMethod("host-key-check"))
            { Timeout = TimeSpan.FromSeconds(15) });
        client.HostKeyReceived += (_, e) =>
        {
            fingerprint = Fingerprint(e.HostKey);
            e.CanTrust = false;
        };
        try
        {
            client.Connect();
        }
        catch (SshException) when (fingerprint is not null)
        {
        }
        return fingerprint ?? throw new IOException("Host key unavailable");
    }

    public void Dispose()
    {
        Client.Dispose();
        key?.Dispose();
    }
}
