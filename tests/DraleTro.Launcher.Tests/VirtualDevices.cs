using DraleTro.Launcher.Wheel.Input;

namespace DraleTro.Launcher.Tests;

/// <summary>
/// A DeviceManager started for real, with SDL3's virtual joysticks standing in for hardware.
/// SDL is process-wide, so every test that uses this belongs to the "SDL" collection.
/// </summary>
internal sealed class VirtualDevices : IDisposable
{
    public DeviceManager Manager { get; } = new();

    public VirtualDevices()
    {
        Assert.True(Manager.Start(), Manager.InitError);
    }

    /// <summary>Attaches a virtual joystick and polls until the manager has opened it.</summary>
    public Device Attach(string name, ushort vendor, ushort product, int axes, int buttons, int hats, ushort type = 0)
    {
        var id = Sdl.AttachVirtual(name, vendor, product, type, axes, buttons, hats);
        Assert.NotEqual(0u, id);
        // The manager scans for new joysticks every 500 ms.
        for (var i = 0; i < 40 && Manager.Find(id) is null; i++)
        {
            Thread.Sleep(50);
            Manager.Poll();
        }
        return Manager.Find(id) ?? throw new InvalidOperationException(name + " was not opened");
    }

    public void Axis(Device d, int axis, short value)
    {
        Sdl.SDL_SetJoystickVirtualAxis(d.Handle, axis, value);
        Manager.Poll();
    }

    public void Button(Device d, int button, bool down)
    {
        Sdl.SDL_SetJoystickVirtualButton(d.Handle, button, down);
        Manager.Poll();
    }

    public void Hat(Device d, byte value)
    {
        Sdl.SDL_SetJoystickVirtualHat(d.Handle, 0, value);
        Manager.Poll();
    }

    public void Dispose() => Manager.Dispose();
}

[CollectionDefinition("SDL", DisableParallelization = true)]
public sealed class SdlCollection;

/// <summary>Tests that change process environment variables run one at a time.</summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public sealed class EnvironmentCollection;
