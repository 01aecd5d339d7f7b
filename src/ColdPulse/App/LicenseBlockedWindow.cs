/*
 * Builds, in code, a fixed-width dark prompt that keeps the user out of the app until the
 * licensing library reports an allowed licence. The constructor wires the activate button and the
 * Enter key to ActivateAsync, and the retry button to RetryAsync. Both go through SetBusy and the
 * shared _busy flag, so only one request runs at a time and the inputs stay locked while it does.
 * A failed attempt leaves the window open and, through ShowState, replaces the heading and body
 * with the newest LicenseState, which the buy button also reads for its link. On success OpenApp
 * hands over to the normal app and closes this prompt.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using AlteTix.Licensing;

namespace ColdPulse.App;

/// <summary>
/// The window shown at start-up when there is no valid licence. Asks for a key and
/// activates in one step, or checks the licence again, then opens the normal window.
/// </summary>
public sealed class LicenseBlockedWindow : Window
{
    /// <summary>
    /// The buy button uses this whenever the current state carries no buy link of its own.
    /// </summary>
    private const string FallbackBuyUrl = "https://vendor.example/en/contact.html";

    private readonly TextBlock _heading;
    private readonly TextBlock _body;
    private readonly TextBox _key;
    private readonly TextBlock _feedback;
    private readonly Button _activate;
    private readonly Button _retry;
    /// <summary>
    /// Holds the latest state shown. ShowState replaces it after each failed attempt, so the buy
    /// link follows the newest answer.
    /// </summary>
    private LicenseState _state;
    /// <summary>
    /// Set while an activate or recheck request is running. Both handlers return at once while it
    /// is set, so a double click or a second Enter during a request starts nothing.
    /// </summary>
    private bool _busy;

    public LicenseBlockedWindow(LicenseState state)
    {
        _state = state;

        Title = Loc.T("LicWin_Title");
        FlowDirection = Loc.Flow;
        Width = 520;
        // The width is fixed and the height follows the content, so a longer message grows the
        // window downward instead of being clipped.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x19));
        Foreground = new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xEE));
        FontFamily = new FontFamily("Segoe UI");

        var root = new StackPanel { Margin = new Thickness(26, 24, 26, 22) };

        root.Children.Add(new TextBlock
        {
            Text = "❄ ColdPulse",
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x9A, 0xD0, 0xFF)),
            Margin = new Thickness(0, 0, 0, 16),
        });

        _heading = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(0xE6, 0xB4, 0x50)),
            Margin = new Thickness(0, 0, 0, 8),
        };
        root.Children.Add(_heading);

        _body = new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(0xC4, 0xC4, 0xC4)),
            Margin = new Thickness(0, 0, 0, 16),
        };
        root.Children.Add(_body);

        root.Children.Add(new TextBlock
        {
            Text = Loc.T("Lic_Key"),
            FontSize = 11,
            Margin = new Thickness(0, 0, 0, 4),
            Foreground = new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99)),
        });

        // The key box takes the space; the activate button sits on its right.
        var keyRow = new DockPanel { LastChildFill = true };

        // The button is added to the DockPanel before the key box, so the last-child fill gives
        // all the remaining width to the box.
        _activate = MakeButton(Loc.T("Btn_Activate"), Color.FromRgb(0x2A, 0x6F, 0xB0));
        _activate.Margin = new Thickness(8, 0, 0, 0);
        _activate.Click += async (_, _) => await ActivateAsync();
        DockPanel.SetDock(_activate, Dock.Right);
        keyRow.Children.Add(_activate);

        // The box stays left-to-right even under Arabic so a dash-separated key reads in its
        // natural order. The tooltip shows the expected pattern.
        _key = new TextBox
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 14,
            Padding = new Thickness(8, 6, 8, 6),
            Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x26)),
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x48)),
            CaretBrush = Brushes.White,
            ToolTip = "CB-XXXXX-XXXXX-XXXXX-XXXXX",
            FlowDirection = FlowDirection.LeftToRight,
        };
        // Enter in the box activates just like the button and passes the same busy guard.
        _key.KeyDown += async (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter) await ActivateAsync();
        };
        keyRow.Children.Add(_key);

        root.Children.Add(keyRow);

        _feedback = new TextBlock
        {
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0x77, 0x77)),
        };
        root.Children.Add(_feedback);

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };

        var buy = MakeButton(Loc.T("Btn_GetLicence"), Color.FromRgb(0x28, 0x5A, 0x3C));
        // The link is read from _state at click time, so a buy link returned by a later failed
        // attempt is the one opened.
        buy.Click += (_, _) => OpenUrl(string.IsNullOrWhiteSpace(_state.BuyUrl) ? FallbackBuyUrl : _state.BuyUrl);

        _retry = MakeButton(Loc.T("LicWin_Retry"), Color.FromRgb(0x32, 0x32, 0x3C));
        _retry.Click += async (_, _) => await RetryAsync();

        var close = MakeButton(Loc.T("Btn_Close"), Color.FromRgb(0x32, 0x32, 0x3C));
        close.Click += (_, _) =>
        {
            // Closing shuts the whole app down. Any exception from the shutdown call is swallowed
            // so the click cannot crash the prompt.
            try { Application.Current.Shutdown(); }
            catch { }
        };

        footer.Children.Add(buy);
        footer.Children.Add(_retry);
        footer.Children.Add(close);
        root.Children.Add(footer);

        root.Children.Add(new TextBlock
        {
            Text = Loc.F("LicWin_Footer", DeviceId.Short),
            FontSize = 10,
            Margin = new Thickness(0, 16, 0, 0),
            Foreground = new SolidColorBrush(Color.FromRgb(0x70, 0x70, 0x78)),
        });

        Content = root;

        // Makes this prompt the application's main window. A failure here is ignored and the
        // prompt still shows.
        try { Application.Current.MainWindow = this; } catch { }

        ShowState(state);
        // Focus is set on Loaded, once the box is part of a shown window.
        Loaded += (_, _) => _key.Focus();
    }

    private static Button MakeButton(string text, Color bg) => new()
    {
        Content = text,
        Padding = new Thickness(14, 7, 14, 7),
        Margin = new Thickness(8, 0, 0, 0),
        Cursor = System.Windows.Input.Cursors.Hand,
        Background = new SolidColorBrush(bg),
        Foreground = Brushes.White,
        BorderThickness = new Thickness(0),
    };

    /// <summary>
    /// The title falls back to the LicWin_Needed text when the state has none. The message is shown
    /// unchanged.
    /// </summary>
    private void ShowState(LicenseState s)
    {
        _state = s;
        _heading.Text = string.IsNullOrWhiteSpace(s.Title) ? Loc.T("LicWin_Needed") : s.Title;
        _body.Text = s.Message;
    }

    /// <summary>
    /// Locks or unlocks the key box and both request buttons together. A note, when given, appears
    /// in the feedback line in the information colour; a null note leaves the feedback as it was.
    /// </summary>
    private void SetBusy(bool busy, string? note = null)
    {
        _busy = busy;
        _activate.IsEnabled = _retry.IsEnabled = _key.IsEnabled = !busy;
        if (note != null)
        {
            _feedback.Foreground = new SolidColorBrush(Color.FromRgb(0x9A, 0xD0, 0xFF));
            _feedback.Text = note;
        }
    }

    private async Task ActivateAsync()
    {
        if (_busy) return;
        SetBusy(true, Loc.T("Lic_Activating"));

        // A failed result carries a message and a state. The state replaces the display only when
        // its status is known, so an Unknown answer keeps the last heading and body.
        ActivationResult r = await AlteTixLicense.ActivateAsync(_key.Text);
        if (r.Success)
        {
            OpenApp();
            return;
        }

        SetBusy(false);
        // The colour goes back to red, because SetBusy(true) had switched it to the information
        // colour.
        _feedback.Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0x77, 0x77));
        _feedback.Text = r.Message;
        if (r.State.Status != LicenseStatus.Unknown) ShowState(r.State);
    }

    private async Task RetryAsync()
    {
        if (_busy) return;
        SetBusy(true, Loc.T("Lic_Checking"));

        // If the refresh leaves the status Unknown, a full start-up check runs before deciding.
        LicenseState s = await AlteTixLicense.RefreshAsync();
        if (s.Status == LicenseStatus.Unknown) s = await AlteTixLicense.StartAsync();

        if (s.IsAllowed)
        {
            OpenApp();
            return;
        }

        SetBusy(false);
        ShowState(s);
        // Only the needs-internet case gets a note. Any other refusal clears the feedback and
        // leaves the refreshed heading and body to explain it.
        _feedback.Text = s.Status == LicenseStatus.NeedsInternet ? Loc.T("LicWin_NoConnection") : "";
    }

    /// <summary>Close this prompt and start the normal app window.</summary>
    private void OpenApp()
    {
        App.EnterApp(true);
        Close();
    }

    private static void OpenUrl(string url)
    {
        // The shell opens the link with the default handler. Any failure is silently ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* no browser available */ }
    }
}
