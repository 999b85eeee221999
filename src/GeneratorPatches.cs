/*
 * Takes over a server-side DungeonGenerator.Generate call for dungeons that have a profile,
 * overriding generator fields and room lists for that one call and restoring them afterwards.
 * GeneratePrefix snapshots the originals into a Context held in _ctx and applies the profile. When
 * retries are active it first runs dry trial layouts through the same Generate entry point with
 * _dry set, then replaces the seed with the best trial's. Nested hooks on GenerateRooms,
 * PlaceOneRoom, PlaceEndCaps and PlaceRoom find that context through IsMine, apply weights,
 * required chambers and the chamber cap, count attempts and unsealed entrances, and build a
 * LayoutStats with a fingerprint. In dry passes rooms are placed in client mode and doors and Save
 * are skipped. The Generate finalizer compares the saved room data with the chosen trial.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using HarmonyLib;
using ElsaRa.Core;
using UnityEngine;

namespace ElsaRa
{
    // Хуки генерации склепа. Все переопределения полей DungeonGenerator делаются
    // здесь, на время одного вызова Generate, и снимаются в финализаторе.
    [HarmonyPatch]
    internal static class GeneratorPatches
    {
        /// <summary>
        /// Keys of warnings already logged; the set is static and never cleared, so each distinct
        /// problem is reported once per process.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// State for one managed Generate call: original field values, per-pass scratch data, trial
        /// bookkeeping and the resulting stats.
        /// </summary>
        private sealed class Context
        {
            public DungeonGenerator Gen;
            public DungeonProfile Profile;
            public bool Quiet;
            public Stopwatch Watch;
            public int Seed;

            // всё, что Generate может изменить — возвращается как было
            public Vector3 ZoneSize, ZoneCenter;
            public int MaxRooms, MinRooms, MinRequired;
            public bool Alternative;
            public Room.Theme Themes;
            /// <summary>
            /// Reference to the original list; it is written back only when RequiredReplaced is
            /// set.
            /// </summary>
            public List<string> RequiredRooms;

            // снимок списка доступных комнат на время прохода
            public List<DungeonDB.RoomData> Available;
            /// <summary>
            /// Set by GenerateRoomsPrefix when it replaces m_requiredRooms, so Restore knows to put
            /// the original back.
            /// </summary>
            public bool RequiredReplaced;
            /// <summary>
            /// Rooms whose m_weight was overwritten, paired with their original weight, for
            /// RestoreRooms.
            /// </summary>
            public readonly List<KeyValuePair<Room, float>> Weights = new List<KeyValuePair<Room, float>>();

            // повторы
            public readonly List<DungeonDB.RoomData> Held = new List<DungeonDB.RoomData>();
            /// <summary>
            /// Connections filled by a successful PlaceRoom during PlaceEndCaps; these are not
            /// counted as failed.
            /// </summary>
            public readonly HashSet<RoomConnection> Capped = new HashSet<RoomConnection>();
            public bool Trialled;
            /// <summary>
            /// With no trials these defaults stay, so a result reports one trial and index 0.
            /// </summary>
            public int Trials = 1, Chosen;
            public bool ChambersExcluded;
            public int Attempts, FailedEndCaps;
            /// <summary>
            /// TargetMet stays true when no trials were run.
            /// </summary>
            public bool InEndCaps, TargetMet = true;
            public int TrialZdos;
            public double TrialMs, LayoutMs;
            public readonly Stopwatch Layout = new Stopwatch();
            public string ChosenPrint;

            public LayoutStats Result;

            /// <summary>
            /// Clears only per-pass data. Originals, Held and the trial outcome survive, because
            /// the same context serves every trial and the real pass.
            /// </summary>
            public void ResetPass()
            {
                Weights.Clear();
                Available = null;
                ChambersExcluded = false;
                Attempts = 0;
                InEndCaps = false;
                Capped.Clear();
                FailedEndCaps = 0;
                Result = null;
            }
        }

        /// <summary>
        /// Only one managed Generate call is tracked at a time; calls on any other generator fail
        /// IsMine and are left alone.
        /// </summary>
        private static Context _ctx;

        // пробная раскладка: построена тем же кодом, но не сохраняется в мир.
        // Пока true, сводку не пишем.
        private static bool _dry;

        private static bool IsMine(DungeonGenerator gen) => _ctx != null && _ctx.Gen == gen;

        // только пробных проходов
        private static bool IsDry(DungeonGenerator gen) => _dry && IsMine(gen);

        /// <summary>
        /// Set by the Generate finalizer of each managed real pass; null when no summary was
        /// produced.
        /// </summary>
        internal static LayoutStats LastResult;

        // списки комнат живут в статических полях генератора
        private static List<DungeonDB.RoomData> Available =>
            _available ?? (_available = (List<DungeonDB.RoomData>)StaticField("m_availableRooms"));
        /// <summary>
        /// The static lists are looked up by reflection once and cached; RestoreRooms relies on
        /// refilling this same list instance.
        /// </summary>
        private static List<DungeonDB.RoomData> _available;
        private static List<Room> Placed =>
            _placed ?? (_placed = (List<Room>)StaticField("m_placedRooms"));
        private static List<Room> _placed;
        private static List<RoomConnection> Open =>
            _open ?? (_open = (List<RoomConnection>)StaticField("m_openConnections"));
        private static List<RoomConnection> _open;

        /// <summary>
        /// Reads a static field (null target) by name and throws MissingFieldException if the field
        /// is absent.
        /// </summary>
        private static object StaticField(string name) =>
            (AccessTools.Field(typeof(DungeonGenerator), name)
             ?? throw new MissingFieldException(nameof(DungeonGenerator), name)).GetValue(null);

        [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.Generate),
                      typeof(int), typeof(ZoneSystem.SpawnMode)),
         HarmonyPrefix]
        private static void GeneratePrefix(DungeonGenerator __instance, ref int seed,
                                           ZoneSystem.SpawnMode mode)
        {
            // Trials re-enter Generate. For the tracked generator only the pass state is reset,
            // and the overrides already in place stay.
            if (_dry)
            {
                // пробы идут через ту же точку входа
                if (IsMine(__instance)) _ctx.ResetPass();
                return;
            }

            try
            {
                // Drops any context left from an earlier call before deciding whether this call is
                // managed.
                _ctx = null;

                // только авторитетный мир
                if (mode == ZoneSystem.SpawnMode.Client || ZNet.instance == null ||
                    !ZNet.instance.IsServer()) return;

                // A known but "unknown" profile still applies; it only sets Quiet, which
                // suppresses the summary log.
                bool unknown;
                DungeonProfile profile = Measurement.ProfileFor(__instance, out unknown);
                if (profile == null)
                {
                    // Without a measurement profile, only a generator matched as the forest crypt
                    // is managed, and only when both switches are on.
                    if (!PluginConfig.Enabled || !PluginConfig.ForestCryptEnabled) return;
                    // вне измерений — лесной склеп?
                    string role = ProfileMatcher.Match(
                        Utils.GetPrefabName(__instance.gameObject),
                        (int)__instance.m_themes,
                        __instance.m_algorithm == DungeonGenerator.Algorithm.Dungeon);
                    if (role != ProfileMatcher.ForestCryptProfile) return;
                    profile = PluginConfig.ForestCrypt;
                }

                // Snapshot of every field the overrides below and GenerateRoomsPrefix may change;
                // Restore writes them back.
                var c = new Context
                {
                    Gen = __instance, Profile = profile, Quiet = unknown, Watch = Stopwatch.StartNew(),
                    Seed = seed,
                    ZoneSize = __instance.m_zoneSize, ZoneCenter = __instance.m_zoneCenter,
                    MaxRooms = __instance.m_maxRooms, MinRooms = __instance.m_minRooms,
                    MinRequired = __instance.m_minRequiredRooms,
                    Alternative = __instance.m_alternativeFunctionality,
                    Themes = __instance.m_themes, RequiredRooms = __instance.m_requiredRooms,
                };
                _ctx = c;

                // Each override applies only when the profile sets it; otherwise the generator's
                // own value stays.
                if (profile.ZoneHeight.HasValue)
                    __instance.m_zoneSize = new Vector3(c.ZoneSize.x, profile.ZoneHeight.Value, c.ZoneSize.z);
                if (profile.Attempts.HasValue)
                    __instance.m_maxRooms = profile.Attempts.Value;
                if (profile.MinRooms.HasValue)
                    __instance.m_minRooms = profile.MinRooms.Value;
                if (profile.UseWeights.HasValue)
                    __instance.m_alternativeFunctionality = profile.UseWeights.Value;
                foreach (string theme in profile.ExtraThemes)
                {
                    Room.Theme parsed;
                    // Parsing is case-sensitive, and a result of 0 is rejected because OR-ing it
                    // would change nothing.
                    if (Enum.TryParse(theme, false, out parsed) && parsed != 0)
                        __instance.m_themes |= parsed;   // возвращение — перезаписью m_themes
                    else WarnOnce("theme:" + theme, $"ExtraThemes: неизвестная тема «{theme}» — пропущена.");
                }

                // Prefabs are held first so trials and the real pass use loaded rooms; the chosen
                // seed is written back through the ref parameter, so the original Generate builds
                // with it.
                if (profile.RetriesActive)
                {
                    HoldRooms(c);
                    seed = RunTrials(c, seed, mode);
                }

                // настройка прохода — после проб
                c.ResetPass();
            }
            catch (Exception e)
            {
                // On failure the overrides are undone and _ctx cleared, so Generate continues as
                // an unmanaged call.
                Plugin.Log.LogError($"Подготовка генератора: {e}");
                Restore();
            }
        }

        // Удерживаются загруженными те же префабы, что берутся в раскладку.
        private static void HoldRooms(Context c)
        {
            // Same filter as the layout's room set: a matching theme bit and enabled. Each Load
            // here is paired with a Release in Restore.
            foreach (var rd in DungeonDB.GetRooms())
            {
                if ((rd.m_theme & c.Gen.m_themes) == 0 || !rd.m_enabled) continue;
                rd.m_prefab.Load();
                c.Held.Add(rd);
            }
        }

        // Пробы от исходного зерна; строит тот же code path, что и основа.
        private static int RunTrials(Context c, int seed, ZoneSystem.SpawnMode mode)
        {
            var p = c.Profile;
            var results = new List<SeedTrial>();
            var prints = new List<string>();

            // счётчик ZDO — только если доступен
            uint zdo = ZdoIds.Available ? ZdoIds.Next : 0;
            // The trials' elapsed time is stored in TrialMs whether they succeed or fail.
            var watch = Stopwatch.StartNew();
            _dry = true;
            try
            {
                // Runs up to Retries + 1 trials and stops at the first that meets the targets;
                // with Retries = 2 that is trials 0, 1 and 2 at most.
                for (int i = 0; i <= p.Retries; i++)
                {
                    int trial = RetryPolicy.SeedFor(seed, i);
                    c.ResetPass();
                    // Re-enters Generate with _dry set: GeneratePrefix only resets the pass, the
                    // Generate finalizer ignores it, and Clear removes the trial rooms before the
                    // next trial.
                    c.Gen.Generate(trial, mode);
                    c.Gen.Clear();

                    // The summary comes from GenerateRoomsFinalizer; without it the exception
                    // below discards every trial.
                    LayoutStats s = c.Result ?? throw new InvalidOperationException("пробная раскладка без сводки");
                    var t = new SeedTrial(trial, s.Total, s.Chambers);
                    results.Add(t);
                    prints.Add(s.Fingerprint);
                    if (RetryPolicy.Meets(t, p.TargetRooms, p.TargetChambers)) break;
                }
            }
            catch (Exception e)
            {
                // Any failure drops all results, so the original seed is returned and the real
                // pass runs without trial data.
                Plugin.Log.LogError($"Пробная раскладка: {e} — строю с исходным зерном.");
                try { c.Gen.Clear(); } catch (Exception) { }
                results.Clear();
            }
            finally
            {
                // Reset in finally so a failed trial cannot leave later passes treated as dry.
                _dry = false;
                c.TrialMs = watch.Elapsed.TotalMilliseconds;
                // ZDO ids issued between start and end of the trials; expected to be zero.
                if (ZdoIds.Available) c.TrialZdos = (int)(ZdoIds.Next - zdo);
            }

            // Reached on failure; Trialled stays false, so no fingerprint comparison happens
            // later.
            if (results.Count == 0) return seed;

            // results and prints are filled in the same order, so the chosen index addresses both.
            int chosen = RetryPolicy.PickBest(results, p.TargetRooms, p.TargetChambers);
            c.Trialled = true;
            c.Trials = results.Count;
            c.Chosen = chosen;
            c.TargetMet = RetryPolicy.Meets(results[chosen], p.TargetRooms, p.TargetChambers);
            c.ChosenPrint = prints[chosen];

            if (c.TrialZdos != 0)
                Plugin.Log.LogError($"Пробные раскладки создали {c.TrialZdos} ZDO — так быть не должно.");
            return results[chosen].Seed;
        }

        [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.Generate),
                      typeof(int), typeof(ZoneSystem.SpawnMode)),
         HarmonyFinalizer]
        private static void GenerateFinalizer(DungeonGenerator __instance, Exception __exception)
        {
            if (_dry || !IsMine(__instance)) return;
            Context c = _ctx;
            // Fields are restored first so they come back even if the code below throws; c is kept
            // locally because Restore clears _ctx.
            Restore();
            c.Watch.Stop();

            LayoutStats result = c.Result;
            if (result != null)
            {
                result.RetriesActive = c.Profile.RetriesActive;
                result.SeedTrials = c.Trials;
                result.ChosenTrial = c.Chosen;
                result.TargetMet = c.TargetMet;
                result.TrialZdos = c.TrialZdos;
                result.TrialMs = c.TrialMs;
                result.LayoutMs = c.LayoutMs;
                // Compares what Save wrote with the chosen trial; a mismatch means the trial did
                // not predict the real layout.
                if (c.Trialled)
                {
                    string built = SavedFingerprint(__instance);
                    result.MatchesTrial = built == c.ChosenPrint ? 1 : 0;
                    if (result.MatchesTrial == 0)
                        Plugin.Log.LogWarning(
                            $"Раскладка склепа не совпала с пробной: построено {built}, проба {c.ChosenPrint}.");
                }
            }
            // Stored even when the layout threw, in which case it is null.
            LastResult = result;

            if (__exception != null || result == null || c.Quiet) return;
            var p = __instance.transform.position;
            Plugin.Log.LogInfo(
                $"Склеп {Utils.GetPrefabName(__instance.gameObject)} ({p.x:0}, {p.z:0}), зерно {c.Seed}: " +
                $"{result.Describe()}, {c.Watch.Elapsed.TotalMilliseconds:0} мс");
        }

        // Отпечаток того, что в мир ушло.
        private static string SavedFingerprint(DungeonGenerator gen)
        {
            // Reads roomData as an int count followed, per room, by an int hash and six floats
            // (position, then Euler rotation). This is the same order GenerateRoomsFinalizer uses,
            // so matching layouts give equal strings. Missing data yields a fixed text that never
            // equals a fingerprint.
            ZDO z = gen.GetComponent<ZNetView>()?.GetZDO();
            byte[] bytes;
            if (z == null || !z.GetByteArray(ZDOVars.s_roomData, out bytes)) return "нет roomData";

            var fp = new LayoutFingerprint();
            using (var reader = new BinaryReader(new MemoryStream(bytes)))
            {
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    int hash = reader.ReadInt32();
                    float px = reader.ReadSingle(), py = reader.ReadSingle(), pz = reader.ReadSingle();
                    float rx = reader.ReadSingle(), ry = reader.ReadSingle(), rz = reader.ReadSingle();
                    fp.Add(hash, px, py, pz, rx, ry, rz);
                }
            }
            return fp.Value;
        }

        // Отпускает удержанные префабы и возвращает поля генератора.
        private static void Restore()
        {
            // _ctx is cleared before anything else, so a second call for the same context does
            // nothing.
            Context c = _ctx;
            _ctx = null;
            if (c == null) return;

            // Releases exactly the prefabs HoldRooms loaded.
            foreach (DungeonDB.RoomData rd in c.Held) rd.m_prefab.Release();
            c.Held.Clear();

            DungeonGenerator gen = c.Gen;
            // A destroyed generator compares equal to null under Unity's equality; then only the
            // room lists and weights are restored.
            if (gen == null)
            {
                RestoreRooms(c);
                return;
            }
            gen.m_zoneSize = c.ZoneSize;
            gen.m_zoneCenter = c.ZoneCenter;
            gen.m_maxRooms = c.MaxRooms;
            gen.m_minRooms = c.MinRooms;
            gen.m_minRequiredRooms = c.MinRequired;
            gen.m_alternativeFunctionality = c.Alternative;
            gen.m_themes = c.Themes;
            if (c.RequiredReplaced) gen.m_requiredRooms = c.RequiredRooms;
            RestoreRooms(c);
        }

        // Настройка набора комнат — здесь, со снимком списка.
        [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.GenerateRooms)),
         HarmonyPrefix]
        private static void GenerateRoomsPrefix(DungeonGenerator __instance)
        {
            // Runs for both trial and real passes, each starting from the original list and
            // weights.
            if (!IsMine(__instance)) return;
            Context c = _ctx;
            c.Layout.Restart();
            try
            {
                DungeonProfile p = c.Profile;
                // Offset from the saved centre, so repeated passes do not stack it.
                __instance.m_zoneCenter.y = c.ZoneCenter.y + p.CenterOffsetY;

                var all = Available;
                // Copy of the live list; RestoreRooms puts it back after layout, undoing removals
                // made during the pass.
                c.Available = new List<DungeonDB.RoomData>(all);

                if (p.Weights.Count > 0)
                {
                    // A name is weighted once even if several entries share it, and its original
                    // weight is saved before it is overwritten.
                    var applied = new HashSet<string>(StringComparer.Ordinal);
                    foreach (DungeonDB.RoomData rd in all)
                    {
                        string name = rd.m_prefab.Name;
                        float w;
                        if (!p.Weights.TryGetValue(name, out w)) continue;
                        Room room = rd.RoomInPrefab;
                        if (room == null || !applied.Add(name)) continue;
                        c.Weights.Add(new KeyValuePair<Room, float>(room, room.m_weight));
                        room.m_weight = w;
                    }
                    // Reports profile weights whose name matched no room of this dungeon.
                    foreach (string key in p.Weights.Keys)
                        if (!applied.Contains(key))
                            WarnOnce("weight:" + key, $"RoomWeights: комнаты «{key}» нет среди комнат этого склепа — вес не применён.");
                }

                // When set, the required list is rebuilt from this dungeon's room names and the
                // minimum count is set to n.
                int? n = p.EffectiveRequiredChambers;
                if (n.HasValue)
                {
                    var names = new List<string>();
                    foreach (DungeonDB.RoomData rd in all) names.Add(rd.m_prefab.Name);
                    c.RequiredReplaced = true;
                    __instance.m_requiredRooms = Chambers.BuildRequiredList(names);
                    __instance.m_minRequiredRooms = n.Value;
                }
            }
            catch (Exception e)
            {
                // Errors leave partial changes in place; RestoreRooms in the finalizer still
                // undoes weights and the list.
                Plugin.Log.LogError($"Настройка комнат: {e}");
            }
        }

        // Сводка здесь — до удаления комнат.
        [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.GenerateRooms)),
         HarmonyFinalizer]
        private static void GenerateRoomsFinalizer(DungeonGenerator __instance, Exception __exception)
        {
            if (!IsMine(__instance)) return;
            Context c = _ctx;
            c.Layout.Stop();
            // Only the real pass's layout time is kept; trials would overwrite it.
            if (!_dry) c.LayoutMs = c.Layout.Elapsed.TotalMilliseconds;

            try
            {
                if (__exception == null)
                {
                    // Heights are stored relative to the generator's origin.
                    float originY = __instance.transform.position.y;
                    var infos = new List<PlacedRoomInfo>(Placed.Count);
                    var fp = new LayoutFingerprint();
                    foreach (Room r in Placed)
                    {
                        if (r == null) continue;
                        Transform t = r.transform;
                        infos.Add(new PlacedRoomInfo(r.gameObject.name, r.m_entrance, r.m_endCap,
                                                     t.position.y - originY, r.m_size.y));
                        Vector3 e = t.rotation.eulerAngles;
                        // Field order matches SavedFingerprint so trial and saved fingerprints are
                        // comparable.
                        fp.Add(r.GetHash(), t.position.x, t.position.y, t.position.z, e.x, e.y, e.z);
                    }
                    // Attempts and FailedEndCaps were collected by the hooks during this
                    // GenerateRooms call.
                    c.Result = LayoutStats.From(infos, c.FailedEndCaps, c.Attempts, __instance.m_maxRooms);
                    c.Result.Fingerprint = fp.Value;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Сводка склепа: {e}");
            }

            // Runs whether or not layout threw, after the summary has read the placed rooms.
            RestoreRooms(c);
        }

        /// <summary>
        /// Puts the original weights back and refills the live static list in place from the
        /// snapshot.
        /// </summary>
        private static void RestoreRooms(Context c)
        {
            foreach (KeyValuePair<Room, float> w in c.Weights)
            {
                if (w.Key != null) w.Key.m_weight = w.Value;
            }
            c.Weights.Clear();
            // снимок возвращается в тот же самый список
            if (c.Available != null)
            {
                List<DungeonDB.RoomData> live = Available;
                live.Clear();
                live.AddRange(c.Available);
                c.Available = null;
            }
        }

        // Потолок погребальных камер.
        [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.PlaceOneRoom)),
         HarmonyPrefix]
        private static void PlaceOneRoomPrefix(DungeonGenerator __instance)
        {
            // Every PlaceOneRoom call counts as one attempt, including calls after the chamber cap
            // applies.
            if (!IsMine(__instance)) return;
            Context c = _ctx;
            c.Attempts++;
            int max = c.Profile.MaxChambers;
            // A cap of 0 or less disables the limit; after exclusion no rescans happen this pass.
            if (max <= 0 || c.ChambersExcluded) return;

            int placed = 0;
            foreach (Room r in Placed)
                if (r != null && Chambers.IsBurialChamber(r.gameObject.name)) placed++;
            if (!Chambers.LimitReached(placed, max)) return;

            // Removes chambers from the live list only; the snapshot restores them after layout.
            Available.RemoveAll(rd => Chambers.IsBurialChamber(rd.m_prefab.Name));
            c.ChambersExcluded = true;
        }

        // Подсчёт незамкнутых входов.
        [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.PlaceEndCaps)),
         HarmonyPrefix]
        private static void PlaceEndCapsPrefix(DungeonGenerator __instance)
        {
            if (!IsMine(__instance)) return;
            _ctx.InEndCaps = true;
            // Starts a fresh set for this end-cap run.
            _ctx.Capped.Clear();
        }

        [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.PlaceEndCaps)),
         HarmonyFinalizer]
        private static void PlaceEndCapsFinalizer(DungeonGenerator __instance)
        {
            if (!IsMine(__instance)) return;
            Context c = _ctx;
            c.InEndCaps = false;

            // An entrance counts as failed if no cap was placed on it and it touches no other open
            // connection. With three open entrances, one capped and the other two touching each
            // other, failed is 0.
            List<RoomConnection> open = Open;
            int failed = 0;
            for (int i = 0; i < open.Count; i++)
            {
                RoomConnection self = open[i];
                if (self == null || c.Capped.Contains(self)) continue;
                bool sealed_ = false;
                for (int j = 0; j < open.Count && !sealed_; j++)
                    if (j != i && open[j] != null && self.TestContact(open[j])) sealed_ = true;
                if (!sealed_) failed++;
            }
            c.FailedEndCaps = failed;
            c.Capped.Clear();
        }

        [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.PlaceRoom),
                      typeof(RoomConnection), typeof(DungeonDB.RoomData), typeof(ZoneSystem.SpawnMode)),
         HarmonyPostfix]
        private static void PlaceRoomPostfix(DungeonGenerator __instance,
                                             RoomConnection connection, bool __result)
        {
            // Only successful placements during PlaceEndCaps for the tracked generator are
            // recorded.
            if (!__result || _ctx == null || !_ctx.InEndCaps || _ctx.Gen != __instance) return;
            _ctx.Capped.Add(connection);
        }

        // ── Пробный проход: те же пути, но комната не ложится в мир ──

        // Пробная комната ставится как на клиенте.
        [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.PlaceRoom),
                      typeof(DungeonDB.RoomData), typeof(Vector3), typeof(Quaternion),
                      typeof(RoomConnection), typeof(ZoneSystem.SpawnMode)),
         HarmonyPrefix]
        private static void PlaceRoomTrialPrefix(DungeonGenerator __instance,
                                                 ref ZoneSystem.SpawnMode mode)
        {
            // Client mode places the room without the server-side network objects.
            if (IsDry(__instance)) mode = ZoneSystem.SpawnMode.Client;
        }

        // Порядок, зерно, добавление в m_placedRooms и в список открытых входов —
        // как у основной раскладки.
        [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.PlaceRoom),
                      typeof(DungeonDB.RoomData), typeof(Vector3), typeof(Quaternion),
                      typeof(RoomConnection), typeof(ZoneSystem.SpawnMode)),
         HarmonyPostfix]
        private static void PlaceRoomTrialPostfix(DungeonGenerator __instance, Vector3 pos,
                                                  RoomConnection fromConnection, Room __result)
        {
            if (!IsDry(__instance) || __result == null) return;
            // Reproduces what the real placement records: order one past the source connection, or
            // 0 for the first room.
            __result.m_placeOrder = fromConnection != null ? fromConnection.m_placeOrder + 1 : 0;
            Vector3 local = __instance.m_useCustomInteriorTransform
                ? pos - __instance.transform.position
                : pos;
            // Truncates each coordinate toward zero; local (10, 2, -3) gives 42710 + 18374 - 6402
            // = 54682.
            int seed = (int)local.x * 4271 + (int)local.y * 9187 + (int)local.z * 2134;
            if (__instance.m_addBaseSeedToRandomSpawn) seed += __instance.GetSeed();
            __result.m_seed = seed;
            // Registers the room in the placed list and its connections as open, so later trial
            // steps see the same state as a real pass.
            Placed.Add(__result);
            AddOpenConnections.Invoke(__instance, new object[] { __result, fromConnection });
        }

        /// <summary>
        /// AddOpenConnections is reached through reflection and called with the new room and its
        /// source connection.
        /// </summary>
        private static readonly MethodInfo AddOpenConnections =
            AccessTools.Method(typeof(DungeonGenerator), nameof(DungeonGenerator.AddOpenConnections));

        // Двери в пробной раскладке не ставятся.
        [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.PlaceDoors)),
         HarmonyPrefix]
        private static bool PlaceDoorsPrefix(DungeonGenerator __instance) => !IsDry(__instance);

        // Пробная раскладка в ZDO не сохраняется.
        [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.Save)),
         HarmonyPrefix]
        private static bool SavePrefix(DungeonGenerator __instance) => !IsDry(__instance);

        private static void WarnOnce(string key, string text)
        {
            // HashSet.Add returns false for a repeated key, so each key logs once.
            if (Warned.Add(key)) Plugin.Log.LogWarning(text);
        }
    }
}
