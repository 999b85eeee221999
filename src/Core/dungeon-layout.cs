/*
 * Turns placed crypt rooms into per-layout statistics, summarises repeated measurements and builds
 * measurement profiles. PlacedRoomInfo records each room's heights relative to the entrance.
 * LayoutStats.From folds a room collection into counts, a height range and a number of floor
 * levels, and Describe prints these, adding retry details when retries are on. MeasurePresets.Get
 * and Parse derive named profiles from the configured one. RunRecord holds one measured build with
 * its per-prefab counts, and StatSummary reduces a series to mean, extremes and interpolated
 * percentiles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ElsaRa.Core
{
    // Одна комната раскладки склепа; высоты — относительно входа, м.
    public struct PlacedRoomInfo
    {
        public string Name;
        public bool IsEntrance;
        public bool IsEndCap;
        public float CenterDy;
        public float FloorDy;

        /// <summary>
        /// Takes the room's full height rather than its floor, so callers pass only the centre
        /// offset and the size.
        /// </summary>
        public PlacedRoomInfo(string name, bool isEntrance, bool isEndCap, float centerDy, float sizeY)
        {
            Name = name;
            IsEntrance = isEntrance;
            IsEndCap = isEndCap;
            CenterDy = centerDy;
            // The floor is half the height below the centre: a centre at -10 with sizeY 8 gives
            // FloorDy -14.
            FloorDy = centerDy - sizeY * 0.5f;
        }
    }

    // Сводка по раскладке одного склепа: сколько комнат, сколько камер, на какой высоте и
    // сколько проёмов остались открытыми.
    public sealed class LayoutStats
    {
        public int Total;
        public int Normal;     // обычные комнаты, вход — отдельно
        public int EndCaps;    // заглушки в проёмах
        public int Chambers;   // погребальные камеры
        public int Levels;     // разных высот пола с допуском LevelTolerance
        public float MinDy;    // центры комнат относительно входа
        public float MaxDy;
        public int FailedEndCaps;   // проёмы, в которые игра так и не смогла поставить заглушку
        public int AttemptsUsed;    // использовано попыток постановки из доступных
        public int AttemptsMax;
        public string Fingerprint = "";   // хэш позиций и поворотов комнат, сравнение раскладок
        public int SeedTrials = 1;        // сколько зёрен перепробовали, пока склеп не достиг цели (Core.RetryPolicy)
        public bool RetriesActive;
        public bool TargetMet = true;
        public int ChosenTrial;           // номер зерна, которое осталось в мире, 0 — первое
        public int TrialZdos;             // ZDO, созданных на пробы
        public double TrialMs;            // время проб, мс
        public double LayoutMs;
        public int MatchesTrial = -1;     // −1 — не проверяли, 1 — раскладка совпала с пробной, 0 — не совпала

        /// <summary>
        /// Counts in a single pass over the rooms. Total includes end caps and the entrance, while
        /// end caps are kept out of every other figure. Failed end caps and attempt counts are
        /// copied as given, and the retry fields keep their initializer defaults for the caller to
        /// fill.
        /// </summary>
        public static LayoutStats From(IReadOnlyCollection<PlacedRoomInfo> rooms, int failedEndCaps, int attemptsUsed, int attemptsMax)
        {
            var s = new LayoutStats
            {
                Total = rooms.Count,
                FailedEndCaps = failedEndCaps,
                AttemptsUsed = attemptsUsed,
                AttemptsMax = attemptsMax,
            };
            var floors = new List<float>();
            bool any = false;
            foreach (var r in rooms)
            {
                // End caps only increase EndCaps; skipping the rest keeps them out of the chamber
                // check, the level count and the height range.
                if (r.IsEndCap)
                {
                    s.EndCaps++;
                    continue;
                }
                // The entrance is left out of Normal but still feeds the chamber check, the floor
                // list and the height range.
                if (!r.IsEntrance) s.Normal++;
                if (ElsaRa.Core.Chambers.IsBurialChamber(r.Name)) s.Chambers++;
                floors.Add(r.FloorDy);
                // The first non-cap room seeds both ends of the range. If there is none, MinDy and
                // MaxDy stay 0 and Levels becomes 0.
                if (!any)
                {
                    s.MinDy = s.MaxDy = r.CenterDy;
                    any = true;
                }
                else
                {
                    s.MinDy = Math.Min(s.MinDy, r.CenterDy);
                    s.MaxDy = Math.Max(s.MaxDy, r.CenterDy);
                }
            }
            s.Levels = CountLevels(floors, LevelTolerance);
            return s;
        }

        public const float LevelTolerance = 2.5f;

        // Сколько разных высот пола: соседние высоты, различающиеся больше чем на tolerance, — разные ярусы.
        public static int CountLevels(IEnumerable<float> floorHeights, float tolerance)
        {
            // Sorts a copy, so the caller's sequence is left as it was and list neighbours are the
            // closest heights.
            var levels = new List<float>(floorHeights);
            levels.Sort();
            if (levels.Count == 0) return 0;
            int result = 1;
            // Only gaps between neighbours count, so levels chain. Floors -10, -8, -2, 0 with
            // tolerance 2.5 have gaps 2, 6 and 2 and give 2 levels. Floors 0, 2, 4, 6 give a
            // single level despite spanning 6 m.
            for (int i = 1; i < levels.Count; i++)
                if (levels[i] - levels[i - 1] > tolerance) result++;
            return result;
        }

        /// <summary>
        /// Uses invariant culture so the line reads the same on every locale. Heights use
        /// "+0;-0;0", so 12.3 prints as +12, -8 as -8 and 0 as 0. The retry part is appended only
        /// when RetriesActive is set.
        /// </summary>
        public string Describe()
        {
            var inv = CultureInfo.InvariantCulture;
            string text =
                $"комнат {Total.ToString(inv)} (обычных {Normal.ToString(inv)}, заглушек {EndCaps.ToString(inv)}, камер {Chambers.ToString(inv)}), " +
                $"ярусов {Levels.ToString(inv)}, " +
                $"высоты {MinDy.ToString("+0;-0;0", inv)}…{MaxDy.ToString("+0;-0;0", inv)} м от входа, " +
                $"незакрытых проёмов {FailedEndCaps.ToString(inv)}, " +
                $"попыток {AttemptsUsed.ToString(inv)}/{AttemptsMax.ToString(inv)}";
            if (RetriesActive)
            {
                string target = TargetMet ? "достигнута" : "не достигнута";
                // MatchesTrial -1 adds nothing; only 1 and 0 produce a remark.
                string match = MatchesTrial == 1 ? ", раскладка = пробной" : MatchesTrial == 0 ? ", РАСКЛАДКА НЕ СОВПАЛА С ПРОБНОЙ" : "";
                string placements = TrialZdos == 0 ? "" : $", ZDO от проб: {TrialZdos.ToString(inv)}";
                // ChosenTrial is zero-based, so it is shown plus one: ChosenTrial 2 with
                // SeedTrials 5 reads as the 3rd of 5. TrialMs is rounded to whole milliseconds.
                text += $", зерно {(ChosenTrial + 1).ToString(inv)}-е из {SeedTrials.ToString(inv)} проб, цель {target}{match}{placements}, пробы {TrialMs.ToString("0", inv)} мс";
            }
            return text;
        }
    }

    public static class StatSummary
    {
        /// <summary>
        /// Sorts a copy once so Min, Max and every percentile can be read by index. An empty input
        /// returns default(Summary) before Percentile, which rejects empty lists, is reached.
        /// </summary>
        public static Summary Of(IEnumerable<double> values)
        {
            var list = new List<double>(values);
            list.Sort();
            if (list.Count == 0) return default(Summary);
            return new Summary
            {
                Count = list.Count,
                Mean = list.Average(),
                P10 = Percentile(list, 0.1),
                P50 = Percentile(list, 0.5),
                P90 = Percentile(list, 0.9),
                Min = list[0],
                Max = list[list.Count - 1],
            };
        }

        // Linear interpolation; the sample is already sorted.
        public static double Percentile(IReadOnlyList<double> sorted, double p)
        {
            if (sorted.Count == 0) throw new ArgumentException("empty", "sorted");
            // p at or below 0 and at or above 1 return the ends directly, so an out-of-range p
            // never indexes past the list.
            if (p <= 0) return sorted[0];
            if (p >= 1) return sorted[sorted.Count - 1];
            // The position falls between two neighbours. For {10, 20, 30, 40} and p 0.9: at = 3 ×
            // 0.9 = 2.7, low 2, high 3, result 30 + 0.7 × 10 = 37. The same list with p 0.5 gives
            // 25.
            double at = (sorted.Count - 1) * p;
            int low = (int)Math.Floor(at);
            // With a single element, at is 0 and low + 1 would be 1; the clamp keeps high on index
            // 0.
            int high = Math.Min(low + 1, sorted.Count - 1);
            return sorted[low] + (at - low) * (sorted[high] - sorted[low]);
        }
    }

    /// <summary>
    /// Each preset name decides which groups of configured settings are layered onto a game-default
    /// profile.
    /// </summary>
    public static class MeasurePresets
    {
        public const string Vanilla = "vanilla";
        public const string Attempts = "attempts";
        public const string Height = "height";
        public const string HeightAttempts = "height_attempts";
        public const string HeightAttemptsWeights = "height_attempts_weights";
        public const string Prototype = "prototype";
        public const string Strong = "strong";

        /// <summary>
        /// DefaultList is the default measurement list; All is the set of names shown when an entry
        /// is unknown.
        /// </summary>
        public const string DefaultList = Vanilla + "," + Strong + "," + Prototype;

        public static readonly string[] All = { Vanilla, Attempts, Height, HeightAttempts, HeightAttemptsWeights, Strong, Prototype };

        /// <summary>
        /// Starts from an empty profile, where null fields mean game values, and copies only the
        /// named groups from configured. The partial presets never take RequiredChambers,
        /// MaxChambers, ExtraThemes or the retry targets. Prototype takes everything, and strong
        /// takes everything but zeroes the room and chamber targets and the retries. Names match
        /// case-sensitively, and an unknown name returns null.
        /// </summary>
        public static DungeonProfile Get(string name, DungeonProfile configured)
        {
            var vanilla = new DungeonProfile { Name = Vanilla };
            switch (name)
            {
                case Vanilla: return vanilla;
                // Each branch goes through With, so a fresh copy receives the changes and the
                // name, and the local vanilla is never altered.
                case Attempts: return vanilla.With(p => { p.Attempts = configured.Attempts; p.MinRooms = configured.MinRooms; }, Attempts);
                case Height: return vanilla.With(p => { p.ZoneHeight = configured.ZoneHeight; p.CenterOffsetY = configured.CenterOffsetY; }, Height);
                case HeightAttempts: return vanilla.With(p => { p.ZoneHeight = configured.ZoneHeight; p.CenterOffsetY = configured.CenterOffsetY; p.Attempts = configured.Attempts; p.MinRooms = configured.MinRooms; }, HeightAttempts);
                case HeightAttemptsWeights: return vanilla.With(p => { p.ZoneHeight = configured.ZoneHeight; p.CenterOffsetY = configured.CenterOffsetY; p.Attempts = configured.Attempts; p.MinRooms = configured.MinRooms; p.UseWeights = configured.UseWeights; p.Weights = configured.Weights; }, HeightAttemptsWeights);
                // A renamed copy of configured with its retry targets left intact.
                case Prototype: return configured.With(_ => { }, Prototype);
                case Strong: return configured.With(p => { p.TargetRooms = 0; p.TargetChambers = 0; p.Retries = 0; }, Strong);
                default: return null;
            }
        }

        // Comma list of "name" or "name/target/retries[/chambers]" entries.
        public static List<DungeonProfile> Parse(string list, DungeonProfile configured, List<string> errors)
        {
            // Entries come from ThemeList.Parse, so ',', ';' and '+' all separate, blanks vanish
            // and repeats are dropped. Bad entries are reported to errors when it is not null and
            // are skipped; the rest keep their order.
            var result = new List<DungeonProfile>();
            foreach (var entry in ThemeList.Parse(list))
            {
                var parts = entry.Split('/');
                var profile = Get(parts[0].Trim(), configured);
                if (profile == null)
                {
                    errors?.Add($"неизвестный профиль замера «{entry}» (есть: {string.Join(", ", All)}; вариант: prototype/цель/повторы[/камеры])");
                    continue;
                }
                if (parts.Length > 1)
                {
                    // Every number must parse and be ≥ 0, and at most three may follow the name;
                    // one failure discards the whole entry. An empty part, as in "prototype//8",
                    // fails parsing, so nums[0] always exists below.
                    var nums = new List<int>();
                    foreach (var p in parts.Skip(1))
                        if (!int.TryParse(p.Trim(), out var v) || v < 0) { nums = null; break; }
                        else nums.Add(v);
                    if (nums == null || nums.Count > 3)
                    {
                        errors?.Add($"профиль «{entry}»: ожидается имя/цель/повторы[/камеры] целыми числами ≥ 0");
                        continue;
                    }
                    // Numbers override in order: room target, retries, chamber target. The full
                    // entry becomes the name. "prototype/60/8" keeps the prototype settings with
                    // TargetRooms 60 and Retries 8, while "strong/60" sets TargetRooms 60 but
                    // leaves Retries at the 0 strong gave it.
                    profile = profile.With(p => { p.TargetRooms = nums[0]; if (nums.Count > 1) p.Retries = nums[1]; if (nums.Count > 2) p.TargetChambers = nums[2]; }, entry);
                }
                result.Add(profile);
            }
            return result;
        }
    }

    /// <summary>
    /// One measured build: the profile and seed, its duration, its layout statistics and the object
    /// count per prefab name.
    /// </summary>
    public sealed class RunRecord
    {
        public string Profile = "";
        public int Seed;
        public double Ms;
        public LayoutStats Layout = new LayoutStats();
        /// <summary>
        /// Ordinal keys make lookups and prefix sums case-sensitive.
        /// </summary>
        public Dictionary<string, int> Prefabs = new Dictionary<string, int>(StringComparer.Ordinal);

        public int Count(string prefab) => Prefabs.TryGetValue(prefab, out int n) ? n : 0;
        /// <summary>
        /// Sums every prefab whose name starts with prefix, compared ordinally. An empty prefix
        /// matches everything and equals ZdoTotal.
        /// </summary>
        public int CountPrefix(string prefix)
        {
            int sum = 0;
            foreach (var p in Prefabs)
                if (p.Key.StartsWith(prefix, StringComparison.Ordinal)) sum += p.Value;
            return sum;
        }
        /// <summary>
        /// Sum of all prefab counts, recomputed on each read.
        /// </summary>
        public int ZdoTotal { get { int sum = 0; foreach (var p in Prefabs.Values) sum += p; return sum; } }
    }
}
