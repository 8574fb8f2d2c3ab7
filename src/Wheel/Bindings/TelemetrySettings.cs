/*
 * Holds the UDP telemetry settings. Load fills them from a key/value config, and ConfigLines turns
 * them back into key/value assignments, with strings quoted the TOML way. Summary gives a short
 * on/off label with the format.
 */
namespace DraleTro.Launcher.Wheel.Bindings;

/// <summary>
/// The [input] telemetry_udp_* knobs this screen edits.
/// </summary>
public sealed class TelemetrySettings
{
    public const string DefaultPort = ":5300";
    public const string DefaultTarget = "127.0.0.1:5300";

    public bool Enabled { get; set; }
    public string Target { get; set; } = DefaultTarget;
    public bool Horizon { get; set; }
    public bool MovingOnly { get; set; }

    public void Load(IReadOnlyDictionary<string, string> config)
    {
        bool Bool(string key) => config.TryGetValue(key, out var v)
            && v.Equals("true", StringComparison.OrdinalIgnoreCase);

        Enabled = Bool("telemetry_udp");
        MovingOnly = Bool("telemetry_udp_moving_only");
        // A missing format, "fm7" or any other value reads as not Horizon; case is ignored.
        Horizon = config.TryGetValue("telemetry_udp_format", out var fmt)
            && fmt.Equals("horizon", StringComparison.OrdinalIgnoreCase);
        // A target without a colon falls back to DefaultTarget, but any colon passes, so ":5300"
        // is kept as it is.
        Target = config.TryGetValue("telemetry_udp_target", out var t) && t.Contains(':')
            ? t : DefaultTarget;
    }

    public List<(string Key, string Value)> ConfigLines()
    {
        // The format is written as a quoted TOML string, "horizon" or "fm7", while the booleans
        // stay bare.
        return new List<(string Key, string Value)>(4)
        {
            ("telemetry_udp", Enabled ? "true" : "false"),
            ("telemetry_udp_format", Horizon ? "\"horizon\"" : "\"fm7\""),
            ("telemetry_udp_moving_only", MovingOnly ? "true" : "false"),
            ("telemetry_udp_target", BindingSet.TomlString(Target)),
        };
    }

    public string Summary()
    {
        if (!Enabled) return "Off";
        return Horizon ? "On · Horizon" : "On · FM7";
    }
}
