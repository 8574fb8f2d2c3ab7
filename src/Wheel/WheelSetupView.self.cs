/*
 * Drives the screen's own handlers with scripted input from three virtual controllers and records
 * what the screen did. RunSelfTestAsync attaches the devices and looks them up through the
 * screen's device list. It then walks guided capture, single-row binds, a second input on a
 * button, saving and the telemetry controls. After each action it waits a fixed time so the live
 * timer can poll and react before the next one. Snap renders the view to a PNG at the current DPI,
 * and the collected log lines go to selftest.log at the end, whether the run finished or threw.
 */
namespace DraleTro.Launcher.Wheel;

using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DraleTro.Launcher.Wheel.Bindings;
using DraleTro.Launcher.Wheel.Input;

/// <summary>
/// Hidden end-to-end test for the wheel screen.
///
/// Creates a virtual wheel, pedals and button box, clicks through the guided capture the
/// way a person would, turns the wheel and presses the buttons, binds single controls,
/// then saves and turns telemetry on. Every step is screenshotted and the results go into
/// selftest.log, after which the screen asks to close.
///
/// The virtual devices go through the same code the hardware goes through.
/// </summary>
public partial class WheelSetupView
{
    /// <summary>
    /// Runs on the UI thread, so each await on Task.Delay is the time the 15 ms timer gets to poll
    /// devices, update the capture and auto-commit before the script goes on. outDir is created if
    /// absent and receives every screenshot and the log.
    /// </summary>
    private async Task RunSelfTestAsync(string outDir)
    {
        Directory.CreateDirectory(outDir);
        var log = new List<string>();

        // Presses an input and keeps it down for 250 ms so the capture sees it, screenshotting
        // while held if asked. It then releases, waits 150 ms and commits. Committing after
        // release keeps the next step from starting while this input is still down.
        async Task Hold(Action down, Action up, string? snap = null)
        {
            down();
            await Task.Delay(250);
            if (snap != null) { Snap(outDir, snap); }
            up();
            await Task.Delay(150);
            CommitOrLog();
        }

        // RowBind_Click only reads the sender's Tag, so a throwaway Button carrying the item
        // stands in for the row button.
        void Bind(string key)
            => RowBind_Click(new System.Windows.Controls.Button { Tag = set.Get(key) }, new RoutedEventArgs());

        // Commits when the open capture has detected something, otherwise logs the key of the step
        // it stopped at. With no capture open, the key part of that line is empty.
        void CommitOrLog()
        {
            if (capture?.Detected == true) { CommitAndAdvance(); return; }
            log.Add("not detected at " + capture?.Item.Key);
        }

        // The value is clamped before the cast to short, so an out-of-range value pins to the end
        // instead of wrapping: 40000 becomes 32767, not a negative number.
        static void Axis(nint p, int a, int v) => Sdl.SDL_SetJoystickVirtualAxis(p, a, (short)Math.Clamp(v, -32768, 32767));
        static void Button(nint p, int b, bool down) => Sdl.SDL_SetJoystickVirtualButton(p, b, down);
        static void Hat(nint p, byte v) => Sdl.SDL_SetJoystickVirtualHat(p, 0, v);

        // The handles come from the screen's device list rather than from the attach calls, so the
        // script drives exactly the devices the screen opened.
        nint wheel = 0, pedals = 0, box = 0;
        uint wheelId = 0, pedalsId = 0, boxId = 0;
        try
        {
            wheelId = Sdl.AttachVirtual("Wheel Base", 0x1234, 0xbead, Sdl.JoystickTypeWheel, 6, 16, 1);
            pedalsId = Sdl.AttachVirtual("SimJack Pro Pedals", 0x16d0, 0x0d5a, Sdl.JoystickTypeUnknown, 3, 4, 0);
            boxId = Sdl.AttachVirtual("Button Box", 0x1209, 0xb0b0, Sdl.JoystickTypeUnknown, 0, 12, 0);
            // Gives the device manager time to see the new joysticks before they are looked up.
            await Task.Delay(700);

            // Read the virtual devices back through the same enumeration as the hardware.
            wheel = (devices.Find(wheelId) ?? throw new InvalidOperationException("virtual wheel not opened")).Handle;
            pedals = (devices.Find(pedalsId) ?? throw new InvalidOperationException("virtual pedals not opened")).Handle;
            box = (devices.Find(boxId) ?? throw new InvalidOperationException("virtual button box not opened")).Handle;
            // Rest positions come first: pedal axes 0 and 2 at the bottom, pedal axis 1 at the top
            // so it moves downward when pressed, and wheel axis 5 at the bottom so it can later
            // act as a press.
            Axis(pedals, 0, -32768);
            Axis(pedals, 1, 32767);
            Axis(pedals, 2, -32768);
            Axis(wheel, 5, -32768);
            await Task.Delay(200);

            // Reloads the config now that the devices exist, so set.Load can match saved bindings
            // to them.
            LoadConfig();
            await Task.Delay(300);
            Snap(outDir, "01-start");

            // Expand every card so the screenshot shows the real depth of the list.
            foreach (var card in Cards.Keys) { SetCardExpanded(card, true, false); }
            // Starts guided setup at the first item; the later steps follow set.Items in order.
            Guided_Click(this, new());
            await Task.Delay(300);
            Snap(outDir, "02-steering-listening");

            // Turns the wheel well left, lets the capture detect it, then centres it before
            // committing, as a person would.
            Axis(wheel, 0, -30000);
            await Task.Delay(400);
            Snap(outDir, "03-steering-detected");
            Axis(wheel, 0, 0);
            await Task.Delay(200);
            CommitOrLog();

            // A full press then a partial one, so the screenshot shows an intermediate value, then
            // back to rest before committing.
            Axis(pedals, 0, 32767);
            await Task.Delay(400);
            Axis(pedals, 0, 10000);
            await Task.Delay(200);
            Snap(outDir, "04-throttle-detected");
            Axis(pedals, 0, -32768);
            await Task.Delay(150);
            CommitOrLog();

            // This pedal rests at the top, so a press moves it to the bottom and the release
            // returns it to 32767.
            Axis(pedals, 1, -32768);
            await Task.Delay(400);
            Axis(pedals, 1, 32767);
            await Task.Delay(150);
            CommitOrLog();

            // Clears the current step's binding and advances, leaving that item unbound.
            StepUnbind_Click(this, new());
            await Task.Delay(150);

            await Hold(() => Button(wheel, 5, true), () => Button(wheel, 5, false), "05-button-detected");
            await Hold(() => Button(wheel, 4, true), () => Button(wheel, 4, false));
            await Hold(() => Button(wheel, 1, true), () => Button(wheel, 1, false));
            StepUnbind_Click(this, new());
            await Task.Delay(150);
            await Hold(() => Button(box, 5, true), () => Button(box, 5, false));
            await Hold(() => Button(wheel, 2, true), () => Button(wheel, 2, false));
            // An axis driven to its far end and back stands in for a button press here.
            await Hold(() => Axis(wheel, 5, 32767), () => Axis(wheel, 5, -32768));
            await Hold(() => Button(wheel, 9, true), () => Button(wheel, 9, false));
            await Hold(() => Button(wheel, 6, true), () => Button(wheel, 6, false));
            await Hold(() => Button(pedals, 0, true), () => Button(pedals, 0, false));
            // D-pad directions are hat 0, not four buttons.
            foreach (var dir in new[] { WheelMath.HatUp, WheelMath.HatDown, WheelMath.HatLeft, WheelMath.HatRight })
            {
                // Each direction is held on its own, and the hat returns to centre (0) before the
                // next.
                await Hold(() => Hat(wheel, dir), () => Hat(wheel, 0));
            }
            // Skips the remaining step; the log line after it records whether the guided run
            // closed its capture.
            StepSkip_Click(this, new());
            await Task.Delay(150);

            log.Add($"guided finished: {capture == null}");

            // Put some input on the live view, save, and show the rest of the screen.
            Axis(wheel, 0, -12000);
            Axis(pedals, 0, 13106);
            Axis(pedals, 1, 13107);
            // Button 0 and the hat stay held through the next three screenshots and are released
            // after them.
            Button(wheel, 0, true);
            Hat(wheel, WheelMath.HatLeft);                      // left, so the readout differs
            await Task.Delay(400);
            Snap(outDir, "06-live-view");

            // During a self test the game-running check is skipped, so this save is not refused
            // for that reason.
            Save_Click(this, new());
            await Task.Delay(300);
            Snap(outDir, "08-saved");
            // Scrolls to the bottom and then to a fixed offset so the lower cards appear in the
            // screenshots.
            LeftScroll!.ScrollToEnd();
            await Task.Delay(300);
            Snap(outDir, "09-pedal-deadzones");
            LeftScroll.ScrollToVerticalOffset(330);
            await Task.Delay(300);
            Snap(outDir, "10-force-feedback");
            Button(wheel, 0, false);
            Hat(wheel, 0);

            // Back to rest before the single binds, so no held input is taken as the candidate.
            Axis(wheel, 0, 0);
            Axis(pedals, 0, -32768);
            Axis(pedals, 1, 32767);
            await Task.Delay(300);
            // A button bind commits and saves as soon as the press is seen, so the log line after
            // the press expects the capture to be closed.
            Bind("LB");
            await Task.Delay(250);
            Button(wheel, 7, true);
            await Task.Delay(300);
            log.Add($"single bind LB: {set.Get("LB").BindingText}, capture open: {capture != null}, status: {StatusText!.Text}");
            Snap(outDir, "11-single-bind-button");
            Button(wheel, 7, false);
            await Task.Delay(200);
            // Adds a second input to the same button. The box button is pressed once to bind it,
            // then pressed again to check that the item reports pressed from the new input.
            RowAdd_Click(new System.Windows.Controls.Button { Tag = set.Get("LB") }, new RoutedEventArgs());
            await Task.Delay(250);
            Button(box, 9, true); await Task.Delay(300); Button(box, 9, false); await Task.Delay(200);
            Button(box, 9, true); await Task.Delay(150);
            log.Add($"second input LB: {set.Get("LB").BindingText}; pressed by the box: {set.Get("LB").Pressed}");
            Button(box, 9, false);
            await Task.Delay(150);
            // A second binding must survive into the saved config, not just the screen.
            var written = GameConfig.Read(configPath!);
            log.Add("saved wheel_buttons: " + (written.TryGetValue("wheel_buttons", out var buttons) ? buttons : "(missing)"));
            Snap(outDir, "11b-second-input");

            Bind("THROTTLE");
            await Task.Delay(250);
            // An axis single bind commits only after the axis is back at rest for 300 ms. The
            // capture should be open while the axis is held and closed after the 600 ms wait.
            Axis(pedals, 2, 32767);
            await Task.Delay(300);
            log.Add($"single bind THROTTLE while held: capture open: {capture != null}");
            Axis(pedals, 2, -32768);
            await Task.Delay(600);
            log.Add($"single bind THROTTLE after release: {set.Get("THROTTLE").BindingText}, capture open: {capture != null}, status: {StatusText.Text}");
            log.Add("status: " + StatusText.Text);
            foreach (var item in set.Items)
            {
                log.Add(item.Key + ": " + item.BindingText);
            }

            LeftScroll.ScrollToHome();
            // Turns telemetry on and calls its handler directly, then changes the format selection
            // and sets it back.
            TelemetryBox!.IsChecked = true;
            Telemetry_Changed(TelemetryBox, new());
            TelemetryFormatBox!.SelectedIndex = 1;
            await Task.Delay(100);
            TelemetryFormatBox.SelectedIndex = 0;
            await Task.Delay(200);
            // Reads the file back so the log shows what was written, not what the controls
            // display.
            var saved = GameConfig.Read(configPath!);
            string Saved(string key) => saved.TryGetValue(key, out var value) ? value : "(missing)";
            log.Add($"telemetry: {TelemetrySummary!.Text}; udp {Saved("telemetry_udp")}, format {Saved("telemetry_udp_format")}, "
                + $"moving only {Saved("telemetry_udp_moving_only")}, target {Saved("telemetry_udp_target")}");
            Snap(outDir, "12-telemetry");
        }
        catch (Exception ex)
        {
            // Any exception ends the script but still falls through to writing the log and raising
            // DoneRequested.
            log.Add("FAILED: " + ex);
        }

        File.WriteAllLines(Path.Combine(outDir, "selftest.log"), log);
        DoneRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Renders the view to a PNG named after the step. Pixel size is the layout size times the DPI
    /// scale: 1000 by 700 units at scale 1.5 gives 1500 by 1050 pixels.
    /// </summary>
    private void Snap(string dir, string name)
    {
        // Forces a layout pass so changes made just before the call appear in the picture.
        UpdateLayout();
        var dpi = VisualTreeHelper.GetDpi(this);
        var bmp = new RenderTargetBitmap(
            (int)(ActualWidth * dpi.DpiScaleX), (int)(ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // The window background is painted first, so areas the view leaves transparent come
            // out in that colour.
            dc.DrawRectangle((Brush)FindResource("WindowBrush"), null, new(0, 0, ActualWidth, ActualHeight));
            dc.DrawRectangle(new VisualBrush(this), null, new(0, 0, ActualWidth, ActualHeight));
        }
        bmp.Render(dv);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bmp));
        using var file = File.Create(Path.Combine(dir, name + ".png"));
        png.Save(file);
    }
}
