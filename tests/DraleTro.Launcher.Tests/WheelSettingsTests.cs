/*
 * Round-trips WheelSettings through its JSON file. XDG_DATA_HOME points at a temporary folder,
 * which LocalApplicationData follows on Linux, and is restored afterwards.
 */
using DraleTro.Launcher.Wheel;

namespace DraleTro.Launcher.Tests;

[Collection("Environment")]
public sealed class WheelSettingsTests
{
    [Fact]
    public void WhatSaveWroteLoadReads()
    {
        var before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var home = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try
        {
            Assert.Empty(WheelSettings.Load().ExpandedCards);

            var settings = new WheelSettings();
            settings.ExpandedCards["ffb"] = true;
            settings.ExpandedCards["devices"] = false;
            settings.Save();

            Assert.Equal(settings.ExpandedCards, WheelSettings.Load().ExpandedCards);

            // A corrupt file loads as empty settings instead of failing.
            File.WriteAllText(Path.Combine(home, "DraleTro", "wheel-settings.json"), "{ not json");
            Assert.Empty(WheelSettings.Load().ExpandedCards);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
        }
    }
}
