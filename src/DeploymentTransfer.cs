/*
 * Uploads a local installation package to a remote directory over SFTP, either as a fresh install
 * or by resuming an interrupted one, then forces ownership and permissions. Install scans the
 * package and hashes each file with SHA-256, then calls CreateMissingParents to build the path
 * above the destination. A fresh run uploads everything plus a newly generated setup token. A
 * resume checks the remote tree against the package and re-uploads only files marked as changed. A
 * final pass sets modes and owners and reads back that var and its token are private.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Renci.SshNet;

namespace LANVEDOR.MailGuard.Setup;

/// <summary>
/// Transfer, resume verification, and private-mode normalization for package-only deployment.
/// </summary>
internal static class DeploymentTransfer
{
	/// <summary>
	/// Modes are given to SSH.NET as numbers whose decimal digits are read as octal permission
	/// digits, so 600 means owner read/write only and 700 adds owner execute.
	/// </summary>
	internal const short PrivateFileMode = 600;
	internal const short PrivateDirectoryMode = 700;

	/// <summary>
	/// Local path, package-relative path with forward slashes, byte size and SHA-256 digest of the
	/// contents.
	/// </summary>
	private sealed record FileEntry(string Local, string Relative, long Size, byte[] Digest);

	internal static void CreateMissingParents(
		SftpClient client,
		string destination,
		bool inheritHostingOwner)
	{
		// Ancestors are pushed deepest first and popped shallowest first, so each directory is
		// created after its parent; for /srv/a/b/site with only /srv present, /srv/a/b then /srv/a
		// are pushed and /srv/a is created first.
		var missing = new Stack<string>();
		var parent = destination[..destination.LastIndexOf('/')];

		while (parent.Length > 0 && !client.Exists(parent))
		{
			missing.Push(parent);
			var separator = parent.LastIndexOf('/');
			if (separator <= 0)
			{
				break;
			}
			parent = parent[..separator];
		}

		if (missing.Count == 0)
		{
			return;
		}

		(int UserId, int GroupId)? owner = null;
		// Walks upward from where the missing-ancestor loop stopped to the first directory whose
		// owner uid is not 0, and takes that uid and gid.
		if (inheritHostingOwner)
		{
			var ownerPath = parent;
			while (ownerPath.Length > 0)
			{
				var attributes = client.GetAttributes(ownerPath);
				if (attributes.UserId != 0)
				{
					owner = (attributes.UserId, attributes.GroupId);
					break;
				}

				var separator = ownerPath.LastIndexOf('/');
				if (separator <= 0)
				{
					break;
				}
				ownerPath = ownerPath[..separator];
			}

			if (owner is null)
			{
				throw new HostingOwnerException();
			}
		}

		while (missing.Count > 0)
		{
			var directory = missing.Pop();
			client.CreateDirectory(directory);
			var attributes = client.GetAttributes(directory);
			if (owner is not null)
			{
				(attributes.UserId, attributes.GroupId) = owner.Value;
			}
			// Each new directory gets 755 and, when inheriting, the owner found above.
			attributes.SetPermissions(755);
			client.SetAttributes(directory, attributes);
		}
	}

	public static DeploymentResult Install(
		SftpClient client,
		string source,
		string destination,
		string privateKey,
		bool inheritHostingOwner,
		bool resume,
		Action<int, string> progress,
		IReadOnlyDictionary<string, string>? previous = null)
	{
		var files = new List<FileEntry>();
		var directories = new List<string>();
		string? token = null;
		// Recursive walk that rejects reparse points (symbolic links), records every directory,
		// and hashes each kept file while filling files and directories.
		void Scan(string path)
		{
			if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
			{
				throw new IOException("Installation package contains a symbolic link");
			}
			foreach (var entry in Directory.EnumerateFileSystemEntries(path))
			{
				if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0)
				{
					throw new IOException("Installation package contains a symbolic link");
				}
				var relative = Path.GetRelativePath(source, entry).Replace('\\', '/');
				if (Directory.Exists(entry))
				{
					directories.Add(relative);
					Scan(entry);
				}
				else
				{
					// Files under var/ are not deployed except var/.htaccess, while the var
					// directory itself is still recorded and created remotely.
					if (relative.StartsWith("var/") && relative != "var/.htaccess")
					{
						continue;
					}
					// Aborts if the private key file sits inside the package; an empty privateKey
					// skips this check.
					if (privateKey != ""
						&& Path.GetFullPath(entry).Equals(
							Path.GetFullPath(privateKey),
							StringComparison.OrdinalIgnoreCase))
					{
						throw new IOException("Private key is inside installation package");
					}
					using var stream = File.OpenRead(entry);
					files.Add(new FileEntry(entry, relative, stream.Length, SHA256.HashData(stream)));
				}
			}
		}
		Scan(source);
		CreateMissingParents(client, destination, inheritHostingOwner);
		var remoteExisted = client.Exists(destination);
		var hasRemoteContent = remoteExisted && client.ListDirectory(destination)
			.Any(f => f.Name != "." && f.Name != "..");
		// A fresh install needs an absent or empty destination; a resume needs existing content,
		// or the target counts as a different deployment.
		if (hasRemoteContent && !resume)
		{
			throw new DeploymentNotEmptyException();
		}
		if (resume && !hasRemoteContent)
		{
			throw new DeploymentMismatchException();
		}

		var changed = files.ToDictionary(f => f.Relative, _ => false, StringComparer.Ordinal);
		// The suffix holds the first 16 hex characters of the token, so leftovers from an
		// interrupted resume are recognised as belonging to this deployment.
		string TemporaryName(FileEntry file) =>
			file.Relative + ".mgsetup-" + token![..16] + ".tmp";
		if (resume)
		{
			progress(5, "verify");
			var tokenPath = destination + "/var/setup-token";
			// The token must be exactly 64 bytes of lowercase hex, the form a fresh install
			// writes.
			if (!client.Exists(tokenPath)
				|| client.GetAttributes(tokenPath).Size != 64)
			{
				throw new DeploymentMismatchException();
			}
			token = client.ReadAllText(tokenPath);
			if (!Regex.IsMatch(token, "\\A[a-f0-9]{64}\\z"))
			{
				throw new DeploymentMismatchException();
			}
			var expectedFiles = files.Select(f => f.Relative)
				.Append("var/setup-token")
				.ToHashSet(StringComparer.Ordinal);
			var expectedDirectories = directories.ToHashSet(StringComparer.Ordinal);
			var temporaryNames = files.Select(TemporaryName).ToHashSet(StringComparer.Ordinal);

			// Fails on any remote symbolic link, any directory not in the package, and any file
			// that is neither a package file, the token nor one of this run's temporary names.
			void RejectUnknown(string remote, string relative)
			{
				foreach (var item in client.ListDirectory(remote)
					.Where(f => f.Name != "." && f.Name != ".."))
				{
					var itemRelative = relative == "" ? item.Name : relative + "/" + item.Name;
					if (item.IsSymbolicLink)
					{
						throw new DeploymentMismatchException();
					}
					if (item.IsDirectory)
					{
						if (!expectedDirectories.Contains(itemRelative))
						{
							throw new DeploymentMismatchException();
						}
						RejectUnknown(item.FullName, itemRelative);
					}
					else if (!expectedFiles.Contains(itemRelative)
						&& !temporaryNames.Contains(itemRelative))
					{
						throw new DeploymentMismatchException();
					}
				}
			}
			RejectUnknown(destination, "");
			for (var i = 0; i < files.Count; i++)
			{
				var file = files[i];
				var remoteFile = destination + "/" + file.Relative;
				if (!client.Exists(remoteFile))
				{
					// A missing remote file is accepted only when a previous manifest exists and
					// does not list it, meaning the file is new to this package; it is then marked
					// for upload.
					if (previous is null || previous.ContainsKey(file.Relative))
					{
						throw new DeploymentMismatchException();
					}
					changed[file.Relative] = true;
				}
				else
				{
					using var remoteReader = client.OpenRead(remoteFile);
					var remoteDigest = SHA256.HashData(remoteReader);
					// A differing digest is still accepted when the remote hash equals the
					// previous manifest's, meaning an older copy left untouched; the file is then
					// marked changed so it gets replaced.
					if (!CryptographicOperations.FixedTimeEquals(remoteDigest, file.Digest))
					{
						var remoteHex = Convert.ToHexString(remoteDigest);
						if (previous == null || !previous.TryGetValue(file.Relative, out var previousHex)
							|| !remoteHex.Equals(previousHex, StringComparison.OrdinalIgnoreCase))
						{
							// Text files get a second comparison after strict UTF-8 decoding and
							// CRLF-to-LF conversion, capped at 10,000,000 bytes. Invalid UTF-8
							// raises DecoderFallbackException and counts as a mismatch. Any other
							// differing file fails.
							if (new[] { ".php", ".css", ".js", ".html", ".sql", ".json", ".txt", ".md", ".svg", ".ini" }
								.Contains(Path.GetExtension(file.Relative))
								|| Path.GetFileName(file.Relative) == ".htaccess")
							{
								try
								{
									if (client.GetAttributes(remoteFile).Size > 10_000_000)
									{
										throw new DeploymentMismatchException();
									}
									var utf8 = new UTF8Encoding(false, true);
									var remoteText = utf8.GetString(client.ReadAllBytes(remoteFile))
										.Replace("\r\n", "\n");
									var remoteLineHex = Convert.ToHexString(SHA256.HashData(utf8.GetBytes(remoteText)));
									var localText = File.ReadAllText(file.Local, utf8).Replace("\r\n", "\n");
									var localHex = Convert.ToHexString(SHA256.HashData(utf8.GetBytes(localText)));
									// The remote file passes if its normalized hash equals the
									// local one or the previous manifest entry.
									if (remoteLineHex != localHex
										&& (previous == null
											|| !previous.TryGetValue(file.Relative, out var previousLineHex)
											|| !remoteLineHex.Equals(previousLineHex, StringComparison.OrdinalIgnoreCase)))
									{
										throw new DeploymentMismatchException();
									}
								}
								catch (DecoderFallbackException)
								{
									throw new DeploymentMismatchException();
								}
							}
							else
							{
								throw new DeploymentMismatchException();
							}
						}
						changed[file.Relative] = true;
					}
				}
				// Verification progress runs from 5 to 80 with integer division; for example, 3 of
				// 4 files gives 5 + 225 / 4 = 61.
				progress(5 + (i + 1) * 75 / files.Count, "verify");
			}
		}
		else
		{
			// 32 random bytes as 64 lowercase hex characters, the exact form the resume check
			// accepts.
			token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
		}

		(int UserId, int GroupId)? owner = null;
		if (inheritHostingOwner)
		{
			// Owner lookup as in CreateMissingParents, starting from the destination's parent.
			var ownerPath = destination[..destination.LastIndexOf('/')];
			while (ownerPath.Length > 0)
			{
				var attributes = client.GetAttributes(ownerPath);
				if (attributes.UserId != 0)
				{
					owner = (attributes.UserId, attributes.GroupId);
					break;
				}

				var separator = ownerPath.LastIndexOf('/');
				if (separator <= 0)
				{
					break;
				}
				ownerPath = ownerPath[..separator];
			}

			if (owner is null)
			{
				throw new HostingOwnerException();
			}
		}

		if (!resume)
		{
			if (!remoteExisted)
			{
				client.CreateDirectory(destination);
			}
			// A parent path is a strict prefix of its children, so sorting by length creates
			// parents first.
			foreach (var directory in directories.OrderBy(d => d.Length))
			{
				client.CreateDirectory(destination + "/" + directory);
			}
			// var is set to 700 before any file is uploaded into it.
			client.ChangePermissions(
				destination + "/var",
				PrivateDirectoryMode);
			for (var i = 0; i < files.Count; i++)
			{
				using var stream = File.OpenRead(files[i].Local);
				client.UploadFile(stream, destination + "/" + files[i].Relative, false);
				// Upload progress runs from 0 to 85.
				progress((i + 1) * 85 / files.Count, "upload");
			}
			// The token is 64 ASCII hex characters, so its UTF-8 form is the 64 bytes the resume
			// check expects.
			using var tokenStream = new MemoryStream(Encoding.UTF8.GetBytes(token!));
			client.UploadFile(tokenStream, destination + "/var/setup-token", false);
			client.ChangePermissions(
				destination + "/var/setup-token",
				PrivateFileMode);
		}
		if (resume)
		{
			// Directories missing from a partly finished run are recreated before changed files
			// are written.
			foreach (var directory in directories.OrderBy(d => d.Length)
				.Where(d => !client.Exists(destination + "/" + d)))
			{
				client.CreateDirectory(destination + "/" + directory);
			}
			foreach (var file in files.Where(f => changed[f.Relative]))
			{
				var remote = destination + "/" + file.Relative;
				// Same name as TemporaryName, so a leftover from an interrupted run still passes
				// RejectUnknown.
				var temporary = remote + ".mgsetup-" + token![..16] + ".tmp";
				using (var stream = File.OpenRead(file.Local))
				{
					client.UploadFile(stream, temporary, true);
				}
				if (client.Exists(remote))
				{
					client.RenameFile(temporary, remote, true);
				}
				else
				{
					client.RenameFile(temporary, remote);
				}
			}
		}

		// Any failure in the permission pass is wrapped in DeploymentFinishException, so callers
		// can tell it apart from transfer errors.
		try
		{
			progress(90, "permissions");
			void Normalize(string path, short mode)
			{
				// With an inherited owner, uid and gid are set before the mode is applied.
				if (owner is not null)
				{
					var attributes = client.GetAttributes(path);
					(attributes.UserId, attributes.GroupId) = owner.Value;
					client.SetAttributes(path, attributes);
				}
				client.ChangePermissions(path, mode);
			}
			foreach (var file in files)
			{
				// Files get 644 and directories 755; var gets 700 and the token 600, the token
				// being set separately after the loops.
				Normalize(destination + "/" + file.Relative, 644);
			}
			foreach (var directory in directories)
			{
				Normalize(destination + "/" + directory,
					directory == "var" ? PrivateDirectoryMode : (short)755);
			}
			Normalize(destination, 755);
			Normalize(destination + "/var/setup-token", PrivateFileMode);
			var varAttributes = client.GetAttributes(destination + "/var");
			var tokenAttributes = client.GetAttributes(destination + "/var/setup-token");
			// Reads back the modes: var must be exactly rwx------ and the token exactly rw-------,
			// and with an inherited owner both must carry that uid.
			if (!(varAttributes.OwnerCanRead && varAttributes.OwnerCanWrite
				&& varAttributes.OwnerCanExecute && !varAttributes.GroupCanRead
				&& !varAttributes.GroupCanWrite && !varAttributes.GroupCanExecute
				&& !varAttributes.OthersCanRead && !varAttributes.OthersCanWrite
				&& !varAttributes.OthersCanExecute && tokenAttributes.OwnerCanRead
				&& tokenAttributes.OwnerCanWrite
				&& !tokenAttributes.OwnerCanExecute && !tokenAttributes.GroupCanRead
				&& !tokenAttributes.GroupCanWrite && !tokenAttributes.GroupCanExecute
				&& !tokenAttributes.OthersCanRead && !tokenAttributes.OthersCanWrite
				&& !tokenAttributes.OthersCanExecute
				&& (owner is null
					|| varAttributes.UserId == owner.Value.UserId && tokenAttributes.UserId == owner.Value.UserId)))
			{
				throw new IOException("Private permissions verification failed");
			}
		}
		catch (Exception ex)
		{
			throw new DeploymentFinishException(ex);
		}
		progress(100, "complete");
		// Returns the token in use, new or read back, and whether this run was a resume.
		return new DeploymentResult(token!, resume);
	}
}
