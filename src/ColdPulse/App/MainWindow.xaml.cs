/*
 * Hosts the main screen bound to the view model and keeps a tray icon alive, so closing can hide
 * the window instead of ending the process. The tray menu and double-click go to ShowFromTray or
 * QuitFully, and view-model notifications become balloon tips posted through the dispatcher. Two
 * flags steer OnClosing: _reallyClosing skips the hide-to-tray path, and _licenceStop lets the
 * close go ahead without calling QuitFully. QuitFully and ShutDownForLicence tear down in the same
 * order: view model, then tray, then exit.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Forms;

namespace ColdPulse.App;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm = new();
    private NotifyIcon? _tray;
    /// <summary>
    /// Set only by QuitFully and ShutDownForLicence; once true, OnClosing stops hiding the window
    /// to the tray.
    /// </summary>
    private bool _reallyClosing;
    private bool _licenceStop;          // set when the licence is revoked → exit WITHOUT the close-to-tray loophole
    /// <summary>
    /// Kept so LocalizeTrayMenu can retitle the menu items after they are created; null until
    /// SetupTray runs.
    /// </summary>
    private ToolStripItem? _trayOpen, _trayQuit;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _vm;

        SetupTray();
        // The balloon call goes through the dispatcher, so the view model can raise Notify from
        // any thread.
        _vm.Notify += (title, msg) => OnUiThread(() => _tray?.ShowBalloonTip(5000, title, msg, ToolTipIcon.Warning));

        Closing += OnClosing;

        // Launched by Windows at sign-in? Let the user know it is running in the tray.
        if (App.StartedByWindows)
            _tray?.ShowBalloonTip(3000, "ColdPulse", Loc.T("Tray_Started"), ToolTipIcon.Info);

        // Re-skin the tray when the language/layout changes live.
        Loc.Changed += LocalizeTrayMenu;
        // Unsubscribing on Closed stops Loc from holding a reference to this window after it
        // closes.
        Closed += (_, _) => Loc.Changed -= LocalizeTrayMenu;
    }

    // ---- Tray ----
    private void LocalizeTrayMenu()
    {
        var menu = _tray?.ContextMenuStrip;
        // Returns quietly before SetupTray has built the menu, or after teardown has set _tray to
        // null.
        if (menu is null || _trayOpen is null || _trayQuit is null) return;
        _trayOpen.Text = Loc.T("Tray_Open");
        _trayQuit.Text = Loc.T("Tray_Quit");
        menu.RightToLeft = Loc.IsArabic ? System.Windows.Forms.RightToLeft.Yes : System.Windows.Forms.RightToLeft.No;
    }

    private void SetupTray()
    {
        // Reuse the app's EXE icon for the tray (falls back to the stock app icon).
        System.Drawing.Icon icon;
        try
        {
            // Any failure here, including a missing process path, falls through to the stock
            // application icon.
            icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)
                   ?? System.Drawing.SystemIcons.Application;
        }
        catch
        {
            icon = System.Drawing.SystemIcons.Application;
        }

        _tray = new NotifyIcon
        {
            Icon = icon,
            Text = "ColdPulse",
            Visible = true
        };
        _tray.DoubleClick += (_, _) => ShowFromTray();

        var menu = new ContextMenuStrip();
        // The items start with empty text, and the LocalizeTrayMenu call at the end fills in their
        // titles.
        _trayOpen = menu.Items.Add("", null, (_, _) => ShowFromTray());
        _trayQuit = menu.Items.Add("", null, (_, _) => QuitFully());
        _tray.ContextMenuStrip = menu;
        LocalizeTrayMenu();
    }

    private void OnUiThread(Action a) => Dispatcher.BeginInvoke(a);

    private void ShowFromTray()
    {
        // Show alone leaves a minimized window minimized, so the state is reset and the window is
        // activated to bring it to the front.
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // QuitFully is skipped because ShutDownForLicence has already torn down the view model and
        // the tray.
        if (_licenceStop) return;        // revocation: close for real, no tray fallback

        if (_vm.CloseToTray && !_reallyClosing)
        {
            e.Cancel = true;
            Hide();
            _tray?.ShowBalloonTip(1500, "ColdPulse", Loc.T("Tray_StillRunning"), ToolTipIcon.Info);
        }
        else
        {
            // Reached when close-to-tray is off or a full quit is already under way.
            QuitFully();
        }
    }

    // ---- Called by App when the licence is revoked: tear the whole app down ----
    public void ShutDownForLicence()
    {
        _reallyClosing = true;
        _licenceStop = true;
        // Each step is wrapped on its own, so one failing cleanup does not skip the rest.
        try { _vm.OnClosing(); } catch { }
        try { if (_tray != null) { _tray.Visible = false; _tray.Dispose(); _tray = null; } } catch { }
        // Close raises OnClosing, which sees _licenceStop and lets the window close without
        // running QuitFully.
        try { Close(); } catch { }
    }

    private void QuitFully()
    {
        _reallyClosing = true;
        try { _vm.OnClosing(); } catch { }
        try { if (_tray != null) { _tray.Visible = false; _tray.Dispose(); _tray = null; } } catch { }
        try { System.Windows.Application.Current.Shutdown(); } catch { }
        // Ends the process even if Shutdown threw or left other windows or threads running.
        Environment.Exit(0);
    }
}
