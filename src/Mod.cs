using RnSLootSlots.Config;
using Reloaded.Hooks.Definitions;
using Reloaded.Mod.Interfaces;
using Reloaded.Mod.Interfaces.Internal;
using RNSReloaded.Interfaces;

namespace RnSLootSlots;

public class Mod : IMod
{
    /// <summary>
    /// Held weakly, so Ready must check both that the reference is set and that its target is still
    /// alive.
    /// </summary>
    private WeakReference<IRNSReloaded>  rnsReloadedRef;
    private WeakReference<IReloadedHooks> hooksRef;
    private ILoggerV1                    logger;
    private Config.Config                config;
    private LootDirector                 director;

    public void StartEx(IModLoaderV1 loaderApi, IModConfigV1 modConfig) {
        logger = loaderApi.GetLogger();
        rnsReloadedRef = loaderApi.GetController<IRNSReloaded>();
        hooksRef = loaderApi.GetController<IReloadedHooks>();
        config = new Configurator(loaderApi.GetModConfigDirectory(modConfig.ModId)).GetConfiguration<Config.Config>(0);
        // Without RNSReloaded, Ready runs at once, so its warning is logged.
        if (rnsReloadedRef != null && rnsReloadedRef.TryGetTarget(out var rnsReloaded))
            rnsReloaded.OnReady += Ready;
        else
            Ready();
    }

    /// <summary>
    /// Installs the loot hooks, unless the mod is disabled in config or the
    /// required interfaces are unavailable.
    /// </summary>
    private void Ready() {
        // Checked first, so when disabled neither the online-play restriction nor any hook is
        // applied.
        if (!config.Enabled) {
            Log("Disabled in config; no hooks installed.");
            return;
        }
        if (rnsReloadedRef == null || !rnsReloadedRef.TryGetTarget(out var rnsReloaded)
            || hooksRef == null || !hooksRef.TryGetTarget(out var hooks)) {
            Log("WARN: RNSReloaded or IReloadedHooks unavailable; not installing hooks.");
            return;
        }
        // Online play is NOT restricted by default: this mod changes item
        // state locally, so vanilla clients in the same lobby can disagree with
        // it. The LimitOnlinePlay config switch turns the restriction on.
        if (config.LimitOnlinePlay) {
            rnsReloaded.LimitOnlinePlay();
            Log("Online play limited: vanilla clients cannot join this lobby.");
        } else {
            Log("Online play NOT limited. Every player in the lobby should have this mod installed.");
        }
        // Install failures are logged rather than thrown.
        try {
            director = new LootDirector(rnsReloaded, hooks, logger, config);
            director.Install();
            // Subscribed only after Install returns, so OnExecuteIt never runs when installation
            // threw.
            rnsReloaded.OnExecuteIt += director.OnExecuteIt;
        } catch (Exception e) {
            Log($"ERROR: failed to install hooks: {e}");
        }
    }

    /// <summary>
    /// Every message, including WARN and ERROR lines, is printed in green with the same prefix.
    /// </summary>
    private void Log(string message) => logger.PrintMessage($"[RnSLootSlots] {message}", logger.ColorGreen);

    #region Framework / Standard Methods

    public void Suspend() { }
    public void Resume() { }
    public void Unload() { }
    /// <summary>
    /// Unloading and suspending are refused, so the empty bodies above are not expected to do any
    /// work.
    /// </summary>
    public bool CanUnload() => false;
    public bool CanSuspend() => false;
    public Action Disposing => () => { };
    #endregion
}
