/*
 * Draws a clickable circle for each entry in a fixed table of controller positions and refreshes
 * the circles about every 30 ms from the selected controller's live state. A click selects that
 * control in the view model, a double-click also opens the edit popup, and a right-click offers to
 * clear the mapping after a Yes/No prompt. Each tick reads one gamepad snapshot and switches
 * between the front and back canvases when a control on the other face is newly pressed. It then
 * recolours each circle and rewrites its mapping and turbo label and its tooltip.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using ColdPulse.Core.Input;
using ColdPulse.Core.Mapping;

namespace ColdPulse.App;

/// <summary>
/// Live controller picture with clickable hotspots over each physical control.
/// The hotspot that matches the currently selected source button gets a highlight ring.
/// </summary>
public partial class ControllerMapView : UserControl
{
    // Hotspot centre and radius on the front or back canvas.
    private sealed record Spot(PadElement Element, bool Back, double X, double Y, double R);

    /// <summary>
    /// Coordinates are in the 1024 by 512 space of the canvases, which the Viewbox scales. The
    /// order here is the index shared with _dots and _labels, so entries must stay in step with
    /// BuildHotspots. LeftShoulder and RightShoulder appear twice, once per face, and both copies
    /// update from the same state.
    /// </summary>
    private static readonly Spot[] Spots = new[]
    {
        // Front: face buttons
        new Spot(PadElement.ButtonA, false, 690, 246, 24),
        new Spot(PadElement.ButtonB, false, 745, 196, 24),
        new Spot(PadElement.ButtonX, false, 640, 196, 24),
        new Spot(PadElement.ButtonY, false, 690, 146, 24),

        // Left stick: press + 4-way direction
        new Spot(PadElement.LeftStickClick,       false, 300, 198, 40),
        new Spot(PadElement.LeftStickDirectionUp,  false, 300, 150, 13),
        new Spot(PadElement.LeftStickDirectionDown,false, 300, 246, 13),
        new Spot(PadElement.LeftStickDirectionLeft,false, 252, 198, 13),
        new Spot(PadElement.LeftStickDirectionRight,false,348, 198, 13),

        // Right stick: press + 4-way direction
        new Spot(PadElement.RightStickClick,       false, 600, 312, 40),
        new Spot(PadElement.RightStickDirectionUp,  false, 600, 264, 13),
        new Spot(PadElement.RightStickDirectionDown,false, 600, 360, 13),
        new Spot(PadElement.RightStickDirectionLeft,false, 552, 312, 13),
        new Spot(PadElement.RightStickDirectionRight,false,648, 312, 13),

        // D-pad
        new Spot(PadElement.DpadUp,    false, 395, 285, 16),
        new Spot(PadElement.DpadDown,  false, 395, 340, 16),
        new Spot(PadElement.DpadLeft,  false, 368, 312, 16),
        new Spot(PadElement.DpadRight, false, 422, 312, 16),

        // Centre + menu buttons
        new Spot(PadElement.Back,  false, 450, 196, 15),
        new Spot(PadElement.Start, false, 552, 196, 15),
        new Spot(PadElement.Guide, false, 500, 112, 22),

        // Shoulders
        new Spot(PadElement.LeftShoulder,  false, 322, 62, 30),
        new Spot(PadElement.RightShoulder, false, 678, 62, 30),

        // Triggers (back view)
        new Spot(PadElement.LeftTrigger,  true, 235, 100, 40),
        new Spot(PadElement.RightTrigger, true, 765, 100, 40),

        // Shoulders seen from the back
        new Spot(PadElement.LeftShoulder,  true, 360, 78, 26),
        new Spot(PadElement.RightShoulder, true, 640, 78, 26),
    };

    /// <summary>
    /// Fully transparent rather than null, so the inside of each circle still takes mouse hits, not
    /// just its outline.
    /// </summary>
    private static readonly Brush Idle = new SolidColorBrush(Color.FromArgb(0x00, 0, 0, 0));
    private static readonly Brush IdleStroke = new SolidColorBrush(Color.FromArgb(0x66, 0x9A, 0xD0, 0xFF));
    private static readonly Brush Glow = new SolidColorBrush(Color.FromArgb(0xCC, 0x7D, 0xFF, 0xB2));
    private static readonly Brush Selected = new SolidColorBrush(Color.FromArgb(0x55, 0x9A, 0xD0, 0xFF));
    private static readonly Brush TurboRing = new SolidColorBrush(Color.FromArgb(0xFF, 0xE6, 0xA2, 0x4E));
    private static readonly Brush TurboFlash = new SolidColorBrush(Color.FromArgb(0xE0, 0xFF, 0xB0, 0x3A));
    // Ring tint for remapped controls.
    private static readonly Brush RemapRing = new SolidColorBrush(Color.FromArgb(0xFF, 0x9B, 0x7E, 0xDE));

    /// <summary>
    /// Filled in Spots order, and Update pairs each entry with Spots by index.
    /// </summary>
    private readonly List<Ellipse> _dots = new();
    private readonly List<TextBlock> _labels = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(30) };
    /// <summary>
    /// Last-seen pressed state per element, used to detect new presses; an element not yet recorded
    /// reads as not pressed.
    /// </summary>
    private readonly Dictionary<PadElement, bool> _prev = new();

    public ControllerMapView()
    {
        InitializeComponent();
        BuildHotspots();
        _timer.Tick += (_, _) => Update();
        // Polling runs only while the control is in the visual tree.
        Loaded += (_, _) => _timer.Start();
        Unloaded += (_, _) => _timer.Stop();
    }

    private MainViewModel? Vm => DataContext as MainViewModel;

    private void BuildHotspots()
    {
        foreach (Spot s in Spots)
        {
            var d = new Ellipse
            {
                Width = s.R * 2,
                Height = s.R * 2,
                Fill = Idle,
                Stroke = IdleStroke,
                StrokeThickness = 2,
                Cursor = Cursors.Hand,
                Tag = s,
                ToolTip = s.Element.ToString(),
            };
            d.MouseLeftButtonDown += Hotspot_Click;
            d.MouseRightButtonDown += Hotspot_RightClick;
            // Canvas positions the top-left corner, so the centre is shifted back by the radius.
            Canvas.SetLeft(d, s.X - s.R);
            Canvas.SetTop(d, s.Y - s.R);

            var t = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.FromRgb(0x7d, 0xff, 0xb2)),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(t, s.X - s.R);
            // The label sits just under the circle and overlaps its lower edge by two units.
            Canvas.SetTop(t, s.Y + s.R - 2);

            Canvas canvas = s.Back ? BackCanvas : FrontCanvas;
            canvas.Children.Add(d);
            canvas.Children.Add(t);
            _dots.Add(d);
            _labels.Add(t);
        }
    }

    private void Hotspot_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Ellipse { Tag: Spot spot }) return;
        // Every click selects the control; the second press of a double-click then opens the
        // popup, while a single press closes it.
        Vm?.SelectSource(spot.Element);
        // Double-click opens the edit popup straight away.
        if (e.ClickCount == 2)
        {
            e.Handled = true;
            EditPopup.IsOpen = true;
        }
        else
            EditPopup.IsOpen = false;
    }

    private void Hotspot_RightClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Ellipse { Tag: Spot spot } || Vm is not { } vm) return;
        vm.SelectSource(spot.Element);
        e.Handled = true;
        // The prompt appears only when the selected control has something to clear. It defaults to
        // No and uses right-aligned, right-to-left reading for Arabic.
        if (vm.SelectedButtonHasAnything &&
            MessageBox.Show(Loc.F("Map_ClearAsk", spot.Element), "ColdPulse",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No,
                Loc.IsArabic ? MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading : MessageBoxOptions.None) == MessageBoxResult.Yes)
            vm.ClearSelectedButton();
    }

    private void CloseEdit_Click(object sender, RoutedEventArgs e) => EditPopup.IsOpen = false;

    private void Side_Changed(object sender, RoutedEventArgs e)
    {
        // Checked fires for FrontTab while InitializeComponent is still parsing the markup, before
        // BackCanvas is assigned.
        if (BackCanvas == null) return;
        SetSide(BackTab.IsChecked == true);
    }

    private void SetSide(bool back)
    {
        BackCanvas.Visibility = back ? Visibility.Visible : Visibility.Collapsed;
        FrontCanvas.Visibility = back ? Visibility.Collapsed : Visibility.Visible;
        // Keep the tabs in sync when the switch came from a pressed control.
        if (back && BackTab.IsChecked != true) BackTab.IsChecked = true;
        if (!back && FrontTab.IsChecked != true) FrontTab.IsChecked = true;
    }

    /// <summary>
    /// Shoulders and triggers map to the back face and every other element maps to the front, so a
    /// fresh press of any front control brings the front view back.
    /// </summary>
    private static bool? FlipSideFor(PadElement source) => source switch
    {
        PadElement.LeftShoulder or PadElement.RightShoulder or
        PadElement.LeftTrigger or PadElement.RightTrigger => true,
        _ => false,
    };

    private void ClearThis_Click(object sender, RoutedEventArgs e)
    {
        Vm?.ClearSelectedButton();
        EditPopup.IsOpen = false;
    }

    private void Update()
    {
        if (Vm is not { } vm) return;

        // One snapshot per tick. It is null when no controller is selected or the read yields
        // nothing, and then no circle shows as pressed.
        GamepadState? phys = vm.SelectedController?.Source.TryRead();
        PadElement? activator = vm.SelectedController?.TurboActivator;
        // With no activator configured, turbo counts as held whenever it is enabled.
        bool activatorHeld = activator is null || (phys is { } a && PadElements.IsPressed(ref a, activator.Value));
        bool running = vm.SelectedController?.IsRunning ?? false;

        // Flip to the matching face when a control on the other one is pressed,
        // edge-triggered so it doesn't fight a deliberate manual switch.
        if (phys is { } now)
        {
            foreach (PadElement el in Enum.GetValues<PadElement>())
            {
                bool down = PadElements.IsPressed(ref now, el);
                _prev.TryGetValue(el, out bool wasDown);
                // Only the change from up to down switches sides, so holding a trigger does not
                // keep undoing a manual switch to the front.
                if (down && !wasDown && FlipSideFor(el) is { } back)
                    SetSide(back);
                _prev[el] = down;
            }
        }

        for (int i = 0; i < Spots.Length; i++)
        {
            Spot s = Spots[i];
            Ellipse d = _dots[i];
            bool isSelected = vm.SelectedSource == s.Element;
            bool isPressed = phys is { } p && PadElements.IsPressed(ref p, s.Element);

            // Sticks shift the dot inside their hotspot so they read as live.
            if ((s.Element is PadElement.LeftStickClick or PadElement.RightStickClick) && phys is { } st)
            {
                // Raw axis values are divided by 32767 to give roughly -1 to 1. For example, a
                // LeftStickX of 16384 gives tx near 0.5, and with a travel of 28 for radius 40 the
                // circle moves about 14 units right.
                double tx = (s.Element == PadElement.LeftStickClick ? st.LeftStickX : st.RightStickX) / 32767.0;
                double ty = (s.Element == PadElement.LeftStickClick ? st.LeftStickY : st.RightStickY) / 32767.0;
                double travel = s.R * 0.7;
                Canvas.SetLeft(d, s.X - s.R + tx * travel);
                Canvas.SetTop(d, s.Y - s.R - ty * travel);   // up is +Y
                // A deflection beyond a quarter of full travel lights the stick as pressed even
                // without a click.
                if (Math.Abs(tx) > 0.25 || Math.Abs(ty) > 0.25) isPressed = true;
            }

            int turboHz = vm.SelectedController?.GetTurbo(s.Element) ?? 0;
            bool turbo = turboHz > 0;
            // Flashing needs turbo set, the control held, the activator held and the controller
            // running; otherwise turbo shows only as a steady ring.
            bool turboFiring = turbo && isPressed && activatorHeld && running;
            // Square wave with a 160 ms period: the fill shows for the first 80 ms of each cycle,
            // so with 30 ms ticks it alternates every two or three ticks.
            bool flash = _clock.Elapsed.TotalMilliseconds % 160.0 < 80.0;
            string text = vm.MappingLabelFor(s.Element) ?? "";
            bool remapped = text.Length > 0;

            // One colour per state: selected = neutral blue, remapped = violet, turbo = amber.
            if (turboFiring)
            {
                d.Fill = flash ? TurboFlash : Idle;
                d.Stroke = TurboRing;
                d.StrokeThickness = 3.5;
            }
            else
            {
                d.Fill = isPressed ? Glow : isSelected ? Selected : Idle;
                d.Stroke = turbo ? TurboRing : remapped ? RemapRing : isPressed ? Glow : IdleStroke;
                // The thicker selected ring applies only when neither turbo nor a remap already
                // sets the ring.
                d.StrokeThickness = turbo || remapped ? 3 : isSelected ? 3.5 : 2;
            }
            // For example, a mapping label of B with turbo at 10 becomes B, two spaces, then ⚡10.
            if (turbo) text = (text.Length > 0 ? text + "  " : "") + "⚡" + turboHz;
            _labels[i].Text = text;

            string label = s.Element.ToString();
            string? mapped = vm.MappingLabelFor(s.Element);
            label += string.IsNullOrEmpty(mapped) ? Loc.T("Map_TipNotRemapped") : Loc.F("Map_TipRemapped", mapped);
            if (turbo) label += Loc.F("Map_TipTurbo", turboHz);
            if (turbo && vm.SelectedController?.TurboActivator is { } hold)
                label += Loc.F("Map_TipHold", hold);
            // The tooltip is replaced only when its text changes, so it is not reset on every
            // tick.
            if (!ReferenceEquals(d.ToolTip, label) && d.ToolTip as string != label) d.ToolTip = label;
        }
    }
}
