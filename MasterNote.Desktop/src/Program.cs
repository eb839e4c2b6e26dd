/*
 * Entry point: exactly three arguments led by --startup-check pass a report path and license mode
 * to App before Avalonia starts.
 */
using Avalonia;

namespace MasterNote.Desktop;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        if (args != null && args.Length == 3 && args[0] == "--startup-check")
        {
            App.StartupCheck = args[1];
            App.StartupLicense = args[2];
        }
        AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args!);
    }
}
