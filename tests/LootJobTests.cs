/*
 * Drives the mod through the example host to test its loot handling. One test keeps or erases
 * potions across an area transition. Others rescue a loot-table pick, which the full loot row
 * would discard, into a free potion square, or show the cases where no rescue happens. The last
 * two test the probe log. Each test starts a Session on its own config, applies player actions,
 * then compares item rows and log text.
 */
using RNSReloaded.Interfaces.Structs;

namespace RnSLootSlots.Tests;

public unsafe class LootJobTests
{
    [Theory]
    [InlineData(true, new double[] { 7, 8, -1 })]
    [InlineData(false, new double[] { -1, -1, -1 })]
    public void KeepPotionsAcrossAreas(bool keep, double[] potionsAfter)
    {
        var session = new Session($$"""{"KeepPotionsAcrossAreas": {{keep.ToString().ToLower()}}}""");
        session.Apply("row:15:7,8,-1", "next");
        Assert.Equal(potionsAfter, session.Host.Items.Row(15));
    }

    /// <summary>Player 0's loot row full, item 9 in rows 0 and 1, one potion held.</summary>
    private static Session FullLootRow(string config = "{}")
    {
        var session = new Session(config);
        // Rows 0 and 1 both start with item 9 in cell 0, so a pick from either row carries the
        // same item and only the source row differs.
        session.Apply("row:11:1,2,3,4,5,6", "row:0:9", "row:1:9", "row:15:7,-1,-1");
        return session;
    }

    [Fact]
    public void ALootTablePickThatTheFullLootRowWouldDiscardLandsInTheFirstFreePotionSquare()
    {
        var session = FullLootRow();
        session.Apply("pick:1:0");
        Assert.Equal([7, 9, -1], session.Host.Items.Row(15));
        Assert.Contains("loot item 9 placed into potion square 2", session.Text);
    }

    [Theory]
    [InlineData("picked from another row", null)]
    [InlineData("share off", null)]
    [InlineData("room left in the loot row", null)]
    [InlineData("every potion square taken", "item 9 discarded: the loot row is full and every potion square is taken.")]
    [InlineData("a potion square that is no cell", "WARN: could not write item 9 into potion row 15 cell 1; left discarded.")]
    public void ADiscardOutsideTheRescueStaysDiscarded(string situation, string? logged)
    {
        var session = FullLootRow(situation == "share off" ? """{"RescueDiscardedLoot": false}""" : "{}");
        var items = session.Host.Items;
        if (situation == "room left in the loot row")
            *items.Cell(11, 5) = new RValue(0);
        if (situation == "every potion square taken")
            session.Apply("row:15:7,8,8");
        // Cell 0 holds potion 7, so cell 1 is the first square the rescue would use. Here cell 1
        // is a plain number instead of an array, and the expected warning says the write failed.
        if (situation == "a potion square that is no cell")
            *items.Cell(15, 1) = new RValue(0);
        var potions = items.Row(15);

        // Row 0 is not the loot table, so a pick from it is expected to trigger no rescue.
        session.Apply(situation == "picked from another row" ? "pick:0:0" : "pick:1:0");

        // Compared with the snapshot taken before the pick, the potion row must be unchanged in
        // every situation.
        Assert.Equal(potions, items.Row(15));
        Assert.DoesNotContain("placed into potion square", session.Text);
        if (logged != null)
            Assert.Contains(logged, session.Text);
    }

    [Theory]
    [InlineData(RValueType.Int32)]
    [InlineData(RValueType.Int64)]
    public void TheRescueWritesTheItemInTheNumericTypeTheCellHolds(RValueType type)
    {
        var session = FullLootRow();
        var dataId = session.Host.Game.ArrayGetEntry(session.Host.Items.Cell(15, 1), 1);
        *dataId = new RValue { Int64 = -1, Type = type };
        session.Apply("pick:1:0");
        Assert.Equal(type, dataId->Type);
        Assert.Equal(9, session.Host.Items.Row(15)[1]);
    }

    [Fact]
    public void ProbeModeLogsWhatTheItemSystemDoes()
    {
        var session = new Session("""{"ProbeMode": true}""");
        session.Apply("row:1:9", "pick:1:0", "next", "call:scr_itemsys_setpos_potion", "code:obj_inventory_full",
            "call:scr_effect_play");
        var log = session.Text;
        Assert.Contains("probe: script 'scr_itemsys_can_place' not found; not observed.", log);
        Assert.Contains("scr_itemsys_pickup #1 -> item=9 loot 0->1 potion 0->0 (stored)", log);
        Assert.Contains("area transition #1 (move_next).", log);
        Assert.Contains("erase_potions #1: argc=0", log);
        Assert.Contains("scr_itemsys_setpos_potion #1: argc=0", log);
        Assert.Contains("--- code trace: last 1 calls before obj_inventory_full ---", log);
        Assert.Contains("scr_effect_play #1: argc=0", log);
    }

    [Fact]
    public void ProbeLogLimitCapsEachScriptsLines()
    {
        var session = new Session("""{"ProbeMode": true, "ProbeLogLimit": 1}""");
        // Each script is called twice. With a limit of 1, only the first line of each script is
        // expected, because the lines are counted per script.
        session.Apply("pick:1:0", "pick:1:0", "call:scr_itemsys_setpos_potion", "call:scr_itemsys_setpos_potion");
        Assert.Contains("scr_itemsys_pickup #1", session.Text);
        Assert.DoesNotContain("scr_itemsys_pickup #2", session.Text);
        Assert.Contains("scr_itemsys_setpos_potion #1", session.Text);
        Assert.DoesNotContain("scr_itemsys_setpos_potion #2", session.Text);
    }
}
