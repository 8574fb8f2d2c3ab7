using DraleTro.Launcher.Wheel.Input;

namespace DraleTro.Launcher.Wheel.Bindings;

/// <summary>
/// Button items capture presses; the other kinds capture axis movement.
/// </summary>
public enum BindKind { Steering, Pedal, Button }

/// <summary>
/// Hat inputs also carry a HatMask naming their direction bits.
/// </summary>
public enum InputType { Axis, Button, Hat }
