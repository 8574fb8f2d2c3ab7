/*
 * Checks how a BindingItem keeps several inputs. The first input added becomes Input and later
 * ones go to Extras. Removing the bound input promotes the next extra, duplicates are dropped, and
 * clearing leaves the item unbound.
 */
using DraleTro.Launcher.Wheel.Bindings;

namespace DraleTro.Launcher.Tests;

public sealed class BindingItemTests
{
    private static readonly DeviceKey Wheel = new("Wheel Base", "", 0x1234, 0xbead);

    private static InputRef Button(int index, bool inverted = false)
        => new() { Device = Wheel, Type = InputType.Button, Index = index, Inverted = inverted };

    private static BindingItem Item() => new() { Key = "A", Label = "A", Prompt = "Press A.", Kind = BindKind.Button };

    [Fact]
    public void RemovingTheBoundInputPromotesTheFirstExtra()
    {
        var item = Item();
        item.AddInput(Button(1));
        item.AddInput(Button(2));
        item.AddInput(Button(3));

        Assert.True(item.RemoveInput(Button(1)));

        Assert.Equal(2, item.Input!.Index);
        Assert.Equal([3], item.Extras.Select(i => i.Index));
        // Removing an input the item does not hold returns false.
        Assert.False(item.RemoveInput(Button(9)));
    }

    [Fact]
    public void AddInputIgnoresAnInputItAlreadyHas()
    {
        var item = Item();
        item.AddInput(Button(1));
        item.AddInput(Button(2));

        // An inverted copy of button 2 still counts as the same input, so inversion plays no part
        // in the duplicate check.
        item.AddInput(Button(2, inverted: true));
        item.AddInput(Button(1));

        Assert.Equal([1, 2], item.AllInputs.Select(i => i.Index));
    }

    [Fact]
    public void ClearInputsLeavesTheItemUnbound()
    {
        var item = Item();
        item.AddInput(Button(1));
        item.AddInput(Button(2));

        item.ClearInputs();

        Assert.False(item.IsBound);
        Assert.Empty(item.AllInputs);
        Assert.Equal("Not bound", item.BindingText);
    }
}
