/*
 * Plugin entry point: binds configuration, applies every Harmony patch in this assembly, and
 * forwards each frame to the measurement trigger.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace ElsaRa {

[BepInPlugin(Guid, Name, Version)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "elralix.Dungeons";
    public const string Name = "ElsaRa";
    public const string Version = "0.2.0";

    internal static ManualLogSource Log;

    private void Awake()
    {
        Log = Logger;
        PluginConfig.Bind(Config);
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        Log.LogInfo($"{Name} {Version} загружен: {PluginConfig.Describe()}");
    }

    private void Update()
    {
        // After the first start Tick returns at once, so per-frame calls cost only its checks.
        Measurement.Tick(this);
    }
}

}
