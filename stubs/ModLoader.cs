// Stand-in for the mod loader: reads the mod's manifest (ModConfig.json), gives the mod a logger
// that prints each message to the console, the controllers that other mods provide (or none) and
// its config folder, then calls StartEx.
using System.Drawing;
using System.Text.Json;
using Reloaded.Mod.Interfaces;
using Reloaded.Mod.Interfaces.Internal;

namespace Stubs;

public sealed class ModLoader(string configDirectory, TextWriter console, params object[] controllers) : IModLoaderV1
{
    private readonly Logger logger = new(console);

    public void Start(IMod mod, string manifestPath) =>
        mod.StartEx(this, JsonSerializer.Deserialize<ModConfig>(File.ReadAllText(manifestPath))!);

    public ILoggerV1 GetLogger() => logger;

    public WeakReference<T>? GetController<T>() where T : class =>
        controllers.OfType<T>().FirstOrDefault() is { } controller ? new(controller) : null;

    public string GetModConfigDirectory(string modId) => configDirectory;

    private sealed class ModConfig : IModConfigV1
    {
        public string ModId { get; set; } = "";
    }

    private sealed class Logger(TextWriter console) : ILoggerV1
    {
        public Color ColorGreen => Color.Green;

        public void PrintMessage(string message, Color color) => console.WriteLine(message);
    }
}
