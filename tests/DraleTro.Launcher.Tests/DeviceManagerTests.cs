using DraleTro.Launcher.Wheel.Input;

namespace DraleTro.Launcher.Tests;

[Collection("SDL")]
public sealed class DeviceManagerTests
{
    [Fact]
    public void Smoke()
    {
        using var rig = new VirtualDevices();
        var wheel = rig.Attach("Wheel Base", 0x1234, 0xbead, 6, 16, 1, 2);
        rig.Axis(wheel, 0, -30000);
        Assert.Equal(-30000, wheel.Axes[0]);
        Assert.Equal("", wheel.Path);
    }
}
