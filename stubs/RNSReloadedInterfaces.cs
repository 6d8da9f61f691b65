// Stand-in for the game framework's interface library (RNSReloaded.Interfaces), which no registry
// here serves: only the types and members that the mod calls.
using System.Runtime.InteropServices;

namespace RNSReloaded.Interfaces
{
    using RNSReloaded.Interfaces.Structs;

    public unsafe delegate RValue* ScriptDelegate(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv);

    public unsafe interface IRNSReloaded
    {
        /// <summary>Raised once the game is set up and its scripts can be found.</summary>
        event Action? OnReady;
        /// <summary>Raised each time a named code runs on an instance.</summary>
        event Action<ExecuteItArguments>? OnExecuteIt;

        RValue* FindValue(CInstance* instance, string name);
        CInstance* GetGlobalInstance();
        List<string> GetStructKeys(RValue* value);
        RValue? ArrayGetLength(RValue* array);
        RValue* ArrayGetEntry(RValue* array, int index);
        string GetString(RValue* value);
        RValue? ExecuteScript(string name, CInstance* self, CInstance* other, RValue[] args);
        /// <summary>The script's data index plus 100000, or -1 when the game has no such script.</summary>
        int ScriptFindId(string name);
        CScript* GetScriptData(int index);
        void LimitOnlinePlay();
    }

    public unsafe class ExecuteItArguments
    {
        public nint Self { get; init; }
        public CCode* Code { get; init; }
    }
}

namespace RNSReloaded.Interfaces.Structs
{
    public enum RValueType { Real, String, Array, Int32, Int64, Bool, Object }

    /// <summary>
    /// One game value. Strings and arrays keep the address of their native data in Int64.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct RValue
    {
        [FieldOffset(0)] public double Real;
        [FieldOffset(0)] public int Int32;
        [FieldOffset(0)] public long Int64;
        [FieldOffset(0)] public CInstance* Object;
        [FieldOffset(8)] public RValueType Type;

        public RValue(double real)
        {
            Real = real;
            Type = RValueType.Real;
        }

        public RValue(CInstance* instance)
        {
            Object = instance;
            Type = RValueType.Object;
        }

        public bool Bool => Real != 0;
    }

    /// <summary>An instance of the game; only ever pointed at.</summary>
    public struct CInstance { }

    public unsafe struct CScript
    {
        public CScriptFunctions* Functions;
    }

    public struct CScriptFunctions
    {
        /// <summary>The address of the script's function; 0 when it has none.</summary>
        public nint Function;
    }

    public unsafe struct CCode
    {
        /// <summary>A C string.</summary>
        public byte* Name;
    }
}
