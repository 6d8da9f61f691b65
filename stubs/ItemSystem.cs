// Stand-in for the game's item system, as far as the mod's jobs touch it: an instance whose `slots`
// rows hold the items, the item data in the global `itemData`, and the scripts that the mod hooks
// or calls. Row 1 is the loot table, row 11+p player p's loot row (6 cells), row 15+p player p's
// potion row (3 cells); each cell is an array whose entry 1 is the item's data id, -1 when empty.
using RNSReloaded.Interfaces.Structs;

namespace Stubs;

public sealed unsafe class ItemSystem
{
    private const int Rows = 19, Players = 4, LootRowBase = 11, PotionRowBase = 15, ItemDataCount = 32;
    private readonly GameRuntime game;

    public ItemSystem(GameRuntime game)
    {
        this.game = game;
        Instance = game.NewInstance();
        var rows = new RValue[Rows];
        for (var row = 0; row < Rows; row++)
        {
            var cells = new RValue[row >= PotionRowBase ? 3 : 6];
            for (var cell = 0; cell < cells.Length; cell++)
                cells[cell] = game.NewArray(new RValue(cell), new RValue(-1));
            rows[row] = game.NewArray(cells);
        }
        game.Set(Instance, "slots", game.NewArray(rows));

        var itemData = new RValue[ItemDataCount];
        for (var id = 0; id < itemData.Length; id++)
            itemData[id] = game.NewArray(game.NewArray(game.NewString($"item {id}"), new RValue(id)));
        game.Set(game.GetGlobalInstance(), "itemData", game.NewArray(itemData));

        game.AddScript("scr_itemsys_pickup", Pickup);
        game.AddScript("scr_itemsys_erase_potions", ErasePotions);
        game.AddScript("scr_hallwayprogress_move_next", MoveNext);
        game.AddScript("scr_itemsys_setpos_potion", Return);
        game.AddScript("scr_effect_play", Return);
    }

    public CInstance* Instance { get; }

    public RValue* Cell(int row, int cell) => game.ArrayGetEntry(Slots(row), cell);

    /// <summary>The data ids of the row's cells; NaN for a cell that holds none.</summary>
    public double[] Row(int row)
    {
        var ids = new double[Length(row)];
        for (var cell = 0; cell < ids.Length; cell++)
        {
            var dataId = DataId(row, cell);
            ids[cell] = dataId == null ? double.NaN : Number(dataId);
        }
        return ids;
    }

    public void SetRow(int row, params double[] ids)
    {
        for (var cell = 0; cell < ids.Length; cell++)
            *DataId(row, cell) = new RValue(ids[cell]);
    }

    private RValue* Slots(int row) => game.ArrayGetEntry(game.FindValue(Instance, "slots"), row);

    private int Length(int row) => (int)game.ArrayGetLength(Slots(row))!.Value.Real;

    private RValue* DataId(int row, int cell) => game.ArrayGetEntry(Cell(row, cell), 1);

    private static double Number(RValue* value) => value->Type switch
    {
        RValueType.Int32 => value->Int32,
        RValueType.Int64 => value->Int64,
        _ => value->Real,
    };

    /// <summary>
    /// scr_itemsys_pickup(player, row, cell): takes the item out of the cell and puts it into the
    /// first empty cell of the player's loot row, or discards it when that row is full.
    /// </summary>
    private RValue* Pickup(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        var source = DataId((int)Number(argv[1]), (int)Number(argv[2]));
        var item = Number(source);
        *source = new RValue(-1);
        var lootRow = LootRowBase + (int)Number(argv[0]);
        for (var cell = 0; cell < Length(lootRow); cell++)
        {
            var target = DataId(lootRow, cell);
            if (target != null && Number(target) == -1)
            {
                *target = new RValue(item);
                break;
            }
        }
        *returnValue = new RValue(item);
        return returnValue;
    }

    private RValue* ErasePotions(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        for (var player = 0; player < Players; player++)
        {
            for (var cell = 0; cell < Length(PotionRowBase + player); cell++)
            {
                var target = DataId(PotionRowBase + player, cell);
                if (target != null)
                    *target = new RValue(-1);
            }
        }
        return returnValue;
    }

    /// <summary>The area transition: among other things, it erases the potions.</summary>
    private RValue* MoveNext(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        game.ExecuteScript("scr_itemsys_erase_potions", Instance, null, []);
        return returnValue;
    }

    /// <summary>A script whose work shows nothing that the mod reads.</summary>
    private static RValue* Return(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv) => returnValue;
}
