/*
 * Checks that TelemetrySettings read loosely written values, write them through GameConfig and
 * read the same values back, and that Summary shows on or off with the format.
 */
using DraleTro.Launcher.Wheel.Bindings;

namespace DraleTro.Launcher.Tests;

public sealed class TelemetrySettingsTests
{
    [Fact]
    public void SettingsGoIntoTheConfigAndBack()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "draletro.toml");
        File.WriteAllText(file, "telemetry_udp = false\n");
        var telemetry = new TelemetrySettings();
        // "TRUE" enables it and "Horizon" picks that format, but "yes" does not count as true for
        // moving-only.
        telemetry.Load(new Dictionary<string, string>
        {
            ["telemetry_udp"] = "TRUE",
            ["telemetry_udp_format"] = "Horizon",
            ["telemetry_udp_moving_only"] = "yes",
            ["telemetry_udp_target"] = "localhost:20777",
        });
        Assert.Equal((true, true, false, "localhost:20777"),
            (telemetry.Enabled, telemetry.Horizon, telemetry.MovingOnly, telemetry.Target));
        Assert.Equal("On · Horizon", telemetry.Summary());
        telemetry.Horizon = false;
        telemetry.MovingOnly = true;

        GameConfig.Update(file, telemetry.ConfigLines(), backup: false);
        var back = new TelemetrySettings();
        back.Load(GameConfig.Read(file));

        Assert.Equal((true, false, true, "localhost:20777"), (back.Enabled, back.Horizon, back.MovingOnly, back.Target));
        Assert.Equal("On · FM7", back.Summary());
    }

    [Fact]
    public void ATargetWithoutAPortLoadsAsTheDefault()
    {
        var telemetry = new TelemetrySettings();
        // A target without a port is replaced by DefaultTarget, and with telemetry_udp absent the
        // summary reads Off.
        telemetry.Load(new Dictionary<string, string> { ["telemetry_udp_target"] = "localhost" });

        Assert.Equal(TelemetrySettings.DefaultTarget, telemetry.Target);
        Assert.Equal("Off", telemetry.Summary());
    }
}
