/*
 * Hands Reloaded the mod's configuration list, a single Config read from Config.json in the
 * configuration folder. The list is built lazily on first access to Configurations, so
 * ConfigFolder must be set through the constructor or SetConfigDirectory before then; with it
 * null, Path.Combine throws ArgumentNullException. After the list is built, each saved
 * configuration replaces its entry, so later reads see the updated instance.
 */
using System.Diagnostics.CodeAnalysis;
using Reloaded.Mod.Interfaces;
using Reloaded.Mod.Interfaces.Structs;

namespace RnSLootSlots.Config;

public class Configurator : IConfiguratorV3
{
    IUpdatableConfigurable[] configurations;

    /// <summary>
    /// Returns path for current mod.
    /// </summary>
    public string? ModFolder { [return: MaybeNull] get; private set; }

    /// <summary>
    /// Returns path for all mod configurations.
    /// </summary>
    public string? ConfigFolder { [return: MaybeNull] get; private set; }

    /// <summary>
    /// Reloaded's context about configurator firing this event.
    /// </summary>
    public ConfiguratorContext Context { get; private set; }

    /// <inheritdoc />
    public IUpdatableConfigurable[] Configurations { get => configurations ?? MakeConfigurations(); }

    public Configurator() { }
    public Configurator(string configDirectory) : this() => ConfigFolder = configDirectory;

    IUpdatableConfigurable[] MakeConfigurations() {
        const string configFile = "Config.json";
        var cfgPath = System.IO.Path.Combine(ConfigFolder!, configFile);
        // The field is assigned before the loop so that Configurations inside it returns this
        // array instead of calling MakeConfigurations again.
        configurations = new IUpdatableConfigurable[] {
            Configurable<Config>.FromFile(cfgPath, "Default Config")
        };
        // Refresh our reference whenever a configuration is saved.
        for (int i = 0; i < Configurations.Length; i++) {
            // A per-iteration copy of the index; the loop variable itself is shared by every
            // closure and would be past the end of the array when a handler runs.
            int x = i;
            Configurations[i].ConfigurationUpdated += configurable => Configurations[x] = configurable;
        }
        return configurations;
    }

    public void Migrate(string oldDirectory, string newDirectory) {
    }

    public TType GetConfiguration<TType>(int index) => (TType)(object)Configurations[index];
    public void SetConfigDirectory(string configDirectory) => ConfigFolder = configDirectory;
    public void SetContext(in ConfiguratorContext context) => Context = context;
    public IConfigurable[] GetConfigurations() => Configurations;
    public bool TryRunCustomConfiguration() => false;

    /// <inheritdoc cref="IConfiguratorV1.SetModDirectory"/>
    public void SetModDirectory(string modDirectory) => ModFolder = modDirectory;

    void IConfiguratorV3.SetContext(in ConfiguratorContext context) => SetContext(in context);
}
