/*
 * Starts the Avalonia desktop app with the Fluent theme and a main window. When Program has set a
 * startup-check report path, the window instead opens invisibly, runs one license and layout
 * check, writes a pass or failure report, and shuts the app down with an exit code.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace MasterNote.Desktop;

public sealed class App : Application
{
    /// <summary>
    /// Report path, set by Program from the command line; when it is non-null, the window is hidden
    /// and the app exits after the check.
    /// </summary>
    internal static string? StartupCheck;
    /// <summary>
    /// The values "free" and "saved" select built-in checks; any other value is read as the path of
    /// a license file.
    /// </summary>
    internal static string? StartupLicense;

    public override void Initialize()
    {
        Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow();
            desktop.MainWindow = window;
            if (StartupCheck is { } report)
            {
                window.ShowActivated = false;
                window.ShowInTaskbar = false;
                window.Opacity = 0;
                // The check runs once, 500 ms after the window opens, and then requires nonzero
                // window bounds.
                window.Opened += (_, _) => DispatcherTimer.RunOnce(() =>
                {
                    var code = 0;
                    try
                    {
                        var result = StartupLicense == "free"
                            ? window.CheckFreeStartup()
                            : StartupLicense == "saved"
                                ? window.CheckSavedLicense()
                                : window.CheckStartupLicense(File.ReadAllBytes(StartupLicense!));
                        if (window.Bounds.Width <= 0 || window.Bounds.Height <= 0)
                            throw new InvalidDataException("画面レイアウト不正");
                        // FileMode.CreateNew throws if the report already exists, which reaches
                        // the catch and gives exit code 1.
                        using var written = new StreamWriter(new FileStream(report, FileMode.CreateNew));
                        written.WriteLine("PASS: Native startup / layout / signed license " + result);
                    }
                    catch (Exception error)
                    {
                        code = 1;
                        // The error text goes to a sibling file named after the report with
                        // ".failure.txt" appended.
                        File.WriteAllText(report + ".failure.txt", error.Message);
                    }
                    // Exit code 0 means every step passed; 1 means some step threw.
                    desktop.Shutdown(code);
                }, TimeSpan.FromMilliseconds(500));
            }
        }
        base.OnFrameworkInitializationCompleted();
    }
}
