/*
 * Exposes the licensing library's current state to the Licence tab as bindable text, colours and
 * flags, reading everything live through State rather than caching it. Three commands run activation,
 * a recheck or the buy link. Activation and recheck share the _busy flag, which also feeds their
 * CanExecute checks. Changes raised by the library are posted onto the UI dispatcher and announced
 * through RaiseAll, which RefreshLanguage also calls after a language switch.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;

using AlteTix.Licensing;

namespace ColdPulse.App;

/// <summary>
/// Drives the Licence tab: shows the current state and lets the user activate,
/// change or remove a key. Status changes come from <see cref="AlteTixLicense"/>;
/// the VM just reflects them.
/// </summary>
public sealed class LicenseViewModel : INotifyPropertyChanged
{
    private const string FallbackBuyUrl = "https://vendor.example/en/contact.html";

    private bool _busy;
    private string _keyInput = "";
    private string _feedback = "";
    private string _feedbackColor = "#7DFFB2";

    public LicenseViewModel()
    {
        // Activation is offered only when idle and when the trimmed key has at least 20
        // characters. KeyInput's setter re-evaluates this on every edit.
        ActivateCommand = new RelayCommand(async () => await ActivateAsync(),
            () => !_busy && _keyInput.Trim().Length >= 20);
        RefreshCommand = new RelayCommand(async () => await RefreshAsync(), () => !_busy);
        BuyCommand = new RelayCommand(OpenBuy);

        // The notifications are posted to the dispatcher so they run on the UI thread. With no
        // running application, nothing is posted.
        AlteTixLicense.Changed += _ =>
            Application.Current?.Dispatcher.BeginInvoke(new Action(RaiseAll));
    }

    public RelayCommand ActivateCommand { get; }
    public RelayCommand RefreshCommand { get; }
    public RelayCommand BuyCommand { get; }

    /// <summary>
    /// Every property reads the library's state at call time, so raising change notifications is
    /// enough to show new values.
    /// </summary>
    private static LicenseState State => AlteTixLicense.Current;

    // Status block.

    public string StatusText =>
        string.IsNullOrWhiteSpace(State.Title) ? State.Status.ToString() : State.Title;

    public string MessageText => State.Message;

    /// <summary>
    /// Green means licensed, amber means trial and blue covers the undecided states. Every other
    /// status, including an expired trial, is red.
    /// </summary>
    public string StatusColor => State.Status switch
    {
        LicenseStatus.Licensed => "#4EC77B",
        LicenseStatus.Trial => "#E6B450",
        LicenseStatus.NeedsInternet or LicenseStatus.Unknown => "#9AD0FF",
        _ => "#E06666",
    };

    /// <summary>
    /// A licence with no expiry shows as lifetime. For non-licensed, non-trial statuses the licence
    /// word appears only when a licence id exists; otherwise a dash is shown.
    /// </summary>
    public string TypeText => State.Status switch
    {
        LicenseStatus.Licensed => State.ExpiresUtc is null ? Loc.T("Lic_Lifetime") : Loc.T("Lic_Licence"),
        LicenseStatus.Trial or LicenseStatus.TrialEnded => Loc.T("Lic_Trial"),
        _ => State.LicenceId > 0 ? Loc.T("Lic_Licence") : "—",
    };

    public string KeyText => string.IsNullOrWhiteSpace(State.KeyMasked) ? "—" : State.KeyMasked!;

    public string RegisteredToText => string.IsNullOrWhiteSpace(State.EmailMasked) ? "—" : State.EmailMasked!;

    public string ValidUntilText
    {
        get
        {
            // A licence shows its expiry date without the time, or the never text. A trial shows
            // its end date with the time, followed by the days left from Loc.Days, or by the ended
            // text once it has expired.
            if (State.Status is LicenseStatus.Licensed)
                return State.ExpiresUtc is DateTime t ? Loc.Date(t.ToLocalTime(), false) : Loc.T("Lic_Never");

            if (State.Status is LicenseStatus.Trial or LicenseStatus.TrialEnded
                && State.TrialEndsUtc is DateTime e)
                return Loc.Date(e.ToLocalTime(), true) + (State.Status == LicenseStatus.Trial
                    ? Loc.F("Lic_DaysLeft", Loc.Days(State.TrialDaysLeft))
                    : Loc.T("Lic_Ended"));

            return "—";
        }
    }

    /// <summary>
    /// A negative MovesLeft is shown as a dash instead of a count.
    /// </summary>
    public string MovesText => State.MovesLeft < 0 ? "—" : Loc.F("Lic_MovesLeft", State.MovesLeft);

    public string PcText => DeviceId.Short;

    public string LastCheckText => State.LastCheckUtc is DateTime t ? Loc.Date(t.ToLocalTime(), true) : "—";

    public bool IsLicensed => State.Status == LicenseStatus.Licensed;

    public bool ShowKeyEntry => !IsLicensed;

    // Key entry + feedback.

    public string KeyInput
    {
        get => _keyInput;
        // Null is stored as empty, so the Trim in the activate check never sees null.
        set { _keyInput = value ?? ""; OnChanged(); ActivateCommand.RaiseCanExecuteChanged(); }
    }

    public string Feedback
    {
        get => _feedback;
        private set { _feedback = value; OnChanged(); }
    }

    public string FeedbackColor
    {
        get => _feedbackColor;
        private set { _feedbackColor = value; OnChanged(); }
    }

    public bool IsBusy
    {
        get => _busy;
        // Both commands re-query CanExecute so their buttons grey out during a request.
        private set { _busy = value; OnChanged(); ActivateCommand.RaiseCanExecuteChanged(); RefreshCommand.RaiseCanExecuteChanged(); }
    }

    private async Task ActivateAsync()
    {
        if (_busy) return;
        IsBusy = true;
        FeedbackColor = "#9AD0FF";
        Feedback = Loc.T("Lic_Activating");

        // The finally resets busy even if the call throws, so the commands are not left disabled.
        try
        {
            ActivationResult r = await AlteTixLicense.ActivateAsync(_keyInput);
            FeedbackColor = r.Success ? "#7DFFB2" : "#E06666";
            Feedback = r.Message;
            // A successful activation clears the typed key. RaiseAll refreshes the status block
            // without waiting for the library's Changed event.
            if (r.Success) KeyInput = "";
            RaiseAll();
        }
        finally { IsBusy = false; }
    }

    private async Task RefreshAsync()
    {
        if (_busy) return;
        IsBusy = true;
        FeedbackColor = "#9AD0FF";
        Feedback = Loc.T("Lic_Checking");

        try
        {
            // The result is judged only by whether the last-check time moved. An unchanged time is
            // reported as offline in amber.
            DateTime? before = State.LastCheckUtc;
            await AlteTixLicense.RefreshAsync();
            bool changed = State.LastCheckUtc != before;
            FeedbackColor = changed ? "#7DFFB2" : "#E6B450";
            Feedback = Loc.T(changed ? "Lic_UpToDate" : "Lic_Offline");
            RaiseAll();
        }
        finally { IsBusy = false; }
    }

    private void OpenBuy()
    {
        string url = string.IsNullOrWhiteSpace(State.BuyUrl) ? FallbackBuyUrl : State.BuyUrl;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { /* no browser available */ }
    }

    /// <summary>Re-render language-dependent text after the user picks a different language.</summary>
    public void RefreshLanguage()
    {
        // The feedback is cleared because it was written in the old language.
        Feedback = "";
        RaiseAll();
    }

    private void RaiseAll()
    {
        // These are the status-block properties. KeyInput, Feedback, FeedbackColor and IsBusy
        // raise their own notifications.
        foreach (string p in new[]
        {
            nameof(StatusText), nameof(MessageText), nameof(StatusColor), nameof(TypeText),
            nameof(KeyText), nameof(RegisteredToText), nameof(ValidUntilText), nameof(MovesText),
            nameof(LastCheckText), nameof(IsLicensed), nameof(ShowKeyEntry),
        })
            OnChanged(p);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnChanged([CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
