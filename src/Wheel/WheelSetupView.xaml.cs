/*
 * The setup screen's code-behind, driven by a 15 ms render-priority timer. Each tick polls the
 * controllers, updates the bindings' live values and any open capture, and redraws the wheel and
 * pedal readout. A capture binds one item at a time, either stepping through every item in guided
 * mode or binding one row, where a detection commits and saves by itself. Bindings and tuning live
 * in a BindingSet that is loaded from and saved to the game config through GameConfig, with dirty
 * marking edits not yet written. Telemetry has its own save path that writes only its keys, and
 * info and error feed one status line ordered by UpdateStatus.
 */
namespace DraleTro.Launcher.Wheel;

using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using DraleTro.Launcher.Wheel.Bindings;
using DraleTro.Launcher.Wheel.Diagnostics;
using DraleTro.Launcher.Wheel.Input;
using InputType = DraleTro.Launcher.Wheel.Bindings.InputType;

/// <summary>
/// The wheel and pedal setup screen.
///
/// Everything here reads the controllers directly: it finds what to bind, shows it live,
/// and writes the bindings and tuning into the game's config.
///
/// What there is to get right, in the order a first run does it:
///
/// 1. Open this screen with no config at all - the guided flow still works, because it
///    needs the controllers, not the game. The help text says what to do next.
/// 2. Guided setup binds every input in turn with a live readout, skips anything
///    optional, and can step back.
/// 3. A single row can be bound on its own, and a button can take a second input.
/// 4. Save writes the named keys, backs the last config up once, and refuses cleanly if
///    the game is running and would rewrite the file on exit.
/// </summary>
public partial class WheelSetupView
{
    /// <summary>
    /// Raised when the screen wants to close: from Done, and at the end of a self test.
    /// </summary>
    public event EventHandler? DoneRequested;

    /// <summary>
    /// Loaded once. Only the expanded state of the cards is used here, saved on each toggle and on
    /// Shutdown, but never in a self test.
    /// </summary>
    private readonly WheelSettings settings = WheelSettings.Load();

    private readonly DeviceManager devices = new();
    private readonly BindingSet set = new();
    private readonly TelemetrySettings telemetry = new();
    /// <summary>
    /// Drives Tick, and runs only between OpenAsync and Shutdown.
    /// </summary>
    private readonly DispatcherTimer timer = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(15) };
    private readonly Storyboard pulse;

    /// <summary>
    /// Guards OpenAsync and Shutdown so each runs once per open; a second OpenAsync while open does
    /// nothing.
    /// </summary>
    private bool open;
    private string? configPath;
    /// <summary>
    /// The last values read from the config file. They are used to reload bindings when devices
    /// change, and re-read after every save so that reload matches the file.
    /// </summary>
    private Dictionary<string, string> configValues = [];
    /// <summary>
    /// True after an edit that SaveToGame has not written yet; while it is true, device changes do
    /// not reload the bindings.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// Set while controls are filled from the model, so their change handlers do not write
    /// half-filled values back or mark the screen unsaved.
    /// </summary>
    private bool loadingUi;
    /// <summary>
    /// A self test skips the game-running check and persists neither card state nor view settings.
    /// </summary>
    private bool selfTest;

    // Capture
    private Capture? capture;
    /// <summary>
    /// Makes the next commit add the candidate to a button's inputs instead of replacing them.
    /// </summary>
    private bool addingInput;
    private bool guided;
    private int stepIndex;
    /// <summary>
    /// Messages for the status line; error takes precedence over info.
    /// </summary>
    private string? info, error;
    /// <summary>
    /// The last detection written to the log, so an unchanged candidate is not logged on every
    /// tick.
    /// </summary>
    private string lastDetection = "";

    // Live view
    private bool gameRunning;
    /// <summary>
    /// UTC time of the next game-running check.
    /// </summary>
    private DateTime nextGameCheck;
    /// <summary>
    /// Becomes true once a save has made a backup, so the config is backed up at most once for the
    /// life of this view.
    /// </summary>
    private bool backedUp;

    /// <summary>
    /// The chip list gets a snapshot of set.Buttons, while the binding and device lists are bound
    /// to the live collections.
    /// </summary>
    public WheelSetupView()
    {
        InitializeComponent();
        pulse = (Storyboard)FindResource("PulseStoryboard");

        BindingList.ItemsSource = set.Items;
        ChipList.ItemsSource = set.Buttons.ToList();
        DeviceList.ItemsSource = devices.Devices;

        devices.DevicesChanged += OnDevicesChanged;
        timer.Tick += (_, _) => Tick();
    }

    /// <summary>
    /// Logging starts first so device start errors land in the log. The config is loaded before
    /// OnDevicesChanged so that handler reloads from the values just read, and the timer starts
    /// only once the model is filled. With a self-test directory, the script runs to the end before
    /// this returns.
    /// </summary>
    public async Task OpenAsync(string? gameConfig, string logDirectory, string? selfTestDirectory = null)
    {
        if (open) { return; }
        open = true;

        Log.Start(logDirectory);
        Log.Watching(true);

        HideBanner();
        info = null;
        error = null;

        // On failure the screen still opens, with a banner that names the log file.
        if (!devices.Start())
        {
            // Nothing on this screen works without the controllers, so say so up front.
            ShowBanner(devices.InitError + " The launcher cannot read controllers. Details: " + Log.FilePath);
        }

        selfTest = selfTestDirectory != null;
        configPath = gameConfig;
        Log.Write("config in use: " + (configPath ?? "(none)"));

        LoadConfig();
        OnDevicesChanged();

        foreach (var card in Cards.Keys)
        {
            SetCardExpanded(card, settings.ExpandedCards.GetValueOrDefault(card), false);
        }

        timer.Start();
        Focus();

        if (selfTestDirectory != null) { await RunSelfTestAsync(selfTestDirectory); }
    }

    /// <summary>
    /// Closes an open capture without the finish message, then stops the timer before disposing the
    /// devices it polls. View settings are saved unless this is a self test.
    /// </summary>
    public void Shutdown()
    {
        if (!open) { return; }
        open = false;

        if (capture != null) { EndCapture(false); }
        timer.Stop();
        devices.Dispose();
        Log.Watching(false);
        // A self-test must not overwrite the live settings with its synthetic ones.
        if (!selfTest) { settings.Save(); }
    }

    /// <summary>
    /// Saves on the way out only when there are edits, the steering is bound and the game is not
    /// running. A refused or failed save still closes, leaving its message on the status line.
    /// </summary>
    private void Done_Click(object sender, RoutedEventArgs e)
    {
        if (dirty && set.Steering.Input != null && !gameRunning) { SaveToGame(null); }
        DoneRequested?.Invoke(this, EventArgs.Empty);
    }

    // ---- Config ----

    private void LoadConfig()
    {
        // A missing file shows a warning and loads empty values. An unreadable file hides the
        // warning but reports the read error; other exceptions are not caught here. The model and
        // every control are then rebuilt from configValues and dirty is cleared, since the screen
        // now matches the file.
        error = null;
        if (configPath == null || !File.Exists(configPath))
        {
            ConfigPathText!.Text = "Not found";
            ConfigWarning!.Text = "No draletro.toml yet. Run the game once from the launcher, close it, then come back. Or Browse to it.";
            ConfigWarning.Visibility = Visibility.Visible;
            configValues = [];
        }
        else
        {
            ConfigPathText!.Text = configPath;
            ConfigWarning!.Visibility = Visibility.Collapsed;
            try
            {
                configValues = GameConfig.Read(configPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                configValues = [];
                error = "Could not read the config: " + ex.Message;
            }
        }

        // Logs only keys that start with "wheel_", to show which bindings were found.
        foreach (var (key, value) in configValues.Where(kv => kv.Key.StartsWith("wheel_")))
        {
            Log.Write("config " + key + " = " + value);
        }

        // Passing the devices lets set.Load match saved bindings to controllers that are connected
        // now.
        set.Load(configValues, devices.Devices);
        telemetry.Load(configValues);
        TelemetryFromModel();
        dirty = false;
        UiFromSet();
        UpdateCardSummaries();
        RefreshFfbChoices();
        UpdateStatus();
    }

    private void OnDevicesChanged()
    {
        // "1 device" for one, otherwise the plural, as in "0 devices" or "3 devices".
        DeviceCount!.Text = devices.Devices.Count == 1 ? "1 device" : $"{devices.Devices.Count} devices";
        NoDevicesText!.Visibility = devices.Devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // The live view keeps working through a plug-in or a power cycle. Unsaved edits
        // and a running capture are left alone rather than reloaded from the config.
        if (!dirty && capture == null)
        {
            set.Load(configValues, devices.Devices);
        }
        // Runs even when bindings were not reloaded, because the list of haptic devices may have
        // changed.
        RefreshFfbChoices();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // Opens in the current config's folder, or in a folder under local application data when
        // there is no config.
        var dialog = new OpenFileDialog
        {
            Title = "Find draletro.toml",
            Filter = "DraleTro config (draletro.toml)|draletro.toml|TOML files (*.toml)|*.toml",
            InitialDirectory = configPath != null
                ? Path.GetDirectoryName(configPath)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleTro"),
        };
        // A cancelled or closed dialog keeps the current config.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) { return; }

        // Reloading from the chosen file discards any unsaved edits.
        configPath = dialog.FileName;
        LoadConfig();
    }

    private void Save_Click(object sender, RoutedEventArgs e) => SaveToGame(null);

    /// <summary>
    /// bound is the text of a binding just auto-committed, or null for an explicit save. The checks
    /// run in order: a config file exists, the steering is bound, and the game is not running,
    /// which a self test ignores. With bound set, a refusal is reported as info, since the binding
    /// itself took; otherwise it is an error. Returns true only when the file was written.
    /// </summary>
    private bool SaveToGame(string? bound)
    {
        info = null;
        error = null;

        if (configPath == null || !File.Exists(configPath))
        {
            error = "There is no game config to save to. Run the game once from the launcher, close it, then Save again.";
            UpdateStatus();
            return false;
        }
        if (set.Steering.Input == null)
        {
            if (bound != null)
            {
                info = "Bound " + bound + ". Bind the steering too, then it saves.";
            }
            else
            {
                error = "Bind the steering first: Start guided setup, or Bind on the Steering row.";
            }
            UpdateStatus();
            return false;
        }
        if (gameRunning && !selfTest)
        {
            if (bound != null)
            {
                info = "Bound " + bound + ", not saved yet: close DraleTro, then Save to game.";
            }
            else
            {
                error = "Close DraleTro first. It reads the config when it starts, and saves its own settings over it on exit.";
            }
            UpdateStatus();
            return false;
        }

        try
        {
            var lines = set.ConfigLines(devices.Devices);
            foreach (var (key, value) in lines)
            {
                Log.Write("save " + key + " = " + value);
            }
            // The last argument asks for a backup only until one has been made; the returned
            // backup path is null when none was made.
            var backup = GameConfig.Update(configPath, lines, !backedUp);
            if (backup != null) { backedUp = true; }
            Log.Write("saved " + configPath + (backup != null ? ", backup " + backup : ""));
            TryWriteRecord(lines);

            // Re-read so configValues reflect the file as written, including the keys this save
            // did not touch.
            configValues = GameConfig.Read(configPath);
            dirty = false;
            info = bound != null
                ? "Bound and saved " + bound + "."
                : "Saved to the game config"
                    + (backup != null ? $". The old one is kept as {Path.GetFileName(backup)}." : ".")
                    + " Start the game from the launcher.";
            UpdateStatus();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = "Could not save: " + ex.Message;
            Log.Error("save", ex);
            UpdateStatus();
            return false;
        }
    }

    /// <summary>
    /// Record of what was just written, in the launcher folder. Nothing reads it back;
    /// it only shows what the last save bound.
    /// </summary>
    private static void TryWriteRecord(List<(string Key, string Value)> lines)
    {
        // IO and access failures are ignored. The file sits beside the executable, or in the app
        // base directory when the process path gives no folder.
        try
        {
            var path = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory,
                "last-wheel-bindings.toml");
            // A header comment with the local time, then one "key = value" line per saved entry.
            var body = new[] { $"# DraleTro wheel screen {DateTime.Now:yyyy-MM-dd HH:mm}" }
                .Concat(lines.Select(l => l.Key + " = " + l.Value));
            File.WriteAllLines(path, body);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Advisory only.
        }
    }

    // ---- Live loop ----

    private readonly HashSet<string> tickErrors = [];

    /// <summary>
    /// Exceptions are swallowed so the timer keeps firing. A failure is keyed by type name plus
    /// message, so the same failure repeating every 15 ms is logged once, and a different message
    /// is logged anew.
    /// </summary>
    private void Tick()
    {
        Log.Beat();
        try
        {
            TickCore();
        }
        catch (Exception ex)
        {
            // Log each distinct failure once, and keep the live loop running.
            if (tickErrors.Add(ex.GetType().FullName + ex.Message))
            {
                Log.Error("tick", ex);
            }
        }
        Log.Beat();
    }

    /// <summary>
    /// Devices are polled before live values are computed, and live values before the capture reads
    /// them, so every step within a tick sees the same snapshot.
    /// </summary>
    private void TickCore()
    {
        devices.Poll();
        set.UpdateLive(devices.Devices);

        if (capture != null)
        {
            capture.Update();

            // The candidate is evaluated against the devices as they look now, so the
            // step panel shows its live value.
            if (capture.Candidate != null)
            {
                // The candidate's device may have gone since detection; then the item keeps its
                // previous values.
                var holder = devices.Find(capture.CandidateDevice);
                if (holder != null)
                {
                    // Writes the candidate's reading into the item, so while the capture is open
                    // it shows the candidate instead of the existing binding.
                    set.Evaluate(capture.Item, capture.Candidate, holder,
                        out var live, out var pressed, out var show);
                    capture.Item.Value = live;
                    capture.Item.Pressed = pressed;
                    capture.Item.ValueText = show;
                }
            }
            UpdateStepPanel();
            // Runs after the panel update and can close the capture within this same tick.
            AutoCommitSingleBind();
        }
        UpdateLiveView();

        // Two seconds is plenty for "is the game running", and keeps the loop light.
        var now = DateTime.UtcNow;
        if (now >= nextGameCheck)
        {
            nextGameCheck = now.AddSeconds(2);
            // A self test never sees the game as running. The banner and status change only when
            // the state flips, not on every check.
            var running = !selfTest && GameConfig.GameRunning();
            if (running != gameRunning)
            {
                gameRunning = running;
                if (running) { ShowBanner("DraleTro is running. Close it before you Save: it rewrites its config on exit."); }
                else { HideBanner(); }
                UpdateStatus();
            }
        }
    }

    private void UpdateLiveView()
    {
        // Each control shows its value once it has been bound, or while it is being
        // captured and something was detected.
        var steering = set.Steering;
        // Steering shows live when it is bound, or while its own capture has detected something.
        // Value times 450 is the drawn angle: -0.5 rotates the picture by -225 degrees, and the
        // text is WheelMath.Signed(-50) followed by " %".
        var steerLive = steering.IsBound || (capture?.Item == steering && capture.Detected);
        WheelRotation.Angle = steering.Value * 450;
        SteerText!.Text = steerLive
            ? WheelMath.Signed((int)Math.Round(steering.Value * 100)) + " %" : "—";

        SetPedal(set.Get("CLUTCH"), ClutchBar, ClutchText);
        SetPedal(set.Get("BRAKE"), BrakeBar, BrakeText);
        SetPedal(set.Get("THROTTLE"), ThrottleBar, ThrottleText);
    }

    private void SetPedal(BindingItem item, Controls.ValueBar bar, TextBlock text)
    {
        // An unbound pedal is drawn at 45 % opacity and shows a dash. A Value of 0.374 reads "37
        // %".
        var live = item.IsBound || (capture?.Item == item && capture.Detected);
        bar.Value = item.Value;
        bar.Opacity = live ? 1 : 0.45;
        text.Text = live ? $"{Math.Round(item.Value * 100)} %" : "—";
    }

    // ---- Guided capture ----

    private void Guided_Click(object sender, RoutedEventArgs e)
    {
        // The same button stops a running capture, without the finish message.
        if (capture != null) { EndCapture(false); return; }
        info = null;
        error = null;
        guided = true;
        stepIndex = 0;
        BeginStep(set.Items[0]);
    }

    /// <summary>
    /// Opens a capture for one item, in guided or single mode as set by the caller, and fits the
    /// step panel to that mode. Only this item is marked current.
    /// </summary>
    private void BeginStep(BindingItem item)
    {
        Log.Write("step: " + item.Key + (guided ? $" ({stepIndex + 1} of {set.Items.Count})" : " (single)"));
        foreach (var other in set.Items) { other.IsCurrent = false; }
        item.IsCurrent = true;
        capture = new Capture(set, devices, item);

        StepPanel!.Visibility = Visibility.Visible;
        GuidedIcon!.Text = "\uE711";
        GuidedLabel!.Text = guided ? "Stop setup" : "Cancel";
        StepTitle!.Text = item.Label;
        StepCounter!.Text = guided ? $"Step {stepIndex + 1} of {set.Items.Count}" : "Binding one control";
        // In single mode the prompt says when the bind will commit, matching AutoCommitSingleBind:
        // buttons at once, axes on release.
        StepPrompt!.Text = guided
            ? item.Prompt
            : item.Prompt + (item.Kind == BindKind.Button
                ? " It binds and saves as soon as you press it."
                : " It binds and saves when you let go.");

        BackButton!.Visibility = guided ? Visibility.Visible : Visibility.Collapsed;
        // Back is shown only in guided mode and enabled only from the second step.
        BackButton.IsEnabled = guided && stepIndex > 0;
        SkipButton!.Content = guided ? "Skip" : "Cancel";
        SkipButton.ToolTip = guided ? "Keep this control as it is and go on" : "Keep the binding as it was";
        // The last guided step reads "Finish", since Next there ends the setup.
        NextLabel!.Text = guided && stepIndex < set.Items.Count - 1 ? "Next" : "Finish";
        NextButton!.Visibility = guided ? Visibility.Visible : Visibility.Collapsed;

        // The steering bar is drawn from the centre; other bars are not.
        StepBar!.Centered = item.Kind == BindKind.Steering;
        pulse.Begin(ListenDot!, true);

        // Bring the row being bound into view.
        if (BindingList!.ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement held)
        {
            // ContainerFromItem gives null for rows not yet generated, and then nothing scrolls.
            held.BringIntoView();
        }
        UpdateStepPanel();
        UpdateStatus();
    }

    /// <summary>
    /// Runs every tick while capturing. With no candidate, it shows the listening text for the
    /// item's kind and hides the readout. With a candidate, it stops the pulse, logs changes, and
    /// shows the device and input, the live and raw values, the invert box for axes, and at most
    /// one warning.
    /// </summary>
    private void UpdateStepPanel()
    {
        if (capture == null) { return; }
        var item = capture.Item;
        var candidate = capture.Candidate;
        NextButton!.IsEnabled = candidate != null;

        if (candidate == null)
        {
            DetectText!.Text = item.Kind switch
            {
                BindKind.Steering => "Listening — turn the wheel left…",
                BindKind.Pedal => "Listening — press the pedal…",
                _ => "Listening — press a button…",
            };
            StepLive!.Visibility = Visibility.Collapsed;
            StepWarning!.Visibility = Visibility.Collapsed;
            return;
        }
        pulse.Stop(ListenDot!);
        ListenDot!.Opacity = 1;

        var holder = devices.Find(capture.CandidateDevice);
        // One line per change, so the log shows which controller answered and how.
        var shape = $"{item.Key}: \"{holder?.Name}\" {candidate.Describe()} rest {capture.Rest} inverted {candidate.Inverted}";
        if (shape != lastDetection)
        {
            Log.Write("detected " + shape);
            lastDetection = shape;
        }

        var name = holder?.Name ?? candidate.Device?.Name;
        var source = name + " · " + candidate.Describe();
        if (candidate.Type == InputType.Axis) { source += " · rests at " + WheelMath.Signed(capture.Rest); }
        DetectText!.Text = "Detected: " + source;

        StepLive!.Visibility = Visibility.Visible;
        StepBar!.Value = item.Value;
        // The raw value is shown only for an axis candidate whose index is within the device's
        // axes; anything else shows 0.
        var raw = holder != null && candidate.Type == InputType.Axis && candidate.Index < holder.Axes.Length
            ? holder.Axes[candidate.Index] : (short)0;
        StepValue!.Text = candidate.Type == InputType.Axis
            ? item.ValueText + "   raw " + WheelMath.Signed(raw)
            : item.Pressed ? "pressed" : "released";

        StepInvert!.Visibility = candidate.Type == InputType.Axis ? Visibility.Visible : Visibility.Collapsed;
        StepInvert.IsChecked = candidate.Inverted;

        string? warning = null;
        // A mid-range rest outranks a clash. A clash is looked for only when binding a button,
        // among the other buttons, in any input that matches the candidate.
        if (capture.RestsMidRange)
        {
            warning = "This axis rests in the middle of its range, so the game would read it as half pressed. Calibrate it to its full range in the device's own software, or Rebind.";
        }
        else if (item.Kind == BindKind.Button)
        {
            var clash = set.Buttons.FirstOrDefault(
                b => b != item && b.AllInputs.Any(i => i.SameInput(candidate)));
            if (clash != null) { warning = "This is also bound to " + clash.Label + ". Next moves it here."; }
        }
        StepWarning!.Text = warning ?? "";
        StepWarning.Visibility = warning != null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void StepNext_Click(object sender, RoutedEventArgs e) => CommitAndAdvance();

    /// <summary>
    /// Outside guided setup, a detected input is taken and saved without pressing Next:
    /// a button at once, an axis once it has been let go for a moment.
    /// </summary>
    private DateTime singleReleasedAt;

    /// <summary>
    /// singleReleasedAt at default means "not yet back at rest". If an axis comes to rest at time
    /// t, the commit happens on the first tick at or after t + 300 ms, and any move off rest in
    /// between starts the wait again.
    /// </summary>
    private void AutoCommitSingleBind()
    {
        // Does nothing in guided mode, where Next or Enter commits, or while there is no
        // candidate.
        if (guided || capture?.Candidate is not { } candidate) { return; }

        if (candidate.Type == InputType.Axis)
        {
            // An axis is only taken once it is back at rest and has stayed there for a
            // moment, and never while it rests mid-range.
            if (!capture.CandidateReleased() || capture.RestsMidRange)
            {
                singleReleasedAt = default;
                return;
            }
            if (singleReleasedAt == default) { singleReleasedAt = DateTime.UtcNow; }
            if (DateTime.UtcNow - singleReleasedAt < TimeSpan.FromMilliseconds(300)) { return; }
        }
        // Cleared before committing so the next single bind waits afresh.
        singleReleasedAt = default;

        // CommitAndAdvance closes the capture, and the label has to be read first.
        var item = capture.Item;
        CommitAndAdvance();
        // Straight through to the game config, so a fresh binding is not left unsaved.
        SaveToGame(item.Label + " → " + item.BindingText);
    }

    /// <summary>
    /// Without a candidate this does nothing, so Enter and Next are harmless before detection. For
    /// a button, the candidate is first removed from every other button, so one physical input
    /// never drives two buttons. addingInput adds only to buttons, and any other kind has its input
    /// replaced. The item is then marked unsaved and the capture moves on.
    /// </summary>
    private void CommitAndAdvance()
    {
        var candidate = capture?.Candidate;
        if (candidate == null) { return; }
        var item = capture!.Item;

        if (item.Kind == BindKind.Button)
        {
            // An input belongs to one button at a time; take it away from any other.
            foreach (var other in set.Buttons.Where(b => b != item).ToList())
            {
                other.RemoveInput(candidate);
            }
        }

        if (addingInput && item.Kind == BindKind.Button) { item.AddInput(candidate); }
        else { item.Input = candidate; }
        addingInput = false;

        Log.Write($"bound {item.Key} -> {item.BindingText} (inverted {candidate.Inverted})");
        dirty = true;

        // A new force feedback source needs the device list to offer it.
        if (item.Kind == BindKind.Steering) { RefreshFfbChoices(); }
        Advance();
    }

    /// <summary>
    /// In single mode this is Cancel, which goes through Advance and ends the capture with the
    /// binding unchanged.
    /// </summary>
    private void StepSkip_Click(object sender, RoutedEventArgs e)
    {
        // Skipping an unbound gear one ends the guided setup.
        if (guided && capture?.Item is { Key: "GEAR1" } gear && !gear.IsBound)
        {
            EndCapture(true);
            return;
        }
        Advance();
    }

    private void StepUnbind_Click(object sender, RoutedEventArgs e)
    {
        if (capture == null) { return; }
        // Leaves the item unbound and goes on; in single mode this closes the capture.
        capture.Item.ClearInputs();
        dirty = true;
        Advance();
    }

    private void StepBack_Click(object sender, RoutedEventArgs e)
    {
        // Steps back without undoing what the current step bound.
        if (!guided || stepIndex == 0) { return; }
        stepIndex--;
        BeginStep(set.Items[stepIndex]);
    }

    private void StepRebind_Click(object sender, RoutedEventArgs e)
    {
        if (capture == null) { return; }
        // Drops the current candidate and listens again.
        capture.Reset();
        pulse.Begin(ListenDot!, true);
        UpdateStepPanel();
    }

    private void StepInvert_Click(object sender, RoutedEventArgs e)
    {
        // Applies only to the current candidate, and does nothing without a capture.
        capture?.SetInvert(StepInvert!.IsChecked == true);
    }

    /// <summary>
    /// In guided mode this moves to the next item. After the last item, or in single mode, it ends
    /// the capture as finished.
    /// </summary>
    private void Advance()
    {
        if (guided && stepIndex < set.Items.Count - 1)
        {
            stepIndex++;
            BeginStep(set.Items[stepIndex]);
            return;
        }
        EndCapture(true);
    }

    /// <summary>
    /// finished only chooses the message: "All set" appears only when a guided run ended normally,
    /// which is why guided is read before it is cleared.
    /// </summary>
    private void EndCapture(bool finished)
    {
        addingInput = false;
        var wasGuided = guided;
        capture = null;
        guided = false;
        pulse.Stop(ListenDot!);
        foreach (var item in set.Items) { item.IsCurrent = false; }
        StepPanel!.Visibility = Visibility.Collapsed;
        GuidedIcon!.Text = "\uE768";
        GuidedLabel!.Text = "Start guided setup";
        if (finished && wasGuided)
        {
            info = "All set. Check the live view: turn the wheel, press the pedals and buttons. Then Save to game.";
        }
        UpdateStatus();
    }

    // ---- Per-row actions ----

    private void RowBind_Click(object sender, RoutedEventArgs e)
    {
        // Row buttons carry their item in Tag, and anything else is ignored. This starts a single
        // bind that replaces the item's inputs.
        if ((sender as FrameworkElement)?.Tag is not BindingItem item) { return; }
        info = null;
        error = null;
        guided = false;
        addingInput = false;
        BeginStep(item);
    }

    private void RowAdd_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons can hold more than one input. addingInput is set after BeginStep and the
        // status updated again. That makes UpdateStatus, which shows the capture line unless
        // adding, show the hint about keeping the old binding instead.
        if ((sender as FrameworkElement)?.Tag is not BindingItem item || item.Kind != BindKind.Button) { return; }
        info = null;
        error = null;
        guided = false;
        BeginStep(item);
        addingInput = true;
        info = $"Press another input for {item.Label}; it keeps {item.BindingText}.";
        UpdateStatus();
    }

    private void RowClear_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not BindingItem item) { return; }
        item.ClearInputs();
        dirty = true;
        if (item.Kind == BindKind.Steering) { RefreshFfbChoices(); }
        UpdateStatus();
    }

    private void RowInvert_Click(object sender, RoutedEventArgs e)
    {
        // The row checkbox is bound to Invert, so the model has already changed. This only marks
        // it unsaved.
        dirty = true;
        UpdateStatus();
    }

    private void View_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys are left alone while a combo box or text box has focus, so typing and choosing
        // there still work.
        if (capture is not { } held || Keyboard.FocusedElement is ComboBox or ComboBoxItem or TextBox) { return; }
        // Enter commits only after something was detected; Escape cancels in any state.
        if (e.Key == Key.Enter && held.Detected)
        {
            CommitAndAdvance();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            EndCapture(false);
            e.Handled = true;
        }
    }

    // ---- Force feedback ----

    private void RefreshFfbChoices()
    {
        // loadingUi keeps SelectionChanged from taking the rebuilt list as a user choice. The
        // entries are the steering entry with no key, then each connected haptic device other than
        // the steering one. After those come the saved device if it is not connected, and a saved
        // name that could not be resolved to a key.
        loadingUi = true;
        // The first entry is always the steering device, named when it is connected.
        var steerKey = set.Steering.Input?.Device;
        var steerDevice = BindingSet.Resolve(steerKey, devices.Devices);
        var choices = new List<FfbChoice>
        {
            new(steerDevice != null ? "Steering device (" + steerDevice.Name + ")" : "Steering device", null, null),
        };
        foreach (var device in devices.Devices.Where(d => d.Haptic && (steerKey == null || !steerKey.Is(d))))
        {
            choices.Add(new(device.Name, DeviceKey.Of(device), null));
        }
        if (set.FfbDevice != null && !choices.Any(c => c.Key == set.FfbDevice))
        {
            choices.Add(new(set.FfbDevice.Name + " (not connected)", set.FfbDevice, null));
        }
        if (set.FfbDeviceUnresolved != null)
        {
            choices.Add(new(set.FfbDeviceUnresolved + " (not connected)", null, set.FfbDeviceUnresolved));
        }

        FfbDeviceBox!.ItemsSource = choices;
        // Selects the saved device, else the saved unresolved name, else the steering entry; if
        // nothing matches, the first entry.
        FfbDeviceBox.SelectedItem = choices.FirstOrDefault(c =>
            set.FfbDevice != null ? c.Key == set.FfbDevice
            : set.FfbDeviceUnresolved != null ? c.Unresolved == set.FfbDeviceUnresolved
            : c.Key == null && c.Unresolved == null) ?? choices[0];
        loadingUi = false;
    }

    private void FfbDeviceBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (loadingUi || FfbDeviceBox!.SelectedItem is not FfbChoice choice) { return; }
        // Both fields are stored, so choosing the steering entry clears any saved device or name.
        set.FfbDevice = choice.Key;
        set.FfbDeviceUnresolved = choice.Unresolved;
        dirty = true;
        UpdateStatus();
    }

    private async void TestFfb_Click(object sender, RoutedEventArgs e)
    {
        // The steering-device entry has no key, so the test falls back to the steering binding's
        // device. An unresolved entry has no key either, and its device is not connected.
        var choice = FfbDeviceBox!.SelectedItem as FfbChoice;
        // The steering entry has neither a key nor a name, so the steering binding's device is
        // tested. An unresolved entry gives a null key and reports "not connected".
        var key = choice?.Key ?? (choice?.Unresolved == null ? set.Steering.Input?.Device : null);
        var device = BindingSet.Resolve(key, devices.Devices);
        FfbTestText!.Visibility = Visibility.Visible;
        FfbTestText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");

        if (device == null)
        {
            FfbTestText.Text = key == null && choice?.Unresolved == null ? "Bind the steering first, or pick a device." : "That device is not connected.";
            FfbTestText.SetResourceReference(TextBlock.ForegroundProperty, "ErrorTextBrush");
            return;
        }

        // The button stays disabled while the test runs and is re-enabled even if the test throws.
        TestButton!.IsEnabled = false;
        FfbTestText.Text = "Testing \"" + device.Name + "\"…";
        try
        {
            FfbTestText.Text = await devices.TestForceAsync(device, FfbInvertBox!.IsChecked == true);
        }
        finally
        {
            TestButton.IsEnabled = true;
        }
    }

    private void UiFromSet()
    {
        loadingUi = true;
        // A mode not in FfbModes gives IndexOf -1, so the first mode is shown.
        FfbModeBox!.SelectedIndex = Math.Max(0, Array.IndexOf(BindingSet.FfbModes, set.FfbMode));
        StrengthSlider!.Value = set.FfbStrength;
        MinForceSlider!.Value = set.FfbMinForce;
        SpringSlider!.Value = set.FfbSpring;
        DamperSlider!.Value = set.FfbDamper;
        FrictionSlider!.Value = set.FfbFriction;
        InertiaSlider!.Value = set.FfbInertia;
        RumbleEngineSlider!.Value = set.FfbRumbleEngine;
        RumbleRoadSlider!.Value = set.FfbRumbleRoad;
        Wheel900Box!.IsChecked = set.Wheel900;
        FfbInvertBox!.IsChecked = set.FfbInvert;
        FfbTraceBox!.IsChecked = set.FfbTrace;

        ScaleSlider!.Value = set.SteeringScale;
        SteerDeadzoneSlider!.Value = set.SteeringDeadzone;
        ThrottleBottomSlider!.Value = set.PedalDeadzones["THROTTLE"].Bottom;
        ThrottleTopSlider!.Value = set.PedalDeadzones["THROTTLE"].Top;
        BrakeBottomSlider!.Value = set.PedalDeadzones["BRAKE"].Bottom;
        BrakeTopSlider!.Value = set.PedalDeadzones["BRAKE"].Top;
        ClutchBottomSlider!.Value = set.PedalDeadzones["CLUTCH"].Bottom;
        ClutchTopSlider!.Value = set.PedalDeadzones["CLUTCH"].Top;
        loadingUi = false;
        UpdateTuningText();
    }

    private void Tuning_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores changes while the controls are being filled and before the view is loaded.
        if (loadingUi || !IsLoaded) { return; }

        // On any change, every tuning value is copied from its control. Slider values are
        // truncated to whole numbers, so 42.9 is stored as 42.
        set.FfbMode = BindingSet.FfbModes[Math.Max(0, FfbModeBox!.SelectedIndex)];
        set.FfbStrength = (int)StrengthSlider!.Value;
        set.FfbMinForce = (int)MinForceSlider!.Value;
        set.FfbSpring = (int)SpringSlider!.Value;
        set.FfbDamper = (int)DamperSlider!.Value;
        set.FfbFriction = (int)FrictionSlider!.Value;
        set.FfbInertia = (int)InertiaSlider!.Value;
        set.FfbRumbleEngine = (int)RumbleEngineSlider!.Value;
        set.FfbRumbleRoad = (int)RumbleRoadSlider!.Value;
        set.Wheel900 = Wheel900Box!.IsChecked == true;
        set.FfbInvert = FfbInvertBox!.IsChecked == true;
        set.FfbTrace = FfbTraceBox!.IsChecked == true;

        set.SteeringScale = (int)ScaleSlider!.Value;
        set.SteeringDeadzone = (int)SteerDeadzoneSlider!.Value;
        set.PedalDeadzones["THROTTLE"] = ((int)ThrottleBottomSlider!.Value, (int)ThrottleTopSlider!.Value);
        set.PedalDeadzones["BRAKE"] = ((int)BrakeBottomSlider!.Value, (int)BrakeTopSlider!.Value);
        set.PedalDeadzones["CLUTCH"] = ((int)ClutchBottomSlider!.Value, (int)ClutchTopSlider!.Value);

        dirty = true;
        UpdateTuningText();
        UpdateStatus();
    }

    // ---- Telemetry ----

    private void TelemetryFromModel()
    {
        loadingUi = true;
        TelemetryBox!.IsChecked = telemetry.Enabled;
        // When telemetry.Horizon is true the box shows index 0, otherwise index 1.
        TelemetryFormatBox!.SelectedIndex = telemetry.Horizon ? 0 : 1;
        TelemetryTargetBox!.Text = telemetry.Target;
        MovingOnlyBox!.IsChecked = telemetry.MovingOnly;
        loadingUi = false;
    }

    private void Telemetry_Changed(object sender, RoutedEventArgs e)
    {
        if (loadingUi || !IsLoaded) { return; }
        // A non-empty target with no colon gets TelemetrySettings.DefaultPort appended, and an
        // empty one becomes DefaultTarget. The normalised target is written back into the box.
        var target = TelemetryTargetBox!.Text.Trim();
        if (target.Length > 0 && !target.Contains(':')) { target += TelemetrySettings.DefaultPort; }

        telemetry.Enabled = TelemetryBox!.IsChecked == true;
        telemetry.Horizon = TelemetryFormatBox!.SelectedIndex != 1;
        telemetry.MovingOnly = MovingOnlyBox!.IsChecked == true;
        telemetry.Target = target.Length > 0 ? target : TelemetrySettings.DefaultTarget;
        TelemetryTargetBox!.Text = telemetry.Target;

        // Only the telemetry keys, so the other settings are not reset by a checkbox.
        SaveSettings(telemetry.ConfigLines(), "Telemetry", telemetry.Summary());
        // The summaries and status refresh after the save attempt, since SaveSettings itself only
        // sets info or error.
        UpdateCardSummaries();
        UpdateStatus();
    }

    /// <summary>
    /// Writes a handful of keys and says what happened. Used by the telemetry controls,
    /// which are single checkbox and single field, and must not disturb anything else.
    /// </summary>
    private void SaveSettings(List<(string Key, string Value)> lines, string what, string summary)
    {
        // Uses the same file and game-running checks as SaveToGame, without the steering rule, and
        // shares its once-only backup. It leaves dirty alone, so unsaved binding edits stay
        // unsaved.
        info = null;
        error = null;
        if (configPath == null || !File.Exists(configPath))
        {
            error = "There is no game config to save to. Run the game once from the launcher, close it, then try again.";
            return;
        }
        if (gameRunning && !selfTest)
        {
            error = "Close DraleTro first. It saves its own settings over the config when it exits.";
            return;
        }
        try
        {
            foreach (var (key, value) in lines)
            {
                Log.Write("save " + key + " = " + value);
            }
            if (GameConfig.Update(configPath, lines, !backedUp) != null) { backedUp = true; }
            // Re-read so later binding reloads see the new telemetry keys.
            configValues = GameConfig.Read(configPath);
            info = what + " saved: " + summary + ". It applies from the next game start.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = "Could not save: " + ex.Message;
            Log.Error("save " + what, ex);
        }
    }

    // ---- Accordion ----

    private Dictionary<string, (FrameworkElement Body, TextBlock Chevron)> Cards => new()
    {
        ["config"] = (ConfigBody!, ConfigChevron!),
        ["telemetry"] = (TelemetryBody!, TelemetryChevron!),
        ["devices"] = (DevicesBody!, DevicesChevron!),
        ["ffb"] = (FfbBody!, FfbChevron!),
        ["steering"] = (SteeringBody!, SteeringChevron!),
    };

    /// <summary>
    /// Tag holds the card key, and unknown keys are ignored.
    /// </summary>
    private void CardToggle_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not string key || !Cards.TryGetValue(key, out var card)) { return; }
        SetCardExpanded(key, card.Body.Visibility != Visibility.Visible, true);
    }

    /// <summary>
    /// save is false when restoring from settings and in the self test; a click persists each
    /// change at once.
    /// </summary>
    private void SetCardExpanded(string key, bool expanded, bool save)
    {
        if (!Cards.TryGetValue(key, out var card)) { return; }
        card.Body.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        card.Chevron.Text = expanded ? "\uE70E" : "\uE70D";
        if (!save || selfTest) { return; }
        settings.ExpandedCards[key] = expanded;
        settings.Save();
    }

    private void UpdateCardSummaries()
    {
        var found = configPath != null && File.Exists(configPath);
        ConfigSummary!.Text = found ? "Found" : "Not found";
        ConfigSummary.SetResourceReference(TextBlock.ForegroundProperty, found ? "TextSecondaryBrush" : "ErrorTextBrush");

        // Any mode other than "off" and "rumble" counts as on and shows the strength: 75 with
        // invert reads "On · 75 % · reversed".
        FfbSummary!.Text = set.FfbMode switch
        {
            "off" => "Off",
            "rumble" => "Rumble only",
            _ => $"On · {set.FfbStrength} %" + (set.FfbInvert ? " · reversed" : ""),
        };
        SteeringSummary!.Text = set.Wheel900 ? "900°" : "speed-sensitive";
        TelemetrySummary!.Text = telemetry.Summary();
    }

    /// <summary>
    /// Also refreshes the card summaries, so the force feedback and steering cards follow the
    /// sliders.
    /// </summary>
    private void UpdateTuningText()
    {
        UpdateCardSummaries();
        StrengthValue!.Text = $"{(int)StrengthSlider!.Value} %";
        MinForceValue!.Text = $"{(int)MinForceSlider!.Value} %";
        SpringValue!.Text = $"{(int)SpringSlider!.Value} %";
        DamperValue!.Text = $"{(int)DamperSlider!.Value} %";
        FrictionValue!.Text = $"{(int)FrictionSlider!.Value} %";
        InertiaValue!.Text = $"{(int)InertiaSlider!.Value} %";
        RumbleEngineValue!.Text = $"{(int)RumbleEngineSlider!.Value} %";
        RumbleRoadValue!.Text = $"{(int)RumbleRoadSlider!.Value} %";
        ScaleValue!.Text = $"{(int)ScaleSlider!.Value} %";
        SteerDeadzoneValue!.Text = $"{(int)SteerDeadzoneSlider!.Value} %";
        foreach (var (slider, value) in new[]
        {
            (ThrottleBottomSlider!, ThrottleBottomValue!), (ThrottleTopSlider!, ThrottleTopValue!),
            (BrakeBottomSlider!, BrakeBottomValue!), (BrakeTopSlider!, BrakeTopValue!),
            (ClutchBottomSlider!, ClutchBottomValue!), (ClutchTopSlider!, ClutchTopValue!),
        })
        {
            value.Text = $"{(int)slider.Value} %";
        }
    }

    // ---- Status and banner ----

    private void UpdateStatus()
    {
        // Precedence: an error, then an open capture (unless adding an input, whose guidance is
        // info), then info, then a missing steering binding, then saved or unsaved.
        if (error != null)
        {
            StatusText!.Text = error;
            StatusText.SetResourceReference(TextBlock.ForegroundProperty, "ErrorTextBrush");
            return;
        }
        // The foreground is reset here, so every message that is not an error shows in the normal
        // colour.
        StatusText!.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

        if (capture != null && !addingInput)
        {
            StatusText.Text = guided ? "Guided setup: " + capture.Item.Label + "." : "Binding " + capture.Item.Label + ".";
            return;
        }
        if (info != null) { StatusText.Text = info; return; }
        if (set.Steering.Input == null)
        {
            StatusText.Text = "Start the guided setup to bind your wheel, pedals and buttons.";
            return;
        }
        // Once nothing else applies, dirty chooses between the unsaved and the ready message.
        StatusText.Text = dirty ? "Unsaved changes. Press Save to game when you're done." : "Ready. Bindings match the game config.";
    }

    private void ShowBanner(string text)
    {
        BannerText!.Text = text;
        Banner!.Visibility = Visibility.Visible;
    }

    private void HideBanner()
    {
        Banner!.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// A null Key with a null Unresolved is the steering device entry. ToString gives the text the
    /// combo box shows.
    /// </summary>
    private sealed record FfbChoice(string Text, DeviceKey? Key, string? Unresolved)
    {
        public override string ToString() => Text;
    }
}
