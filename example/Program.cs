// The host's part, as the game's dedicated server and the plug-in loader play it: starts the game
// stand-in's world, creates the plug-in on a GameObject as the loader does, then reads console
// commands from standard input. Run it in an empty folder: the loader's BepInEx/config/ is made there.
using System;
using System.Globalization;
using ElsaRa;
using UnityEngine;

const float FrameSeconds = 0.02f;

World.Start();
Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
Console.WriteLine("Команды: dungeon <префаб> <x> <z> <зерно> | set <раздел> <ключ> <значение> | wait <секунды> | quit");

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    if (words[0] == "quit") break;
    try
    {
        switch (words[0])
        {
            case "dungeon" when words.Length == 5:
                // the game placing a dungeon: its generator 5000 m above the location
                GameObject prefab = ZNetScene.instance.GetPrefab(words[1]);
                if (prefab == null || prefab.GetComponent<DungeonGenerator>() == null)
                {
                    Console.WriteLine($"нет генератора {words[1]}");
                    break;
                }
                var at = new Vector3(Number(words[2]), 5000f, Number(words[3]));
                int seed = int.Parse(words[4], CultureInfo.InvariantCulture);
                GameObject dungeon = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                dungeon.GetComponent<DungeonGenerator>().Generate(seed, ZoneSystem.SpawnMode.Full);
                break;
            case "set" when words.Length == 4:
                // a setting changed while running, as a configuration manager does
                plugin.Config[words[1], words[2]].SetSerializedValue(words[3]);
                break;
            case "wait" when words.Length == 2:
                for (int frames = (int)Math.Round(Number(words[1]) / FrameSeconds); frames > 0; frames--)
                    UnityEngine.Frame.Step(FrameSeconds);
                break;
            default:
                Console.WriteLine($"неизвестная команда: {line}");
                break;
        }
    }
    catch (Exception e) when (e is FormatException || e is OverflowException)
    {
        Console.WriteLine($"неверное число: {line}");
    }
    catch (System.Collections.Generic.KeyNotFoundException e)
    {
        Console.WriteLine($"нет настройки {e.Message}");
    }
}

static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
