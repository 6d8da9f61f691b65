// Stand-in for the hooks library (Reloaded.Hooks.Definitions and the hooks controller), which no
// registry here serves. The process's code is modelled as a table from function address to the
// delegate that runs there, so a hook swaps the table entry instead of patching machine code.
namespace Reloaded.Hooks.Definitions
{
    public interface IReloadedHooks
    {
        IHook<TFunction> CreateHook<TFunction>(TFunction function, long functionAddress) where TFunction : Delegate;
    }

    public interface IHook<TFunction>
    {
        /// <summary>What ran at the address before the hook was activated.</summary>
        TFunction OriginalFunction { get; }
        void Activate();
        void Enable();
    }

    public sealed class ReloadedHooks : IReloadedHooks
    {
        private readonly Dictionary<long, Delegate> code = new();

        /// <summary>Puts a function into the code table and returns its address.</summary>
        public long Place(Delegate function)
        {
            var address = 0x10000L + code.Count * 0x10;
            code[address] = function;
            return address;
        }

        public TFunction At<TFunction>(long address) where TFunction : Delegate => (TFunction)code[address];

        public IHook<TFunction> CreateHook<TFunction>(TFunction function, long functionAddress) where TFunction : Delegate =>
            new Hook<TFunction>(code, function, functionAddress);

        private sealed class Hook<TFunction>(Dictionary<long, Delegate> code, TFunction detour, long address)
            : IHook<TFunction> where TFunction : Delegate
        {
            public TFunction OriginalFunction { get; private set; } = null!;

            /// <summary>Puts the detour in place of what is at the address.</summary>
            public void Activate()
            {
                OriginalFunction = (TFunction)code[address];
                code[address] = detour;
            }

            /// <summary>The detour runs from Activate on; nothing here disables it.</summary>
            public void Enable() { }
        }
    }
}

namespace Reloaded.Hooks.Definitions.X64
{
    /// <summary>The calling convention of an x64 function.</summary>
    public enum CallingConventions { Microsoft }
}
