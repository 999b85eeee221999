/*
 * Integration checks that run the plug-in inside the shared Server world: the load log and written
 * .cfg, clamping of file values, warnings on rebuilt settings, which generators the profile
 * reaches, retries with dry trials, and the timed measurement. Each test starts from
 * Server.Defaults and reads only the log written after its own Server.Mark. Tests that change
 * settings call Defaults again before asserting, so a failing assert never leaves altered settings
 * for the next test.
 */
using System;
using System.IO;
using System.Linq;
using ElsaRa.Core;
using UnityEngine;
using Xunit;

namespace ElsaRa.Tests
{
    public class LoadAndConfigTests
    {
        [Fact]
        public void Load_LogsVersionAndWritesEveryEntry()
        {
            // The file's ZoneHeight of 1000 shows up clamped to 480, while its Attempts of 250 is
            // kept.
            Assert.Contains("[Info   : ElsaRa] ElsaRa 0.2.0 загружен: склепы Чёрного леса: высота 480, попыток 250, порог 200", Server.LoadLog);
            string cfg = Server.CfgText;
            // Twenty-one uncommented key = value lines, one per entry in Server's key list, show
            // the plug-in wrote back every setting, not just the two the file held.
            Assert.Equal(21, cfg.Split('\n').Count(l => l.Contains(" = ") && !l.StartsWith("#")));
            foreach (string section in new[] { "[General]", "[ForestCrypt]", "[Measure]" }) Assert.Contains(section, cfg);
        }

        [Fact]
        public void Config_ValuesFromTheFileAreClampedIntoTheProfile()
        {
            // The profile captured at load carries the clamped height and the file's attempts
            // while target rooms stays at its default; with these values it is no longer vanilla.
            Assert.Equal(480f, Server.LoadProfile.ZoneHeight);
            Assert.Equal(250, Server.LoadProfile.Attempts);
            Assert.Equal(PluginConfig.TargetRoomsDefault, Server.LoadProfile.TargetRooms);
            Assert.False(Server.LoadProfile.IsVanilla);
        }

        [Fact]
        public void Config_RebuildWarnsOfEachBadSetting()
        {
            Server.Defaults();
            // Each Set below rebuilds the profile, so the log after this mark holds one warning
            // per bad setting.
            int mark = Server.Mark();
            Server.Set("ForestCrypt", "RoomWeights", "forestcrypt_Stairs1:x,forestcrypt_Chasm01:4");
            Server.Set("ForestCrypt", "TargetChambers", "5");
            Server.Set("ForestCrypt", "RequiredChambers", "5");
            Server.Set("ForestCrypt", "UseWeights", "false");
            Server.Set("ForestCrypt", "CenterOffsetY", "120");
            string log = Server.Since(mark);
            Server.Defaults();

            Assert.Contains("[Warning: ElsaRa] RoomWeights: «forestcrypt_Stairs1:x»", log);
            Assert.Contains("TargetChambers 5 больше MaxChambers 3 — беру 3.", log);
            Assert.Contains("RequiredChambers 5 больше MaxChambers 3 — беру 3.", log);
            Assert.Contains("RoomWeights заданы, но UseWeights=false", log);
            Assert.Contains("близко к границе среды склепа", log);
        }

        [Fact]
        public void Config_OffSwitchesDescribeTheGame()
        {
            Server.Defaults();
            Server.Set("ForestCrypt", "Enabled", "false");
            // Turning off only the crypt section still describes the crypts; turning off the
            // general switch replaces the whole description.
            Assert.Equal("склепы Чёрного леса — как в игре", PluginConfig.Describe());
            Server.Set("General", "Enabled", "false");
            Assert.Equal("выключен", PluginConfig.Describe());
            Server.Defaults();
        }

        [Fact]
        public void LiveChange_OnlyForestCryptRebuilds()
        {
            Server.Defaults();
            DungeonProfile before = PluginConfig.ForestCrypt;
            int mark = Server.Mark();
            Server.Set("Measure", "Runs", "5");
            // A Measure setting leaves the very same profile object, while a ForestCrypt setting
            // builds a new one and logs exactly one settings line with the new height.
            Assert.Same(before, PluginConfig.ForestCrypt);
            Server.Set("ForestCrypt", "ZoneHeight", "128");
            string log = Server.Since(mark);
            Assert.Equal(128f, PluginConfig.ForestCrypt.ZoneHeight);
            Assert.Single(log.Split('\n'), l => l.StartsWith("[Info   : ElsaRa] Настройки: склепы Чёрного леса: высота 128,"));
            Server.Defaults();
        }
    }

    public class GenerationTests
    {
        /// <summary>
        /// Never reset, so x keeps rising across all tests of this process.
        /// </summary>
        static int _x;

        // Each crypt gets a place of its own.
        static GameObject Crypt(int seed, string prefab = "DG_ForestCrypt", ZoneSystem.SpawnMode mode = ZoneSystem.SpawnMode.Full) =>
            Server.Dungeon(prefab, 1000 + 100 * _x++, 2000, seed, mode);

        [Fact]
        public void Crypt_GetsTheProfileForOneCallAndLogs()
        {
            Server.Defaults();
            int mark = Server.Mark();
            GameObject crypt = Crypt(7);
            LayoutStats big = GeneratorPatches.LastResult;
            // The log line names the prefab, position and seed; seed 7 with the default profile
            // gives 1 to 3 chambers and 300 attempts.
            Assert.Matches(@"Склеп DG_ForestCrypt \(\d+, 2000\), зерно 7: комнат \d+", Server.Since(mark));
            Assert.InRange(big.Chambers, 1, 3);
            Assert.Equal(300, big.AttemptsMax);

            var gen = crypt.GetComponent<DungeonGenerator>();
            // After generation the generator's fields read the game's values again, so the profile
            // applies to that one Generate call only.
            Assert.Equal(64f, gen.m_zoneSize.y);
            Assert.Equal(0f, gen.m_zoneCenter.y);
            Assert.Equal((40, 20, 1, false, Room.Theme.ForestCrypt), (gen.m_maxRooms, gen.m_minRooms, gen.m_minRequiredRooms, gen.m_alternativeFunctionality, gen.m_themes));
            Assert.Contains("forestcrypt_Burialchamber03", gen.m_requiredRooms);
            // Room weights are restored too: the stairs prefab is loaded just to read its weight,
            // then released.
            DungeonDB.RoomData stairs = DungeonDB.GetRooms().Single(r => r.m_prefab.Name == "forestcrypt_Stairs1");
            stairs.m_prefab.Load();
            Assert.Equal(1f, stairs.RoomInPrefab.m_weight);
            stairs.m_prefab.Release();

            Server.Set("General", "Enabled", "false");
            mark = Server.Mark();
            // With the plug-in off, seed 7 yields fewer rooms and a smaller vertical spread than
            // the profiled crypt, and no crypt log line.
            Room[] game = Crypt(7).GetComponentsInChildren<Room>();
            Server.Defaults();
            Assert.DoesNotContain("Склеп", Server.Since(mark));
            Assert.True(game.Length < big.Total);
            Assert.True(game.Max(r => r.transform.position.y) - game.Min(r => r.transform.position.y) < big.MaxDy - big.MinDy);
        }

        [Fact]
        public void Crypt_OtherGeneratorsClientsAndOffSwitchKeepTheGame()
        {
            Server.Defaults();
            Server.Set("ForestCrypt", "Enabled", "false");
            GeneratorPatches.LastResult = null;
            int mark = Server.Mark();
            GameObject off = Crypt(3);
            Server.Defaults();
            Crypt(3, "DG_Cave");
            GameObject client = Crypt(3, mode: ZoneSystem.SpawnMode.Client);
            Assert.Null(GeneratorPatches.LastResult);
            Assert.DoesNotContain("Склеп", Server.Since(mark));
            // The switched-off crypt and the client-mode one keep the game's maximum of 40 rooms.
            Assert.All(new[] { off, client }, go => Assert.Equal(40, go.GetComponent<DungeonGenerator>().m_maxRooms));
        }

        [Fact]
        public void Crypt_ExtraThemesAndWeightsWarnOfUnknownNames()
        {
            Server.Defaults();
            Server.Set("ForestCrypt", "ExtraThemes", "ForestCryptHildir,Nowhere");
            Server.Set("ForestCrypt", "RoomWeights", "forestcrypt_Stairs1:8,forestcrypt_Nowhere:2");
            int mark = Server.Mark();
            GameObject crypt = Crypt(11);
            string log = Server.Since(mark);
            Server.Defaults();
            Assert.Contains("ExtraThemes: неизвестная тема «Nowhere» — пропущена.", log);
            Assert.Contains("RoomWeights: комнаты «forestcrypt_Nowhere» нет среди комнат этого склепа", log);
            // A Hildir hall room in the crypt shows the extra theme was used during generation,
            // while m_themes reads ForestCrypt again afterwards.
            Assert.Contains(crypt.GetComponentsInChildren<Room>(), r => r.name.StartsWith("forestcrypt_Hildir_Hall01"));
            Assert.Equal(Room.Theme.ForestCrypt, crypt.GetComponent<DungeonGenerator>().m_themes);
        }

        [Fact]
        public void Crypt_RequiredChambersCountByRealNames()
        {
            // The game's list misspells chambers 03–05, so only the plug-in's list can stop at five.
            Server.Defaults();
            // MaxChambers 0 lifts the cap, so the five required chambers are not clamped.
            Server.Set("ForestCrypt", "MinRooms", "0");
            Server.Set("ForestCrypt", "MaxChambers", "0");
            Server.Set("ForestCrypt", "RequiredChambers", "5");
            Server.Set("ForestCrypt", "Retries", "0");
            Crypt(5);
            LayoutStats s = GeneratorPatches.LastResult;
            Server.Defaults();
            Assert.Equal(5, s.Chambers);
            Assert.True(s.AttemptsUsed < s.AttemptsMax);
        }

        [Fact]
        public void Retries_PickASeedFromDryTrialsAndBuildIt()
        {
            Server.Defaults();
            int zdos = ZDOMan.instance.NrOfObjects();
            int mark = Server.Mark();
            GameObject crypt = Crypt(1);
            Assert.Matches(@"зерно \d+-е из \d+ проб, цель достигнута, раскладка = пробной", Server.Since(mark));
            // The ZDO count grows by exactly the crypt's network views, so the dry trials left no
            // objects behind.
            Assert.Equal(crypt.GetComponentsInChildren<ZNetView>().Length, ZDOMan.instance.NrOfObjects() - zdos);

            // Out of reach: every retry is tried, the centre offset applies once per pass.
            Server.Set("ForestCrypt", "TargetRooms", "300");
            // 300 rooms is out of reach, so all 3 retries run after the first try, 4 trials in
            // all.
            Server.Set("ForestCrypt", "Retries", "3");
            Server.Set("ForestCrypt", "CenterOffsetY", "-60");
            mark = Server.Mark();
            crypt = Crypt(1);
            string log = Server.Since(mark);
            LayoutStats s = GeneratorPatches.LastResult;
            Server.Defaults();
            Assert.Contains("-е из 4 проб, цель не достигнута, раскладка = пробной", log);
            // MatchesTrial 1 and TrialZdos 0 are required, and the generator's centre reads 0
            // again despite the -60 offset.
            Assert.Equal((1, 0), (s.MatchesTrial, s.TrialZdos));
            Assert.Equal(0f, crypt.GetComponent<DungeonGenerator>().m_zoneCenter.y);
        }
    }

    public class MeasurementTests
    {
        [Fact]
        public void Measure_BuildsRemovesAndWritesTables()
        {
            Server.Defaults();
            Server.Set("Measure", "Runs", "5");
            string dir = Path.Combine(Server.Folder, "BepInEx", "config", "elralix.Dungeons");
            string log = Server.Measure();
            Server.Defaults();

            // The time breakdown is logged for the strong profile at seed 3 only, and leftovers
            // are checked: no extra ZDOs and no objects in the measuring zones.
            Assert.Contains("Замер: профиль prototype", log);
            Assert.Contains("Замер: разбор времени, strong, зерно 3:", log);
            Assert.DoesNotContain("разбор времени, prototype", log);
            Assert.Contains("осталось лишних ZDO: 0", log);
            Assert.Contains("объектов в зонах замера: 0", log);
            Assert.Matches(@"Замер \| vanilla: склепов 5, комнат", log);
            foreach (string kind in new[] { "summary", "runs", "prefabs" })
            {
                string[] rows = File.ReadAllLines(Directory.GetFiles(dir, $"measure-*-{kind}.tsv").Single()).Where(l => !l.StartsWith("#")).ToArray();
                // Comment lines are skipped; the bounds allow a header plus at least three
                // profiles of five runs, or three profile rows for the other tables.
                Assert.True(rows.Length >= (kind == "runs" ? 16 : 4), kind);
            }
        }

        [Fact]
        public void Measure_RefusesABusyZoneAndUnknownProfiles()
        {
            Server.Defaults();
            Server.Set("Measure", "ZoneX", "-200");
            // -200 × 64 + 70 and 180 × 64 place a cave in zone (-200, 180), the zone the error
            // names.
            Server.Dungeon("DG_Cave", -200 * 64 + 70, 180 * 64, 1);
            string busy = Server.Measure();
            Server.Defaults();
            Server.Set("Measure", "Profiles", "nobody,Vanilla");
            string unknown = Server.Measure();
            Server.Defaults();

            Assert.Contains("[Error  : ElsaRa] Замер: в зоне (-200, 180) и соседних уже есть", busy);
            Assert.Contains("неизвестный профиль замера «nobody»", unknown);
            // «vanilla» is a known profile in the first measurement test, so «Vanilla» is rejected
            // because names are case-sensitive; with every name unknown, no profiles remain.
            Assert.Contains("неизвестный профиль замера «Vanilla»", unknown);
            Assert.Contains("[Error  : ElsaRa] Замер: нет профилей.", unknown);
        }
    }
}
