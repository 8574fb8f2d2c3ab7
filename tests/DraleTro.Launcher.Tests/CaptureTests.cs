/*
 * Drives guided capture against virtual SDL joysticks. Each test begins a Capture for one item,
 * moves inputs through the rig, calls Update and commits the candidate by hand. The constructor
 * sets the pedal axes to their rest positions, and captures measure moves away from those. The
 * tests cover axes, hats, buttons and pedals pushed as buttons. They also cover ignoring small
 * moves, skipping inputs already bound, and resetting the baseline.
 */
using DraleTro.Launcher.Wheel.Bindings;
using DraleTro.Launcher.Wheel.Input;

namespace DraleTro.Launcher.Tests;

/// <summary>Guided capture as the view runs it: poll, Capture.Update, commit the candidate.</summary>
[Collection("SDL")]
public sealed class CaptureTests : IDisposable
{
    private readonly VirtualDevices rig = new();
    private readonly BindingSet set = new();
    private readonly Device wheel, pedals;

    public CaptureTests()
    {
        wheel = rig.Attach("Wheel Base", 0x1234, 0xbead, 6, 16, 1, Sdl.JoystickTypeWheel);
        pedals = rig.Attach("Pedals", 0x16d0, 0x0d5a, 3, 4, 0);
        // Throttle rests at the bottom, brake at the top, the third axis mid-range.
        rig.Axis(pedals, 0, -32768);
        rig.Axis(pedals, 1, 32767);
        rig.Axis(pedals, 2, 0);
    }

    public void Dispose() => rig.Dispose();

    private Capture Begin(string key) => new(set, rig.Manager, set.Get(key));

    private static InputRef Commit(Capture capture)
    {
        capture.Update();
        Assert.True(capture.Detected, "nothing detected for " + capture.Item.Key);
        // The candidate is written to the item here. Later captures on the same set then treat
        // that input as taken, as the throttle capture shows with the wheel axis.
        capture.Item.Input = capture.Candidate;
        return capture.Candidate!;
    }

    [Fact]
    public void AxesAreFoundWithTheirDirection()
    {
        var steering = Begin("STEERING");
        rig.Axis(wheel, 0, -30000);
        var input = Commit(steering);
        Assert.Equal((InputType.Axis, 0, false), (input.Type, input.Index, input.Inverted));
        // CandidateReleased stays false while the axis is away from rest and turns true once it
        // returns to 0.
        Assert.False(steering.CandidateReleased());
        rig.Axis(wheel, 0, 0);
        Assert.True(steering.CandidateReleased());

        var brake = Begin("BRAKE");
        rig.Axis(pedals, 1, -32768);
        input = Commit(brake);
        // The brake rests at 32767 and is pushed to −32768, so it is found inverted and, resting
        // at one end, not mid-range.
        Assert.Equal((pedals.Id, 1, true), (brake.CandidateDevice, input.Index, input.Inverted));
        Assert.False(brake.RestsMidRange);
        rig.Axis(pedals, 1, 32767);

        // The wheel moves further, but it already steers.
        var throttle = Begin("THROTTLE");
        rig.Axis(wheel, 0, 32767);
        rig.Axis(pedals, 0, -8000);
        input = Commit(throttle);
        Assert.Equal((pedals.Id, 0, false), (throttle.CandidateDevice, input.Index, input.Inverted));
    }

    [Fact]
    public void SmallMovesAreIgnoredAndAMidRangeRestIsReported()
    {
        var clutch = Begin("CLUTCH");
        // 15000 from a rest at 0 is too small to detect. The full 32767 is enough, and an axis
        // that started at 0 is flagged by RestsMidRange.
        rig.Axis(pedals, 2, 15000);
        clutch.Update();
        Assert.False(clutch.Detected);

        rig.Axis(pedals, 2, 32767);
        Commit(clutch);
        Assert.True(clutch.RestsMidRange);
    }

    [Fact]
    public void AManualInversionHoldsUntilReset()
    {
        var throttle = Begin("THROTTLE");
        rig.Axis(pedals, 0, 0);
        var input = Commit(throttle);
        // A later Update with the axis at its other end leaves the manual inversion in place.
        throttle.SetInvert(true);
        rig.Axis(pedals, 0, 32767);
        throttle.Update();
        Assert.True(input.Inverted);

        throttle.Reset();
        Assert.False(throttle.Detected);
    }

    [Fact]
    public void ButtonsHatsAndDeepPedalPushesBindAsButtons()
    {
        var a = Begin("A");
        rig.Button(wheel, 5, true);
        var input = Commit(a);
        Assert.Equal((InputType.Button, 5), (input.Type, input.Index));
        Assert.False(a.CandidateReleased());
        rig.Button(wheel, 5, false);
        Assert.True(a.CandidateReleased());

        var up = Begin("DPAD_UP");
        // With up and right held together, the mask taken holds only HatUp, and letting go of up
        // while right stays down counts as a release.
        rig.Hat(wheel, WheelMath.HatUp | WheelMath.HatRight);
        input = Commit(up);
        Assert.Equal((InputType.Hat, WheelMath.HatUp), (input.Type, input.HatMask));
        rig.Hat(wheel, WheelMath.HatRight);
        Assert.True(up.CandidateReleased());
        rig.Hat(wheel, 0);

        // Half a pedal's travel is not enough for a button.
        var lb = Begin("LB");
        // The throttle rests at −32768, so −12768 is 20000 along, about 31 % of its travel, and is
        // ignored. The brake moving from 32767 to 0 covers about half and binds as an inverted
        // axis.
        rig.Axis(pedals, 0, -12768);
        lb.Update();
        Assert.False(lb.Detected);
        rig.Axis(pedals, 1, 0);
        input = Commit(lb);
        Assert.Equal((InputType.Axis, 1, true), (input.Type, input.Index, input.Inverted));
        Assert.False(lb.CandidateReleased());
        rig.Axis(pedals, 1, 32767);
        Assert.True(lb.CandidateReleased());
    }

    [Fact]
    public void ResetTakesAHeldButtonAsTheBaseline()
    {
        var b = Begin("B");
        // A button already held at Reset becomes part of the baseline. It has to be released,
        // polled and pressed again before it is detected.
        rig.Button(wheel, 3, true);
        b.Reset();
        b.Update();
        Assert.False(b.Detected);

        rig.Button(wheel, 3, false);
        b.Update();
        rig.Button(wheel, 3, true);
        Assert.Equal(3, Commit(b).Index);
    }
}
