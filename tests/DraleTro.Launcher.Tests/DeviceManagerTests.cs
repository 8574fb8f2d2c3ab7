/*
 * Checks DeviceManager through virtual SDL joysticks. Attaching raises DevicesChanged once and
 * fills in the device's name, ids and summary. Each input change becomes the Activity text. A
 * force-feedback test on a device without haptics returns an error message instead of throwing.
 */
using DraleTro.Launcher.Wheel.Input;

namespace DraleTro.Launcher.Tests;

[Collection("SDL")]
public sealed class DeviceManagerTests
{
    [Fact]
    public void AnAttachedDeviceIsListedAndItsInputShowsAsActivity()
    {
        using var rig = new VirtualDevices();
        var changes = 0;
        rig.Manager.DevicesChanged += () => changes++;

        var wheel = rig.Attach("Wheel Base", 0x1234, 0xbead, 6, 16, 1, Sdl.JoystickTypeWheel);

        Assert.Equal(1, changes);
        Assert.Equal(("Wheel Base", "1234:bead"), (wheel.Name, wheel.Ids));
        Assert.Equal("1234:bead · 6 axes · 16 buttons · 1 hat", wheel.Summary);
        Assert.False(wheel.IsActive);

        rig.Axis(wheel, 2, -30000);
        // Activity describes only the latest change, here an axis with its signed value.
        Assert.Equal("axis 2  −30000", wheel.Activity);
        Assert.True(wheel.IsActive);
        rig.Button(wheel, 7, true);
        Assert.Equal("button 7 down", wheel.Activity);
        rig.Hat(wheel, WheelMath.HatLeft);
        Assert.Equal("hat 0 left", wheel.Activity);
    }

    [Fact]
    public async Task ForceFeedbackOnADeviceWithoutItIsRefused()
    {
        using var rig = new VirtualDevices();
        var pedals = rig.Attach("Pedals", 0x16d0, 0x0d5a, 3, 0, 0);

        var result = await rig.Manager.TestForceAsync(pedals, reverse: false);

        Assert.False(pedals.Haptic);
        Assert.StartsWith("Could not open force feedback", result);
    }
}
