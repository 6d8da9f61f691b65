/*
 * Intercepts several of the game's item-system scripts through Reloaded hooks so potions can
 * survive area changes, and so that loot the game discards for a full loot row lands in a free
 * potion square instead. Install must run first: it resolves each script by name, detours its
 * function, and keeps the hook so each detour can forward to the original. The pickup detour
 * counts occupied cells in the player's loot and potion rows before and after the original runs. A
 * pickup that grew neither row while six loot items were held is written into the potion row and
 * repositioned by a game script. In probe mode, extra detours and OnExecuteIt log arguments,
 * instance fields, container contents and a rolling trace of recent code, each capped by counters
 * kept on this instance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;
using Reloaded.Hooks.Definitions.X64;
using Reloaded.Mod.Interfaces;
using Reloaded.Mod.Interfaces.Internal;
using RNSReloaded.Interfaces;
using RNSReloaded.Interfaces.Structs;
using RnSLootSlots.Config;

namespace RnSLootSlots;

/// <summary>
/// Separates the loot row from the potion row.
///
/// <c>scr_itemsys_erase_potions</c> is suppressed while potions are kept
/// across areas, and a pickup that the game discards because the loot row is
/// full is written into a free potion square instead. In probe mode the
/// item-system scripts, the effect scripts and the code that runs are logged.
/// </summary>
public sealed class LootDirector
{
    private readonly IRNSReloaded rns;
    private readonly IReloadedHooks hooks;
    private readonly ILoggerV1 logger;
    private readonly Config.Config config;
    /// <summary>
    /// Helper over rns for reading fields, globals, array lengths and struct keys, and for calling
    /// scripts; every row lookup, dump and rescue step reads through it.
    /// </summary>
    private readonly GameRefs refs;

    /// <summary>
    /// Null when the script could not be found or hooked; the matching detour then returns
    /// returnValue without calling the game's script.
    /// </summary>
    private IHook<ScriptDelegate>? erasePotionsHook;
    private IHook<ScriptDelegate>? moveNextHook;
    private IHook<ScriptDelegate>? pickupHook;
    // Effect observation. Every detour forwards to the original unchanged.
    private readonly Dictionary<string, IHook<ScriptDelegate>> effectHooks = new();
    /// <summary>
    /// Per-effect-script call count; only calls numbered 30 or below are logged.
    /// </summary>
    private readonly Dictionary<string, int> effectLogCounts = new();

    /// <summary>
    /// Keyed by script name so the shared ProbeDetour can find the original for the script its
    /// lambda captured.
    /// </summary>
    private readonly Dictionary<string, IHook<ScriptDelegate>> probeHooks = new();
    /// <summary>
    /// Per-script call count compared with config.ProbeLogLimit; call 1 also triggers the one-time
    /// global and key dumps.
    /// </summary>
    private readonly Dictionary<string, int> probeCounts = new();
    /// <summary>
    /// Scripts whose self field names were already logged; HashSet.Add returning false stops a
    /// repeat.
    /// </summary>
    private readonly HashSet<string> selfKeysDumped = new();

    /// <summary>
    /// Rolling window of the most recent code names from OnExecuteIt, trimmed from the front to
    /// CodeTraceLength.
    /// </summary>
    private readonly Queue<string> codeTrace = new();
    private const int CodeTraceLength = 80;
    /// <summary>
    /// Shared by the OnExecuteIt triggers and EffectPlayDetour, so together they print at most
    /// MaxTraceDumps traces.
    /// </summary>
    private int traceDumps;
    private const int MaxTraceDumps = 25;
    private const string ErasePotionsScript = "scr_itemsys_erase_potions";
    private const string MoveNextScript = "scr_hallwayprogress_move_next";
    private const string PickupScript = "scr_itemsys_pickup";

    // Row indices within `slots`; the player index is added to each.
    private const int LootRowBase = 11;
    /// <summary>
    /// For player 1 the loot row is slots[12] and the potion row is slots[16]; the player index
    /// comes from the pickup's first argument.
    /// </summary>
    private const int PotionRowBase = 15;
    /// <summary>
    /// A discard counts as a full-row discard only when the loot row holds at least this many
    /// occupied cells.
    /// </summary>
    private const int LootRowCapacity = 6;

    // Source row 1 is the loot table.
    private const int LootTableSourceRow = 1;

    // An empty cell's data id is -1, not 0, so "occupied" means "above -1".
    private const double EmptyCellDataId = -1.0;

    /// <summary>
    /// Running counters that number log lines; pickupsSeen, transitionsSeen and eraseCalls are also
    /// compared with config.ProbeLogLimit to gate narration.
    /// </summary>
    private int pickupsSeen;
    private int rescuedItems;
    /// <summary>
    /// Set on the first DumpGlobalsOnce call, before the dump runs, so a failing dump is not
    /// retried.
    /// </summary>
    private bool globalsDumped;
    private int transitionsSeen;
    private int eraseCalls;
    // Toybox code-name tally: distinct names seen on ExecuteIt that mention
    // toybox, capped.
    private int toyboxCodeCount;
    /// <summary>
    /// Add returns false for a repeated name, so the count covers distinct names only.
    /// </summary>
    private readonly HashSet<string> toyboxCodeSeen = new();
    private const int MaxToyboxCodeLogs = 40;
    // itemToyboxDeco identification: dump the deco instance's field names once,
    // and its values each time its code runs, capped.
    private int decoDumps;
    private const int MaxDecoDumps = 6;
    private bool decoKeysDumped;
    /// <summary>
    /// Last self passed to scr_hotbarsyspl_update_from_itemsys while probing; it is read only to
    /// dump it after a rescue.
    /// </summary>
    private unsafe CInstance* hotbarInstance;
    /// <summary>
    /// itemData rows logged so far; DumpItemDataRow stops at MaxItemDataDumps.
    /// </summary>
    private int itemDataDumps;
    private const int MaxItemDataDumps = 25;
    /// <summary>
    /// Read from config on every access rather than stored.
    /// </summary>
    private bool Probing => config.ProbeMode;

    /// <summary>
    /// Only stores dependencies; no hook exists until Install runs.
    /// </summary>
    public LootDirector(IRNSReloaded rns, IReloadedHooks hooks, ILoggerV1 logger, Config.Config config)
    {
        this.rns = rns;
        this.hooks = hooks;
        this.logger = logger;
        this.config = config;
        refs = new GameRefs(rns);
    }

    /// <summary>
    /// Hooks the three working scripts even with probe mode off, then the observation hooks, and
    /// logs which ones succeeded. A null hook leaves its script undetoured, so the game runs it
    /// unmodified.
    /// </summary>
    public unsafe void Install()
    {
        erasePotionsHook = Hook(ErasePotionsScript, ErasePotionsDetour);
        moveNextHook = Hook(MoveNextScript, MoveNextDetour);
        pickupHook = Hook(PickupScript, PickupDetour);
        // Returns at once unless probe mode is on.
        InstallEffectHooks();

        if (config.ProbeMode)
            InstallProbeHooks();

        Log($"Installed. erasePotions={erasePotionsHook != null}, " +
            $"moveNext={moveNextHook != null}, pickup={pickupHook != null}, " +
            $"effectHooks={effectHooks.Count}, " +
            $"probeHooks={probeHooks.Count}, " +
            $"keepPotions={config.KeepPotionsAcrossAreas}, rescue={config.RescueDiscardedLoot}");
    }

    // Observation only: logs the first few calls of each effect play
    // script, with argc and the first arguments.
    private unsafe void InstallEffectHooks()
    {
        // Effect detours are installed only in probe mode, so none exist otherwise.
        if (!Probing)
            return;

        foreach (var name in EffectPlayScripts)
        {
            try
            {
                var id = rns.ScriptFindId(name);
                // An id of zero or below means the name did not resolve.
                if (id <= 0)
                {
                    Log($"probe: effect script '{name}' not found; not observed.");
                    continue;
                }

                // The found id is shifted by 100000 before the script data lookup, the same step
                // that Hook and InstallProbeHooks take.
                var data = rns.GetScriptData(id - 100000);
                // A missing function pointer is skipped here without a log line, unlike in Hook.
                if (data == null || data->Functions == null || data->Functions->Function == 0)
                    continue;

                // The lambda captures the script name, so one EffectPlayDetour serves every effect
                // script and can look up its own original.
                var hook = hooks.CreateHook<ScriptDelegate>(
                    (self, other, ret, argc, argv) => EffectPlayDetour(name, self, other, ret, argc, argv),
                    (long)data->Functions->Function);
                // Stored before Activate and Enable, so the detour can find its original from the
                // first call.
                effectHooks[name] = hook;
                hook.Activate();
                hook.Enable();
            }
            catch (Exception ex)
            {
                // A failure for one name is logged and the loop moves on to the next name.
                Log($"WARN: failed to hook effect script '{name}': {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Takes ExecuteItArguments and, in probe mode, records the code name, notes toybox and deco
    /// code, and prints the trace when an inventory_full code runs; any exception is swallowed.
    /// </summary>
    public unsafe void OnExecuteIt(ExecuteItArguments args)
    {
        try
        {
            if (!config.ProbeMode)
                return;

            var name = CodeName(args);
            // Enqueue followed by the trim keeps at most 80 names, so the 81st name pushes out the
            // oldest.
            codeTrace.Enqueue(name);
            while (codeTrace.Count > CodeTraceLength)
                codeTrace.Dequeue();
            // The count check comes first, so once 40 distinct toybox names are logged no more are
            // added to the set.
            if (toyboxCodeCount < MaxToyboxCodeLogs
                && name.Contains("toybox", StringComparison.OrdinalIgnoreCase)
                && toyboxCodeSeen.Add(name))
            {
                toyboxCodeCount++;
                Log($"toybox code seen: {name}");
            }

            // The deco instance is dumped at most MaxDecoDumps times in total, counting repeats of
            // the same code name.
            if (name.Contains("itemToyboxDeco", StringComparison.OrdinalIgnoreCase)
                && decoDumps < MaxDecoDumps)
            {
                decoDumps++;
                DumpDecoObject(name, (CInstance*)args.Self);
            }

            // A full code trace is large, so it is printed only for trigger
            // codes and at most MaxTraceDumps times.
            if (traceDumps < MaxTraceDumps && IsTraceTrigger(name))
            {
                traceDumps++;
                Log($"--- code trace: last {codeTrace.Count} calls before {name} ---");
                foreach (var entry in codeTrace)
                    Log($"    {entry}");
                Log($"--- end code trace ---");
            }
        }
        catch
        {
            // observation only
        }
    }

    /// <summary>
    /// Case-insensitive substring match, so any code name containing inventory_full triggers a
    /// trace.
    /// </summary>
    private static bool IsTraceTrigger(string name) =>
        name.Contains("inventory_full", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Logs every field name once, then on each call the values of fields whose names contain item,
    /// data, hover, select, mouse, click or pend.
    /// </summary>
    private unsafe void DumpDecoObject(string code, CInstance* self)
    {
        try
        {
            if (self == null)
                return;

            if (!decoKeysDumped)
            {
                decoKeysDumped = true;
                Log($"{code}: deco fields=[{string.Join(", ", refs.StructKeys(self))}]");
            }

            var interesting = new List<string>();
            foreach (var key in refs.StructKeys(self))
            {
                // Single-character keys are skipped.
                if (key.Length < 2)
                    continue;
                if (key.Contains("item", StringComparison.OrdinalIgnoreCase)
                    || key.Contains("data", StringComparison.OrdinalIgnoreCase)
                    || key.Contains("hover", StringComparison.OrdinalIgnoreCase)
                    || key.Contains("select", StringComparison.OrdinalIgnoreCase)
                    || key.Contains("mouse", StringComparison.OrdinalIgnoreCase)
                    || key.Contains("click", StringComparison.OrdinalIgnoreCase)
                    || key.Contains("pend", StringComparison.OrdinalIgnoreCase))
                {
                    interesting.Add($"{key}={DescribeCell(refs.Field(self, key))}");
                }
            }

            Log($"{code}: deco values: {(interesting.Count == 0 ? "<none>" : string.Join(", ", interesting))}");
        }
        catch
        {
            // observation only
        }
    }

    /// <summary>
    /// Reads the code name as an ANSI C string, with placeholders when the code or its name pointer
    /// is null.
    /// </summary>
    private unsafe string CodeName(ExecuteItArguments args)
    {
        if (args.Code == null || args.Code->Name == null)
            return "<unknown>";
        return Marshal.PtrToStringAnsi((nint)args.Code->Name) ?? "<unnamed>";
    }

    /// <summary>
    /// Logs the first 30 calls per effect script, plus a code trace while traces remain, then
    /// forwards to the original with the same arguments.
    /// </summary>
    private unsafe RValue* EffectPlayDetour(
        string script, CInstance* self, CInstance* other,
        RValue* returnValue, int argc, RValue** argv)
    {
        try
        {
            // With probe mode off, the call is forwarded untouched, or returnValue is returned
            // when no hook is registered.
            if (!Probing)
            {
                return effectHooks.TryGetValue(script, out var passthrough)
                    ? passthrough.OriginalFunction.Invoke(self, other, returnValue, argc, argv)
                    : returnValue;
            }

            // GetValueOrDefault starts a new script at 0, so its first call is numbered #1.
            var n = effectLogCounts.GetValueOrDefault(script) + 1;
            effectLogCounts[script] = n;
            if (n <= 30)
            {
                Log($"{script} #{n}: argc={argc}{DescribeArgs(argc, argv)}");
                // A code trace shows what ran immediately before this effect.
                if (traceDumps < MaxTraceDumps)
                {
                    traceDumps++;
                    Log($"--- code trace: last {codeTrace.Count} calls, effect '{script}' #{n} is running now ---");
                    foreach (var entry in codeTrace)
                        Log($"    {entry}");
                    Log($"--- end code trace ---");
                }
            }
        }
        catch (Exception ex)
        {
            Log($"WARN: effect-play detour for '{script}' failed: {ex.Message}");
        }

        // Forwarding sits outside the try, so an exception in the logging still lets the effect
        // run.
        if (effectHooks.TryGetValue(script, out var original))
            return original.OriginalFunction.Invoke(self, other, returnValue, argc, argv);

        Log($"WARN: no original registered for effect script '{script}'; the call is dropped.");
        return returnValue;
    }

    /// <summary>
    /// Resolves a script by name, detours its function pointer and enables the hook; every failure
    /// is logged and yields null rather than throwing.
    /// </summary>
    private unsafe IHook<ScriptDelegate>? Hook(string scriptName, ScriptDelegate detour)
    {
        try
        {
            var id = rns.ScriptFindId(scriptName);
            if (id <= 0)
            {
                Log($"WARN: script '{scriptName}' not found; that hook is disabled.");
                return null;
            }

            var data = rns.GetScriptData(id - 100000);
            if (data == null || data->Functions == null || data->Functions->Function == 0)
            {
                Log($"WARN: script data for '{scriptName}' is unusable; that hook is disabled.");
                return null;
            }

            var hook = hooks.CreateHook<ScriptDelegate>(detour, (long)data->Functions->Function);
            hook.Activate();
            hook.Enable();
            return hook;
        }
        catch (Exception ex)
        {
            Log($"WARN: failed to hook '{scriptName}': {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Resolves scripts the same way as Hook, but every probed script shares ProbeDetour through a
    /// capturing lambda and is stored in probeHooks.
    /// </summary>
    private unsafe void InstallProbeHooks()
    {
        foreach (var name in ProbeScripts)
        {
            try
            {
                var id = rns.ScriptFindId(name);
                if (id <= 0)
                {
                    Log($"probe: script '{name}' not found; not observed.");
                    continue;
                }

                var data = rns.GetScriptData(id - 100000);
                if (data == null || data->Functions == null || data->Functions->Function == 0)
                {
                    Log($"probe: script data for '{name}' is unusable; not observed.");
                    continue;
                }

                var hook = hooks.CreateHook<ScriptDelegate>(
                    (self, other, ret, argc, argv) => ProbeDetour(name, self, other, ret, argc, argv),
                    (long)data->Functions->Function);
                probeHooks[name] = hook;
                hook.Activate();
                hook.Enable();
            }
            catch (Exception ex)
            {
                Log($"WARN: failed to hook probe script '{name}': {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Counts each call and logs it in probe mode. With KeepPotionsAcrossAreas on, it returns
    /// returnValue without running the game's erase, so the potion row keeps its items. Otherwise
    /// the original runs and, when narrated, the container is dumped again afterwards.
    /// </summary>
    private unsafe RValue* ErasePotionsDetour(
        CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        // Declared outside the try so the after-dump can still use them.
        var call = 0;
        var narrate = false;
        try
        {
            call = ++eraseCalls;
            // Only the first config.ProbeLogLimit calls are narrated; with a limit of 5, call 6
            // onward runs silently.
            narrate = Probing && call <= config.ProbeLogLimit;
            if (narrate)
            {
                Log($"erase_potions #{call}: argc={argc}{DescribeArgs(argc, argv)}{DescribeFields(self)}");
                DumpContainer($"  before erase_potions #{call}", self);
            }

            // The first call dumps globals and self keys whether or not it is narrated.
            if (Probing && call == 1)
            {
                DumpGlobalsOnce();
                DumpSelfKeysOnce(ErasePotionsScript, self);
            }

            if (config.KeepPotionsAcrossAreas)
            {
                if (narrate)
                {
                    Log("erase_potions suppressed (Keep Potions Across Areas is on).");
                    DumpContainer($"  after suppressed erase_potions #{call}", self);
                }
                // The original is not called; returnValue goes back as the game passed it.
                return returnValue;
            }
        }
        catch (Exception ex)
        {
            // An exception before the suppression check falls through, and the original erase then
            // runs.
            Log($"WARN: erase_potions detour failed: {ex.Message}");
        }

        if (erasePotionsHook == null)
            return returnValue;

        var result = erasePotionsHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
        try
        {
            if (narrate)
                DumpContainer($"  after erase_potions #{call}", self);
        }
        catch (Exception ex)
        {
            Log($"WARN: erase_potions after-dump failed: {ex.Message}");
        }
        return result;
    }

    /// <summary>
    /// Only observes: counts transitions in probe mode and forwards to the original whenever the
    /// hook exists.
    /// </summary>
    private unsafe RValue* MoveNextDetour(
        CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        try
        {
            if (Probing)
            {
                var transition = ++transitionsSeen;
                if (transition <= config.ProbeLogLimit)
                    Log($"area transition #{transition} (move_next).");
                // DumpGlobalsOnce acts only on its first call across all detours, so this does
                // nothing after any earlier dump.
                DumpGlobalsOnce();
            }
        }
        catch (Exception ex)
        {
            Log($"WARN: move_next detour failed: {ex.Message}");
        }

        if (moveNextHook == null)
            return returnValue;

        return moveNextHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
    }

    /// <summary>
    /// Reads occupancy of the player's loot and potion rows before and after the game's pickup. If
    /// neither row grew, the pickup was discarded and may be rescued into the potion row. Example:
    /// loot 6-&gt;6 and potion 2-&gt;2 is judged discarded, while loot 5-&gt;6 is judged stored.
    /// </summary>
    private unsafe RValue* PickupDetour(
        CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        var player = 0;
        // -1 marks a count that could not be read, matching what CountOccupied returns for a
        // missing row.
        var lootBefore = -1;
        var potionBefore = -1;
        var pickup = 0;
        var narrate = false;
        try
        {
            // The first argument is taken as the player index, defaulting to 0 when there are no
            // arguments.
            player = argc > 0 ? (int)GameRefs.ToDouble(argv[0]) : 0;
            lootBefore = CountOccupied(self, LootRowBase + player);
            potionBefore = CountOccupied(self, PotionRowBase + player);
            pickup = ++pickupsSeen;
            narrate = Probing && pickup <= config.ProbeLogLimit;
            if (narrate)
                Log($"{PickupScript} #{pickup}: argc={argc}{DescribeArgs(argc, argv)} loot={lootBefore} potion={potionBefore}");
        }
        catch (Exception ex)
        {
            Log($"WARN: pickup detour (before) failed: {ex.Message}");
        }

        if (pickupHook == null)
            return returnValue;

        var result = pickupHook.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
        try
        {
            // The original's return value is read as the picked item id; zero or below rules out a
            // rescue.
            var itemId = (int)GameRefs.ToDouble(result);
            var lootAfter = CountOccupied(self, LootRowBase + player);
            var potionAfter = CountOccupied(self, PotionRowBase + player);
            // Any -1 count means a row was unreadable, and then no outcome is judged.
            var readable = lootBefore >= 0 && potionBefore >= 0 && lootAfter >= 0 && potionAfter >= 0;
            // Growth in either row counts as stored.
            var stored = readable && (lootAfter > lootBefore || potionAfter > potionBefore);
            if (narrate)
            {
                Log($"{PickupScript} #{pickup} -> item={itemId} " +
                    $"loot {lootBefore}->{lootAfter} potion {potionBefore}->{potionAfter} " +
                    $"({(stored ? "stored" : readable ? "discarded" : "unreadable")})");
            }

            if (Probing)
                DumpItemDataRow(itemId);

            // A rescue needs a readable discard, a positive item id and the RescueDiscardedLoot
            // option.
            if (readable && !stored && itemId > 0 && config.RescueDiscardedLoot)
            {
                // The second argument names the source row; it is -1 when absent, and TryRescue
                // rejects that value.
                var sourceRow = argc > 1 ? (int)GameRefs.ToDouble(argv[1]) : -1;
                TryRescue(self, player, itemId, lootAfter, sourceRow);
            }
        }
        catch (Exception ex)
        {
            Log($"WARN: pickup detour (after) failed: {ex.Message}");
        }
        return result;
    }

    /// <summary>
    /// Writes a discarded item into the player's first free potion cell, then calls
    /// scr_itemsys_setpos_potion for that player. It acts only when the item came from source row 1
    /// and the loot row held at least six items; each rejection returns early.
    /// </summary>
    private unsafe void TryRescue(CInstance* self, int player, int itemId, int lootCount, int sourceRow)
    {
        try
        {
            if (sourceRow != LootTableSourceRow)
            {
                if (Probing)
                    Log($"rescue: item {itemId} came from source row {sourceRow}, not the loot table " +
                        $"(row {LootTableSourceRow}); left alone.");
                return;
            }

            // Example: a discard with 4/6 loot held did not come from a full row and is left
            // alone.
            if (lootCount < LootRowCapacity)
            {
                if (Probing)
                    Log($"rescue: item {itemId} was discarded with only {lootCount}/{LootRowCapacity} loot held " +
                        "— not a capacity issue; left alone.");
                return;
            }

            var potionRow = PotionRowBase + player;
            // Index of the first cell whose data id is -1 or lower, or -1 when there is none.
            var cell = FindFreeCell(self, potionRow);
            if (cell < 0)
            {
                Log($"item {itemId} discarded: the loot row is full and every potion square is taken.");
                return;
            }

            if (Probing)
                DumpContainer($"  before rescue of item {itemId} into row {potionRow} cell {cell}", self);

            // Returns false instead of overwriting when the cell is occupied or its data id has an
            // unsupported type.
            if (!WriteItemIntoCell(self, potionRow, cell, itemId))
            {
                Log($"WARN: could not write item {itemId} into potion row {potionRow} cell {cell}; left discarded.");
                return;
            }

            if (Probing)
            {
                var readBack = CellDataId(Row(self, potionRow), cell);
                Log($"rescue: item {itemId} written into potion row {potionRow} cell {cell} (reads back as {readBack:0}).");
            }

            // Runs after the write; the player index is passed as a one-element double array.
            refs.CallScript("scr_itemsys_setpos_potion", self, null, new double[] { player });
            rescuedItems++;
            // cell + 1 turns the zero-based index into a one-based square number, so cell 0 is
            // reported as square 1.
            Log($"loot item {itemId} placed into potion square {cell + 1} " +
                $"(full loot row; rescued so far: {rescuedItems}).");

            if (Probing)
            {
                DumpContainer($"  after rescue of item {itemId}", self);
                if (hotbarInstance != null)
                    DumpContainer($"  hotbar mirror after rescue of item {itemId}", hotbarInstance);
            }
        }
        catch (Exception ex)
        {
            Log($"WARN: rescue failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Writes itemId into element 1 of the cell, the same element CellDataId reads, keeping the
    /// numeric type the cell already has. Returns false on a missing level, a non-array cell, an
    /// occupied cell, any other type or an exception.
    /// </summary>
    private unsafe bool WriteItemIntoCell(CInstance* self, int rowIndex, int cellIndex, int itemId)
    {
        try
        {
            var row = Row(self, rowIndex);
            if (row == null)
                return false;

            var cell = rns.ArrayGetEntry(row, cellIndex);
            if (cell == null || cell->Type != RValueType.Array)
                return false;

            var dataId = rns.ArrayGetEntry(cell, 1);
            if (dataId == null)
                return false;

            // Never overwrite an occupied cell.
            if (GameRefs.ToDouble(dataId) > EmptyCellDataId)
                return false;

            // The existing type is kept, so for item 42 a Real cell gets 42.0 and an Int32 cell
            // gets 42.
            switch (dataId->Type)
            {
                case RValueType.Real:
                    dataId->Real = itemId;
                    return true;
                case RValueType.Int32:
                    dataId->Int32 = itemId;
                    return true;
                case RValueType.Int64:
                    dataId->Int64 = itemId;
                    return true;
                default:
                    return false;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Logs up to 16 columns of itemData[itemId][0] for at most 25 items; the counter rises only
    /// once that entry proves to be an array.
    /// </summary>
    private unsafe void DumpItemDataRow(int itemId)
    {
        try
        {
            if (itemId <= 0 || itemDataDumps >= MaxItemDataDumps)
                return;

            var itemData = refs.Global("itemData");
            if (itemData == null)
                return;

            var entry = rns.ArrayGetEntry(itemData, itemId);
            if (entry == null)
            {
                Log($"itemData[{itemId}]: <absent>");
                return;
            }

            var level0 = rns.ArrayGetEntry(entry, 0);
            if (level0 == null || level0->Type != RValueType.Array)
            {
                Log($"itemData[{itemId}]: level 0 is not an array.");
                return;
            }

            itemDataDumps++;
            var cols = refs.ArrayLength(level0);
            var parts = new List<string>();
            for (var i = 0; i < Math.Min(cols, 16); i++)
                parts.Add($"[{i}]={DescribeCell(rns.ArrayGetEntry(level0, i))}");

            Log($"itemData[{itemId}] cols={cols}: {string.Join(" ", parts)}");
        }
        catch
        {
            // observation only
        }
    }

    /// <summary>
    /// Counts cells whose data id is above -1, and returns -1 when the row cannot be read, which
    /// callers treat as unreadable. A cell that is not an array reads as negative infinity and is
    /// not counted.
    /// </summary>
    private unsafe int CountOccupied(CInstance* self, int rowIndex)
    {
        var row = Row(self, rowIndex);
        if (row == null)
            return -1;

        var length = refs.ArrayLength(row);
        var occupied = 0;
        for (var i = 0; i < length; i++)
        {
            if (CellDataId(row, i) > EmptyCellDataId)
                occupied++;
        }
        return occupied;
    }

    /// <summary>
    /// Returns the first cell with a data id of -1 or less, which includes cells that read as
    /// negative infinity.
    /// </summary>
    private unsafe int FindFreeCell(CInstance* self, int rowIndex)
    {
        var row = Row(self, rowIndex);
        if (row == null)
            return -1;

        var length = refs.ArrayLength(row);
        for (var i = 0; i < length; i++)
        {
            if (CellDataId(row, i) <= EmptyCellDataId)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Fetches slots[rowIndex] from self, returning null when slots or that row is absent or is not
    /// an array.
    /// </summary>
    private unsafe RValue* Row(CInstance* self, int rowIndex)
    {
        var slots = refs.Field(self, "slots");
        if (slots == null || slots->Type != RValueType.Array)
            return null;

        var row = rns.ArrayGetEntry(slots, rowIndex);
        if (row == null || row->Type != RValueType.Array)
            return null;

        return row;
    }

    /// <summary>
    /// Element 1 of a cell array holds the data id; a missing or non-array cell yields negative
    /// infinity, which lies below EmptyCellDataId.
    /// </summary>
    private unsafe double CellDataId(RValue* row, int cellIndex)
    {
        var cell = rns.ArrayGetEntry(row, cellIndex);
        if (cell == null || cell->Type != RValueType.Array)
            return double.NegativeInfinity;

        var dataId = rns.ArrayGetEntry(cell, 1);
        return dataId != null ? GameRefs.ToDouble(dataId) : double.NegativeInfinity;
    }

    // Observation only. Every probe detour forwards to its original
    // unchanged; failures in the logging itself are caught.
    private static readonly string[] ProbeScripts =
    {
        "scr_itemsys_can_place",
        "scr_itemsys_place_item_in_row",
        "scr_itemsys_pickup_loot",
        "scr_itemsys_loot_amount",
        "scr_itemsys_swap_pl_squares",
        "scr_itemsys_erase_loot_table",
        "scr_itemsys_setpos_loot",
        "scr_itemsys_setpos_loot_row",
        "scr_itemsys_setpos_potion",
        "scr_hotbarslot_set_itemsys_slot",
        "scr_itemsys_update_hbslot",
        "scr_hotbarsyspl_update_from_itemsys",
        "scr_itemsys_populate_store_network_potion",
        "scr_itemsys_open_loot_table",
        "scr_itemsys_populate_loot",
        "scr_itemsys_populate_loot_end",
        // Toybox paths.
        "scrc_c_toybox_select",
        "scrc_h_toybox_select",
        "scr_lobbyclient_buff_toyboxselect",
        "scr_lobbyhost_buff_toyboxselect",
        "scr_toybox_page_setup_items",
        "scr_toybox_clear_items",
        "scr_itemsys_open_toybox",
    };

    /// <summary>
    /// Effect scripts observed in probe mode.
    /// </summary>
    private static readonly string[] EffectPlayScripts =
    {
        "scr_effect_play",
        "scr_effect_play_battle",
        "scr_effect_play_layer",
        "scr_effect_play_parent",
        "scr_effect_play_thislayer",
    };

    /// <summary>
    /// Fields looked up on self by DescribeFields; only those present are logged.
    /// </summary>
    private static readonly string[] SlotFields =
    {
        "slotId", "sqId", "rowId", "itemRowId", "itemSlotId",
        "sqFlags", "type", "dataId", "active", "uniqueId", "playerId", "teamId",
        "level", "stock", "itemSys", "inventorySystem", "invsys_uiState",
        "invsys_scroll", "lootCount", "handRowSize", "rowSize", "highlightRow",
        "highlightSlot",
    };

    // Container-level fields, read from the container struct itself.
    private static readonly string[] ContainerFields =
    {
        "slots", "hotbar", "lootCount", "handRowSize", "rowSize", "shown", "active",
    };

    /// <summary>
    /// Fields shown for object values inside DescribeValue.
    /// </summary>
    private static readonly string[] SlotObjectFields =
    {
        "slotId", "rowId", "sqId", "itemRowId", "itemSlotId", "type", "dataId",
        "stock", "active", "uniqueId",
    };

    /// <summary>
    /// Global names logged once by DumpGlobalsOnce; missing ones print as &lt;absent&gt;.
    /// </summary>
    private static readonly string[] GlobalCandidates =
    {
        "itemData", "playerNum", "playerHp", "player", "hotbarSlots", "hbslots",
        "itemSys", "playerItem", "inventorySystem",
    };

    /// <summary>
    /// Scripts whose return value is logged on narrated calls.
    /// </summary>
    private static readonly HashSet<string> ReturnLoggedScripts = new() { "scr_itemsys_loot_amount", "scr_itemsys_can_place",
        "scr_itemsys_place_item_in_row", "scr_itemsys_pickup", "scr_itemsys_pickup_loot" };

    /// <summary>
    /// Logs the call within the per-script limit, runs the one-time dumps on call 1 and records the
    /// hotbar instance. It then forwards unchanged and logs selected return values and container
    /// dumps.
    /// </summary>
    private unsafe RValue* ProbeDetour(
        string script, CInstance* self, CInstance* other,
        RValue* returnValue, int argc, RValue** argv)
    {
        var count = 0;
        var narrate = false;
        try
        {
            count = probeCounts.GetValueOrDefault(script) + 1;
            probeCounts[script] = count;
            narrate = count <= config.ProbeLogLimit;

            if (narrate)
                Log($"{script} #{count}: argc={argc}{DescribeArgs(argc, argv)}{DescribeFields(self)}");

            if (count == 1)
            {
                DumpGlobalsOnce();
                DumpSelfKeysOnce(script, self);
            }

            // The stored pointer is used only by the probe dump in TryRescue.
            if (script == "scr_hotbarsyspl_update_from_itemsys")
                hotbarInstance = self;
        }
        catch (Exception ex)
        {
            Log($"WARN: probe detour for '{script}' failed: {ex.Message}");
        }

        if (!probeHooks.TryGetValue(script, out var original))
        {
            Log($"WARN: no original registered for probed script '{script}'; the call is dropped.");
            return returnValue;
        }

        // Forwarding runs even when the logging above threw.
        var result = original.OriginalFunction.Invoke(self, other, returnValue, argc, argv);
        try
        {
            if (narrate)
            {
                if (ReturnLoggedScripts.Contains(script))
                    Log($"{script} #{count} -> {DescribeCell(result)}");
                if (DumpsBaseline(script, count))
                    DumpContainer($"  after {script} #{count}", self);
            }
        }
        catch (Exception ex)
        {
            Log($"WARN: probe return logging for '{script}' failed: {ex.Message}");
        }
        return result;
    }

    // The container is dumped after the first three calls of the scripts that
    // position or mirror cells.
    private static bool DumpsBaseline(string script, int count) =>
        count <= 3
        && (script == "scr_itemsys_setpos_loot"
            || script == "scr_itemsys_setpos_potion"
            || script == "scr_hotbarsyspl_update_from_itemsys");

    /// <summary>
    /// Logs each GlobalCandidates value once for this instance, whichever detour calls first.
    /// </summary>
    private unsafe void DumpGlobalsOnce()
    {
        if (globalsDumped)
            return;
        globalsDumped = true;

        try
        {
            var parts = new List<string>(GlobalCandidates.Length);
            foreach (var name in GlobalCandidates)
                parts.Add($"{name}={DescribeCell(refs.Global(name))}");
            Log($"globals: {string.Join(", ", parts)}");
        }
        catch
        {
            // observation only
        }
    }

    private unsafe void DumpSelfKeysOnce(string script, CInstance* self)
    {
        try
        {
            if (!selfKeysDumped.Add(script))
                return;
            if (self == null)
            {
                Log($"{script}: self was null.");
                return;
            }

            var keys = refs.StructKeys(self);
            Log($"{script}: self fields=[{string.Join(", ", keys)}]");
        }
        catch
        {
            // observation only
        }
    }

    /// <summary>
    /// Logs the container fields present on self, with arrays expanded three levels deep.
    /// </summary>
    private unsafe void DumpContainer(string label, CInstance* self)
    {
        if (self == null)
        {
            Log($"{label}: self was null.");
            return;
        }

        try
        {
            var parts = new List<string>();
            foreach (var name in ContainerFields)
            {
                var value = refs.Field(self, name);
                if (value != null)
                    parts.Add($"{name}={DescribeValue(value, 3)}");
            }

            Log(parts.Count == 0
                ? $"{label}: no container fields on self."
                : $"{label}: {string.Join("  ", parts)}");
        }
        catch
        {
            // observation only
        }
    }

    /// <summary>
    /// Expands arrays to at most 16 entries per level, and objects by SlotObjectFields, while depth
    /// stays above zero; at zero they print only as &lt;array len=n&gt; or &lt;object&gt;. With
    /// depth 3 from DumpContainer, slots lists rows, rows list cells, and cells list their entries
    /// as scalars or array lengths.
    /// </summary>
    private unsafe string DescribeValue(RValue* value, int depth)
    {
        if (value == null)
            return "<absent>";

        try
        {
            switch (value->Type)
            {
                case RValueType.Array:
                {
                    var length = refs.ArrayLength(value);
                    if (depth <= 0)
                        return $"<array len={length}>";

                    var parts = new List<string>();
                    var shown = Math.Min(length, 16);
                    for (var i = 0; i < shown; i++)
                        parts.Add(DescribeValue(rns.ArrayGetEntry(value, i), depth - 1));
                    // Example: a 20-entry array shows 16 entries and then …(+4).
                    if (length > shown)
                        parts.Add($"…(+{length - shown})");
                    return $"[{string.Join(", ", parts)}]";
                }
                case RValueType.Object:
                {
                    if (depth <= 0)
                        return "<object>";

                    var obj = value->Object;
                    if (obj == null)
                        return "<null-object>";

                    var parts = new List<string>();
                    foreach (var name in SlotObjectFields)
                    {
                        var field = refs.Field(obj, name);
                        if (field != null)
                            parts.Add($"{name}={DescribeCell(field)}");
                    }
                    return parts.Count == 0 ? "<object>" : $"{{{string.Join(", ", parts)}}}";
                }
                default:
                    return DescribeCell(value);
            }
        }
        catch
        {
            return "<unreadable>";
        }
    }

    /// <summary>
    /// Describes up to the first 8 arguments with DescribeCell; returns an empty string when argc
    /// is 0 or less.
    /// </summary>
    private unsafe string DescribeArgs(int argc, RValue** argv)
    {
        if (argc <= 0)
            return "";

        try
        {
            var parts = new List<string>(Math.Min(argc, 8));
            for (var i = 0; i < Math.Min(argc, 8); i++)
                parts.Add(DescribeCell(argv[i]));
            return $" args=[{string.Join(", ", parts)}]";
        }
        catch
        {
            return " args=<unreadable>";
        }
    }

    private unsafe string DescribeFields(CInstance* self)
    {
        if (self == null)
            return " self=<null>";

        try
        {
            var parts = new List<string>();
            foreach (var name in SlotFields)
            {
                var value = refs.Field(self, name);
                if (value != null)
                    parts.Add($"{name}={DescribeCell(value)}");
            }
            return parts.Count == 0 ? " self{}" : $" self{{{string.Join(", ", parts)}}}";
        }
        catch
        {
            return " self=<unreadable>";
        }
    }

    /// <summary>
    /// Renders one value on a single line; reals use at most two decimals, so 2.5 prints as 2.5 and
    /// 3.0 prints as 3.
    /// </summary>
    private unsafe string DescribeCell(RValue* value)
    {
        if (value == null)
            return "<absent>";

        try
        {
            return value->Type switch
            {
                RValueType.String => $"\"{refs.SafeString(value)}\"",
                RValueType.Real => value->Real.ToString("0.##"),
                RValueType.Int32 => value->Int32.ToString(),
                RValueType.Int64 => value->Int64.ToString(),
                RValueType.Bool => value->Bool ? "true" : "false",
                RValueType.Array => $"<array len={refs.ArrayLength(value)}>",
                RValueType.Object => "<object>",
                _ => $"<{value->Type}>",
            };
        }
        catch
        {
            return $"<{value->Type}>";
        }
    }

    /// <summary>
    /// Every line carries the mod prefix and the logger's green color.
    /// </summary>
    private void Log(string message) => logger.PrintMessage($"[RnSLootSlots] {message}", logger.ColorGreen);
}
