/*
 * Exercises BindingSet the way the config file and the live view use it. Bindings and
 * force-feedback tuning are written with ConfigLines, merged into a TOML file by
 * GameConfig.Update, and read back through GameConfig.Read and Load against a list of connected
 * devices. Other tests feed Load hand-written values to check unknown, malformed and missing
 * entries. UpdateLive and Evaluate are driven with raw axis and button values to check scale, dead
 * zones and button thresholds. Devices are plain objects built in memory.
 */
using DraleTro.Launcher.Wheel.Bindings;
using DraleTro.Launcher.Wheel.Input;

namespace DraleTro.Launcher.Tests;

public sealed class BindingSetTests
{
    /// <summary>
    /// Box has vendor and product zero, so unlike the wheel and pedals it is saved by its name.
    /// </summary>
    private static readonly Device Wheel = Build(1, "Wheel Base", 0x1234, 0xbead, haptic: true);
    private static readonly Device Pedals = Build(2, "Pedals", 0x16d0, 0x0d5a);
    private static readonly Device Box = Build(3, "Button Box", 0, 0);

    private static Device Build(uint id, string name, ushort vendor, ushort product, bool haptic = false) => new()
    {
        Id = id, Name = name, Vendor = vendor, Product = product, Haptic = haptic,
        Axes = new short[6], Buttons = new bool[16], Hats = new byte[1],
    };

    private static InputRef On(Device d, InputType type, int index, byte hat = 0, bool inverted = false)
        => new() { Device = DeviceKey.Of(d), Type = type, Index = index, HatMask = hat, Inverted = inverted };

    /// <summary>Saves the set into a fresh draletro.toml and loads it back into a new set.</summary>
    private static BindingSet RoundTrip(BindingSet set, Device[] saved, Device[] loaded)
    {
        // Each call writes into its own temporary folder, so tests never share a config file.
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "draletro.toml");
        File.WriteAllText(file, "version = 3\n\n[graphics]\nwidth = 1920\n");
        GameConfig.Update(file, set.ConfigLines(saved), backup: false);
        var back = new BindingSet();
        back.Load(GameConfig.Read(file), loaded);
        return back;
    }

    [Fact]
    public void EveryKindOfInputIsSavedAndLoadedBack()
    {
        var set = new BindingSet();
        set.Steering.Input = On(Wheel, InputType.Axis, 0);
        set.Get("THROTTLE").Input = On(Pedals, InputType.Axis, 1, inverted: true);
        set.Get("BRAKE").Input = On(Pedals, InputType.Axis, 2);
        set.Get("A").Input = On(Wheel, InputType.Button, 5);
        set.Get("A").AddInput(On(Box, InputType.Button, 3));
        set.Get("DPAD_LEFT").Input = On(Wheel, InputType.Hat, 0, WheelMath.HatLeft);
        set.Get("LB").Input = On(Wheel, InputType.Axis, 5, inverted: true);
        Device[] devices = [Wheel, Pedals, Box];

        var back = RoundTrip(set, devices, devices);

        Assert.Equal(set.Items.Select(i => i.BindingText), back.Items.Select(i => i.BindingText));
        Assert.Equal(set.Items.Select(i => i.Invert), back.Items.Select(i => i.Invert));
        Assert.Equal("Not bound", back.Get("CLUTCH").BindingText);
        Assert.Equal(WheelMath.HatLeft, back.Get("DPAD_LEFT").Input!.HatMask);
    }

    [Fact]
    public void AnInputOnADisconnectedDeviceKeepsItsMatchUntilTheDeviceIsBack()
    {
        // The stored form is a device match, a bar, then the input: the wheel's ids, axis 0,
        // inverted.
        var config = new Dictionary<string, string> { ["wheel_steering"] = "1234:bead|axis 0 inverted" };
        var set = new BindingSet();

        set.Load(config, []);

        // With no devices connected the input loads with a null Device, yet ConfigLines still
        // writes the original string back, so saving keeps the binding.
        Assert.Null(set.Steering.Input!.Device);
        Assert.Equal("1234:bead (not connected)", set.Steering.DeviceText);
        Assert.Contains(("wheel_steering", "\"1234:bead|axis 0 inverted\""), set.ConfigLines([]));

        set.Load(config, [Pedals, Wheel]);

        Assert.Equal(DeviceKey.Of(Wheel), set.Steering.Input!.Device);
        Assert.True(set.Steering.Invert);
    }

    [Fact]
    public void ADeviceKeyThatIsNotConnectedIsSavedByIdsOrByName()
    {
        var set = new BindingSet();
        set.Steering.Input = On(Wheel, InputType.Axis, 0);
        set.Get("A").Input = On(Box, InputType.Button, 1);

        var lines = set.ConfigLines([]);

        // All buttons share one wheel_buttons value, each entry written as KEY=match|input.
        Assert.Contains(("wheel_steering", "\"1234:bead|axis 0\""), lines);
        Assert.Contains(("wheel_buttons", "\"A=Button Box|button 1\""), lines);
    }

    [Fact]
    public void TuningRoundTripsAndMissingKeysReadAsDefaults()
    {
        var set = new BindingSet
        {
            FfbDevice = DeviceKey.Of(Wheel), FfbMode = "rumble", FfbStrength = 80, FfbMinForce = 5,
            FfbSpring = 10, FfbDamper = 15, FfbFriction = 20, FfbInertia = 25, FfbRumbleEngine = 30,
            FfbRumbleRoad = 35, FfbInvert = true, FfbTrace = true, Wheel900 = true,
            SteeringScale = 150, SteeringDeadzone = 4,
        };
        set.PedalDeadzones["BRAKE"] = (3, 7);

        // The set is saved with the wheel first and loaded with the pedals first, so the ffb
        // device is found by its match and not by list position.
        var back = RoundTrip(set, [Wheel, Pedals], [Pedals, Wheel]);

        Assert.Equal(set.ConfigLines([Wheel]), back.ConfigLines([Wheel]));
        Assert.Equal(DeviceKey.Of(Wheel), back.FfbDevice);

        // Loading without the wheel leaves FfbDevice null but keeps the stored match in
        // FfbDeviceUnresolved, which ConfigLines writes back.
        var unplugged = RoundTrip(set, [Wheel, Pedals], [Pedals]);
        Assert.Null(unplugged.FfbDevice);
        Assert.Equal("1234:bead", unplugged.FfbDeviceUnresolved);
        Assert.Contains(("wheel_ffb_device", "\"1234:bead\""), unplugged.ConfigLines([Pedals]));

        // A non-numeric strength falls back to its default, and so does every key missing from
        // this dictionary. The lines then equal a new set's, with strength 100 and mode "on".
        back.Load(new Dictionary<string, string> { ["wheel_ffb_strength"] = "strong" }, [Wheel]);
        Assert.Equal(new BindingSet().ConfigLines([]), back.ConfigLines([]));
        Assert.Contains(("wheel_ffb_strength", "100"), back.ConfigLines([]));
        Assert.Contains(("wheel_ffb_mode", "\"on\""), back.ConfigLines([]));
    }

    [Fact]
    public void MalformedInputsAndUnknownKeysAreSkipped()
    {
        // Each entry breaks a different rule. Steering lacks a device match, throttle names an
        // unknown hat direction and brake an unknown input kind. The button list has an unknown
        // key and a negative index. Only X survives, so one bad button entry does not drop the
        // rest.
        var set = new BindingSet();
        set.Load(new Dictionary<string, string>
        {
            ["wheel_steering"] = "axis 0",
            ["wheel_throttle"] = "1234:bead|hat 0 sideways",
            ["wheel_brake"] = "1234:bead|lever 2",
            ["wheel_buttons"] = "NOPE=1234:bead|button 1,B=1234:bead|button -1,X=1234:bead|button 2",
        }, [Wheel]);

        Assert.Equal(["X"], set.Items.Where(i => i.IsBound).Select(i => i.Key));
    }

    [Fact]
    public void LiveValuesFollowScaleDeadzonesAndEveryInputOfAButton()
    {
        var wheel = Build(1, "Wheel Base", 0x1234, 0xbead);
        var box = Build(3, "Button Box", 0, 0);
        var set = new BindingSet { SteeringScale = 200, SteeringDeadzone = 10 };
        // The throttle gets a band at each end of its travel. Later, −31000 sits about 2.7 % up
        // the travel, inside the bottom band, and 31000 about 97.3 %, past the top one.
        set.PedalDeadzones["THROTTLE"] = (5, 5);
        set.Steering.Input = On(wheel, InputType.Axis, 0);
        set.Get("THROTTLE").Input = On(wheel, InputType.Axis, 1);
        set.Get("A").Input = On(wheel, InputType.Button, 5);
        set.Get("A").AddInput(On(box, InputType.Button, 3));

        // 16384 is 14564 past a 10 % dead zone, doubled by the scale.
        wheel.Axes[0] = 16384;
        wheel.Axes[1] = 0;
        // A is held only through its extra input on the box, and Pressed still turns true.
        box.Buttons[3] = true;
        set.UpdateLive([wheel, box]);

        // 29128 / 32767 ≈ 0.889, shown as 89 %. The throttle at axis 0 is halfway through its
        // travel, shows 50 % and counts as pressed.
        Assert.Equal(29128 / 32767.0, set.Steering.Value, 4);
        Assert.Equal("89 %", set.Steering.ValueText);
        Assert.Equal("50 %", set.Get("THROTTLE").ValueText);
        Assert.True(set.Get("THROTTLE").Pressed);
        Assert.True(set.Get("A").Pressed);
        Assert.Equal("pressed", set.Get("A").ValueText);
        Assert.Equal(1, set.Get("A").Value);

        // Within the bottom band a pedal reads 0, past the top band it is full.
        wheel.Axes[1] = -31000;
        set.Evaluate(set.Get("THROTTLE"), set.Get("THROTTLE").Input!, wheel, out var live, out var pressed, out var show);
        Assert.Equal((0.0, false, "0 %"), (live, pressed, show));
        wheel.Axes[1] = 31000;
        set.Evaluate(set.Get("THROTTLE"), set.Get("THROTTLE").Input!, wheel, out live, out pressed, out show);
        Assert.Equal((1.0, true, "100 %"), (live, pressed, show));

        // With the box gone, nothing presses A.
        set.UpdateLive([wheel]);
        Assert.False(set.Get("A").Pressed);
        Assert.Equal("", set.Get("A").ValueText);
    }

    [Fact]
    public void APedalBoundAsAButtonPressesPastHalfItsTravel()
    {
        var set = new BindingSet();
        // LB is a button item bound to an inverted axis. Inverted, +1000 is just short of half the
        // travel and stays released, while −1000 is just past half and presses with value 1.
        var lever = On(Wheel, InputType.Axis, 5, inverted: true);
        var device = Build(1, "Wheel Base", 0x1234, 0xbead);

        device.Axes[5] = 1000;
        set.Evaluate(set.Get("LB"), lever, device, out _, out var pressed, out _);
        Assert.False(pressed);
        device.Axes[5] = -1000;
        set.Evaluate(set.Get("LB"), lever, device, out var live, out pressed, out var show);
        Assert.Equal((1.0, true, "pressed"), (live, pressed, show));
    }
}
