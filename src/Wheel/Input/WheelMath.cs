//------------------------------------------------------------------------------
// Pure value transforms for wheel mapping. The SDL3 device code only feeds raw
// readings through these and owns no maths of its own.
//------------------------------------------------------------------------------
using System.Linq;

namespace DraleTro.Launcher.Wheel.Input;

public static class WheelMath
{
    // SDL hat bitmask values.
    public const byte HatUp = 0x01;
    public const byte HatRight = 0x02;
    public const byte HatDown = 0x04;
    public const byte HatLeft = 0x08;

    /// <summary>
    /// Raw axis -32768..32767 to a steering reading -32767..32767, scaled by
    /// <paramref name="scalePercent"/> and shrunk by a dead zone around centre.
    /// Invert mirrors the raw range exactly (-value - 1).
    /// </summary>
    public static short SteeringFromAxis(short raw, bool invert, int scalePercent, int deadzonePercent)
    {
        int value = raw;
        if (invert) value = -value - 1; // -32768..32767: exact mirror

        var dead = System.Math.Clamp(deadzonePercent, 0, 50) * 32767 / 100;
        var magnitude = System.Math.Abs(value);
        if (magnitude <= dead) return 0;

        // Example with a 10 % dead zone (dead 3276): raw 16384 gives 13108 * 32767 / 29491 = 14564
        // at 100 % scale. The long type keeps the scale step from overflowing at up to 1000 %.
        long scaled = (magnitude - dead) * 32767L / (32767 - dead);
        scaled = scaled * System.Math.Clamp(scalePercent, 10, 1000) / 100;
        // This also caps raw -32768, whose magnitude is 32768, so the output never reaches -32768.
        scaled = System.Math.Min(scaled, 32767L);
        return (short)(value < 0 ? -scaled : scaled);
    }

    /// <summary>
    /// Raw pedal axis to an output 0..255. An axis reads -32768 (idle) to 32767
    /// (pressed); output 0 is idle, 255 is pressed. Readings inside the dead zone
    /// at the idle end read 0.
    /// </summary>
    public static byte PedalFromAxis(short raw, bool inverted, int deadzonePercent)
    {
        int reading = raw + 32768; // 0 idle .. 65535 fully pressed
        if (inverted) reading = 65535 - reading;
        var dead = System.Math.Clamp(deadzonePercent, 0, 50) * 65535 / 100;
        if (reading <= dead) return 0;
        // Example: a 10 % dead zone (6553) and a half-pressed reading of 32768 give 26215 * 255 /
        // 58982 = 113.
        return (byte)System.Math.Clamp((reading - dead) * 255 / (65535 - dead), 0, 255);
    }

    /// <summary>
    /// A dead band at each end plus a scale between. Values below the bottom band
    /// read 0, above the top band 255, and the travel between the two is stretched
    /// across the full 0..255 range.
    /// </summary>
    public static byte PedalFromAxis(short raw, bool inverted, int bottomPercent,
        int topPercent)
    {
        int reading = raw + 32768;
        if (inverted) reading = 65535 - reading;
        var bottom = System.Math.Clamp(bottomPercent, 0, 50) * 65535 / 100;
        var top = System.Math.Clamp(topPercent, 0, 50) * 65535 / 100;
        // Each band is capped at 50 %, so both at 50 leave a span of 1; Max still keeps the
        // division off zero.
        var span = System.Math.Max(65535 - bottom - top, 1);
        if (reading <= bottom) return 0;
        if (reading >= 65535 - top) return 255;
        // Example: 5 % bands (3276 each) and a reading of 32768 give 29492 * 255 / 58983 = 127.
        return (byte)System.Math.Clamp((reading - bottom) * 255 / span, 0, 255);
    }

    /// <summary>
    /// Whether <paramref name="match"/> names this device. Accepted forms:
    /// empty (match anything), "beef:0001" (vendor:product hex),
    /// "path:..." (SDL device path), otherwise a case-insensitive name substring.
    /// </summary>
    public static bool DeviceMatches(string match, string name, ushort vendor,
        ushort product, string path)
    {
        match = match.Trim();
        if (match.Length == 0) return true;

        if (match.StartsWith("path:", System.StringComparison.OrdinalIgnoreCase))
        {
            // A path that SDL did not report is no match, never everything.
            return path.Length > 0
                && string.Equals(match[5..].Trim(), path, System.StringComparison.OrdinalIgnoreCase);
        }

        // Only exactly four hex digits, a colon and four hex digits qualify; any other string
        // falls through to the name test.
        if (match.Length == 9 && match[4] == ':'
            && ushort.TryParse(match[..4], System.Globalization.NumberStyles.HexNumber,
                   null, out var vid)
            && ushort.TryParse(match[5..], System.Globalization.NumberStyles.HexNumber,
                   null, out var pid))
        {
            return vid == vendor && pid == product;
        }

        return name.Contains(match, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The match string to pin a device by. VID:PID is used whenever the device has
    /// one and no other attached device shares it; otherwise the name, when it is
    /// unique; otherwise the SDL path.
    /// </summary>
    public static string DeviceMatch(Device device, System.Collections.Generic.IEnumerable<Device> all)
    {
        // all is expected to contain device itself, so a count of 1 means no other device shares
        // the value.
        var others = all.ToList();

        // 0000:0000 counts as having no ids.
        if (device.Vendor != 0 || device.Product != 0)
        {
            var sameIds = others.Count(d => d.Vendor == device.Vendor && d.Product == device.Product);
            if (sameIds <= 1) return device.Ids;
        }

        // No unique VID:PID: the name is used when it is enough to tell the device
        // apart. Names holding a separator character are skipped.
        var name = device.Name;
        if (name.Length > 0 && name.IndexOfAny(new[] { '|', ',', '=' }) < 0)
        {
            // Names are counted by substring, the same way DeviceMatches tests a name, so a name
            // contained in another device's name is not unique.
            var sameName = others.Count(d => d.Name.Contains(name, System.StringComparison.OrdinalIgnoreCase));
            if (sameName <= 1) return name;
        }

        // An empty path gives "path:", which DeviceMatches never matches.
        return "path:" + device.Path;
    }

    /// <summary>Hat bit to a short name for the UI ("up" etc.), "?" for anything else.</summary>
    public static string HatName(byte mask) => mask switch
    {
        HatUp => "up",
        HatRight => "right",
        HatDown => "down",
        HatLeft => "left",
        _ => "?"
    };

    /// <summary>Parse a hat name back to its bit, 0 when unknown.</summary>
    public static byte HatFromName(string name) => name.Trim().ToLowerInvariant() switch
    {
        "up" or "1" => HatUp,
        "right" or "2" => HatRight,
        "down" or "4" => HatDown,
        "left" or "8" => HatLeft,
        _ => 0
    };

    /// <summary>First set direction bit, priority up, right, down, left.</summary>
    public static byte FirstHatBit(byte value)
    {
        // A diagonal reports one bit: up+right (0x03) gives up.
        foreach (var bit in new byte[] { HatUp, HatRight, HatDown, HatLeft })
            if ((value & bit) != 0) return bit;
        return 0;
    }

    /// <summary>Signed integer for the UI, using the typographic minus sign.</summary>
    public static string Signed(int value) => value < 0 ? "−" + (-(long)value) : value.ToString();
}
