using System;
using DraleTro.Launcher.Wheel.Input;

namespace DraleTro.Launcher.Wheel.Bindings;

/// <summary>
/// Detects what the player is physically controlling: mash the wheel,
/// press the brake, press a button. Axis candidates are measured as the
/// change from capture-start baseline; buttons are any press beyond what
/// was already held when capture began.
/// </summary>
public sealed class Capture
{
    private readonly BindingSet set;
    private readonly DeviceManager devices;
    /// <summary>
    /// Axis reading farthest from Rest seen since the candidate was committed; the inversion is
    /// inferred from it.
    /// </summary>
    private short peak;
    private bool userSetInvert;

    public BindingItem Item { get; }
    public InputRef? Candidate { get; private set; }
    public uint CandidateDevice { get; private set; }

    /// <summary>Axis value at rest — pedals often rest at the low end,
    /// not mid-range, so this is captured per candidate.</summary>
    public short Rest { get; private set; }

    public bool Detected => Candidate is not null;

    public Capture(BindingSet set, DeviceManager devices, BindingItem item)
    {
        this.set = set;
        this.devices = devices;
        Item = item;
        Reset();
    }

    /// <summary>
    /// Re-snapshots baselines, so anything already held or deflected now counts as zero, and drops
    /// the candidate and any manual inversion.
    /// </summary>
    public void Reset()
    {
        devices.SnapshotBaselines();
        Candidate = null;
        CandidateDevice = 0;
        userSetInvert = false;
    }

    /// <summary>Manual repair of a wrong inference, never overridden by
    /// later movements — only Reset clears it.</summary>
    public void SetInvert(bool inverted)
    {
        if (Candidate is null) return;
        Candidate.Inverted = inverted;
        userSetInvert = true;
    }

    /// <summary>
    /// An axis bound to another non-button item is skipped, so one control cannot serve two items.
    /// The item being captured is excluded, so recapturing may pick its own axis again.
    /// </summary>
    private bool AxisTaken(Device d, int axis)
    {
        foreach (var b in set.Items)
        {
            if (ReferenceEquals(b, Item) || b.Kind == BindKind.Button) continue;
            var c = b.Input;
            if (c is not null && c.Type == InputType.Axis && c.Index == axis
                && c.Device is not null && c.Device.Is(d))
                return true;
        }
        return false;
    }

    public void Update()
    {
        if (Item.Kind == BindKind.Button) TrackButtons();
        else TrackAxes(Item.Kind == BindKind.Steering ? 10_000 : 16_000);
    }

    private void TrackAxes(int threshold)
    {
        if (Candidate is not null)
        {
            // Follow the committed device, but keep refining which way
            // counts as "more" while the player is still pushing.
            var d = devices.Find(CandidateDevice);
            if (d is not null && Candidate.Index < d.Axes.Length)
            {
                var v = d.Axes[Candidate.Index];
                // Peak only ever moves outward, so letting go of the control cannot flip the
                // inferred direction.
                if (Math.Abs(v - Rest) > Math.Abs(peak - Rest)) peak = v;
                if (!userSetInvert) Candidate.Inverted = DirectionFromPeak();
            }
            return;
        }

        // Best holds the signed delta but is compared by magnitude; with strict ">", ties keep the
        // first axis found.
        int best = 0;
        Device? bestDevice = null;
        var bestAxis = -1;
        foreach (var d in devices.Devices)
        {
            var n = Math.Min(d.Axes.Length, d.BaseAxes.Length);
            for (var i = 0; i < n; i++)
            {
                if (AxisTaken(d, i)) continue;
                var delta = d.Axes[i] - d.BaseAxes[i];
                if (Math.Abs(delta) > Math.Abs(best))
                {
                    best = delta;
                    bestDevice = d;
                    bestAxis = i;
                }
            }
        }
        // Below the threshold nothing is committed and the scan repeats on the next Update.
        if (bestDevice is null || Math.Abs(best) < threshold) return;

        CandidateDevice = bestDevice.Id;
        // Rest is the baseline, not the current reading, which is already deflected.
        Rest = bestDevice.BaseAxes[bestAxis];
        peak = bestDevice.Axes[bestAxis];
        Candidate = new InputRef
        {
            Device = DeviceKey.Of(bestDevice),
            Type = InputType.Axis,
            Index = bestAxis,
            Inverted = DirectionFromPeak(),
        };
    }

    /// <summary>
    /// Steering counts as inverted when it moved above rest, pedals when they moved below. Example:
    /// a pedal with Rest -32,000 and peak 20,000 is not inverted.
    /// </summary>
    private bool DirectionFromPeak()
        => Item.Kind == BindKind.Steering ? peak > Rest : peak < Rest;

    private void TrackButtons()
    {
        if (Candidate is not null) return;
        foreach (var d in devices.Devices)
        {
            // Re-baseline released buttons so a press after pressing RESET
            // is detected, not only presses beyond what was held at the start.
            var nb = Math.Min(d.Buttons.Length, d.BaseButtons.Length);
            for (var i = 0; i < nb; i++)
                if (!d.Buttons[i]) d.BaseButtons[i] = false;
            var nh = Math.Min(d.Hats.Length, d.BaseHats.Length);
            for (var i = 0; i < nh; i++)
                d.BaseHats[i] &= d.Hats[i];

            for (var i = 0; i < d.Buttons.Length && i < d.BaseButtons.Length; i++)
            {
                if (d.Buttons[i] && !d.BaseButtons[i])
                {
                    Found(d, new InputRef { Device = DeviceKey.Of(d), Type = InputType.Button, Index = i });
                    return;
                }
            }
            for (var i = 0; i < d.Hats.Length && i < d.BaseHats.Length; i++)
            {
                // Only direction bits not already in the baseline count as pressed.
                var pressed = (byte)(d.Hats[i] & ~d.BaseHats[i]);
                if (pressed != 0)
                {
                    Found(d, new InputRef
                    {
                        Device = DeviceKey.Of(d), Type = InputType.Hat,
                        Index = i, HatMask = WheelMath.FirstHatBit(pressed),
                    });
                    return;
                }
            }
            // Pedals count too: a pedal pushed far enough can be bound as
            // a button.
            for (var i = 0; i < d.Axes.Length && i < d.BaseAxes.Length; i++)
            {
                if (AxisTaken(d, i)) continue;
                var delta = d.Axes[i] - d.BaseAxes[i];
                // 24,000 asks for a deeper push than axis capture, so a brushed pedal doesn't
                // steal a button binding.
                if (Math.Abs(delta) >= 24_000)
                {
                    // Rest must be set here because CandidateReleased measures axis release from
                    // it.
                    Rest = d.BaseAxes[i];
                    Found(d, new InputRef
                    {
                        Device = DeviceKey.Of(d), Type = InputType.Axis,
                        Index = i, Inverted = delta < 0,
                    });
                    return;
                }
            }
        }
    }

    private void Found(Device d, InputRef input)
    {
        CandidateDevice = d.Id;
        Candidate = input;
    }

    /// <summary>
    /// Whether the candidate control is back at rest, so Test is a genuine
    /// sequence (move → release → move) rather than a held readout. Read
    /// from the candidate's own device — other axes keep moving wildly
    /// while a button is being pressed, and must not hold the prompt back.
    /// </summary>
    public bool CandidateReleased()
    {
        // False with no candidate, or when its device is no longer found.
        if (Candidate is null || devices.Find(CandidateDevice) is not { } d) return false;

        return Candidate.Type switch
        {
            InputType.Button => Candidate.Index < d.Buttons.Length && !d.Buttons[Candidate.Index],
            InputType.Hat => Candidate.Index < d.Hats.Length
                && (d.Hats[Candidate.Index] & Candidate.HatMask) == 0,
            _ => Candidate.Index < d.Axes.Length
                // A small tolerance: wheels rest wherever they rest, and
                // only real movement may read as unreleased.
                && Math.Abs(d.Axes[Candidate.Index] - Rest) < 3_000,
        };
    }

    /// <summary>Whether the candidate rests in the middle of its travel —
    /// a spring-centred steering axis, where releasing the wheel reads an
    /// unintended command.</summary>
    public bool RestsMidRange =>
        Candidate is { Type: InputType.Axis } && Item.Kind != BindKind.Steering
        && Math.Abs((int)Rest) < 12_000;
}
