// The host's part: plays the mod loader and the player on the stand-ins in stubs/.
// Usage: dotnet run --project example -- CONFIG_DIR ACTION...
using Reloaded.Hooks.Definitions;
using RNSReloaded.Interfaces.Structs;
using RnSLootSlots;
using Stubs;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- CONFIG_DIR [row:R:ID,ID,...] [pick:R:C] [next] [code:NAME] [call:NAME]...");
    return 2;
}

var host = new Host(args[0], Console.Out);
foreach (var action in args.Skip(1))
    host.Apply(action);
Console.WriteLine($"loot row: {string.Join(",", host.Items.Row(11))}");
Console.WriteLine($"potion row: {string.Join(",", host.Items.Row(15))}");
Console.WriteLine($"online play limited: {host.Game.OnlinePlayLimited}");
return 0;

/// <summary>
/// Starts the mod as the loader does, with the mod id from ModConfig.json and
/// <paramref name="configDirectory"/> as its config folder, then makes the game ready.
/// </summary>
public sealed unsafe class Host
{
    public Host(string configDirectory, TextWriter console)
    {
        var hooks = new ReloadedHooks();
        Game = new GameRuntime(hooks);
        Items = new ItemSystem(Game);
        new ModLoader(configDirectory, console, Game, hooks)
            .Start(new Mod(), Path.Combine(AppContext.BaseDirectory, "ModConfig.json"));
        Game.Ready();
    }

    public GameRuntime Game { get; }
    public ItemSystem Items { get; }

    /// <summary>What the player does; each action as the usage line above gives it.</summary>
    public void Apply(string action)
    {
        var part = action.Split(':');
        switch (part[0])
        {
            case "row":
                Items.SetRow(int.Parse(part[1]), part[2].Split(',').Select(double.Parse).ToArray());
                break;
            case "pick":
                Game.ExecuteScript("scr_itemsys_pickup", Items.Instance, null,
                    [new RValue(0), new RValue(double.Parse(part[1])), new RValue(double.Parse(part[2]))]);
                break;
            case "next":
                Game.ExecuteScript("scr_hallwayprogress_move_next", Items.Instance, null, []);
                break;
            case "code":
                Game.RunCode(part[1], Items.Instance);
                break;
            case "call":
                Game.ExecuteScript(part[1], Items.Instance, null, []);
                break;
            default:
                throw new ArgumentException($"unknown action '{action}'");
        }
    }
}
