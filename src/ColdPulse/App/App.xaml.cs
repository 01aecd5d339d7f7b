/*
 * The start: configures the licensing client, applies the language resources, begins the launch's
 * licence check at once so it runs while the splash plays, and shows the splash, which opens the
 * app (EnterApp) or the licence window once ResolveLicenseAsync answers. A licence change that is
 * not allowed while the main window is up shuts the main window down.
 */
using System.Reflection;
using System.Windows;
using AlteTix.Licensing;

namespace ColdPulse.App;

public partial class App : Application
{
    /// <summary>The argument Windows' sign-in start passes.</summary>
    public const string SignInArgument = "--startup";

    /// <summary>True when started with <see cref="SignInArgument"/>.</summary>
    public static bool StartedByWindows { get; private set; }

    public static string AppVersion { get; } =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    private static Task<LicenseState>? _launchCheck;

    /// <summary>The launch's licence result; the check began at startup.</summary>
    public static Task<LicenseState> ResolveLicenseAsync() => _launchCheck ??= AlteTixLicense.StartAsync();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        StartedByWindows = e.Args.Contains(SignInArgument, StringComparer.OrdinalIgnoreCase);
        AlteTixLicense.Configure(new LicenseConfig
        {
            AppId = "coldpulse", AppName = "ColdPulse", AppVersion = AppVersion, Language = Loc.Lang,
        });
        Loc.Apply(Loc.Lang);
        _launchCheck = AlteTixLicense.StartAsync();
        AlteTixLicense.Changed += OnLicenceChanged;
        new SplashWindow().Show();
    }

    /// <summary>Opens the app screen behind an allowed licence.</summary>
    public static void EnterApp(bool showMain)
    {
        var main = new MainWindow();
        Current.MainWindow = main;
        if (showMain) main.Show();
        AlteTixLicense.StartBackgroundChecks();
    }

    private static void OnLicenceChanged(LicenseState state)
    {
        if (state.IsAllowed) return;
        // Changed can come from a timer thread; the window belongs to the UI thread.
        Current?.Dispatcher.BeginInvoke(() =>
        {
            if (Current.MainWindow is MainWindow main) main.ShutDownForLicence();
        });
    }
}
