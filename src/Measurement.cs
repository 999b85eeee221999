/*
 * Measures dungeon generation on a running server. Once it is enabled in config and the world is
 * ready, a coroutine builds a crypt generator prefab many times in an empty test zone. It does one
 * vanilla warm-up build, then one build for each seed of each parsed profile, and times every
 * Generate call. While a build runs, the static _target and _forced fields let ProfileFor hand the
 * chosen profile to that generator only. Every ZDO a build creates is counted by prefab and
 * destroyed right after, and at the end leftovers, world totals and three TSV reports are logged
 * and written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ElsaRa.Core;
using UnityEngine;
using Random = System.Random;

namespace ElsaRa {

internal static class Measurement
{
    private const string LocationName = "Crypt2";

    private static bool _started;
    /// <summary>
    /// Generator currently being measured; set only inside RunOne's try block and cleared in its
    /// finally block, so no other generator ever matches.
    /// </summary>
    private static DungeonGenerator _target;
    private static DungeonProfile _forced;

    /// <summary>
    /// Reflection handles into private game state; Prepare refuses to start if either lookup
    /// returned null.
    /// </summary>
    private static readonly FieldInfo SectorsField = AccessTools.Field(typeof(ZDOMan), "m_objectsBySector");
    private static readonly FieldInfo InstancesField = AccessTools.Field(typeof(ZNetScene), "m_instances");

    /// <summary>
    /// Gives back the forced profile, with quiet set to true, only when gen is the generator RunOne
    /// has just built. For every other generator it returns null with quiet set to false.
    /// </summary>
    internal static DungeonProfile ProfileFor(DungeonGenerator gen, out bool quiet)
    {
        quiet = _target != null && gen == _target;
        return quiet ? _forced : null;
    }

    internal static void Tick(MonoBehaviour host)
    {
        // _started makes this fire at most once per session, even though Update calls it every
        // frame.
        if (_started || PluginConfig.MeasureEnabled == null || !PluginConfig.MeasureEnabled.Value) return;
        // Waits until this process is the server and every manager the run uses exists, including
        // generated locations and the dungeon database.
        if (ZNet.instance == null || !ZNet.instance.IsServer()
            || ZDOMan.instance == null || ZNetScene.instance == null || ZoneSystem.instance == null
            || !ZoneSystem.instance.LocationsGenerated || DungeonDB.instance == null) return;

        _started = true;
        host.StartCoroutine(Run());
    }

    private static IEnumerator Run()
    {
        var delay = PluginConfig.MeasureDelay.Value;
        Plugin.Log.LogInfo($"Замер: начну через {delay:0} с.");
        yield return new UnityEngine.WaitForSeconds(delay);

        List<DungeonProfile> profiles;
        // Prepare logs its own reason on failure, so a null setup just ends the coroutine.
        var setup = Prepare(out profiles);
        if (setup == null) yield break;

        var runs = PluginConfig.MeasureRuns.Value;
        var firstSeed = PluginConfig.MeasureFirstSeed.Value;
        // World-wide baselines taken before any build, for the before/after totals logged at the
        // end.
        var zdoBefore = ZDOMan.instance.NrOfObjects();
        var instancesBefore = InstanceCount();
        var roomsBefore = UnityEngine.Object.FindObjectsByType<Room>(UnityEngine.FindObjectsSortMode.None).Length;

        // Each pair is the [first, last) ZDO id span that one build allocated in this session,
        // collected so that leftovers can be rechecked later.
        var ranges = new List<KeyValuePair<uint, uint>>();
        var records = new List<RunRecord>();
        var errors = 0;

        Plugin.Log.LogInfo($"Замер: {profiles.Count} профилей × {runs} склепов, зона ({setup.Zone.x}, {setup.Zone.y}); " +
            $"ZDO в мире до замера: {zdoBefore}.");

        // Warm-up build at seed firstSeed-1 with an empty vanilla profile. Its record is
        // discarded, but its id span still joins ranges so its leftovers are counted.
        RunOne(setup, new DungeonProfile { Name = "vanilla" }, firstSeed - 1, ranges, ref errors);
        yield return null;

        foreach (var profile in profiles)
        {
            Plugin.Log.LogInfo($"Замер: профиль {profile.Name} — {profile.Describe()}.");
            for (var i = 0; i < runs; i++)
            {
                var record = RunOne(setup, profile, firstSeed + i, ranges, ref errors);
                if (record != null) records.Add(record);
                yield return null; // кадр между склепами
            }
        }

        // Gives deferred destruction time to settle before leftovers are counted.
        yield return new UnityEngine.WaitForSeconds(5f);

        var session = ZDOMan.GetSessionID();
        var leftover = 0;
        // Any ZDO still found by id inside a recorded span survived Cleanup.
        foreach (var range in ranges)
            for (var id = range.Key; id < range.Value; id++)
                if (ZDOMan.instance.GetZDO(new ZDOID(session, id)) != null) leftover++;

        var sectorObjects = SectorObjects(setup.Zone);
        var zdoAfter = ZDOMan.instance.NrOfObjects();
        var instancesAfter = InstanceCount();
        var roomsAfter = UnityEngine.Object.FindObjectsByType<Room>(UnityEngine.FindObjectsSortMode.None).Length;
        Plugin.Log.LogInfo($"Замер: осталось лишних ZDO: {leftover} (из созданных замером); " +
            $"объектов в зонах замера: {sectorObjects}; " +
            $"ZDO в мире до/после: {zdoBefore}/{zdoAfter}; " +
            $"экземпляров ZNetScene до/после: {instancesBefore}/{instancesAfter}; " +
            $"комнат (Room) до/после: {roomsBefore}/{roomsAfter}; ошибок: {errors}.");

        // Every build failed, so the reports would be empty and none are written.
        if (records.Count == 0)
        {
            Plugin.Log.LogError("Замер: ни одного прогона, отчёт не записан.");
            yield break;
        }

        foreach (var line in MeasureReport.SummaryLines(records, PluginConfig.ForestCrypt.TargetRooms))
            Plugin.Log.LogInfo("Замер | " + line);

        try
        {
            var dir = Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid);
            Directory.CreateDirectory(dir);
            // One timestamp shared by the three files, so the files from one session sort
            // together.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var header =
                $"# {Plugin.Name} {Plugin.Version}, {DateTime.Now:yyyy-MM-dd HH:mm:ss}, runs {runs}, first seed {firstSeed}, " +
                $"zone ({setup.Zone.x},{setup.Zone.y}), generator offset {setup.GenOffset}, leftover ZDO {leftover}\n" +
                string.Concat(profiles.Select(p => "# " + p.Name + ": " + p.Describe() + "\n"));
            File.WriteAllText(Path.Combine(dir, $"measure-{stamp}-summary.tsv"), header + MeasureReport.SummaryTsv(records, PluginConfig.ForestCrypt.TargetRooms));
            File.WriteAllText(Path.Combine(dir, $"measure-{stamp}-runs.tsv"), header + MeasureReport.RunsTsv(records));
            File.WriteAllText(Path.Combine(dir, $"measure-{stamp}-prefabs.tsv"), header + MeasureReport.PrefabsTsv(records));

            Plugin.Log.LogInfo($"Замер завершён: {records.Count} прогонов, файлы {dir}/measure-{stamp}-*.tsv. " +
                "Выключите [Measure] Enabled.");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Замер: не удалось записать отчёт: " + ex);
        }
    }

    /// <summary>
    /// Placement data read once from the location asset and reused by every build.
    /// </summary>
    private sealed class Setup
    {
        public GameObject Prefab;
        public Vector3 GenOffset;
        public Quaternion GenLocalRot;
        public float PointRadius;
        public Vector2s Zone;
    }

    private static Setup Prepare(out List<DungeonProfile> profiles)
    {
        var problems = new List<string>();
        // Parse reports unusable entries through problems instead of throwing; they become
        // warnings, and only an empty result stops the run.
        profiles = MeasurePresets.Parse(PluginConfig.MeasureProfiles.Value, PluginConfig.ForestCrypt, problems);
        foreach (var p in problems) Plugin.Log.LogWarning("Замер: " + p);
        if (profiles.Count == 0) { Plugin.Log.LogError("Замер: нет профилей."); return null; }

        if (!ZdoIds.Available || SectorsField == null || InstancesField == null)
        {
            Plugin.Log.LogError("Замер: не найдены поля ZDOMan/ZNetScene — версия игры не та.");
            return null;
        }

        var prefab = ZNetScene.instance.GetPrefab(ProfileMatcher.ForestCryptPrefab);
        if (prefab == null || prefab.GetComponent<DungeonGenerator>() == null)
        {
            Plugin.Log.LogError("Замер: нет префаба DG_ForestCrypt.");
            return null;
        }

        var entry = ZoneSystem.instance.m_locations.FirstOrDefault(l => l.m_prefabName == LocationName);
        if (entry == null) { Plugin.Log.LogError("Замер: нет локации " + LocationName + "."); return null; }

        var setup = new Setup
        {
            Prefab = prefab,
            PointRadius = Math.Max(entry.m_exteriorRadius, entry.m_interiorRadius),
            Zone = new Vector2s(PluginConfig.MeasureZoneX.Value, PluginConfig.MeasureZoneZ.Value),
        };

        // The asset is loaded only to read the generator's transform, and the finally block
        // releases it even when a return leaves early.
        entry.m_prefab.Load();
        try
        {
            var holder = entry.m_prefab.Asset;
            var gen = holder.GetComponentInChildren<DungeonGenerator>(true);
            var locationComp = holder.GetComponent<Location>();
            if (gen == null) { Plugin.Log.LogError($"Замер: в {LocationName} нет генератора."); return null; }

            // The generator's position and rotation are expressed in the location root's local
            // frame, so RunOne can re-apply them under any yaw.
            var inverse = Quaternion.Inverse(holder.transform.rotation);
            setup.GenOffset = inverse * (gen.transform.position - holder.transform.position);
            setup.GenLocalRot = inverse * gen.transform.rotation;

            var height = PluginConfig.ForestCrypt.ZoneHeight ?? gen.m_zoneSize.y;
            // Used only for the log line. For example, with GenOffset.y 2, CenterOffsetY 0 and
            // height 64, the box spans -5030…-4966 m relative to the location plus 5000.
            var boxBase = setup.GenOffset.y + PluginConfig.ForestCrypt.CenterOffsetY - 5000f;
            Plugin.Log.LogInfo($"Замер: {LocationName}: генератор {Utils.GetPrefabName(gen.gameObject)} смещён от локации на " +
                $"({setup.GenOffset.x:0.##}, {setup.GenOffset.y:0.##}, {setup.GenOffset.z:0.##}), " +
                $"кастомный интерьер {(locationComp != null && locationComp.m_useCustomInteriorTransform)}, радиус точки {setup.PointRadius:0}; " +
                $"коробка [ForestCrypt] по Y: {boxBase - height * 0.5f:0}…{boxBase + height * 0.5f:0} м от «локация + 5000» " +
                "(среда склепа ±250).");
        }
        finally { entry.m_prefab.Release(); }

        // The test zone and its eight neighbours must be empty, otherwise the sector count at the
        // end would mix in unrelated objects.
        var busy = SectorObjects(setup.Zone);
        if (busy > 0)
        {
            Plugin.Log.LogError($"Замер: в зоне ({setup.Zone.x}, {setup.Zone.y}) и соседних уже есть {busy} объектов — " +
                "замер не начат, выберите пустую зону (ZoneX/ZoneZ).");
            return null;
        }

        return setup;
    }

    private static RunRecord RunOne(Setup setup, DungeonProfile profile, int seed, List<KeyValuePair<uint, uint>> ranges, ref int errors)
    {
        // Placement comes from the seed alone, so a given seed always puts the crypt in the same
        // spot with the same yaw.
        var rng = new Random(seed);
        // With a PointRadius of 12, span is 20, so each axis offset falls in [-20, 20] m around
        // the zone centre.
        var span = 32f - setup.PointRadius;
        var offset = new Vector3((float)(rng.NextDouble() * 2d - 1d) * span, 0f, (float)(rng.NextDouble() * 2d - 1d) * span);
        // One of 16 headings in 22.5° steps.
        var yaw = Quaternion.Euler(0f, rng.Next(16) * 22.5f, 0f);
        // The location root sits at zone centre plus offset, and the generator is placed where the
        // rotated GenOffset puts it inside that location.
        var position = ZoneSystem.GetZonePos(setup.Zone) + offset + yaw * setup.GenOffset;
        var rotation = yaw * setup.GenLocalRot;

        var session = ZDOMan.GetSessionID();
        // Ids allocated from here until the finally block are taken to belong to this build.
        var first = ZdoIds.Next;
        var last = first;
        GameObject instance = null;
        ZDO genZdo = null;
        RunRecord record = null;
        try
        {
            _forced = profile;
            GeneratorPatches.LastResult = null;
            instance = UnityEngine.Object.Instantiate(setup.Prefab, position, rotation);
            var gen = instance.GetComponent<DungeonGenerator>();
            // The generator's own ZDO is kept so Cleanup can leave it out of the prefab tally.
            genZdo = instance.GetComponent<ZNetView>()?.GetZDO();
            _target = gen;

            // Timing breakdown only for the first three measured seeds of profiles without
            // retries. With a first seed of 100, seeds 100–102 qualify, and the warm-up seed 99 is
            // excluded by the seed < first check.
            var diag = !profile.RetriesActive && seed - PluginConfig.MeasureFirstSeed.Value < 3
                && !(seed < PluginConfig.MeasureFirstSeed.Value);
            Diagnostics.Active = diag;
            Diagnostics.Begin();
            var watch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                gen.Generate(seed, ZoneSystem.SpawnMode.Full);
            }
            finally { Diagnostics.Active = false; }
            watch.Stop();
            if (diag)
                Plugin.Log.LogInfo($"Замер: разбор времени, {profile.Name}, зерно {seed}: {Diagnostics.Describe(watch.Elapsed.TotalMilliseconds)}.");

            var layout = GeneratorPatches.LastResult;
            // A missing summary counts as an error, just like a failed Generate.
            if (layout == null) throw new InvalidOperationException("патч не собрал сводку");
            record = new RunRecord
            {
                Profile = profile.Name,
                Seed = seed,
                Ms = watch.Elapsed.TotalMilliseconds,
                Layout = layout,
            };
        }
        catch (Exception ex)
        {
            errors++;
            Plugin.Log.LogError($"Замер: профиль {profile.Name}, зерно {seed}: {ex}");
        }
        finally
        {
            // Cleared before cleanup so that destruction work never sees the forced profile.
            _target = null;
            _forced = null;
            last = ZdoIds.Next;
            ranges.Add(new KeyValuePair<uint, uint>(first, last));
            // Runs after failures too, so a broken build still leaves no objects behind.
            Cleanup(session, first, last, genZdo, record);
            if (instance != null) UnityEngine.Object.DestroyImmediate(instance);
        }

        return record;
    }

    private static void Cleanup(long session, uint first, uint last, ZDO genZdo, RunRecord record)
    {
        var found = new List<ZDO>();
        for (var id = first; id < last; id++)
        {
            var zdo = ZDOMan.instance.GetZDO(new ZDOID(session, id));
            if (zdo != null) found.Add(zdo);
        }

        var destroyRoots = new List<GameObject>();
        foreach (var zdo in found)
        {
            // The tally runs only for successful builds and leaves out the generator object
            // itself. Prefab hashes with no registered prefab are keyed by their number.
            if (record != null && zdo != genZdo)
            {
                var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                var name = prefab != null ? prefab.name : zdo.GetPrefab().ToString();
                record.Prefabs[name] = record.Prefabs.TryGetValue(name, out var c) ? c + 1 : 1;
            }

            // A ZDO with a live instance is removed through ZNetScene, which takes care of both
            // the object and its ZDO. A bare ZDO is destroyed directly.
            var view = ZNetScene.instance.FindInstance(zdo);
            if (view != null)
            {
                destroyRoots.Add(view.gameObject);
                ZNetScene.instance.Destroy(view.gameObject);
            }
            else
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }

        // The null check skips roots that are already gone, and DestroyImmediate removes the rest
        // within this frame rather than at the end of it.
        foreach (var root in destroyRoots)
            if (root != null) UnityEngine.Object.DestroyImmediate(root);
    }

    private static int SectorObjects(Vector2s zone)
    {
        // Counts the ZDOs listed in the 3×3 block of sectors around zone. Indices outside the
        // array and empty sector slots add nothing.
        var sectors = (List<ZDO>[])SectorsField.GetValue(ZDOMan.instance);
        var count = 0;
        for (var dx = -1; dx <= 1; dx++)
        {
            for (var dz = -1; dz <= 1; dz++)
            {
                uint idx = ZoneSystem.SectorToIndex(zone.x + dx, zone.y + dz).Sector;
                if (idx < (uint)sectors.Length && sectors[idx] != null) count += sectors[idx].Count;
            }
        }

        return count;
    }

    private static int InstanceCount()
    {
        return ((IDictionary)InstancesField.GetValue(ZNetScene.instance)).Count;
    }
}

}
