// Members that .NET Framework 4.8 and Polyfill lack, added as C# 14 static extension members the
// way Polyfill adds its own.
using System.Diagnostics.CodeAnalysis;

namespace System.Windows.Forms
{
    internal enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled,
    }

    internal static class ApplicationExtensions
    {
        extension(Application)
        {
            /// <summary>
            /// .NET Framework takes DPI awareness from the application manifest, not at run time,
            /// so the mode is never applied here.
            /// </summary>
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }
    }
}

namespace System.Net.Mail
{
    internal static class MailAddressExtensions
    {
        extension(MailAddress)
        {
            public static bool TryCreate(string address, [NotNullWhen(true)] out MailAddress? result)
            {
                try { result = new MailAddress(address); return true; }
                catch (FormatException) { result = null; return false; }
            }
        }
    }
}
