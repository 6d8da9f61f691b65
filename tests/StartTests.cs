/*
 * Checks how the mod starts. The start logs an install message that names three hooks, and Enabled
 * false installs no hooks. A missing framework or hooks controller logs a warning, and
 * LimitOnlinePlay reaches the runtime only when it is set.
 */
using Reloaded.Hooks.Definitions;
using Stubs;

namespace RnSLootSlots.Tests;

public class StartTests
{
    [Fact]
    public void TheStartInstallsTheThreeLootHooks()
    {
        Assert.Contains("Installed. erasePotions=True, moveNext=True, pickup=True", new Session().Text);
    }

    [Fact]
    public void DisabledInstallsNoHook()
    {
        var session = new Session("""{"Enabled": false}""");
        session.Apply("row:15:7,-1,-1", "next");
        Assert.Contains("Disabled in config; no hooks installed.", session.Text);
        // With no hook installed, the area transition erases the potions, so every cell ends as
        // -1.
        Assert.Equal([-1, -1, -1], session.Host.Items.Row(15));
    }

    // Without the game framework Ready runs at once; with it, when the game is ready.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AMissingControllerLogsTheWarningAndInstallsNoHook(bool withFramework)
    {
        var log = new StringWriter();
        var game = new GameRuntime(new ReloadedHooks());
        // Only the runtime is ever offered as a controller, never the ReloadedHooks. So in both
        // cases at least one controller is missing.
        new ModLoader(Session.NewConfigDirectory("{}"), log, withFramework ? [game] : [])
            .Start(new Mod(), Path.Combine(AppContext.BaseDirectory, "ModConfig.json"));
        game.Ready();
        Assert.Contains("WARN: RNSReloaded or IReloadedHooks unavailable; not installing hooks.", log.ToString());
        Assert.DoesNotContain("Installed.", log.ToString());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void LimitOnlinePlayLimitsItOnlyWhenOn(bool limit)
    {
        var session = new Session($$"""{"LimitOnlinePlay": {{limit.ToString().ToLower()}}}""");
        Assert.Equal(limit, session.Host.Game.OnlinePlayLimited);
    }
}
