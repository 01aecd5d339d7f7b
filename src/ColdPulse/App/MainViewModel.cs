/*
 * Drives the main window: the controller list fed by ControllerManager, one RemapSession per
 * controller whose Remap switch is on (all on one shared ViGEmClient, the physical pad hidden with
 * HidHide while it runs), the visual mapper's edits to the selected controller's profile, the
 * settings, the low-battery warning, and the Licence and About tabs' view models. Failures go to
 * Status with the St_ strings, never out of a handler.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using ColdPulse.Core;
using ColdPulse.Core.Drivers;
using ColdPulse.Core.Hiding;
using ColdPulse.Core.Input;
using ColdPulse.Core.Mapping;
using ColdPulse.Core.Virtual;
using Nefarius.ViGEm.Client;

namespace ColdPulse.App;

public sealed class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Raises Added and Removed for each pad it finds or loses, possibly off the UI thread; it is
    /// started at the end of the constructor and disposed in OnClosing.
    /// </summary>
    private readonly ControllerManager _manager = new();
    private readonly DriverManager _drivers = new();
    /// <summary>
    /// Hides and unhides physical pads by VID and PID around each session; OnClosing restores
    /// everything it hid.
    /// </summary>
    private readonly CloakService _cloak = new();
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so CheckBatteries can walk Controllers without
    /// marshalling; the LowBatteryWarning setter also runs a check at once instead of waiting up to
    /// 30 seconds.
    /// </summary>
    private readonly DispatcherTimer _batteryTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>Made on the first Remap switched on and shared by every session.</summary>
    private ViGEmClient? _client;
    private string _status = Loc.T("St_Ready");
    private string _driverStatus = "";
    private bool _lowBatteryWarning;
    private ControllerViewModel? _selected;
    /// <summary>
    /// Null until SelectSource is called; Edit refuses to change anything while it is null.
    /// </summary>
    private PadElement? _selectedSource;
    /// <summary>
    /// Only a cache of the selected element's turbo rate, filled by LoadEditor; the EditTurbo
    /// setter writes the profile, not this field.
    /// </summary>
    private int _editTurbo;

    /// <summary>
    /// Title and body of a low-battery notice, raised by CheckBatteries.
    /// </summary>
    public event Action<string, string>? Notify;
    public event PropertyChangedEventHandler? PropertyChanged;

    public MainViewModel()
    {
        // Values are language codes that SelectedLanguage matches against Loc.Lang with First, so
        // Loc.Lang must be one of these codes.
        Languages = new[] { new LocOption("en", () => "English"), new LocOption("ar", () => "العربية") };
        // The empty string stands for no activator: EditActivator compares against "" when none is
        // set, and "" as PadElement? gives null.
        ActivatorChoices = new[] { new LocOption("", () => Loc.T("Map_None")) }
            .Concat(Enum.GetValues<PadElement>().Select(e => new LocOption(e, () => e.ToString()))).ToArray();
        RecheckDriversCommand = new RelayCommand(RecheckDrivers);
        // The key remap is removed before the pad remap is set, keeping the element in at most one
        // map. The ready test runs when the command runs, so a null EditPadTarget leaves the
        // profile untouched.
        AssignPadCommand = new RelayCommand(() => Edit(c => { c.Profile.KeyRemaps.Remove(SelectedSource!.Value); c.Profile.PadRemaps[SelectedSource.Value] = EditPadTarget!.Value; }, EditPadTarget != null));
        AssignKeyCommand = new RelayCommand(() => Edit(c => { c.Profile.PadRemaps.Remove(SelectedSource!.Value); c.Profile.KeyRemaps[SelectedSource.Value] = EditKeyTarget!.Value; }, EditKeyTarget != null));
        // Runs before anything else so DriverStatus is filled when the window first binds.
        RecheckDrivers();

        Loc.Changed += OnLanguageChanged;
        _batteryTimer.Tick += (_, _) => CheckBatteries();
        _batteryTimer.Start();
        // Manager events come on any thread; the list belongs to the UI thread.
        _manager.Added += s => OnUi(() => OnAdded(s));
        _manager.Removed += s => OnUi(() => OnRemoved(s));
        // A failed start is shown in Status; the view model is still built, with an empty
        // controller list.
        try { _manager.Start(); } catch (Exception ex) { Status = Loc.F("St_RemapFailed", ex.Message); }
    }

    // ---- Lists, settings, header ----
    public ObservableCollection<ControllerViewModel> Controllers { get; } = new();
    public LicenseViewModel License { get; } = new();
    public AboutViewModel About { get; } = new(new DriverManager());
    public IReadOnlyList<LocOption> Languages { get; }
    public LocOption SelectedLanguage
    {
        get => Languages.First(o => (string)o.Value == Loc.Lang);
        set { if (value != null && (string)value.Value != Loc.Lang) Loc.Apply((string)value.Value); }
    }
    public bool CloseToTray { get; set; } = true;
    public bool LowBatteryWarning { get => _lowBatteryWarning; set { _lowBatteryWarning = value; CheckBatteries(); } }
    public string Status { get => _status; private set { _status = value; OnChanged(); } }
    public string DriverStatus { get => _driverStatus; private set { _driverStatus = value; OnChanged(); } }
    public RelayCommand RecheckDriversCommand { get; }

    private void RecheckDrivers()
    {
        var missing = new List<string>();
        if (!_drivers.IsViGEmInstalled()) missing.Add("ViGEmBus");
        if (!_drivers.IsHidHideInstalled()) missing.Add("HidHide");
        // With both drivers absent the joined list reads "ViGEmBus + HidHide".
        DriverStatus = missing.Count == 0 ? Loc.T("Drv_Ready") : Loc.F("Drv_Missing", string.Join(" + ", missing));
        About.RefreshLanguage();
    }

    private void OnLanguageChanged()
    {
        License.RefreshLanguage();
        RecheckDrivers();   // refreshes About too
        Status = Loc.T("St_LangChanged");
        OnChanged(nameof(SelectedLanguage));
    }

    // ---- Controllers and their sessions ----
    private static void OnUi(Action a) => Application.Current?.Dispatcher.BeginInvoke(a);

    private void OnAdded(IGamepadSource source)
    {
        var c = new ControllerViewModel(source, this);
        Controllers.Add(c);
        // Only the first controller to arrive becomes selected; later ones leave the selection
        // alone.
        SelectedController ??= c;
        Status = Loc.F("St_Connected", c.Name);
    }

    private void OnRemoved(IGamepadSource source)
    {
        // A source that was never listed is ignored.
        if (Controllers.FirstOrDefault(c => c.Source == source) is not { } c) return;
        // Going through the Remap setter stops the session and unhides the pad before the entry
        // leaves the list.
        if (c.Remap) c.Remap = false;
        Controllers.Remove(c);
        if (SelectedController == c) SelectedController = Controllers.FirstOrDefault();
        Status = Loc.F("St_Disconnected", c.Name);
    }

    /// <summary>
    /// Player numbers come from list position, so they shift down when an earlier controller is
    /// removed.
    /// </summary>
    internal int PlayerOf(ControllerViewModel c) => Controllers.IndexOf(c) + 1;

    /// <summary>Starts or stops the controller's session; says false when it could not start.</summary>
    internal bool SetRemap(ControllerViewModel c, bool on)
    {
        try
        {
            if (!on)
            {
                // The session stops before the pad is unhidden.
                c.StopSession();
                _cloak.UnhideByVidPid(c.Source.Vid, c.Source.Pid);
                Status = Loc.F("St_RemapOff", PlayerOf(c), c.Name);
                return true;
            }
            // Drivers are checked and the whitelist is set up before any session or hiding, so a
            // failure at either step leaves nothing started.
            if (!_drivers.AllReady()) { Status = Loc.T("St_NeedDrivers"); return false; }
            try { _cloak.EnsureThisAppWhitelisted(); }
            catch (Exception ex) { Status = Loc.F("St_WhitelistFailed", ex.Message); return false; }
            // Made lazily on the first successful switch-on and disposed only in OnClosing, after
            // every session.
            _client ??= new ViGEmClient();
            // OutputType is read once here; changing it later restarts the session through
            // ControllerViewModel.OutputType.
            c.Session = new RemapSession(c.Source, _client) { OutputType = c.OutputType };
            c.Session.SetProfile(c.Profile);
            c.Session.Start();
            // A count of 0 still leaves the session running; only the status text differs.
            int hidden = _cloak.HideByVidPid(c.Source.Vid, c.Source.Pid);
            Status = hidden > 0 ? Loc.F("St_RemapOn", PlayerOf(c), c.Name, hidden)
                                : Loc.F("St_RemapOnNoHide", PlayerOf(c), c.Name);
            return true;
        }
        catch (Exception ex)
        {
            // Any session made before the failure is disposed and cleared, and false makes the
            // Remap setter fall back to off.
            c.StopSession();
            Status = Loc.F("St_RemapFailed", ex.Message);
            return false;
        }
    }

    private void CheckBatteries()
    {
        foreach (var c in Controllers)
        {
            c.RefreshBattery();
            bool low = c.Source.Battery is BatteryState.Low or BatteryState.Empty;
            // Example: LowBatteryWarning is on, the pad reads Low and BatteryWarned is false, so
            // one notice goes out and BatteryWarned becomes true, silencing later ticks. With the
            // setting off, a low pad keeps its previous flag, so switching the setting on warns at
            // once through the setter.
            if (low && LowBatteryWarning && !c.BatteryWarned)
                Notify?.Invoke(Loc.F("Bat_Title", c.Name), Loc.F("Bat_Body", PlayerOf(c), c.Name));
            // Warned once per drop; a charge above Low arms the warning again.
            c.BatteryWarned = low && (LowBatteryWarning || c.BatteryWarned);
        }
    }

    public void OnClosing()
    {
        // Sessions are disposed before the pads are restored and before the shared client they
        // were made with is disposed.
        _batteryTimer.Stop();
        Loc.Changed -= OnLanguageChanged;
        foreach (var c in Controllers) c.StopSession();
        // A failed restore is swallowed so the remaining shutdown steps still run.
        try { _cloak.RestoreAll(); } catch { }
        _manager.Dispose();
        _client?.Dispose();
    }

    // ---- Visual mapper ----
    public ControllerViewModel? SelectedController
    {
        get => _selected;
        // LoadEditor refreshes the popup fields for the new controller.
        set { _selected = value; OnChanged(); LoadEditor(); }
    }

    public PadElement? SelectedSource => _selectedSource;

    public void SelectSource(PadElement e)
    {
        _selectedSource = e;
        OnChanged(nameof(SelectedSource));
        LoadEditor();
    }

    public bool SelectedButtonHasAnything => SelectedController is { } c && SelectedSource is { } e
        && (c.Profile.PadRemaps.ContainsKey(e) || c.Profile.KeyRemaps.ContainsKey(e) || c.GetTurbo(e) > 0);

    /// <summary>
    /// The pad remap is checked first; a key remap's label is the ConsoleKey name.
    /// </summary>
    public string? MappingLabelFor(PadElement e)
    {
        var p = SelectedController?.Profile;
        if (p == null) return null;
        if (p.PadRemaps.TryGetValue(e, out var pad)) return pad.ToString();
        return p.KeyRemaps.TryGetValue(e, out var key) ? key.ToString() : null;
    }

    public void ClearSelectedButton()
    {
        var e = SelectedSource;
        // All three entries for the element are removed, including turbo.
        Edit(c => { c.Profile.PadRemaps.Remove(e!.Value); c.Profile.KeyRemaps.Remove(e.Value); c.Profile.Turbo.Remove(e.Value); }, true,
             Loc.F("St_ButtonCleared", e!));
    }

    // The edit popup's fields.
    public IReadOnlyList<PadElement> PadTargets { get; } = Enum.GetValues<PadElement>();
    public IReadOnlyList<ConsoleKey> KeyTargets { get; } = Enum.GetValues<ConsoleKey>().Distinct().ToArray();
    public PadElement? EditPadTarget { get; set; }
    public ConsoleKey? EditKeyTarget { get; set; }
    public RelayCommand AssignPadCommand { get; }
    public RelayCommand AssignKeyCommand { get; }
    public IReadOnlyList<LocOption> ActivatorChoices { get; }

    /// <summary>Turbo rate of the selected element, in presses per second; 0 turns it off.</summary>
    public int EditTurbo
    {
        get => _editTurbo;
        set
        {
            var e = SelectedSource;
            // A negative value is clamped to 0, so -3 removes the element's turbo entry. When no
            // session is running, the status also gets St_TurboNeedsRemap.
            int rate = Math.Max(0, value);
            Edit(c => { if (rate > 0) c.Profile.Turbo[e!.Value] = rate; else c.Profile.Turbo.Remove(e!.Value); }, true,
                 rate > 0 ? Loc.F("St_TurboOn", e!, rate) + (SelectedController?.IsRunning == true ? "" : Loc.T("St_TurboNeedsRemap"))
                          : Loc.F("St_TurboOff", e!));
        }
    }

    public LocOption EditActivator
    {
        // With no controller selected or no activator set, this resolves to the "" choice.
        get => ActivatorChoices.First(o => Equals(o.Value, (object?)SelectedController?.TurboActivator ?? ""));
        set
        {
            if (value == null || SelectedController is not { } c) { Status = Loc.T("St_SelectController"); return; }
            // Applies straight to the profile without going through Edit, so no source element
            // needs to be selected.
            c.Profile.TurboActivator = value.Value as PadElement?;
            c.PushProfile();
            Status = c.Profile.TurboActivator is { } a ? Loc.F("St_ActivatorSet", a) : Loc.T("St_ActivatorCleared");
        }
    }

    /// <summary>Applies one edit of the selected element to the selected controller's profile and
    /// pushes it to a running session.</summary>
    private void Edit(Action<ControllerViewModel> change, bool ready, string? status = null)
    {
        // Both a controller and a source element must be selected; otherwise only the status
        // changes.
        if (SelectedController is not { } c || SelectedSource is null) { Status = Loc.T("St_SelectController"); return; }
        // When not ready, nothing is changed and Status is left as it was.
        if (!ready) return;
        change(c);
        c.PushProfile();
        // The default count covers pad and key remaps only; turbo entries are not counted.
        Status = status ?? Loc.F("St_MappingsApplied", PlayerOf(c), c.Profile.PadRemaps.Count + c.Profile.KeyRemaps.Count);
        LoadEditor();
    }

    /// <summary>Shows the selected element's current turbo and activator in the popup.</summary>
    private void LoadEditor()
    {
        // With either selection missing, the popup shows turbo 0.
        _editTurbo = SelectedSource is { } e && SelectedController is { } c ? c.GetTurbo(e) : 0;
        OnChanged(nameof(EditTurbo));
        OnChanged(nameof(EditActivator));
        OnChanged(nameof(SelectedButtonHasAnything));
    }

    private void OnChanged([CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

/// <summary>One listed controller: its source, profile, output type and Remap switch.</summary>
public sealed class ControllerViewModel : INotifyPropertyChanged
{
    private readonly MainViewModel _owner;
    private bool _remap;
    /// <summary>
    /// Used for the next session; a new controller starts as an Xbox 360 pad.
    /// </summary>
    private VirtualPadType _outputType = VirtualPadType.Xbox360;

    public ControllerViewModel(IGamepadSource source, MainViewModel owner) { Source = source; _owner = owner; }

    public IGamepadSource Source { get; }
    /// <summary>
    /// Belongs to this view model, so a pad that leaves and returns gets a new, empty profile
    /// through OnAdded.
    /// </summary>
    public MappingProfile Profile { get; } = new();
    public string Name => Source.Name;
    public string Backend => Source.Backend;
    public string BatteryText => Source.Battery.ToString();
    public IReadOnlyList<VirtualPadType> OutputTypes { get; } = Enum.GetValues<VirtualPadType>();
    /// <summary>
    /// Null whenever no session is running; SetRemap sets it and StopSession clears it.
    /// </summary>
    internal RemapSession? Session { get; set; }
    internal bool BatteryWarned { get; set; }
    public bool IsRunning => Session?.IsRunning ?? false;
    public PadElement? TurboActivator => Profile.TurboActivator;
    public int GetTurbo(PadElement e) => Profile.Turbo.TryGetValue(e, out int rate) ? rate : 0;

    public VirtualPadType OutputType
    {
        get => _outputType;
        set
        {
            // When Remap is off, the type is only stored; when on, the session is stopped and the
            // Remap setter starts a new one with this type, falling back to off if that start
            // fails.
            _outputType = value;
            // A running pad changes shape by plugging in again.
            if (Remap && _owner.SetRemap(this, false)) Remap = true;
        }
    }

    public bool Remap
    {
        get => _remap;
        set
        {
            // A switch that could not start falls back to off.
            _remap = _owner.SetRemap(this, value) ? value : false;
            // Raised even when the value did not change, so a switch that failed to start redraws
            // as off.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Remap)));
        }
    }

    /// <summary>
    /// Edits reach a running session only through this call; without a session they wait until
    /// SetRemap passes Profile to the next one.
    /// </summary>
    internal void PushProfile() => Session?.SetProfile(Profile);

    internal void StopSession()
    {
        Session?.Dispose();
        Session = null;
    }

    /// <summary>
    /// BatteryText reads Source.Battery each time it is read, so raising the change makes bindings
    /// pick up the current level.
    /// </summary>
    internal void RefreshBattery() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BatteryText)));

    public event PropertyChangedEventHandler? PropertyChanged;
}
