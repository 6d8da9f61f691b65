// Stand-in for the mod loader's interface library (Reloaded.Mod.Interfaces), which no registry here
// serves: only the types and members that the mod calls or implements.
using System.Drawing;

namespace Reloaded.Mod.Interfaces
{
    using Reloaded.Mod.Interfaces.Internal;
    using Reloaded.Mod.Interfaces.Structs;

    /// <summary>A mod as the loader sees it: the loader calls StartEx once, after loading the dll.</summary>
    public interface IMod
    {
        void StartEx(IModLoaderV1 loaderApi, IModConfigV1 modConfig);
        void Suspend();
        void Resume();
        void Unload();
        bool CanUnload();
        bool CanSuspend();
        Action Disposing { get; }
    }

    /// <summary>One settings object that the loader's config screen shows and saves.</summary>
    public interface IConfigurable
    {
        string ConfigName { get; }
        void Save();
    }

    public interface IUpdatableConfigurable : IConfigurable
    {
        event Action<IUpdatableConfigurable>? ConfigurationUpdated;
    }

    public interface IConfiguratorV1
    {
        IConfigurable[] GetConfigurations();
        bool TryRunCustomConfiguration();
        void SetConfigDirectory(string configDirectory);
        void SetModDirectory(string modDirectory);
    }

    public interface IConfiguratorV2 : IConfiguratorV1
    {
        void Migrate(string oldDirectory, string newDirectory);
    }

    public interface IConfiguratorV3 : IConfiguratorV2
    {
        void SetContext(in ConfiguratorContext context);
    }
}

namespace Reloaded.Mod.Interfaces.Internal
{
    public interface IModLoaderV1
    {
        ILoggerV1 GetLogger();
        /// <summary>The instance of T that a loaded mod provides, or null when none does.</summary>
        WeakReference<T>? GetController<T>() where T : class;
        string GetModConfigDirectory(string modId);
    }

    public interface IModConfigV1
    {
        string ModId { get; }
    }

    public interface ILoggerV1
    {
        Color ColorGreen { get; }
        void PrintMessage(string message, Color color);
    }
}

namespace Reloaded.Mod.Interfaces.Structs
{
    /// <summary>What the loader tells a configurator about the screen that opened it.</summary>
    public struct ConfiguratorContext { }
}
