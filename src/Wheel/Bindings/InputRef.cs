using DraleTro.Launcher.Wheel.Input;

namespace DraleTro.Launcher.Wheel.Bindings;

/// <summary>
/// One input that the player chose to drive a binding. The device is held as a
/// <see cref="DeviceKey"/>.
/// </summary>
public sealed class InputRef
{
    public DeviceKey? Device { get; init; }

    /// <summary>Set once a saved device has been seen without it connected.</summary>
    public string? Unresolved { get; init; }
    public InputType Type { get; init; }
    public int Index { get; init; }
    public byte HatMask { get; init; }
    public bool Inverted { get; set; }

    /// <summary>
    /// Inverted is not compared, so the same input with the opposite inversion counts as a
    /// duplicate. Without a device on both sides nothing matches, not even the same object.
    /// </summary>
    public bool SameInput(InputRef other)
    {
        return Type == other.Type
            && Index == other.Index
            && HatMask == other.HatMask
            && Device is not null && other.Device is not null
            && Device == other.Device;
    }

    /// <summary>
    /// Any type other than Axis or Button is described as a hat with its direction.
    /// </summary>
    public string Describe() => Type switch
    {
        InputType.Axis => $"axis {Index}",
        InputType.Button => $"button {Index}",
        _ => $"hat {Index} {WheelMath.HatName(HatMask)}",
    };
}
