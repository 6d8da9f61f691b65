// Stand-in for the game's runtime, as the game framework (IRNSReloaded) exposes it: instances with
// named fields, arrays, strings, a global instance and scripts found by name. Everything lives in
// native memory that is never freed, so every pointer it hands out stays valid. A script runs from
// the hooks stand-in's code table, so whatever a hook put in its place runs, whoever calls it.
using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;
using RNSReloaded.Interfaces;
using RNSReloaded.Interfaces.Structs;

namespace Stubs;

public sealed unsafe class GameRuntime : IRNSReloaded
{
    private readonly ReloadedHooks code;
    private readonly Dictionary<nint, Dictionary<string, nint>> fields = new();
    private readonly Dictionary<string, int> scriptIds = new();
    private readonly List<nint> scripts = new();
    private readonly CInstance* global;

    public GameRuntime(ReloadedHooks code)
    {
        this.code = code;
        global = NewInstance();
    }

    public event Action? OnReady;
    public event Action<ExecuteItArguments>? OnExecuteIt;

    public bool OnlinePlayLimited { get; private set; }

    public void Ready() => OnReady?.Invoke();

    public CInstance* NewInstance()
    {
        var instance = (CInstance*)NativeMemory.AllocZeroed(1);
        fields[(nint)instance] = new();
        return instance;
    }

    /// <summary>Sets the instance's field, adding it when absent, and returns where it is held.</summary>
    public RValue* Set(CInstance* instance, string name, RValue value)
    {
        var named = fields[(nint)instance];
        if (!named.TryGetValue(name, out var field))
            named[name] = field = (nint)NativeMemory.AllocZeroed((nuint)sizeof(RValue));
        *(RValue*)field = value;
        return (RValue*)field;
    }

    /// <summary>Entry 0 of an array's native block holds its length; the items follow.</summary>
    public RValue NewArray(params RValue[] items)
    {
        var block = (RValue*)NativeMemory.AllocZeroed((nuint)(sizeof(RValue) * (items.Length + 1)));
        block[0] = new RValue(items.Length);
        items.CopyTo(new Span<RValue>(block + 1, items.Length));
        return new RValue { Int64 = (long)block, Type = RValueType.Array };
    }

    public RValue NewString(string text) =>
        new RValue { Int64 = Marshal.StringToCoTaskMemUTF8(text), Type = RValueType.String };

    public void AddScript(string name, ScriptDelegate function)
    {
        var functions = (CScriptFunctions*)NativeMemory.AllocZeroed((nuint)sizeof(CScriptFunctions));
        functions->Function = (nint)code.Place(function);
        var script = (CScript*)NativeMemory.AllocZeroed((nuint)sizeof(CScript));
        script->Functions = functions;
        scriptIds[name] = scripts.Count + 100000;
        scripts.Add((nint)script);
    }

    /// <summary>Runs the code named <paramref name="name"/> on the instance.</summary>
    public void RunCode(string name, CInstance* self)
    {
        var running = new CCode { Name = (byte*)Marshal.StringToCoTaskMemUTF8(name) };
        OnExecuteIt?.Invoke(new ExecuteItArguments { Self = (nint)self, Code = &running });
        Marshal.FreeCoTaskMem((nint)running.Name);
    }

    public RValue* FindValue(CInstance* instance, string name) =>
        fields.TryGetValue((nint)instance, out var named) && named.TryGetValue(name, out var field) ? (RValue*)field : null;

    public CInstance* GetGlobalInstance() => global;

    public List<string> GetStructKeys(RValue* value) => fields[(nint)value->Object].Keys.ToList();

    public RValue? ArrayGetLength(RValue* array) =>
        array != null && array->Type == RValueType.Array ? *(RValue*)array->Int64 : null;

    public RValue* ArrayGetEntry(RValue* array, int index) =>
        index >= 0 && index < (ArrayGetLength(array)?.Real ?? 0) ? (RValue*)array->Int64 + 1 + index : null;

    public string GetString(RValue* value) => Marshal.PtrToStringUTF8((nint)value->Int64)!;

    public RValue? ExecuteScript(string name, CInstance* self, CInstance* other, RValue[] args)
    {
        var script = GetScriptData(ScriptFindId(name) - 100000);
        if (script == null)
            return null;

        var function = code.At<ScriptDelegate>(script->Functions->Function);
        var argv = stackalloc RValue*[args.Length];
        fixed (RValue* values = args)
        {
            for (var i = 0; i < args.Length; i++)
                argv[i] = values + i;
            var result = new RValue();
            var returned = function(self, other, &result, args.Length, argv);
            return returned == null ? null : *returned;
        }
    }

    public int ScriptFindId(string name) => scriptIds.TryGetValue(name, out var id) ? id : -1;

    public CScript* GetScriptData(int index) =>
        index >= 0 && index < scripts.Count ? (CScript*)scripts[index] : null;

    public void LimitOnlinePlay() => OnlinePlayLimited = true;
}
