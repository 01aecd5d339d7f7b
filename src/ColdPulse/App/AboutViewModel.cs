/*
 * View model behind the About page: build and runtime details, driver status from DriverManager,
 * and the update flow. CheckAsync stores an UpdateInfo in _update, which drives the status text,
 * colour and notes and whether the update commands are enabled. UpdateNowAsync downloads and
 * launches the installer through UpdateService and then ends the process. _busy, changed only
 * through IsBusy, blocks overlapping checks and downloads. While set, _downloadStatus overrides
 * the status text until the next check or language change.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using AlteTix.Licensing;
using ColdPulse.Core.Drivers;

namespace ColdPulse.App;

public sealed class AboutViewModel : INotifyPropertyChanged
{
    private readonly DriverManager _drivers;
    public RelayCommand CheckUpdatesCommand { get; }
    public RelayCommand UpdateNowCommand { get; }
    public RelayCommand OpenDownloadCommand { get; }

    public AboutViewModel(DriverManager drivers)
    {
        _drivers = drivers;
        // The CanExecute predicates read _busy and _update, so each change to them must be
        // followed by RaiseCanExecuteChanged for the buttons to refresh.
        CheckUpdatesCommand = new RelayCommand(async () => await CheckAsync(), () => !_busy);
        UpdateNowCommand = new RelayCommand(async () => await UpdateNowAsync(), CanUpdateNow);
        // This predicate ignores _busy, which is why IsBusy doesn't refresh this command.
        OpenDownloadCommand = new RelayCommand(OpenDownload, () => _update is { Available: true }
            && !string.IsNullOrWhiteSpace(_update.DownloadUrl));
    }

    private bool CanUpdateNow() => !_busy && _update is { Available: true }
        && !string.IsNullOrWhiteSpace(_update.DownloadUrl);

    // --- Static info -------------------------------------------------------
    public string AppName => AlteTixLicense.Config.AppName;
    public string VersionText => Loc.F("Ab_Version", App.AppVersion);
    /// <summary>
    /// Uses the executable's last write time as the build date; returns an empty string if the path
    /// is unknown or reading it fails.
    /// </summary>
    public string BuildDateText
    {
        get
        {
            try
            {
                string? p = Environment.ProcessPath;
                if (p != null && File.Exists(p))
                    return Loc.F("Ab_Built", Loc.Date(File.GetLastWriteTime(p), false));
            }
            catch { }
            return "";
        }
    }
    // Left-to-right mark keeps ".NET" first in RTL layouts.
    public string RuntimeText => "\u200E.NET " + Environment.Version + "  ·  " + RuntimeInformation.OSDescription;
    /// <summary>
    /// Each read runs the DriverManager check again, so the status is current whenever a binding
    /// reads it.
    /// </summary>
    public string ViGEmStatus => Loc.T(_drivers.IsViGEmInstalled() ? "Ab_Installed" : "Ab_NotInstalled");
    public string ViGEmColor => _drivers.IsViGEmInstalled() ? "#4EC77B" : "#E06666";
    public string HidHideStatus => Loc.T(_drivers.IsHidHideInstalled() ? "Ab_Installed" : "Ab_NotInstalled");
    public string HidHideColor => _drivers.IsHidHideInstalled() ? "#4EC77B" : "#E06666";
    public string Copyright => $"© {DateTime.Now.Year} ColdPulse";

    // --- Updates -----------------------------------------------------------
    private bool _busy;
    public bool IsBusy
    {
        get => _busy;
        private set
        {
            _busy = value;
            OnChanged();
            CheckUpdatesCommand.RaiseCanExecuteChanged();
            UpdateNowCommand.RaiseCanExecuteChanged();
        }
    }

    // The download messages come back in English, so translate them here.
    private static string LocalizeUpdateResult(bool ok, string msg)
    {
        // English messages are shown as returned. The Arabic mapping matches UpdateService's
        // English prefixes. The zip message is tested before the ok branch because that case also
        // returns ok true.
        if (!Loc.IsArabic) return msg;
        if (msg.StartsWith("No valid download link")) return Loc.T("Upd_NoLink");
        if (msg.StartsWith("Update downloaded")) return Loc.T("Upd_Zip");
        if (ok) return Loc.T("Upd_Launched");
        // Keeps the exception text after the prefix and inserts it into the localized failure
        // message.
        if (msg.StartsWith("Update failed: ")) return Loc.F("Upd_Failed", msg.Substring("Update failed: ".Length));
        return msg;
    }

    public void RefreshLanguage()
    {
        // A download message is a snapshot in the old language, so it is dropped; an empty
        // property name tells WPF bindings that every property changed.
        _downloadStatus = null;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    private UpdateInfo? _update;
    private string? _downloadStatus;
    /// <summary>
    /// Priority order: a download message, then the check result in the configured language, then
    /// the hint shown before any check.
    /// </summary>
    public string UpdateStatusText => _downloadStatus ?? _update?.Message ?? Loc.T("Ab_CheckHint");
    public string UpdateStatusColor => _update is { Available: true } ? "#9AD0FF" : "#888";
    public bool UpdateAvailable => _update is { Available: true };
    public string UpdateNotes => _update?.Notes ?? "";

    public async Task CheckAsync()
    {
        if (_busy) return;
        IsBusy = true;
        try
        {
            _update = await UpdateService.CheckAsync();
            _downloadStatus = null;
            foreach (string p in new[] { nameof(UpdateStatusText), nameof(UpdateStatusColor),
                                          nameof(UpdateAvailable), nameof(UpdateNotes) }) OnChanged(p);
            OpenDownloadCommand.RaiseCanExecuteChanged();
            UpdateNowCommand.RaiseCanExecuteChanged();
        }
        finally { IsBusy = false; }
    }

    /// <summary>Update and install: downloads the new version's installer, runs it, then closes the app completely.</summary>
    private async Task UpdateNowAsync()
    {
        // Does nothing while busy or when the last check gave no download URL.
        if (_busy || _update?.DownloadUrl is not { Length: > 0 } url) return;
        IsBusy = true;
        // Progress<double> posts reports to the context it was created on, so the status changes
        // on the UI thread; a report of 0.437 shows as 44.
        var progress = new Progress<double>(p =>
        {
            _downloadStatus = Loc.F("Ab_Downloading", (p * 100).ToString("0"));
            OnChanged(nameof(UpdateStatusText));
        });
        try
        {
            (bool ok, string msg) = await UpdateService.DownloadAndRunAsync(url, progress);
            _downloadStatus = LocalizeUpdateResult(ok, msg);
            OnChanged(nameof(UpdateStatusText));
            if (ok)
            {
                // Leaves the result text on screen for 1.2 seconds before the app closes.
                await Task.Delay(1200);
                // Shut the application down cleanly before ending the process.
                try { Application.Current.Shutdown(); } catch { /* ignore */ }
                // Exit ends the process even if Shutdown threw.
                Environment.Exit(0);
            }
        }
        finally { IsBusy = false; }
    }

    private void OpenDownload()
    {
        if (_update?.DownloadUrl is { Length: > 0 } url)
        {
            // The shell opens the URL with its default handler; failures are ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
