/*
 * Starts the setup window, in uninstall mode when "--uninstall" is among the arguments.
 */
namespace LANVEDOR.MailGuard.Setup;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new SetupWindow(uninstaller: args.Contains("--uninstall")));
    }
}
