/*
 * Builds one game world with the plug-in loaded, in a static constructor that runs once per
 * process, and gives tests the console's commands plus a captured log. All console output goes to
 * one StringWriter, so Mark and Since slice out what a single step printed. Parallel test runs are
 * switched off because every test shares this world, its settings, the current directory and the
 * console.
 */
using System;
using System.IO;
using System.Reflection;
using ElsaRa.Core;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElsaRa.Tests
{
    // The server as the example starts it, once per process: a folder with a .cfg that holds two
    // values of its own (one out of range), the world, and the plug-in created as the loader does.
    public static class Server
    {
        /// <summary>
        /// A fresh GUID folder keeps each process's .cfg and tables apart from other runs.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "elsara-" + Guid.NewGuid().ToString("N"));
        public static readonly string LoadLog;
        public static readonly DungeonProfile LoadProfile;
        public static readonly Plugin Plugin;
        static readonly StringWriter Output = new StringWriter();

        static readonly string[] Keys =
        {
            "General/Enabled", "ForestCrypt/Enabled", "ForestCrypt/ZoneHeight", "ForestCrypt/CenterOffsetY", "ForestCrypt/Attempts",
            "ForestCrypt/MinRooms", "ForestCrypt/UseWeights", "ForestCrypt/RoomWeights", "ForestCrypt/RequiredChambers",
            "ForestCrypt/MaxChambers", "ForestCrypt/TargetRooms", "ForestCrypt/TargetChambers", "ForestCrypt/Retries",
            "ForestCrypt/ExtraThemes", "Measure/Enabled", "Measure/Runs", "Measure/Profiles", "Measure/FirstSeed",
            "Measure/ZoneX", "Measure/ZoneZ", "Measure/DelaySeconds",
        };

        static Server()
        {
            // The folder and .cfg come before the plug-in, so it loads the file's two values;
            // Console is redirected before World.Start so the load log is caught.
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", "elralix.Dungeons.cfg"), "[ForestCrypt]\nZoneHeight = 1000\nAttempts = 250\n");
            Directory.SetCurrentDirectory(Folder);
            Console.SetOut(Output);
            World.Start();
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            LoadLog = Output.ToString();
            // Kept because later Set calls replace PluginConfig.ForestCrypt with a new profile.
            LoadProfile = PluginConfig.ForestCrypt;
        }

        public static string CfgText => File.ReadAllText(Path.Combine(Folder, "BepInEx", "config", "elralix.Dungeons.cfg"));

        /// <summary>
        /// A mark is the captured length so far; Since returns only text written after it, so take
        /// the mark before the action.
        /// </summary>
        public static int Mark() => Output.GetStringBuilder().Length;

        public static string Since(int mark)
        {
            var all = Output.GetStringBuilder();
            return all.ToString(mark, all.Length - mark);
        }

        // Every setting back at its default, as a fresh .cfg would give.
        public static void Defaults()
        {
            foreach (string key in Keys)
            {
                // Keys are written section/name and split on the slash.
                var entry = Plugin.Config[key.Split('/')[0], key.Split('/')[1]];
                entry.BoxedValue = entry.DefaultValue;
            }
        }

        // The console's commands: set, dungeon, wait.
        public static void Set(string section, string key, string value) => Plugin.Config[section, key].SetSerializedValue(value);

        public static GameObject Dungeon(string prefab, float x, float z, int seed, ZoneSystem.SpawnMode mode = ZoneSystem.SpawnMode.Full)
        {
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, 5000f, z), Quaternion.identity);
            go.GetComponent<DungeonGenerator>().Generate(seed, mode);
            return go;
        }

        public static void Wait(float seconds)
        {
            // Steps 0.02 s frames; the cast truncates, so Wait(10) is 500 frames and anything
            // under 0.02 s runs none.
            for (int i = (int)(seconds / 0.02f); i > 0; i--) Frame.Step(0.02f);
        }

        // The benchmark starts once per process; a test that runs it again clears that mark.
        public static string Measure()
        {
            typeof(Plugin).Assembly.GetType("ElsaRa.Measurement").GetField("_started", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
            int mark = Mark();
            // The 1 s delay is set before the switch turns on, and 10 s of frames cover it;
            // turning the switch off afterwards leaves it off again.
            Set("Measure", "DelaySeconds", "1");
            Set("Measure", "Enabled", "true");
            Wait(10);
            Set("Measure", "Enabled", "false");
            return Since(mark);
        }
    }
}
