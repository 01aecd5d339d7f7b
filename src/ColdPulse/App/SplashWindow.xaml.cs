/*
 * Plays an embedded movie from a temp-file copy and sends every ending into HandOff: video end,
 * playback failure, click, key, missing resource, exception or the 12-second timer. HandOff runs
 * once. It stops playback, awaits the licence result, then opens either the blocked window or the
 * app, and it closes the splash in both cases.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using AlteTix.Licensing;

namespace ColdPulse.App;

/// <summary>
/// The brand movie that plays on every launch. It stops the instant the video
/// finishes — and ALWAYS hands off, because it is also the plumbing: a licence
/// check has to run every launch to catch a revoked key, and the app screen
/// only opens from here. So there is no permanent off switch — only Skip (a
/// click or any key), and a 12-second fail-safe in case the video can't play.
/// </summary>
public partial class SplashWindow : Window
{
    /// <summary>
    /// Set before the await in HandOff, so events that arrive during the licence check return at
    /// once.
    /// </summary>
    private bool _handedOff;

    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so HandOff runs there, the same as the media and
    /// input handlers.
    /// </summary>
    private readonly DispatcherTimer _failsafe = new() { Interval = TimeSpan.FromSeconds(12) };

    public SplashWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        _failsafe.Tick += (_, _) => HandOff();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var path = ExtractSplash();
            // With no movie there is nothing to wait for, so the splash hands off at once.
            if (path == null) { HandOff(); return; }

            Player.Source = new Uri(path);
            Player.Play();
            // The timer starts only after Play; if the video ends sooner, HandOff stops the timer.
            _failsafe.Start();
        }
        catch { HandOff(); }
    }

    /// <summary>Copies the embedded movie to a real file — MediaElement can't
    /// play straight out of the assembly.</summary>
    private static string? ExtractSplash()
    {
        using var s = Assembly.GetExecutingAssembly()
                              .GetManifestResourceStream("ColdPulse.Assets.splash.mp4");
        if (s == null) return null;

        var dir = Path.Combine(Path.GetTempPath(), "ColdPulse");
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "splash.mp4");
        try
        {
            // Recreates the copy on each launch so that it matches the embedded resource.
            using var fs = File.Create(file);
            s.CopyTo(fs);
        }
        catch { /* locked by another instance — the existing copy will do */ }

        // Also returns the path when the copy failed but an earlier file is still present.
        return File.Exists(file) ? file : null;
    }

    private void Player_MediaEnded(object sender, RoutedEventArgs e) => HandOff();

    private void Player_MediaFailed(object sender, ExceptionRoutedEventArgs e) => HandOff();

    private void Skip(object sender, MouseButtonEventArgs e) => HandOff();

    private void SkipKey(object sender, KeyEventArgs e) => HandOff();

    /// <summary>The one exit: checks the licence first, then opens the app.
    /// Re-entry-safe — the first caller wins, the rest no-op.</summary>
    private async void HandOff()
    {
        if (_handedOff) return;
        _handedOff = true;
        _failsafe.Stop();

        try
        {
            // The player is released before the licence await, so the movie does not keep running
            // behind the next window.
            Player.Stop();
            Player.Close();
        }
        catch { }

        // The app screen only opens once the licence has been resolved.
        var licence = await App.ResolveLicenseAsync();

        if (!licence.IsAllowed)
        {
            // Not allowed: show the verdict instead of the app.
            new LicenseBlockedWindow(licence).Show();
            Close();
            return;
        }

        // In both branches the splash closes only after the next window has been opened.
        App.EnterApp(showMain: true);
        Close();
    }
}
