/*
 * Exception types for deployment failures, and a result record carrying a token and whether the
 * deployment was resumed.
 */
namespace LANVEDOR.MailGuard.Setup;

internal sealed class DeploymentNotEmptyException : Exception { }
internal sealed class DeploymentMismatchException : Exception { }
internal sealed class HostingOwnerException : Exception { }
internal sealed class DeploymentFinishException : Exception { public DeploymentFinishException(Exception inner) : base("Deployment finalization failed", inner) { } }
internal sealed record DeploymentResult(string Token, bool Resumed);
