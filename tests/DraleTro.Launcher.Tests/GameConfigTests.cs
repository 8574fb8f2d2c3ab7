/*
 * Covers GameConfig's text handling of draletro.toml. Update rewrites existing top-level keys in
 * place, adds missing ones under a marker comment before the first table, and can write a
 * byte-for-byte backup. Read returns unquoted top-level values and stops at the first table. When
 * an [input] table exists, both work inside that table instead. Find depends on environment
 * variables and runs in its own collection.
 */
using System.Text;
using DraleTro.Launcher.Wheel.Bindings;

namespace DraleTro.Launcher.Tests;

public sealed class GameConfigTests
{
    private static string TempFile(string text, bool bom = false)
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "draletro.toml");
        File.WriteAllText(file, text, new UTF8Encoding(bom));
        return file;
    }

    [Fact]
    public void UpdateReplacesInPlaceAndAddsMissingKeysBeforeTheFirstSection()
    {
        var before = "# comment\r\nwheel_900 = false # old\r\ntelemetry_udp_format = \"fm7\"\r\n\r\n[graphics]\r\nwheel_900 = false\r\n";
        // The file has a BOM and CRLF endings, and Update keeps both.
        var file = TempFile(before, bom: true);

        var backup = GameConfig.Update(file, [("wheel_900", "true"), ("telemetry_udp", "true")], backup: false);

        Assert.Null(backup);
        // The replaced line drops its trailing comment, and the [graphics] key of the same name is
        // left alone.
        Assert.Equal(
            "\uFEFF# comment\r\nwheel_900 = true\r\ntelemetry_udp_format = \"fm7\"\r\n\r\n"
            + "# Set by the DraleTro launcher's wheel screen\r\ntelemetry_udp = true\r\n[graphics]\r\nwheel_900 = false\r\n",
            Encoding.UTF8.GetString(File.ReadAllBytes(file)));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)!));

        var saved = File.ReadAllBytes(file);
        // The default call makes a backup and returns its path: the file name plus .wheel-backup-
        // and a suffix, holding the bytes from before this update.
        backup = GameConfig.Update(file, [("wheel_900", "false")]);

        Assert.Equal(saved, File.ReadAllBytes(backup!));
        Assert.StartsWith(file + ".wheel-backup-", backup);
    }

    [Fact]
    public void ReadUnquotesStringsDropsCommentsAndStopsAtTheFirstSection()
    {
        // Double-quoted values have escapes decoded and single-quoted ones are taken literally.
        // Comments and lines without a key are dropped, and a repeated key keeps its last value.
        var file = TempFile(string.Join("\n",
            "name = \"a \\\"quoted\\\" \\\\ path\\twith\\nlines\"   # comment",
            "literal = 'C:\\raw\\path' # comment",
            "number = 42 # trailing",
            "# whole line",
            "no assignment",
            "= 1",
            "number = 43",
            "[graphics]",
            "after = 1"));

        var values = GameConfig.Read(file);

        Assert.Equal(new Dictionary<string, string>
        {
            ["name"] = "a \"quoted\" \\ path\twith\nlines",
            ["literal"] = "C:\\raw\\path",
            ["number"] = "43",
        }, values);
    }

    [Fact]
    public void UnderAnInputHeaderThatTableIsReadAndUpdated()
    {
        // With an [input] table present, keys above it and in [graphics] are ignored, and a new
        // key goes at the end of [input], before [graphics].
        var file = TempFile("version = 3\n[input]\nwheel_900 = false\ntelemetry_udp = false\n[graphics]\ntelemetry_udp = true\n");

        Assert.Equal(new Dictionary<string, string> { ["wheel_900"] = "false", ["telemetry_udp"] = "false" }, GameConfig.Read(file));

        GameConfig.Update(file, [("telemetry_udp", "true"), ("wheel_steering", "\"\"")], backup: false);

        Assert.Equal(
            "version = 3\n[input]\nwheel_900 = false\ntelemetry_udp = true\n"
            + "# Set by the DraleTro launcher's wheel screen\nwheel_steering = \"\"\n[graphics]\ntelemetry_udp = true\n",
            File.ReadAllText(file));
    }

    [Fact]
    public void WhatTomlStringWritesReadGivesBack()
    {
        var text = "tab\there \"quoted\" back\\slash\nnext";
        var file = TempFile("");
        GameConfig.Update(file, [("key", BindingSet.TomlString(text))], backup: false);

        Assert.Equal(text, GameConfig.Read(file)["key"]);
    }
}

[Collection("Environment")]
public sealed class GameConfigFindTests
{
    [Fact]
    public void FindListsTheStateRootConfigAndSnapshotConfigsNewestFirst()
    {
        var state = Directory.CreateTempSubdirectory().FullName;
        var install = Directory.CreateTempSubdirectory().FullName;
        var stateConfig = Path.Combine(state, "config", "draletro.toml");
        var snapshotConfig = Path.Combine(install, "source", "snap1", ".local", "preview", "config", "draletro.toml");
        foreach (var file in new[] { stateConfig, snapshotConfig })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, "");
        }
        // The state config is made an hour older, so the snapshot config is the newest.
        File.SetLastWriteTimeUtc(stateConfig, DateTime.UtcNow.AddHours(-1));

        // Both variables are restored in finally, and the Environment collection keeps such tests
        // from running at the same time.
        var saved = (Environment.GetEnvironmentVariable("DRALETRO_STATE_ROOT"), Environment.GetEnvironmentVariable("DRALETRO_INSTALL_ROOT"));
        Environment.SetEnvironmentVariable("DRALETRO_STATE_ROOT", state);
        Environment.SetEnvironmentVariable("DRALETRO_INSTALL_ROOT", install);
        try
        {
            var found = GameConfig.Find();

            Assert.True(found.IndexOf(snapshotConfig) >= 0 && found.IndexOf(snapshotConfig) < found.IndexOf(stateConfig));
        }
        finally
        {
            Environment.SetEnvironmentVariable("DRALETRO_STATE_ROOT", saved.Item1);
            Environment.SetEnvironmentVariable("DRALETRO_INSTALL_ROOT", saved.Item2);
        }
    }
}
