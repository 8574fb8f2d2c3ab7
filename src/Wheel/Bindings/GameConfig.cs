using System.Diagnostics;
using System.Text;

namespace DraleTro.Launcher.Wheel.Bindings;

/// <summary>
/// Locating the game's config and rewriting it without disturbing the
/// player's comments and layout.
///
/// The edit is line-based on purpose: re-serialising the whole TOML would
/// discard the comments and arrangement the installer maintains, so each
/// setting is replaced in place, and settings that are absent are added at
/// the end of the [input] table — never somewhere a later section claims
/// them.
/// </summary>
public static class GameConfig
{
    /// <summary>
    /// Returns every config found, newest write first; the list is empty when none exist.
    /// </summary>
    public static List<string> Find()
    {
        // Data folders whose preview snapshots may hold a config, and the
        // configs found so far.
        var roots = new List<string>();
        var found = new List<string>();

        void AddFile(string? file)
        {
            // File.Exists is false for null, so a missing environment value needs no separate
            // check.
            if (!File.Exists(file)) return;
            // Absolute, so the same config reached twice counts once.
            found.Add(Path.GetFullPath(file!));
        }

        var stateRoot = Environment.GetEnvironmentVariable("DRALETRO_STATE_ROOT");
        // The state root points straight at a config, not at snapshot folders.
        if (!string.IsNullOrEmpty(stateRoot))
            AddFile(Path.Combine(stateRoot, "config", "draletro.toml"));

        var installRoot = Environment.GetEnvironmentVariable("DRALETRO_INSTALL_ROOT");
        if (!string.IsNullOrEmpty(installRoot)) roots.Add(installRoot);

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // The installer names the data folder that has been applied to a game.
        var marker = Path.Combine(localAppData, "DraleTro", "install-root.txt");
        try
        {
            if (File.Exists(marker))
            {
                var root = File.ReadAllText(marker).Trim();
                if (root.Length > 0) roots.Add(root);
            }
        }
        catch (IOException) { }

        roots.Add(Path.Combine(localAppData, "DraleTro"));

        // A data\ folder next to the launcher, or one folder up, as in the
        // dev build under the repository.
        foreach (var directory in new[] {
            Path.GetDirectoryName(Environment.ProcessPath),
            AppContext.BaseDirectory,
        })
        {
            if (directory is null) continue;
            roots.Add(Path.Combine(directory, "data"));
            var up = Path.GetDirectoryName(directory);
            if (up is not null) roots.Add(Path.Combine(up, "data"));
        }

        foreach (var root in roots)
        {
            var source = Path.Combine(root, "source");
            if (!Directory.Exists(source)) continue;
            try
            {
                foreach (var snapshot in Directory.EnumerateDirectories(source))
                    AddFile(Path.Combine(snapshot, ".local", "preview", "config", "draletro.toml"));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // The most recently written config first.
        return found
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(path => File.GetLastWriteTimeUtc(path))
            .ToList();
    }

    /// <summary>The mod can act on a running game, so the screen should
    /// say so rather than leaving the fields silently inert.</summary>
    public static bool GameRunning()
        => Process.GetProcessesByName("draletro").Length > 0;

    /// <summary>The subset of settings this screen owns.</summary>
    public static Dictionary<string, string> Read(string file)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var all = File.ReadAllLines(file);
        // From the [input] header on, or from the file start when there is none.
        foreach (var raw in all.Skip(Array.FindIndex(all, line => line.Trim() == "[input]") + 1))
        {
            var line = raw.Trim();
            // Stops at the next section header, so same-named keys in later tables are never
            // read.
            if (line.StartsWith('[')) break;      // only [input] matters here
            if (line.Length == 0 || line.StartsWith('#')) continue;

            var eq = line.IndexOf('=');
            // Lines with no '=' or nothing before it are skipped.
            if (eq <= 0) continue;

            var key = line[..eq].Trim();
            var value = line[(eq + 1)..].Trim();

            if (value.StartsWith('"'))
            {
                // \n and \t are unescaped; any other escaped character is
                // kept as itself.
                var text = new StringBuilder();
                // Starting at 1 skips the opening quote; an unterminated string runs to the line
                // end.
                for (var i = 1; i < value.Length; i++)
                {
                    var c = value[i];
                    if (c == '\\' && i + 1 < value.Length)
                    {
                        var e = value[++i];
                        text.Append(e switch { 'n' => '\n', 't' => '\t', _ => e });
                        continue;
                    }
                    if (c == '"') break;
                    text.Append(c);
                }
                value = text.ToString();
            }
            else if (value.StartsWith('\''))
            {
                var end = value.IndexOf('\'', 1);  // toml++ literal strings never escape
                value = end > 0 ? value[1..end] : value[1..];
            }
            else
            {
                var comment = value.IndexOf('#');
                if (comment >= 0) value = value[..comment].Trim();
            }

            // A repeated key keeps its last value.
            values[key] = value;
        }
        return values;
    }

    /// <summary>
    /// Replaces the given assignments in place and adds the missing as a block
    /// right before the [input] table's end (the first later section).
    /// Returns the backup path.
    /// </summary>
    public static string? Update(
        string file,
        IReadOnlyList<(string Key, string Value)> lines,
        bool backup = true)
    {
        var raw = File.ReadAllBytes(file);
        var bom = raw.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF });
        // ReadAllText drops a BOM, so its presence is taken from the raw bytes.
        var original = File.ReadAllText(file);

        var newline = original.Contains("\r\n") ? "\r\n" : "\n";
        var text = original.Replace("\r\n", "\n").Split('\n').ToList();
        // Drops the empty piece after the final newline so writing back doesn't add a blank line.
        if (text.Count > 0 && text[^1].Length == 0) text.RemoveAt(text.Count - 1);

        // The settings run from the [input] header (or the file start when there is none) to the
        // next section header (or file end).
        var inputHeader = text.FindIndex(line => line.Trim() == "[input]");
        var inputEnd = text.FindIndex(inputHeader + 1, line => line.TrimStart().StartsWith('['));
        if (inputEnd < 0) inputEnd = text.Count;

        var missing = new List<string>();
        foreach (var (key, value) in lines)
        {
            var replaced = false;
            for (var i = inputHeader + 1; i < inputEnd; i++)
            {
                var trimmed = text[i].Trim();
                // The prefix test plus the '=' check stop "telemetry_udp" matching
                // "telemetry_udp_format = ...". Every matching line is rewritten, losing its
                // indentation and trailing comment.
                if (!trimmed.StartsWith(key, StringComparison.Ordinal)) continue;
                if (trimmed[key.Length..].TrimStart().StartsWith('=') is not true) continue;
                text[i] = $"{key} = {value}";
                replaced = true;
            }
            if (!replaced) missing.Add($"{key} = {value}");
        }

        if (missing.Count > 0)
        {
            // The header line is added on each save that appends missing keys.
            missing.Insert(0, "# Set by the DraleTro launcher's wheel screen");
            text.InsertRange(inputEnd, missing);
        }

        string? backupPath = null;
        if (backup)
        {
            // Named to the second; a second save within that second overwrites the backup.
            backupPath = $"{file}.wheel-backup-{DateTime.Now:yyyyMMdd-HHmmss}";
            File.Copy(file, backupPath, true);
        }

        // Through a temp file and a move, so an interrupted write cannot
        // leave the config half-written. The byte-order mark and the line
        // ending are carried over.
        var temporary = file + ".tmp";
        File.WriteAllText(temporary, string.Join(newline, text) + newline,
                          new UTF8Encoding(bom));
        File.Move(temporary, file, overwrite: true);
        return backupPath;
    }
}
