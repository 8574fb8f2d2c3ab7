using System.Diagnostics;
using System.IO;
using System.Text;

namespace DraleTro.Launcher.Wheel.Diagnostics;

/// <summary>
/// A diagnostic log, written to the given directory, or under %TEMP% when that
/// is not writable. Every write is flushed as it happens: if the process is
/// killed the log is still there, and truncated to where it stopped.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    private static StreamWriter? writer;
    private static Thread? watchdog;
    /// <summary>Where the step watchdog is allowed to run. It is off for most of
    /// the process's life: a window that is hidden, or that the user has left,
    /// does not pump messages either, and a log that says the UI thread is
    /// stuck every few seconds when nothing is stuck is worse than useless.</summary>
    private static volatile bool watching;

    /// <summary>What the UI thread is doing right now. The watchdog reports it.</summary>
    private static volatile string step = "starting";

    /// <summary>The real time the UI thread last proved it is alive, as ticks.
    /// A stopped <see cref="Stopwatch"/> reports the same value forever, so the
    /// watchdog compares clocks that both keep moving.</summary>
    private static long lastBeat = Environment.TickCount64;

    public static string? FilePath { get; private set; }

    public static void Start(string directory)
    {
        // Start runs once. A second call keeps the first file and watchdog and writes no second
        // header.
        if (writer is not null)
        {
            return;
        }

        string[] args = Environment.GetCommandLineArgs()[1..];

        // the first directory that can actually be written to
        var candidates = new[] { directory ?? "", Path.GetTempPath() };
        // A null directory turns into an empty entry and is skipped. If neither place can be
        // written, writer stays null, FilePath stays null and every Write does nothing.
        foreach (var d in candidates)
        {
            if (d.Length == 0)
            {
                continue;
            }
            try
            {
                Directory.CreateDirectory(d);
                var path = Path.Combine(d, "wheel-setup.log");
                // Create wipes the previous run's log. ReadWrite sharing lets the file be opened
                // while this process is still writing it.
                writer = new StreamWriter(
                    new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite),
                    new UTF8Encoding(false))
                {
                    AutoFlush = true,
                };
                FilePath = path;
                break;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // try the next one
            }
        }

        var version = typeof(Log).Assembly.GetName().Version;
        Write($"DraleTro wheel setup (launcher {version}) started");
        Write("  exe: " + Environment.ProcessPath);
        Write("  args: " + string.Join(' ', args));
        Write($"  OS: {Environment.OSVersion}, 64-bit process: {Environment.Is64BitProcess}, .NET {Environment.Version}");
        Write("  extracted to: " + AppContext.BaseDirectory);

        var running = Process.GetProcesses().Any(p => p.ProcessName.Contains("EmuWheel", StringComparison.OrdinalIgnoreCase));
        Write($"  EmuWheel running: {running}");

        // A background thread, so its endless loop never keeps the process alive.
        watchdog = new Thread(Watch) { IsBackground = true, Name = "watchdog" };
        watchdog.Start();
    }

    public static void Write(string message)
    {
        // For example "14:03:07.512 +   2.345 [ 1] message": wall clock, seconds since start
        // padded to 8 characters, then the managed thread id.
        var line = $"{DateTime.Now:HH:mm:ss.fff} +{Clock.Elapsed.TotalSeconds,8:F3} [{Environment.CurrentManagedThreadId,2}] {message}";
        // Lines from different threads go out whole and in order, never interleaved.
        lock (Gate)
        {
            try
            {
                writer?.WriteLine(line);
            }
            catch (IOException)
            {
                // a log must never be the thing that brings the app down
            }
        }
    }

    public static void Error(string context, Exception e) => Write($"ERROR {context}: {e}");

    /// <summary>Say what the UI thread is about to do. Cheap; call it freely.</summary>
    public static void Step(string what) => step = what;

    /// <summary>The UI thread is doing something: reading, painting, answering
    /// input. Call it from anywhere that runs on that thread; it is how the
    /// watchdog knows the difference between working and wedged.</summary>
    public static void Beat() => Interlocked.Exchange(ref lastBeat, Environment.TickCount64);

    /// <summary>A window appeared or went away. The watchdog only runs while
    /// one is open: an app with its main window closed is not stuck, it is
    /// waiting.</summary>
    public static void Watching(bool on)
    {
        // Beat before switching on, so time spent unwatched is not counted as idle on the first
        // check.
        Beat();
        watching = on;
    }

    private static void Watch()
    {
        var stuck = false;
        while (true)
        {
            // Checked once a second, so a stall shows up 3 to 4 s after the last beat.
            Thread.Sleep(1000);
            if (!watching)
            {
                // Clearing the flag here means turning watching back on never prints a recovery
                // line for a stall that was never reported.
                stuck = false;
                continue;
            }
            var idle = Environment.TickCount64 - Interlocked.Read(ref lastBeat);
            // The flag limits each stall to one report and one recovery line, not one per second.
            if (idle > 3000 && !stuck)
            {
                Write($"WATCHDOG: the UI thread has not responded for {idle / 1000.0:F1} s; it was in: {step}");
                stuck = true;
            }
            else if (idle <= 3000 && stuck)
            {
                Write("WATCHDOG: the UI thread is responding again (was stuck in: " + step + ")");
                stuck = false;
            }
        }
    }
}
