using System.Globalization;
using DraleTro.Launcher.Wheel.Input;

namespace DraleTro.Launcher.Wheel.Bindings;

/// <summary>
/// Button items capture presses; the other kinds capture axis movement.
/// </summary>
public enum BindKind { Steering, Pedal, Button }

/// <summary>
/// Hat inputs also carry a HatMask naming their direction bits.
/// </summary>
public enum InputType { Axis, Button, Hat }

/// <summary>
/// Everything the wheel screen binds and tunes, read from and written to the game config's
/// [input] table. One input is saved as "&lt;match&gt;|&lt;input&gt;": the device match
/// (<see cref="WheelMath.DeviceMatch"/>) and the input as <see cref="InputRef.Describe"/> gives it.
/// </summary>
public sealed class BindingSet
{
    /// <summary>The wheel_ffb_mode values, shown as they are; an unknown mode selects the first.</summary>
    public static readonly string[] FfbModes = ["on", "rumble", "off"];

    /// <summary>Every item, in the order guided setup walks them.</summary>
    public IReadOnlyList<BindingItem> Items { get; } =
    [
        Item("STEERING", BindKind.Steering, "Steering", "Turn the wheel to the left."),
        Item("THROTTLE", BindKind.Pedal, "Throttle", "Press the throttle pedal all the way down."),
        Item("BRAKE", BindKind.Pedal, "Brake", "Press the brake pedal all the way down."),
        Item("CLUTCH", BindKind.Pedal, "Clutch", "Press the clutch pedal all the way down."),
        Item("A", BindKind.Button, "A", "Press the button you want for A."),
        Item("B", BindKind.Button, "B", "Press the button you want for B."),
        Item("X", BindKind.Button, "X", "Press the button you want for X."),
        Item("Y", BindKind.Button, "Y", "Press the button you want for Y."),
        Item("LB", BindKind.Button, "Left bumper", "Press the button you want for the left bumper."),
        Item("RB", BindKind.Button, "Right bumper", "Press the button you want for the right bumper."),
        Item("BACK", BindKind.Button, "Back", "Press the button you want for Back."),
        Item("START", BindKind.Button, "Start", "Press the button you want for Start."),
        Item("LS", BindKind.Button, "Left stick", "Press the button you want for the left stick click."),
        Item("RS", BindKind.Button, "Right stick", "Press the button you want for the right stick click."),
        Item("DPAD_UP", BindKind.Button, "D-pad up", "Push the D-pad or hat up."),
        Item("DPAD_DOWN", BindKind.Button, "D-pad down", "Push the D-pad or hat down."),
        Item("DPAD_LEFT", BindKind.Button, "D-pad left", "Push the D-pad or hat to the left."),
        Item("DPAD_RIGHT", BindKind.Button, "D-pad right", "Push the D-pad or hat to the right."),
        Item("GEAR1", BindKind.Button, "Gear 1", "Move the shifter into gear 1."),
        Item("GEAR2", BindKind.Button, "Gear 2", "Move the shifter into gear 2."),
        Item("GEAR3", BindKind.Button, "Gear 3", "Move the shifter into gear 3."),
        Item("GEAR4", BindKind.Button, "Gear 4", "Move the shifter into gear 4."),
        Item("GEAR5", BindKind.Button, "Gear 5", "Move the shifter into gear 5."),
        Item("GEAR6", BindKind.Button, "Gear 6", "Move the shifter into gear 6."),
        Item("GEARR", BindKind.Button, "Reverse gear", "Move the shifter into reverse."),
    ];

    public BindingItem Steering => Items[0];
    public IEnumerable<BindingItem> Buttons => Items.Where(i => i.Kind == BindKind.Button);
    public BindingItem Get(string key) => Items.First(i => i.Key == key);

    /// <summary>
    /// The force feedback device; with neither this nor FfbDeviceUnresolved set, force feedback
    /// follows the steering device.
    /// </summary>
    public DeviceKey? FfbDevice { get; set; }
    /// <summary>A saved force feedback device match that no connected device answered.</summary>
    public string? FfbDeviceUnresolved { get; set; }
    public string FfbMode { get; set; } = "on";
    public int FfbStrength { get; set; } = 100;
    public int FfbMinForce { get; set; }
    public int FfbSpring { get; set; }
    public int FfbDamper { get; set; }
    public int FfbFriction { get; set; }
    public int FfbInertia { get; set; }
    public int FfbRumbleEngine { get; set; }
    public int FfbRumbleRoad { get; set; }
    public bool FfbInvert { get; set; }
    public bool FfbTrace { get; set; }
    public bool Wheel900 { get; set; }
    public int SteeringScale { get; set; } = 100;
    public int SteeringDeadzone { get; set; }

    /// <summary>Dead bands in percent at each end of every pedal's travel.</summary>
    public Dictionary<string, (int Bottom, int Top)> PedalDeadzones { get; } = new()
    {
        ["THROTTLE"] = (0, 0),
        ["BRAKE"] = (0, 0),
        ["CLUTCH"] = (0, 0),
    };

    private static BindingItem Item(string key, BindKind kind, string label, string prompt)
        => new() { Key = key, Kind = kind, Label = label, Prompt = prompt };

    /// <summary>The config key named after an item, "wheel_throttle" for THROTTLE.</summary>
    private static string ConfigKey(string itemKey) => "wheel_" + itemKey.ToLowerInvariant();

    public static Device? Resolve(DeviceKey? key, IEnumerable<Device> devices)
        => key is null ? null : devices.FirstOrDefault(key.Is);

    /// <summary>A TOML basic string, escaped the way GameConfig.Read reads it back.</summary>
    public static string TomlString(string s)
        => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\t", "\\t") + "\"";

    /// <summary>
    /// Every binding and tuning value from the config; a missing or unparsable value reads as its
    /// default, and malformed inputs and unknown keys are skipped.
    /// </summary>
    public void Load(IReadOnlyDictionary<string, string> config, IEnumerable<Device> devices)
    {
        var connected = devices.ToList();
        string Text(string key) => config.TryGetValue(key, out var v) ? v : "";
        int Int(string key, int fallback) => config.TryGetValue(key, out var v)
            && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : fallback;
        bool Bool(string key) => config.TryGetValue(key, out var v)
            && v.Equals("true", StringComparison.OrdinalIgnoreCase);

        foreach (var item in Items) item.ClearInputs();
        foreach (var item in Items.Where(i => i.Kind != BindKind.Button))
            item.Input = Parse(Text(ConfigKey(item.Key)), connected);
        foreach (var entry in Text("wheel_buttons").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = entry.IndexOf('=');
            var item = eq < 0 ? null : Buttons.FirstOrDefault(b => b.Key == entry[..eq].Trim());
            // The first input of a key becomes its binding, the others its extras.
            if (item is not null && Parse(entry[(eq + 1)..], connected) is { } input) item.AddInput(input);
        }

        var ffb = Text("wheel_ffb_device");
        // "" follows the steering device; DeviceMatches would take it for any device.
        var follow = string.IsNullOrWhiteSpace(ffb);
        var ffbDevice = follow ? null : Find(ffb, connected);
        FfbDevice = ffbDevice is null ? null : DeviceKey.Of(ffbDevice);
        FfbDeviceUnresolved = ffbDevice is null && !follow ? ffb : null;

        FfbMode = config.TryGetValue("wheel_ffb_mode", out var mode) ? mode : "on";
        FfbStrength = Int("wheel_ffb_strength", 100);
        FfbMinForce = Int("wheel_ffb_min_force", 0);
        FfbSpring = Int("wheel_ffb_spring", 0);
        FfbDamper = Int("wheel_ffb_damper", 0);
        FfbFriction = Int("wheel_ffb_friction", 0);
        FfbInertia = Int("wheel_ffb_inertia", 0);
        FfbRumbleEngine = Int("wheel_ffb_rumble_engine", 0);
        FfbRumbleRoad = Int("wheel_ffb_rumble_road", 0);
        FfbInvert = Bool("wheel_ffb_invert");
        FfbTrace = Bool("wheel_ffb_trace");
        Wheel900 = Bool("wheel_900");
        SteeringScale = Int("wheel_steering_scale", 100);
        SteeringDeadzone = Int("wheel_steering_deadzone", 0);
        foreach (var pedal in PedalDeadzones.Keys.ToList())
        {
            var key = ConfigKey(pedal) + "_deadzone_";
            PedalDeadzones[pedal] = (Int(key + "bottom", 0), Int(key + "top", 0));
        }
    }

    /// <summary>Every key Load reads, as "key = value" assignments for GameConfig.Update.</summary>
    public List<(string Key, string Value)> ConfigLines(IEnumerable<Device> devices)
    {
        var connected = devices.ToList();
        string Text(InputRef i) => Match(i.Device, i.Unresolved, connected) + "|" + i.Describe() + (i.Inverted ? " inverted" : "");
        string Int(int value) => value.ToString(CultureInfo.InvariantCulture);
        string Bool(bool value) => value ? "true" : "false";

        var lines = Items.Where(i => i.Kind != BindKind.Button)
            .Select(i => (ConfigKey(i.Key), TomlString(i.Input is null ? "" : Text(i.Input))))
            .ToList();
        lines.Add(("wheel_buttons", TomlString(string.Join(",",
            Buttons.SelectMany(b => b.AllInputs.Select(i => b.Key + "=" + Text(i)))))));
        lines.Add(("wheel_ffb_device", TomlString(Match(FfbDevice, FfbDeviceUnresolved, connected))));
        lines.Add(("wheel_ffb_mode", TomlString(FfbMode)));
        lines.Add(("wheel_ffb_strength", Int(FfbStrength)));
        lines.Add(("wheel_ffb_min_force", Int(FfbMinForce)));
        lines.Add(("wheel_ffb_spring", Int(FfbSpring)));
        lines.Add(("wheel_ffb_damper", Int(FfbDamper)));
        lines.Add(("wheel_ffb_friction", Int(FfbFriction)));
        lines.Add(("wheel_ffb_inertia", Int(FfbInertia)));
        lines.Add(("wheel_ffb_rumble_engine", Int(FfbRumbleEngine)));
        lines.Add(("wheel_ffb_rumble_road", Int(FfbRumbleRoad)));
        lines.Add(("wheel_ffb_invert", Bool(FfbInvert)));
        lines.Add(("wheel_ffb_trace", Bool(FfbTrace)));
        lines.Add(("wheel_900", Bool(Wheel900)));
        lines.Add(("wheel_steering_scale", Int(SteeringScale)));
        lines.Add(("wheel_steering_deadzone", Int(SteeringDeadzone)));
        foreach (var (pedal, (bottom, top)) in PedalDeadzones)
        {
            var key = ConfigKey(pedal) + "_deadzone_";
            lines.Add((key + "bottom", Int(bottom)));
            lines.Add((key + "top", Int(top)));
        }
        return lines;
    }

    private static Device? Find(string match, List<Device> devices)
        => devices.FirstOrDefault(d => WheelMath.DeviceMatches(match, d.Name, d.Vendor, d.Product, d.Path));

    /// <summary>
    /// The device half of a saved input: the connected device's match, else the text it was
    /// loaded with, else the key's vendor:product, or its name when it has no ids. "" for none.
    /// </summary>
    private static string Match(DeviceKey? key, string? unresolved, List<Device> devices)
    {
        if (Resolve(key, devices) is { } device) return WheelMath.DeviceMatch(device, devices);
        if (key is null) return unresolved ?? "";
        return key.Vendor != 0 || key.Product != 0 ? $"{key.Vendor:x4}:{key.Product:x4}" : key.Name;
    }

    /// <summary>One "&lt;match&gt;|&lt;input&gt;" entry, or null when it is malformed.</summary>
    private static InputRef? Parse(string text, List<Device> devices)
    {
        var bar = text.LastIndexOf('|');
        if (bar < 0) return null;
        var match = text[..bar];
        var words = text[(bar + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var inverted = words.Length > 0 && words[^1] == "inverted";
        if (inverted) words = words[..^1];

        InputType type;
        byte mask = 0;
        if (words.Length == 2 && words[0] == "axis") type = InputType.Axis;
        else if (words.Length == 2 && words[0] == "button") type = InputType.Button;
        else if (words.Length == 3 && words[0] == "hat" && (mask = WheelMath.HatFromName(words[2])) != 0) type = InputType.Hat;
        else return null;
        if (!int.TryParse(words[1], NumberStyles.None, CultureInfo.InvariantCulture, out var index)) return null;

        var device = Find(match, devices);
        return new InputRef
        {
            Device = device is null ? null : DeviceKey.Of(device),
            Unresolved = device is null ? match : null,
            Type = type,
            Index = index,
            HatMask = mask,
            Inverted = inverted,
        };
    }

    /// <summary>
    /// The live value of one input of an item on its device: -1..1 for steering, 0..1 for a
    /// pedal, 0 or 1 for anything pressed like a button. An index the device lacks reads as rest.
    /// </summary>
    public void Evaluate(BindingItem item, InputRef input, Device device,
        out double live, out bool pressed, out string show)
    {
        if (input.Type == InputType.Axis)
        {
            var raw = input.Index < device.Axes.Length ? device.Axes[input.Index] : (short)0;
            if (item.Kind == BindKind.Steering)
            {
                live = WheelMath.SteeringFromAxis(raw, input.Inverted, SteeringScale, SteeringDeadzone) / 32767.0;
                pressed = false;
                show = WheelMath.Signed((int)Math.Round(live * 100)) + " %";
                return;
            }
            if (item.Kind == BindKind.Pedal)
            {
                var (bottom, top) = PedalDeadzones[item.Key];
                var p = WheelMath.PedalFromAxis(raw, input.Inverted, bottom, top);
                live = p / 255.0;
                pressed = p > 0;
                show = $"{Math.Round(live * 100)} %";
                return;
            }
            // A pedal or lever bound as a button presses past half of its travel.
            pressed = WheelMath.PedalFromAxis(raw, input.Inverted, 50) > 0;
        }
        else if (input.Type == InputType.Button)
        {
            pressed = input.Index < device.Buttons.Length && device.Buttons[input.Index];
        }
        else
        {
            pressed = input.Index < device.Hats.Length && (device.Hats[input.Index] & input.HatMask) != 0;
        }
        live = pressed ? 1 : 0;
        show = pressed ? "pressed" : "";
    }

    /// <summary>
    /// Every item's Value, Pressed and ValueText from its inputs on the connected devices; a
    /// button is pressed by any of its inputs, and an item with nothing connected reads at rest.
    /// </summary>
    public void UpdateLive(IEnumerable<Device> devices)
    {
        var connected = devices.ToList();
        foreach (var item in Items)
        {
            double live = 0;
            var pressed = false;
            var show = "";
            // Only buttons hold extras, so steering and pedals read their bound input alone.
            foreach (var input in item.AllInputs)
            {
                if (Resolve(input.Device, connected) is not { } device) continue;
                Evaluate(item, input, device, out live, out pressed, out show);
                if (pressed) break;
            }
            item.Value = live;
            item.Pressed = pressed;
            item.ValueText = show;
        }
    }
}
