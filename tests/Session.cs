/*
 * Starts the example host on a fresh config folder whose Config.json holds the given JSON, and
 * collects all the mod's log output in Log for tests to search.
 */
namespace RnSLootSlots.Tests;

/// <summary>The mod started by the example's host, on a config folder of its own.</summary>
internal sealed class Session
{
    public Session(string config = "{}")
    {
        ConfigDirectory = NewConfigDirectory(config);
        Host = new Host(ConfigDirectory, Log);
    }

    public string ConfigDirectory { get; }
    public StringWriter Log { get; } = new();
    public Host Host { get; }
    public string Text => Log.ToString();

    public void Apply(params string[] actions)
    {
        foreach (var action in actions)
            Host.Apply(action);
    }

    public static string NewConfigDirectory(string config)
    {
        // Each call makes a new temporary folder, so no test reads settings that another test
        // saved.
        var directory = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(directory, "Config.json"), config);
        return directory;
    }
}
