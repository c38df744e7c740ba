/*
 * Reads and writes one connection profile as JSON, by default under the user's local application
 * data folder. Load returns null when no file exists, refuses files over 32 KiB and validates
 * after deserializing, while Save validates before it writes through a temporary file.
 */
using System.Text.Json;

namespace LANVEDOR.MailGuard.Setup;

internal sealed record ConnectionProfile(string Host, int Port, string Username, string Method, string KeyFile, string Fingerprint, string Destination, string ApplicationUrl);
internal sealed class ConnectionProfileStore
{ readonly string path; internal ConnectionProfileStore(string? path = null) => this.path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANVEDOR Tools", "MailGuard Server", "connection.json");
  internal ConnectionProfile? Load() { if (!File.Exists(path)) return null; var file = new FileInfo(path); if (file.Length>32*1024) throw new InvalidDataException("Invalid connection profile."); var value=JsonSerializer.Deserialize<ConnectionProfile>(File.ReadAllText(path)); if(value is null) throw new InvalidDataException("Invalid connection profile."); Validate(value); return value; }
  /// <summary>
  /// Writing a uniquely named temporary file, flushed to disk, and then moving it over the target
  /// keeps a crash from leaving a half-written profile; the finally block removes the temporary
  /// file if the move fails.
  /// </summary>
  internal void Save(ConnectionProfile profile) { Validate(profile); var directory=Path.GetDirectoryName(Path.GetFullPath(path))!; Directory.CreateDirectory(directory); var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp"; try { using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { JsonSerializer.Serialize(stream,profile); stream.Flush(true); } File.Move(temporary,path,true); } finally { if(File.Exists(temporary)) File.Delete(temporary); } }
  /// <summary>
  /// A profile passes only if the host parses as a hostname or IP, the port is 1–65535, the method
  /// is "key" or "password", and the destination is an absolute path other than "/" with no "." or
  /// ".." segment, so "/srv/../etc" fails; no checked string may be null or contain control
  /// characters.
  /// </summary>
  static void Validate(ConnectionProfile p)
  { bool malformed=string.IsNullOrWhiteSpace(p.Host)||Uri.CheckHostName(p.Host)==UriHostNameType.Unknown||p.Port<1||p.Port>65535||string.IsNullOrWhiteSpace(p.Username)||p.Method is not "key" and not "password"||string.IsNullOrWhiteSpace(p.Fingerprint)||p.Destination is null||!p.Destination.StartsWith('/')||p.Destination.Trim('/')==""||p.Destination.Split('/').Any(part=>part=="."||part=="..")||new[]{p.Host,p.Username,p.KeyFile,p.Fingerprint,p.Destination,p.ApplicationUrl}.Any(v=>v is null||v.Any(char.IsControl));
   if(malformed) throw new InvalidDataException("Invalid connection profile.");
  }
}
internal sealed class ProfilePersistenceException:Exception { public ProfilePersistenceException(Exception inner):base("Unable to save local connection profile.",inner){} }
