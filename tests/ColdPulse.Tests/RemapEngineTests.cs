/*
 * Pins down RemapEngine's per-frame rules and the PadElements helpers beneath them. A RemapEngine
 * takes a MappingProfile when built; Apply turns one GamepadState into the output state, keeps the
 * keys held by key remaps and times turbo from a replaceable Clock in milliseconds. PadElements
 * gives each element's place in a GamepadState and decides when a trigger or stick direction
 * counts as pressed.
 */
using ColdPulse.Core.Input;
using ColdPulse.Core.Mapping;

namespace ColdPulse.Tests;

public class RemapEngineTests
{
    [Fact]
    public void EmptyProfileIsPassthrough()
    {
        var s = new GamepadState { A = true, LeftTrigger = 200, LeftStickX = -1234, DpadUp = true };
        Assert.Equal(s, new RemapEngine(new MappingProfile()).Apply(s));
    }

    [Fact]
    public void SwappedButtonsEachPressTheOther()
    {
        var p = new MappingProfile();
        p.PadRemaps[PadElement.ButtonA] = PadElement.ButtonB;
        p.PadRemaps[PadElement.ButtonB] = PadElement.ButtonA;
        // Both remaps read the original input: A alone yields B, and A is not set back by the
        // B-to-A remap because B was not pressed.
        var o = new RemapEngine(p).Apply(new GamepadState { A = true });
        Assert.False(o.A);
        Assert.True(o.B);
    }

    [Fact]
    public void AnalogRemapsCarryTheirTravel()
    {
        var p = new MappingProfile();
        p.PadRemaps[PadElement.LeftTrigger] = PadElement.RightTrigger;
        p.PadRemaps[PadElement.LeftStickDirectionUp] = PadElement.RightStickDirectionLeft;
        p.PadRemaps[PadElement.ButtonX] = PadElement.LeftStickDirectionDown;
        // Worked values: trigger 200 moves whole to the right trigger; LeftStickY 20000 counts as
        // up and becomes RightStickX −20000; X pressed drives the left stick fully down, giving
        // −32767.
        var o = new RemapEngine(p).Apply(new GamepadState { LeftTrigger = 200, LeftStickY = 20000, X = true });
        Assert.Equal(0, o.LeftTrigger);
        Assert.Equal(200, o.RightTrigger);
        // Only the remapped up half of the stick lets go; the target axis takes the same travel.
        Assert.Equal(-32767, o.LeftStickY);
        Assert.Equal(-20000, o.RightStickX);
    }

    [Fact]
    public void KeyRemapHoldsItsKeyWhilePressedAndReleasesIt()
    {
        var p = new MappingProfile();
        p.KeyRemaps[PadElement.ButtonY] = ConsoleKey.Spacebar;
        p.KeyRemaps[PadElement.DpadUp] = ConsoleKey.Spacebar;
        var engine = new RemapEngine(p);

        // Key-remapped elements leave the pad output, so Y reads false, and two elements naming
        // Spacebar give one held key.
        var o = engine.Apply(new GamepadState { Y = true, DpadUp = true });
        Assert.False(o.Y);
        Assert.Equal(new[] { ConsoleKey.Spacebar }, engine.HeldKeys);
        // Still held while either element that names it is down.
        engine.Apply(new GamepadState { DpadUp = true });
        Assert.Equal(new[] { ConsoleKey.Spacebar }, engine.HeldKeys);
        engine.Apply(default);
        Assert.Empty(engine.HeldKeys);

        engine.Apply(new GamepadState { Y = true });
        // ReleaseAllKeys empties the list even though Y was down in the last state.
        engine.ReleaseAllKeys();
        Assert.Empty(engine.HeldKeys);
    }

    [Fact]
    public void TurboAlternatesEachHalfPeriodFromThePress()
    {
        var p = new MappingProfile();
        p.Turbo[PadElement.ButtonA] = 10; // 100 ms period: on 0..49, off 50..99
        long now = 1000;
        // Phases are counted from 1000, the time of the first Apply with A held.
        var engine = new RemapEngine(p) { Clock = () => now };
        var held = new GamepadState { A = true };

        Assert.True(engine.Apply(held).A);
        now += 49; Assert.True(engine.Apply(held).A);
        now += 1; Assert.False(engine.Apply(held).A);
        now += 50; Assert.True(engine.Apply(held).A);
        // A new press starts again with the on phase.
        Assert.False(engine.Apply(default).A);
        // Had timing run on from 1000, 1175 would be 75 ms into a period, an off phase; it reads
        // on because the new press restarts the count.
        now += 75; Assert.True(engine.Apply(held).A);
    }

    [Fact]
    public void TurboFiresOnlyWhileTheActivatorIsHeld()
    {
        var p = new MappingProfile { TurboActivator = PadElement.LeftShoulder };
        p.Turbo[PadElement.ButtonA] = 10;
        p.PadRemaps[PadElement.ButtonA] = PadElement.ButtonB;
        long now = 0;
        var engine = new RemapEngine(p) { Clock = () => now };

        now = 60; // inside an off phase, were turbo running since 0
        Assert.True(engine.Apply(new GamepadState { A = true }).B);
        now = 0; Assert.True(engine.Apply(new GamepadState { A = true, LeftShoulder = true }).B);
        // With the activator held since 0, 60 falls in an off phase, so B, the remap target of
        // turbo's A, is off, while LeftShoulder itself still passes.
        now = 60;
        var o = engine.Apply(new GamepadState { A = true, LeftShoulder = true });
        Assert.False(o.B);
        Assert.True(o.LeftShoulder);
    }

    [Fact]
    public void EditsToTheProfileNeedANewEngine()
    {
        var p = new MappingProfile();
        // The engine reads the profile when built, so the later remap only shows in a new engine.
        var engine = new RemapEngine(p);
        p.PadRemaps[PadElement.ButtonA] = PadElement.ButtonB;
        Assert.True(engine.Apply(new GamepadState { A = true }).A);
        Assert.True(new RemapEngine(p).Apply(new GamepadState { A = true }).B);
    }
}

public class PadElementsTests
{
    [Fact]
    public void TriggersPressAbove30()
    {
        // 30 does not press and 31 does: triggers press strictly above 30.
        var s = new GamepadState { LeftTrigger = 30, RightTrigger = 31 };
        Assert.False(PadElements.IsPressed(ref s, PadElement.LeftTrigger));
        Assert.True(PadElements.IsPressed(ref s, PadElement.RightTrigger));
    }

    [Fact]
    public void StickDirectionsPressPastHalfTravelWithYUp()
    {
        // 16385 up presses but 16384 right does not, so the threshold is strictly past half;
        // positive Y is up, hence short.MinValue is down.
        var s = new GamepadState { LeftStickY = 16385, LeftStickX = 16384, RightStickY = short.MinValue, RightStickX = -16385 };
        Assert.True(PadElements.IsPressed(ref s, PadElement.LeftStickDirectionUp));
        Assert.False(PadElements.IsPressed(ref s, PadElement.LeftStickDirectionDown));
        Assert.False(PadElements.IsPressed(ref s, PadElement.LeftStickDirectionRight));
        Assert.True(PadElements.IsPressed(ref s, PadElement.RightStickDirectionDown));
        Assert.True(PadElements.IsPressed(ref s, PadElement.RightStickDirectionLeft));
        Assert.False(PadElements.IsPressed(ref s, PadElement.RightStickDirectionRight));
    }

    [Fact]
    public void EveryElementReadsItsOwnPlace()
    {
        // Only the element's own place is set to full travel, and then exactly that element must
        // read pressed, so no two elements share a field.
        foreach (var e in Enum.GetValues<PadElement>())
        {
            GamepadState s = default;
            Assert.False(PadElements.IsPressed(ref s, e));
            // Trigger, Axis and Button return references; Axis also gives the direction's sign, so
            // 32767·sign pushes fully that way.
            if (PadElements.IsTrigger(e)) PadElements.Trigger(ref s, e) = 255;
            else if (PadElements.IsStickDirection(e)) PadElements.Axis(ref s, e, out int sign) = (short)(32767 * sign);
            else PadElements.Button(ref s, e) = true;
            Assert.Equal(new[] { e }, Enum.GetValues<PadElement>().Where(x => PadElements.IsPressed(ref s, x)));
        }
    }
}
