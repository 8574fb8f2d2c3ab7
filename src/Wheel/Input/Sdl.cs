//------------------------------------------------------------------------------
// Minimal hand-written bindings for the SDL3 joystick/haptic subset the
// launcher needs.
//------------------------------------------------------------------------------
using System;
using System.Runtime.InteropServices;

namespace DraleTro.Launcher.Wheel.Input;

/// <summary>
/// Entry points are declared with Cdecl. Pointers and handles are passed as nint, and string
/// results are read through Utf8.
/// </summary>
internal static class Sdl
{
    /// <summary>
    /// The runtime resolves this base name to the platform's library file name, for example
    /// SDL3.dll on Windows.
    /// </summary>
    private const string Lib = "SDL3";

    /// <summary>
    /// Subsystem flags, combined with OR in the SDL_Init call.
    /// </summary>
    public const uint InitJoystick = 0x00000200;
    public const uint InitHaptic = 0x00001000;

    /// <summary>
    /// Used both as the bit tested in SDL_GetHapticFeatures and as the effect type that
    /// ConstantForce writes at offset 0.
    /// </summary>
    public const uint HapticConstant = 0x00000001;
    /// <summary>
    /// ConstantForce writes this byte at offset 4 of the effect as the direction type.
    /// </summary>
    public const byte HapticSteeringAxis = 3;

    /// <summary>
    /// Type values passed to AttachVirtual as the virtual joystick's type.
    /// </summary>
    public const ushort JoystickTypeWheel = 2; // SDL_JoystickType
    public const ushort JoystickTypeUnknown = 0;

    /// <summary>
    /// SDL3 returns a one-byte C bool, so U1 is needed; the default bool marshalling would read
    /// four bytes. Strings go out as UTF-8.
    /// </summary>
    [DllImport(Lib, EntryPoint = "SDL_SetHint", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_SetHint([MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

    [DllImport(Lib, EntryPoint = "SDL_Init", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_Init(uint flags);

    [DllImport(Lib, EntryPoint = "SDL_Quit", CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_Quit();

    /// <summary>
    /// Private, because the returned pointer is read only through Error.
    /// </summary>
    [DllImport(Lib, EntryPoint = "SDL_GetError", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SDL_GetError();

    /// <summary>
    /// Returns a pointer to count instance ids, or zero on failure; the caller frees it with
    /// SDL_free.
    /// </summary>
    [DllImport(Lib, EntryPoint = "SDL_GetJoysticks", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint SDL_GetJoysticks(out int count);

    [DllImport(Lib, EntryPoint = "SDL_free", CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_free(nint memory);

    /// <summary>
    /// Returns a zero handle on failure; the handle is released with SDL_CloseJoystick.
    /// </summary>
    [DllImport(Lib, EntryPoint = "SDL_OpenJoystick", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint SDL_OpenJoystick(uint instanceId);

    [DllImport(Lib, EntryPoint = "SDL_CloseJoystick", CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_CloseJoystick(nint joystick);

    /// <summary>
    /// Returns a string owned by SDL, which Name copies into a managed string.
    /// </summary>
    [DllImport(Lib, EntryPoint = "SDL_GetJoystickName", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SDL_GetJoystickName(nint joystick);

    [DllImport(Lib, EntryPoint = "SDL_GetJoystickPath", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SDL_GetJoystickPath(nint joystick);

    [DllImport(Lib, EntryPoint = "SDL_GetJoystickVendor", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort SDL_GetJoystickVendor(nint joystick);

    [DllImport(Lib, EntryPoint = "SDL_GetJoystickProduct", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort SDL_GetJoystickProduct(nint joystick);

    /// <summary>
    /// SDL returns a negative value on error, so callers clamp it before using it as an array
    /// length.
    /// </summary>
    [DllImport(Lib, EntryPoint = "SDL_GetNumJoystickAxes", CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_GetNumJoystickAxes(nint joystick);

    [DllImport(Lib, EntryPoint = "SDL_GetNumJoystickButtons", CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_GetNumJoystickButtons(nint joystick);

    [DllImport(Lib, EntryPoint = "SDL_GetNumJoystickHats", CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_GetNumJoystickHats(nint joystick);

    /// <summary>
    /// Valid for indices 0 up to the count that SDL_GetNumJoystickAxes reported.
    /// </summary>
    [DllImport(Lib, EntryPoint = "SDL_GetJoystickAxis", CallingConvention = CallingConvention.Cdecl)]
    public static extern short SDL_GetJoystickAxis(nint joystick, int axis);

    [DllImport(Lib, EntryPoint = "SDL_GetJoystickButton", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_GetJoystickButton(nint joystick, int button);

    /// <summary>
    /// The result is a direction bitmask, decoded by WheelMath.FirstHatBit and HatName.
    /// </summary>
    [DllImport(Lib, EntryPoint = "SDL_GetJoystickHat", CallingConvention = CallingConvention.Cdecl)]
    public static extern byte SDL_GetJoystickHat(nint joystick, int hat);

    [DllImport(Lib, EntryPoint = "SDL_IsJoystickHaptic", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_IsJoystickHaptic(nint joystick);

    /// <summary>
    /// Refreshes the cached joystick state that the axis, button and hat getters return.
    /// </summary>
    [DllImport(Lib, EntryPoint = "SDL_UpdateJoysticks", CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_UpdateJoysticks();

    /// <summary>Drop queued events in the given type range.</summary>
    [DllImport(Lib, EntryPoint = "SDL_FlushEvents", CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_FlushEvents(uint minType, uint maxType);

    [DllImport(Lib, EntryPoint = "SDL_OpenHapticFromJoystick", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint SDL_OpenHapticFromJoystick(nint joystick);

    [DllImport(Lib, EntryPoint = "SDL_CloseHaptic", CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_CloseHaptic(nint haptic);

    /// <summary>
    /// Bitmask of supported effect types; TestForceAsync tests HapticConstant in it.
    /// </summary>
    [DllImport(Lib, EntryPoint = "SDL_GetHapticFeatures", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SDL_GetHapticFeatures(nint haptic);

    /// <summary>
    /// The byte array is passed as a pointer to its first element. The result is an effect id,
    /// negative on failure.
    /// </summary>
    [DllImport(Lib, EntryPoint = "SDL_CreateHapticEffect", CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_CreateHapticEffect(nint haptic, byte[] effect);

    /// <summary>
    /// iterations is how many times the effect plays; TestForceAsync passes 1.
    /// </summary>
    [DllImport(Lib, EntryPoint = "SDL_RunHapticEffect", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_RunHapticEffect(nint haptic, int effect, uint iterations);

    [DllImport(Lib, EntryPoint = "SDL_DestroyHapticEffect", CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_DestroyHapticEffect(nint haptic, int effect);

    /// <summary>
    /// Create a virtual joystick that SDL enumerates like a real device.
    /// <paramref name="desc"/> is an SDL_VirtualJoystickDesc marshalled by hand.
    /// </summary>
    [DllImport(Lib, EntryPoint = "SDL_AttachVirtualJoystick", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SDL_AttachVirtualJoystick(nint desc);

    /// <summary>
    /// Drive one axis of a virtual joystick. Level is the full -32768..32767 range,
    /// the same convention a real axis reading uses.
    /// </summary>
    [DllImport(Lib, EntryPoint = "SDL_SetJoystickVirtualAxis", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_SetJoystickVirtualAxis(nint joystick, int axis, short value);

    [DllImport(Lib, EntryPoint = "SDL_SetJoystickVirtualButton", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_SetJoystickVirtualButton(nint joystick, int button,
        [MarshalAs(UnmanagedType.U1)] bool down);

    /// <summary>Hat mask: 0 centred, 1 up, 2 right, 4 down, 8 left.</summary>
    [DllImport(Lib, EntryPoint = "SDL_SetJoystickVirtualHat", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_SetJoystickVirtualHat(nint joystick, int hat, byte value);

    /// <summary>
    /// Reads SDL's last error message, or "" when SDL returns no pointer.
    /// </summary>
    public static string Error()
    {
        return Utf8(SDL_GetError());
    }

    public static string Name(nint joystick)
    {
        return Utf8(SDL_GetJoystickName(joystick));
    }

    public static string Path(nint joystick)
    {
        return Utf8(SDL_GetJoystickPath(joystick));
    }

    /// <summary>
    /// A zero pointer becomes "" instead of null; PtrToStringUTF8 copies the bytes, so SDL keeps
    /// ownership of its memory.
    /// </summary>
    private static string Utf8(nint text)
    {
        return text == nint.Zero ? "" : Marshal.PtrToStringUTF8(text) ?? "";
    }

    /// <summary>SDL_HapticEffect, type SDL_HAPTIC_CONSTANT.</summary>
    public static byte[] ConstantForce(short level, uint lengthMs)
    {
        // The other bytes stay zero; only the fields below are filled.
        var effect = new byte[72];
        // The effect type is a 16-bit field at offset 0, so the constant is narrowed to ushort.
        BitConverter.GetBytes((ushort)HapticConstant).CopyTo(effect, 0);
        effect[4] = HapticSteeringAxis;
        // The length in milliseconds goes in as 32 bits at offset 20, for example 500 for one test
        // pulse.
        BitConverter.GetBytes(lengthMs).CopyTo(effect, 20);
        // The signed 16-bit level goes at offset 30; BitConverter writes it in the machine's byte
        // order, for example 4900 or -4900.
        BitConverter.GetBytes(level).CopyTo(effect, 30);
        return effect;
    }

    // SDL_VirtualJoystickDesc. 136 bytes and every offset below are fixed by the layout.
    public const int VirtualDescSize = 136;

    /// <summary>
    /// Attach a virtual joystick and return its instance id, or 0 on failure.
    /// </summary>
    public static uint AttachVirtual(string name, ushort vendor, ushort product,
        ushort type, int axes, int buttons, int hats)
    {
        // AllocHGlobal does not zero the block, so the loop below clears it before any field is
        // written.
        var desc = Marshal.AllocHGlobal(VirtualDescSize);
        // The name is copied into unmanaged UTF-8 memory, and its pointer is stored in the
        // descriptor.
        var namePtr = Marshal.StringToCoTaskMemUTF8(name);
        try
        {
            for (var i = 0; i < VirtualDescSize; i++) Marshal.WriteByte(desc, i, 0);

            // The version field holds the descriptor size, as its comment labels.
            Marshal.WriteInt32(desc, 0, VirtualDescSize);   // version
            Marshal.WriteInt16(desc, 4, (short)type);       // type
            Marshal.WriteInt16(desc, 8, (short)vendor);     // vendor_id
            Marshal.WriteInt16(desc, 10, (short)product);   // product_id
            Marshal.WriteInt16(desc, 12, (short)axes);      // naxes
            Marshal.WriteInt16(desc, 14, (short)buttons);   // nbuttons
            Marshal.WriteInt16(desc, 18, (short)hats);      // nhats
            // WriteIntPtr writes a pointer of the process's width.
            Marshal.WriteIntPtr(desc, 40, namePtr);         // SDL_VirtualJoystickDesc.name

            // Returns the new instance id, or 0 on failure.
            return SDL_AttachVirtualJoystick(desc);
        }
        finally
        {
            // Both blocks are freed after the call returns, and also when an exception is thrown.
            Marshal.FreeHGlobal(desc);
            Marshal.FreeCoTaskMem(namePtr);
        }
    }
}
