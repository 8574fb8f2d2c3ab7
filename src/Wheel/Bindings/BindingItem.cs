using System.ComponentModel;
using System.Linq;

namespace DraleTro.Launcher.Wheel.Bindings;

/// <summary>
/// One thing the script writes, and the input currently chosen for it.
/// </summary>
public sealed class BindingItem : INotifyPropertyChanged
{
    public required string Key { get; init; }
    public required string Label { get; init; }
    public string Chip { get; init; } = "";
    public required string Prompt { get; init; }
    public BindKind Kind { get; init; }
    /// <summary>
    /// Every kind other than Button counts as an axis.
    /// </summary>
    public bool IsAxis => Kind != BindKind.Button;

    /// <summary>The short name printed in the diagram next to its connection.</summary>
    public string Short => Chip.Length > 0 ? Chip : Key;

    private InputRef? input;
    public InputRef? Input
    {
        get => input;
        set
        {
            // Assigning null here promotes the first extra, so this setter is also the path for
            // removing the bound input.
            input = value;
            // The extras are the reserves behind the bound input: when the
            // player clears what was bound, the next reserve becomes the
            // binding instead of leaving a hole in the middle of the list.
            if (input is null && extras.Count > 0)
            {
                input = extras[0];
                extras.RemoveAt(0);
            }
            ChangedInputs();
        }
    }

    /// <summary>
    /// Inputs that all write this one key, besides the bound one.
    /// </summary>
    private readonly List<InputRef> extras = [];
    public IReadOnlyList<InputRef> Extras => extras;

    /// <summary>Every input that writes this key, bound one first.</summary>
    public IEnumerable<InputRef> AllInputs => input is null
        ? extras
        : extras.Prepend(input);

    /// <summary>Only buttons take more than one input.</summary>
    public bool CanAddInput => Kind == BindKind.Button && input is not null;

    /// <summary>Add an input that writes this key too, unless it is already one.</summary>
    public void AddInput(InputRef extra)
    {
        // With nothing bound, the new input becomes the binding instead of an extra.
        if (input is null)
        {
            Input = extra;
            return;
        }
        // SameInput never matches an input without a device, so such inputs are always added.
        if (AllInputs.Any(i => i.SameInput(extra)))
        {
            return;
        }
        extras.Add(extra);
        ChangedInputs();
    }

    /// <summary>Remove one of the inputs writing this key. Returns whether it was one.</summary>
    public bool RemoveInput(InputRef other)
    {
        if (input is not null && input.SameInput(other))
        {
            // Goes through the setter, which promotes the first extra into the freed place.
            Input = null;
            return true;
        }
        var i = extras.FindIndex(e => e.SameInput(other));
        if (i < 0)
        {
            return false;
        }
        extras.RemoveAt(i);
        ChangedInputs();
        return true;
    }

    /// <summary>Make the player capture from scratch.</summary>
    public void ClearInputs()
    {
        // Extras go first. Otherwise clearing Input would promote one of them instead of leaving
        // the item unbound.
        extras.Clear();
        Input = null;
    }

    private void ChangedInputs()
    {
        Changed(nameof(Input));
        Changed(nameof(IsBound));
        Changed(nameof(BindingText));
        Changed(nameof(Invert));
        Changed(nameof(DeviceText));
        Changed(nameof(CanAddInput));
    }

    public bool Invert
    {
        // Only the bound input's inversion is shown and changed here; extras keep their own.
        get => input?.Inverted ?? false;
        set
        {
            if (input is not null && input.Inverted != value)
            {
                input.Inverted = value;
                Changed(nameof(Invert));
            }
        }
    }

    public bool IsBound => input is not null;

    /// <summary>
    /// Describes the bound input's device only; BindingText covers the extras.
    /// </summary>
    public string DeviceText => input?.Device?.Name ?? (input?.Unresolved is string u ? u + " (not connected)" : "");
    public string BindingText => input is null
        ? "Not bound"
        : string.Join("  +  ", AllInputs.Select(i => DeviceName(i) + " · " + i.Describe()));

    private static string DeviceName(InputRef i) => i.Device?.Name ?? (i.Unresolved is string u ? u + " (not connected)" : "");

    private double value;
    /// <summary>
    /// Changes under 0.0005 are dropped, so small jitter on an axis does not raise a notification
    /// on every read.
    /// </summary>
    public double Value { get => value; set { if (Math.Abs(this.value - value) > 0.0005) { this.value = value; Changed(nameof(Value)); } } }

    private string valueText = "";
    public string ValueText { get => valueText; set { if (valueText != value) { valueText = value; Changed(nameof(ValueText)); } } }

    private bool pressed;
    public bool Pressed { get => pressed; set { if (pressed != value) { pressed = value; Changed(nameof(Pressed)); } } }

    private bool isCurrent;
    public bool IsCurrent { get => isCurrent; set { if (isCurrent != value) { isCurrent = value; Changed(nameof(IsCurrent)); } } }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
