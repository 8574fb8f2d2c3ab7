using DraleTro.Launcher.Wheel.Input;

namespace DraleTro.Launcher.Wheel.Bindings;

/// <summary>
/// What the player chose: a device, written down so that it can be saved. The
/// device is matched into the live device list by its path, or by vendor,
/// product and name when either path is missing.
/// </summary>
public sealed record DeviceKey(string Name, string Path, ushort Vendor, ushort Product)
{
    public static DeviceKey Of(Device d) => new(d.Name, d.Path, d.Vendor, d.Product);

    public bool Is(Device d)
    {
        // Path decides whenever both sides have one, compared without regard to case.
        if (Path.Length > 0 && d.Path.Length > 0)
        {
            return string.Equals(Path, d.Path, StringComparison.OrdinalIgnoreCase);
        }
        // Without a path, all three must match exactly.
        return d.Vendor == Vendor && d.Product == Product && d.Name == Name;
    }
}
