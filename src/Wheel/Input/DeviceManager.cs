//------------------------------------------------------------------------------
// SDL3 joystick engine: finds every joystick/wheel/pedal, reads its raw axes,
// buttons and hats, and plays force feedback on it.
//
// SDL3 is called directly through the hand-declared bindings in Sdl.cs.
//------------------------------------------------------------------------------
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;

namespace DraleTro.Launcher.Wheel.Input;

/// <summary>
/// Raw snapshot of one physical device. Axes stay raw (-32768..32767) here; the
/// dead zone / invert maths lives in <see cref="WheelMath"/>.
/// </summary>
public sealed class Device : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Id is the SDL instance id; Scan matches devices across rescans by it. Handle is the joystick
    /// opened by SDL_OpenJoystick, and DeviceManager closes it when the device is removed or
    /// disposed.
    /// </summary>
    public uint Id { get; init; }
    public nint Handle { get; init; }
    public string Name { get; init; } = "";
    public string Path { get; init; } = "";
    public ushort Vendor { get; init; }
    public ushort Product { get; init; }
    public bool Haptic { get; init; }

    /// <summary>
    /// The arrays are sized once from the counts read when the device is opened. Read overwrites
    /// them in place, so their lengths never change afterwards.
    /// </summary>
    public short[] Axes { get; init; } = System.Array.Empty<short>();
    public bool[] Buttons { get; init; } = System.Array.Empty<bool>();
    public byte[] Hats { get; init; } = System.Array.Empty<byte>();

    // Baseline: the at-rest position of every axis, button and hat.
    public short[] BaseAxes { get; set; } = System.Array.Empty<short>();
    public bool[] BaseButtons { get; set; } = System.Array.Empty<bool>();
    public byte[] BaseHats { get; set; } = System.Array.Empty<byte>();

    // Change detection for the activity readout.
    private short[] prevAxes = System.Array.Empty<short>();
    private bool[] prevButtons = System.Array.Empty<bool>();
    private byte[] prevHats = System.Array.Empty<byte>();
    /// <summary>
    /// Earliest time the next activity line may be logged. Input can keep changing, but it reaches
    /// the log at most once per 500 ms.
    /// </summary>
    private System.DateTime nextActivityLog;

    private string activity = "";
    public string Activity
    {
        get => activity;
        // Notifies only on a real change, so a reading that stays the same raises no
        // PropertyChanged on each poll.
        private set
        {
            if (activity != value) { activity = value; Changed(nameof(Activity)); }
        }
    }

    private bool isActive;
    public bool IsActive
    {
        get => isActive;
        private set
        {
            if (isActive != value) { isActive = value; Changed(nameof(IsActive)); }
        }
    }

    /// <summary>
    /// Moved 1.5 s ahead on every detected change; IsActive is true while the current time is
    /// before it.
    /// </summary>
    private System.DateTime activeUntil;

    /// <summary>VID:PID in hex.</summary>
    public string Ids => $"{Vendor:x4}:{Product:x4}";

    /// <summary>
    /// With vendor 0x1234, product 0x0001, 3 axes, 12 buttons, one hat and force feedback, this
    /// yields "1234:0001 · 3 axes · 12 buttons · 1 hat · force feedback". The hat part is left out
    /// when there are no hats.
    /// </summary>
    public string Summary =>
        $"{Ids} · {Axes.Length} axes · {Buttons.Length} buttons" +
        (Hats.Length == 0 ? "" : $" · {Hats.Length} hat{(Hats.Length > 1 ? "s" : "")}") +
        (Haptic ? " · force feedback" : "");

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void Changed(string name)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    /// <summary>Refresh every axis, button and hat from the device.</summary>
    public void Read()
    {
        // Reads the state SDL cached at its last SDL_UpdateJoysticks call, which Poll makes before
        // calling this.
        for (var i = 0; i < Axes.Length; i++) Axes[i] = Sdl.SDL_GetJoystickAxis(Handle, i);
        for (var i = 0; i < Buttons.Length; i++) Buttons[i] = Sdl.SDL_GetJoystickButton(Handle, i);
        for (var i = 0; i < Hats.Length; i++) Hats[i] = Sdl.SDL_GetJoystickHat(Handle, i);
    }

    /// <summary>Record the current reading as the at-rest baseline.</summary>
    public void SnapshotBaseline()
    {
        // Cloned so the baseline keeps its own copies; later Read calls overwrite the live arrays
        // in place.
        BaseAxes = (short[])Axes.Clone();
        BaseButtons = (bool[])Buttons.Clone();
        BaseHats = (byte[])Hats.Clone();
    }

    /// <summary>Take the current reading as the change-detection reference.</summary>
    public void InitActivity()
    {
        prevAxes = (short[])Axes.Clone();
        prevButtons = (bool[])Buttons.Clone();
        prevHats = (byte[])Hats.Clone();
    }

    /// <summary>
    /// Compares the latest reading with the previous reference and records a short note on the last
    /// element that changed. That note sets Activity, lights IsActive for 1.5 s and may be logged.
    /// </summary>
    public void TrackActivity(System.DateTime now)
    {
        // The reference arrays are empty until InitActivity has run. A length mismatch therefore
        // resets them to the current reading, so this call finds no change.
        if (prevAxes.Length != Axes.Length || prevButtons.Length != Buttons.Length
            || prevHats.Length != Hats.Length) InitActivity();

        string? note = null;
        // Axes are scanned first, then buttons, then hats, and each hit overwrites note. When
        // several elements change in one poll, a hat wins over a button, and a button wins over an
        // axis.
        for (var i = 0; i < Axes.Length; i++)
        {
            // Movement threshold, so wheel and pedal noise does not hold the row lit.
            if (System.Math.Abs(Axes[i] - prevAxes[i]) > 2500)
            {
                note = $"axis {i}  {WheelMath.Signed(Axes[i])}";
                // The reference moves only when the threshold is crossed, so slow drift adds up.
                // From a reference of 0, readings of 1000 and 2000 report nothing; 2600 is
                // reported and becomes the new reference.
                prevAxes[i] = Axes[i];
            }
        }
        for (var i = 0; i < Buttons.Length; i++)
        {
            if (Buttons[i] != prevButtons[i])
            {
                note = $"button {i} {(Buttons[i] ? "down" : "up")}";
                prevButtons[i] = Buttons[i];
            }
        }
        for (var i = 0; i < Hats.Length; i++)
        {
            if (Hats[i] != prevHats[i])
            {
                // Value 0 is shown as centre. Otherwise one direction is named by priority: a
                // diagonal mask of 3 (up and right) gives FirstHatBit 1, which reads "up".
                note = $"hat {i} {(Hats[i] == 0 ? "centre" : WheelMath.HatName(WheelMath.FirstHatBit(Hats[i])))}";
                prevHats[i] = Hats[i];
            }
        }

        if (note is not null)
        {
            Activity = note;
            activeUntil = now.AddSeconds(1.5);

            // The note still reaches Activity on every change; only the log line is throttled.
            if (now >= nextActivityLog)
            {
                Diagnostics.Log.Write($"input: \"{Name}\" {note}");
                nextActivityLog = now.AddMilliseconds(500);
            }
        }

        // This is re-evaluated on every call, so the row goes dark 1.5 s after the last change
        // even when nothing new happens.
        IsActive = now < activeUntil;
    }
}

/// <summary>
/// Owns the SDL joystick subsystem. <see cref="Poll"/> must be called regularly,
/// always from the same thread.
/// </summary>
public sealed class DeviceManager : System.IDisposable
{
    /// <summary>
    /// Only Scan and Dispose change this collection, and they run on the polling thread.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<Device> Devices { get; } = new();

    // Error strings are recorded once, so a device that cannot be read does not
    // flood the log on every poll.
    private readonly System.Collections.Generic.HashSet<string> reportedErrors = new();

    /// <summary>
    /// Time of the next device rescan; Poll checks it and Scan pushes it 500 ms ahead.
    /// </summary>
    private System.DateTime nextScan;
    /// <summary>
    /// Set only after SDL_Init succeeds; until then Poll returns without calling SDL.
    /// </summary>
    private bool started;

    /// <summary>
    /// Raised at most once per Scan, and only when at least one device was added or removed.
    /// </summary>
    public event System.Action? DevicesChanged;

    /// <summary>
    /// Holds the reason Start returned false; it stays null after a successful start.
    /// </summary>
    public string? InitError { get; private set; }

    /// <summary>
    /// Returns false when SDL cannot be loaded or initialised, and records why in InitError. On
    /// success it runs one scan at once, so Devices is filled before the first Poll.
    /// </summary>
    public bool Start()
    {
        try
        {
            Diagnostics.Log.Step("SDL_SetHint");
            // With this hint, SDL keeps delivering joystick input while the application is not in
            // the foreground.
            Sdl.SDL_SetHint("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS", "1");

            Diagnostics.Log.Write("SDL_Init(joystick, haptic)...");
            Diagnostics.Log.Step("SDL_Init");
            var timer = System.Diagnostics.Stopwatch.StartNew();
            // The joystick and haptic subsystems start together because TestForceAsync uses the
            // haptic calls later.
            if (!Sdl.SDL_Init(Sdl.InitJoystick | Sdl.InitHaptic))
            {
                InitError = $"SDL could not start: {Sdl.Error()}";
                Diagnostics.Log.Write(InitError);
                return false;
            }
            Diagnostics.Log.Write($"SDL_Init done in {timer.ElapsedMilliseconds} ms");
        }
        catch (System.Exception e) when (e is System.DllNotFoundException
            or System.EntryPointNotFoundException or System.BadImageFormatException)
        {
            // A missing or wrong-architecture library only shows up at the first call into the
            // bindings. These three exception types become InitError; any other exception
            // propagates to the caller.
            InitError = $"SDL3.dll could not be loaded: {e.Message}";
            Diagnostics.Log.Error("loading SDL3.dll", e);
            return false;
        }

        // Set before Scan so that a later Poll can run; Scan itself does not check it.
        started = true;
        Scan();
        return true;
    }

    /// <summary>Refresh device state. Call regularly, on one thread.</summary>
    public void Poll()
    {
        if (!started) return;

        Diagnostics.Log.Step("SDL_UpdateJoysticks");
        // No events are pumped, so this call is what refreshes the cached axis, button and hat
        // state before the reads below.
        Sdl.SDL_UpdateJoysticks();

        // Events are not pumped; the (unused) queue is flushed instead, and state
        // is read directly below.
        Diagnostics.Log.Step("SDL_FlushEvents");
        // The range 0 to uint.MaxValue covers every event type, so the queue never grows.
        Sdl.SDL_FlushEvents(0, uint.MaxValue);

        var now = System.DateTime.UtcNow;
        // Runs before the read loop, so a device added by this scan is already read in the same
        // poll.
        if (now >= nextScan) Scan();

        foreach (var device in Devices)
        {
            try
            {
                Diagnostics.Log.Step($"reading \"{device.Name}\"");
                device.Read();
                device.TrackActivity(now);
            }
            catch (System.Exception e)
            {
                // The key is the device id plus the exception type name, for example
                // "5:InvalidOperationException". Each such pair is logged once, and the loop goes
                // on to the other devices.
                if (reportedErrors.Add($"{device.Id}:{e.GetType().Name}"))
                {
                    Diagnostics.Log.Error($"reading \"{device.Name}\"", e);
                }
            }
        }
        Diagnostics.Log.Step("idle");
    }

    /// <summary>
    /// Linear search by SDL instance id; returns null when no open device has that id.
    /// </summary>
    public Device? Find(uint id)
    {
        foreach (var device in Devices) if (device.Id == id) return device;
        return null;
    }

    /// <summary>Take the current resting positions as the baselines.</summary>
    public void SnapshotBaselines()
    {
        foreach (var device in Devices) device.SnapshotBaseline();
    }

    /// <summary>
    /// Brings Devices in line with the joysticks SDL currently lists. Devices that are gone are
    /// closed and removed first, then new ids are opened.
    /// </summary>
    private void Scan()
    {
        nextScan = System.DateTime.UtcNow.AddMilliseconds(500);

        var present = new System.Collections.Generic.List<uint>();
        Diagnostics.Log.Step("SDL_GetJoysticks");
        // Returns an SDL-owned array of count instance ids, which is freed once copied. A zero
        // pointer leaves present empty, and every known device is then treated as removed.
        var listing = Sdl.SDL_GetJoysticks(out var count);
        if (listing != System.IntPtr.Zero)
        {
            // Each instance id is a 32-bit value, so entry i sits at byte offset i * 4.
            for (var i = 0; i < count; i++) present.Add((uint)Marshal.ReadInt32(listing, i * 4));
            Sdl.SDL_free(listing);
        }

        var changed = false;

        // ToList takes a snapshot first; removing from Devices while the Where query enumerates it
        // would throw.
        foreach (var gone in Devices.Where(d => !present.Contains(d.Id)).ToList())
        {
            Diagnostics.Log.Write($"device removed: id {gone.Id} \"{gone.Name}\"");
            Diagnostics.Log.Step($"closing \"{gone.Name}\"");
            // The handle is closed before the device leaves the collection, so no device is left
            // in Devices with a closed handle.
            Sdl.SDL_CloseJoystick(gone.Handle);
            Devices.Remove(gone);
            changed = true;
        }

        foreach (var id in present)
        {
            // Ids already open are skipped. An id that fails to open is never added, so the next
            // scan tries it again.
            if (Find(id) is not null) continue;
            var device = OpenDevice(id);
            if (device is not null)
            {
                Devices.Add(device);
                changed = true;
            }
        }

        if (changed)
        {
            Diagnostics.Log.Write($"devices now: {Devices.Count}");
            DevicesChanged?.Invoke();
        }
        Diagnostics.Log.Step("idle");
    }

    /// <summary>
    /// Opens one joystick and reads its name, path, ids, element counts and force-feedback support.
    /// It then takes a first reading to seed the baseline and the activity reference. Returns null
    /// only when SDL refuses the open.
    /// </summary>
    private Device? OpenDevice(uint id)
    {
        var timer = System.Diagnostics.Stopwatch.StartNew();
        Diagnostics.Log.Write($"opening device id {id}...");

        Diagnostics.Log.Step($"SDL_OpenJoystick({id})");
        var handle = Sdl.SDL_OpenJoystick(id);
        if (handle == System.IntPtr.Zero)
        {
            Diagnostics.Log.Write($"  could not open id {id}: {Sdl.Error()}");
            return null;
        }

        var name = Sdl.Name(handle);
        var path = Sdl.Path(handle);
        // SDL reports a negative count on error; clamping to 0 stops the array allocation below
        // from throwing.
        var axes = System.Math.Max(0, Sdl.SDL_GetNumJoystickAxes(handle));
        var buttons = System.Math.Max(0, Sdl.SDL_GetNumJoystickButtons(handle));
        var hats = System.Math.Max(0, Sdl.SDL_GetNumJoystickHats(handle));
        var vendor = Sdl.SDL_GetJoystickVendor(handle);
        var product = Sdl.SDL_GetJoystickProduct(handle);
        Diagnostics.Log.Write(
            $"  opened \"{name}\" {vendor:x4}:{product:x4}, {axes} axes, {buttons} buttons, {hats} hats, " +
            $"path {path} ({timer.ElapsedMilliseconds} ms)");

        // Time the force feedback check, and never let it unwind Scan: a failing
        // check simply reports no force feedback.
        Diagnostics.Log.Step($"SDL_IsJoystickHaptic(\"{name}\")");
        var hapticTimer = System.Diagnostics.Stopwatch.StartNew();
        var haptic = false;
        try { haptic = Sdl.SDL_IsJoystickHaptic(handle); }
        catch (System.Exception e) { Diagnostics.Log.Error($"haptic check for \"{name}\"", e); }
        Diagnostics.Log.Write($"  force feedback: {(haptic ? "yes" : "no")} ({hapticTimer.ElapsedMilliseconds} ms)");

        var device = new Device
        {
            Id = id,
            Handle = handle,
            Name = name,
            Path = path,
            Vendor = vendor,
            Product = product,
            Haptic = haptic,
            Axes = new short[axes],
            Buttons = new bool[buttons],
            Hats = new byte[hats]
        };

        try
        {
            // The baseline and the activity reference both come from this first reading, so a
            // device at rest reports no activity on its first poll.
            device.Read();
            device.SnapshotBaseline();
            device.InitActivity();

            if (axes > 0)
            {
                Diagnostics.Log.Write(
                    "  axes at rest: " + string.Join(" ", device.Axes.Select(a => a.ToString())));
            }
        }
        catch (System.Exception e)
        {
            // A failed first read is only logged. The device is still returned, with zeroed arrays
            // and empty baselines, and the first TrackActivity then resets the reference.
            Diagnostics.Log.Error($"first read of \"{name}\"", e);
        }

        return device;
    }

    /// <summary>
    /// Force feedback self-test: one firm left-right pull on the given device.
    /// Returns a short human result.
    /// </summary>
    public async System.Threading.Tasks.Task<string> TestForceAsync(Device device, bool reverse)
    {
        Diagnostics.Log.Write($"FFB test on \"{device.Name}\"");
        Diagnostics.Log.Step($"SDL_OpenHapticFromJoystick(\"{device.Name}\")");
        // Opens a haptic handle separate from the joystick handle. The finally block below closes
        // it on every path after this point.
        var haptic = Sdl.SDL_OpenHapticFromJoystick(device.Handle);
        Diagnostics.Log.Step("idle");
        if (haptic == System.IntPtr.Zero)
        {
            var msg = $"Could not open force feedback: {Sdl.Error()}";
            Diagnostics.Log.Write($"  {msg}");
            return msg;
        }

        try
        {
            var features = Sdl.SDL_GetHapticFeatures(haptic);
            Diagnostics.Log.Write($"  haptic features 0x{features:X}");

            // Only constant-force support is tested; without it the test ends before any effect is
            // created.
            if ((features & Sdl.HapticConstant) == 0)
            {
                return $"\"{device.Name}\" has no constant force; the game would only rumble it.";
            }

            // 4900 / 32767 is about 15 % of full scale; reverse flips which sign is played first.
            var strength = (short)(reverse ? -4900 : 4900); // ~15% either way
            // Two pulses with the same magnitude: first strength, then its negation.
            foreach (var sign in new[] { strength, (short)-strength })
            {
                // Each pulse is a 500 ms constant-force effect built by Sdl.ConstantForce.
                var effect = Sdl.SDL_CreateHapticEffect(haptic, Sdl.ConstantForce(sign, 500));
                // Effects from earlier pulses were already destroyed, so returning here leaves
                // none behind.
                if (effect < 0)
                {
                    var msg = $"The device refused a constant force: {Sdl.Error()}";
                    Diagnostics.Log.Write($"  {msg}");
                    return msg;
                }

                // A failed run is only logged; the loop still waits, destroys the effect and goes
                // on to the next pulse.
                var ran = Sdl.SDL_RunHapticEffect(haptic, effect, 1);
                Diagnostics.Log.Write($"  constant force {sign}: run {(ran ? "ok" : "failed: " + Sdl.Error())}");
                // The 650 ms wait outlasts the 500 ms effect, so the effect is destroyed after it
                // has played.
                await System.Threading.Tasks.Task.Delay(650);
                Sdl.SDL_DestroyHapticEffect(haptic, effect);
            }

            return $"Pulled \"{device.Name}\" LEFT, then RIGHT (15 %). If it pulled right first, tick Reverse force direction.";
        }
        finally
        {
            Sdl.SDL_CloseHaptic(haptic);
        }
    }

    /// <summary>
    /// Closes every open joystick, empties Devices and shuts SDL down. Poll does nothing after this
    /// call, because started is false.
    /// </summary>
    public void Dispose()
    {
        foreach (var device in Devices) Sdl.SDL_CloseJoystick(device.Handle);
        Devices.Clear();
        // A missing library throws DllNotFoundException here, for example after Start failed to
        // load SDL, and the call is then skipped.
        try { Sdl.SDL_Quit(); } catch (System.DllNotFoundException) { }
        started = false;
        Diagnostics.Log.Write("closed");
    }
}
