using RNSReloaded.Interfaces;
using RNSReloaded.Interfaces.Structs;

namespace RnSLootSlots;

public sealed class GameRefs
{
    private readonly IRNSReloaded rns;

    public GameRefs(IRNSReloaded rns)
    {
        this.rns = rns;
    }

    public unsafe RValue* Global(string name)
    {
        try
        {
            return rns.FindValue(rns.GetGlobalInstance(), name);
        }
        catch
        {
            return null;
        }
    }

    public unsafe double ReadGlobalDouble(string name, double fallback = 0)
    {
        var value = Global(name);
        return value is null ? fallback : ToDouble(value);
    }

    public unsafe RValue* Field(CInstance* instance, string field)
    {
        if (instance is null)
            return null;

        try
        {
            return rns.FindValue(instance, field);
        }
        catch
        {
            return null;
        }
    }

    public unsafe long ReadLong(CInstance* instance, string field, long fallback = -1)
    {
        if (instance is null)
            return fallback;

        try
        {
            var value = rns.FindValue(instance, field);
            // The cast truncates toward zero, so 2.9 becomes 2 and -2.9 becomes -2.
            return value is null ? fallback : (long)ToDouble(value);
        }
        catch
        {
            return fallback;
        }
    }

    public unsafe bool HasField(CInstance* instance, string field)
    {
        if (instance is null)
            return false;

        try
        {
            return rns.FindValue(instance, field) is not null;
        }
        catch
        {
            return false;
        }
    }

    public unsafe List<string> StructKeys(CInstance* instance)
    {
        if (instance is null)
            return new();

        try
        {
            // The instance is wrapped in a local RValue so its address can be passed; that pointer
            // is valid only during this call.
            var value = new RValue(instance);
            return rns.GetStructKeys(&value);
        }
        catch
        {
            return new();
        }
    }

    public unsafe int ArrayLength(RValue* array)
    {
        if (array is null)
            return 0;

        try
        {
            var length = rns.ArrayGetLength(array);
            // A null result or a non-numeric type yields 0, the same as an empty array; a Real of
            // 3.0 gives 3.
            return length is null
                ? 0
                : length.Value.Type switch
                {
                    RValueType.Real => (int)length.Value.Real,
                    RValueType.Int32 => length.Value.Int32,
                    RValueType.Int64 => (int)length.Value.Int64,
                    _ => 0,
                };
        }
        catch
        {
            return 0;
        }
    }

    public unsafe string? SafeString(RValue* value)
    {
        // Non-string values return null without calling GetString.
        if (value is null || value->Type != RValueType.String)
            return null;

        try
        {
            return rns.GetString(value);
        }
        catch
        {
            return null;
        }
    }

    public unsafe double? CallScript(string name, CInstance* self, CInstance* other, params double[] args)
    {
        try
        {
            var values = args.Select(static a => new RValue(a)).ToArray();
            var result = rns.ExecuteScript(name, self, other, values);
            if (result is null)
                return null;

            var value = result.Value;
            return ToDouble(&value);
        }
        catch
        {
            return null;
        }
    }

    public static unsafe double ToDouble(RValue* value)
    {
        if (value is null)
            return 0;

        // Bool true maps to 1, false to 0; any other type maps to 0, the same value a null pointer
        // gives.
        return value->Type switch
        {
            RValueType.Real => value->Real,
            RValueType.Int32 => value->Int32,
            RValueType.Int64 => value->Int64,
            RValueType.Bool => value->Bool ? 1 : 0,
            _ => 0,
        };
    }
}
