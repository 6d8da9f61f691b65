using System.Text.Json;
using System.Text.Json.Serialization;
using Reloaded.Mod.Interfaces;

namespace RnSLootSlots.Config;

/// <summary>
/// Settings kept in a JSON file, keyed by property name. A change saved to the file while the game
/// runs, as the loader's config screen does from its own process, is read back into this same
/// object, so whoever holds it sees the change on the next read.
/// </summary>
public class Configurable<TParentType> : IUpdatableConfigurable where TParentType : Configurable<TParentType>, new()
{
    static readonly JsonSerializerOptions options = new() { WriteIndented = true };
    string filePath = "";
    FileSystemWatcher? watcher;

    [JsonIgnore]
    public string ConfigName { get; private set; } = "";

    public event Action<IUpdatableConfigurable>? ConfigurationUpdated;

    /// <summary>
    /// Reads the file, or writes it with the defaults when it is absent; a key missing from the
    /// file keeps its default.
    /// </summary>
    public static TParentType FromFile(string filePath, string configName) {
        var exists = File.Exists(filePath);
        var config = exists ? Read(filePath) : new TParentType();
        config.filePath = filePath;
        config.ConfigName = configName;
        if (!exists)
            config.Save();
        config.watcher = new FileSystemWatcher(Path.GetDirectoryName(Path.GetFullPath(filePath))!, Path.GetFileName(filePath)) {
            NotifyFilter = NotifyFilters.LastWrite,
        };
        config.watcher.Changed += (_, _) => config.Reload();
        config.watcher.EnableRaisingEvents = true;
        return config;
    }

    public void Save() {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
        File.WriteAllText(filePath, JsonSerializer.Serialize((TParentType)this, options));
        ConfigurationUpdated?.Invoke(this);
    }

    static TParentType Read(string filePath) => JsonSerializer.Deserialize<TParentType>(File.ReadAllText(filePath), options)!;

    void Reload() {
        try {
            var saved = Read(filePath);
            foreach (var property in typeof(TParentType).GetProperties().Where(p => p.GetSetMethod() != null))
                property.SetValue(this, property.GetValue(saved));
        } catch (Exception e) when (e is IOException or JsonException) {
            // Read while the file was being written; the write's next change event reads it whole.
        }
    }
}
