/*
 * STAND-IN for the Nefarius.ViGEm.Client package, which the package registry here does not serve
 * and whose ViGEmBus driver is a Windows device host. It carries only the members ColdPulse.Core
 * calls. Its virtual pads plug in and out, build a report from the setters and keep the last
 * report submitted (by element name) for a test to read; RaiseFeedback plays a game's rumble
 * write. Nothing reaches a driver. On Windows the real package takes its place (see
 * ColdPulse.Core.csproj).
 */
using Nefarius.ViGEm.Client.Targets;

namespace Nefarius.ViGEm.Client
{
    /// <summary>The bus connection; here it always opens and records the pads it creates.</summary>
    public sealed class ViGEmClient : IDisposable
    {
        /// <summary>Stand-in only: every pad this client created, oldest first.</summary>
        public List<StandInTarget> Targets { get; } = new();

        public IXbox360Controller CreateXbox360Controller() => Add(new Xbox360Controller());
        public IDualShock4Controller CreateDualShock4Controller() => Add(new DualShock4Controller());

        private T Add<T>(T target) where T : StandInTarget
        {
            lock (Targets) Targets.Add(target);
            return target;
        }

        public void Dispose() { }
    }
}

namespace Nefarius.ViGEm.Client.Exceptions
{
    /// <summary>Raised by the real client when the bus driver is absent.</summary>
    public sealed class VigemBusNotFoundException : Exception { }
}

namespace Nefarius.ViGEm.Client.Targets
{
    using Nefarius.ViGEm.Client.Targets.DualShock4;
    using Nefarius.ViGEm.Client.Targets.Xbox360;

    /// <summary>Rumble a game wrote to a virtual pad.</summary>
    public sealed class FeedbackReceivedEventArgs(byte largeMotor, byte smallMotor) : EventArgs
    {
        public byte LargeMotor { get; } = largeMotor;
        public byte SmallMotor { get; } = smallMotor;
    }

    public interface IXbox360Controller
    {
        bool AutoSubmitReport { get; set; }
        event EventHandler<FeedbackReceivedEventArgs> FeedbackReceived;
        void Connect();
        void Disconnect();
        void SetButtonState(Xbox360Button button, bool pressed);
        void SetAxisValue(Xbox360Axis axis, short value);
        void SetSliderValue(Xbox360Slider slider, byte value);
        void SubmitReport();
    }

    public interface IDualShock4Controller
    {
        bool AutoSubmitReport { get; set; }
        event EventHandler<FeedbackReceivedEventArgs> FeedbackReceived;
        void Connect();
        void Disconnect();
        void SetButtonState(DualShock4Button button, bool pressed);
        void SetAxisValue(DualShock4Axis axis, byte value);
        void SetSliderValue(DualShock4Slider slider, byte value);
        void SetDPadDirection(DualShock4DPadDirection direction);
        void SubmitReport();
    }

    /// <summary>One virtual pad of the stand-in: its connected state, the report being built and
    /// the last one submitted.</summary>
    public abstract class StandInTarget
    {
        private readonly Dictionary<string, int> _pending = new();
        private IReadOnlyDictionary<string, int> _last = new Dictionary<string, int>();

        public bool IsConnected { get; private set; }
        public bool AutoSubmitReport { get; set; } = true;
        public int ReportsSubmitted { get; private set; }
        public event EventHandler<FeedbackReceivedEventArgs>? FeedbackReceived;

        /// <summary>A value of the last submitted report by element name; 0 when never set.</summary>
        public int this[string element] => _last.TryGetValue(element, out int v) ? v : 0;

        public void Connect() => IsConnected = true;
        public void Disconnect() => IsConnected = false;

        public void SubmitReport()
        {
            // The real bus refuses a report for a pad that is not plugged in.
            if (!IsConnected) throw new InvalidOperationException("Target not connected.");
            lock (_pending) _last = new Dictionary<string, int>(_pending);
            ReportsSubmitted++;
        }

        /// <summary>Stand-in only: a game writes rumble to this pad.</summary>
        public void RaiseFeedback(byte largeMotor, byte smallMotor) =>
            FeedbackReceived?.Invoke(this, new FeedbackReceivedEventArgs(largeMotor, smallMotor));

        protected void Set(Enum element, int value)
        {
            lock (_pending) _pending[element.ToString()] = value;
            if (AutoSubmitReport) SubmitReport();
        }
    }

    public sealed class Xbox360Controller : StandInTarget, IXbox360Controller
    {
        public void SetButtonState(Xbox360Button button, bool pressed) => Set(button, pressed ? 1 : 0);
        public void SetAxisValue(Xbox360Axis axis, short value) => Set(axis, value);
        public void SetSliderValue(Xbox360Slider slider, byte value) => Set(slider, value);
    }

    public sealed class DualShock4Controller : StandInTarget, IDualShock4Controller
    {
        public void SetButtonState(DualShock4Button button, bool pressed) => Set(button, pressed ? 1 : 0);
        public void SetAxisValue(DualShock4Axis axis, byte value) => Set(axis, value);
        public void SetSliderValue(DualShock4Slider slider, byte value) => Set(slider, value);
        /// <summary>Kept under the name "DPad" as the direction's number.</summary>
        public void SetDPadDirection(DualShock4DPadDirection direction) => Set(DualShock4Report.DPad, (int)direction);
    }
}

namespace Nefarius.ViGEm.Client.Targets.Xbox360
{
    public enum Xbox360Button { A, B, X, Y, Start, Back, Guide, LeftShoulder, RightShoulder, LeftThumb, RightThumb, Up, Down, Left, Right }
    public enum Xbox360Axis { LeftThumbX, LeftThumbY, RightThumbX, RightThumbY }
    public enum Xbox360Slider { LeftTrigger, RightTrigger }
}

namespace Nefarius.ViGEm.Client.Targets.DualShock4
{
    public enum DualShock4Button
    {
        Cross, Circle, Square, Triangle, Options, Share, ShoulderLeft, ShoulderRight,
        ThumbLeft, ThumbRight, TriggerLeft, TriggerRight,
    }
    public enum DualShock4Axis { LeftThumbX, LeftThumbY, RightThumbX, RightThumbY }
    public enum DualShock4Slider { LeftTrigger, RightTrigger }
    public enum DualShock4DPadDirection { None, North, Northeast, East, Southeast, South, Southwest, West, Northwest }
    /// <summary>Stand-in only: the report key of the d-pad.</summary>
    public enum DualShock4Report { DPad }
}
