using Reloaded.Hooks.Definitions;
using RNSReloaded.Interfaces.Structs;
using Stubs;

namespace RnSLootSlots.Tests;

public unsafe class GameRefsTests
{
    [Fact]
    public void ToDoubleReadsEachNumericTypeAndGivesZeroForTheRest()
    {
        var game = new GameRuntime(new ReloadedHooks());
        var values = new[]
        {
            new RValue(2.5), new RValue { Int32 = 3, Type = RValueType.Int32 },
            new RValue { Int64 = 4, Type = RValueType.Int64 }, new RValue { Real = 1, Type = RValueType.Bool },
            game.NewString("5"),
        };
        var read = new double[values.Length];
        fixed (RValue* value = values)
            for (var i = 0; i < values.Length; i++)
                read[i] = GameRefs.ToDouble(value + i);
        // The Bool value is built with Real set to 1 and is expected to read as 1. The string,
        // whose Int64 holds a native address, is expected to read as 0.
        Assert.Equal([2.5, 3, 4, 1, 0], read);
        Assert.Equal(0, GameRefs.ToDouble(null));
    }

    [Fact]
    public void ArrayLengthIsTheArraysLengthAndZeroForWhatIsNoArray()
    {
        var host = new Session().Host;
        var refs = new GameRefs(host.Game);
        var slots = refs.Field(host.Items.Instance, "slots");
        Assert.Equal(19, refs.ArrayLength(slots));
        Assert.Equal(3, refs.ArrayLength(host.Game.ArrayGetEntry(slots, 15)));
        // Entry 1 of a potion cell is the data id -1, a real number and not an array, so its
        // expected length is 0.
        Assert.Equal(0, refs.ArrayLength(host.Game.ArrayGetEntry(host.Items.Cell(15, 0), 1)));
        Assert.Equal(0, refs.ArrayLength(null));
    }
}
