/*
 * Tests both sides of device matching. DeviceMatch picks the string stored for a device among
 * those connected. DeviceMatches tests a stored string against one device's name, ids and path.
 */
using DraleTro.Launcher.Wheel.Input;

namespace DraleTro.Launcher.Tests;

public sealed class WheelMathTests
{
    private static Device Build(string name, ushort vendor, ushort product, string path)
        => new() { Name = name, Vendor = vendor, Product = product, Path = path };

    [Fact]
    public void DeviceMatchFallsBackFromIdsToNameToPath()
    {
        var wheel = Build("Wheel Base", 0x1234, 0xbead, "/dev/input/event3");
        var rim = Build("Rim", 0x1234, 0xbead, "/dev/input/event4");
        var shifter = Build("Wheel", 0x1234, 0xbead, "/dev/input/event5");
        var box = Build("Box | 2", 0, 0, "/dev/input/event6");
        var pedals = Build("Pedals", 0x16d0, 0x0d5a, "/dev/input/event7");

        // Ids shared with another device fall back to the name. Zero ids with a name holding a bar
        // go to the path, while a plain name with zero ids stays a name.
        Assert.Equal("16d0:0d5a", WheelMath.DeviceMatch(pedals, [wheel, pedals]));
        Assert.Equal("Rim", WheelMath.DeviceMatch(rim, [wheel, rim]));
        // "Wheel" is part of "Wheel Base", so only the path tells it apart.
        Assert.Equal("path:/dev/input/event5", WheelMath.DeviceMatch(shifter, [wheel, shifter]));
        Assert.Equal("path:/dev/input/event6", WheelMath.DeviceMatch(box, [box]));
        Assert.Equal("Pedals", WheelMath.DeviceMatch(Build("Pedals", 0, 0, ""), [pedals]));
    }

    [Fact]
    public void DeviceMatchesTakesEveryForm()
    {
        bool Matches(string match, string path = "/dev/input/event3")
            => WheelMath.DeviceMatches(match, "Wheel Base", 0x1234, 0xbead, path);

        // A blank match fits any device, and a path match ignores case but never matches an empty
        // path. Anything that is not exactly four hex digits, a colon and four more is a
        // case-insensitive part of the name.
        Assert.True(Matches("  "));
        Assert.True(Matches("path:/DEV/input/event3"));
        Assert.False(Matches("path:", path: ""));
        Assert.True(Matches("1234:BEAD"));
        Assert.True(Matches("wheel b"));
        // Not four hex digits, a colon and four more: tested as a name.
        Assert.False(Matches("12345:bea"));
    }
}
