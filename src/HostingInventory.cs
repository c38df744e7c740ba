/*
 * Records for hosting sites found on a server and whether subdomains can be created, plus an
 * exception for failed hosting operations with an optional detail message.
 */
using System.Runtime.CompilerServices;
using Renci.SshNet;

namespace LANVEDOR.MailGuard.Setup;

internal sealed record HostingSite(string Name, string Home, string DocumentRoot);

internal sealed record HostingInventory(
	bool Available,
	HostingSite[] Sites,
	bool CanCreateSubdomain);

internal sealed class HostingOperationException : Exception
{
	public HostingOperationException()
	{
	}

	public HostingOperationException(string detail) : base(detail)
	{
	}
}
