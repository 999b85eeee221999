/*
 * Turns per-crypt measurement records into text reports: one readable summary line per profile,
 * the same figures as a TSV table, one TSV row per run, and a TSV of mean prefab counts per
 * profile. Gather groups the records by profile with ordinal comparison and computes the figures
 * once, so SummaryLines and SummaryTsv always agree. Row and F give every table tab-separated
 * cells and invariant-culture numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using static System.FormattableString;

namespace ElsaRa.Core
{
    // Что заполняет StatSummary.Of; без значений всё по нулям и Count 0.
    public struct Summary
    {
        public int Count;
        public double Mean, P10, P50, P90, Min, Max;
    }

    // Таблицы отчёта замера. Профили в порядке первого появления, числа в инвариантной культуре.
    public static class MeasureReport
    {
        /// <summary>
        /// Cores is counted with r.Count, while Chests and Skeletons go through r.CountPrefix.
        /// </summary>
        const string Cores = "Pickable_SurtlingCoreStand";
        const string Chests = "TreasureChest";
        const string Skeletons = "Spawner_Skeleton";

        public static List<string> SummaryLines(List<RunRecord> records, int targetRooms)
        {
            // Invariant keeps the decimal point as '.' whatever the current culture; the room
            // percentiles use the "0" format, so a P50 of 23.6 prints as 24.
            return Gather(records, targetRooms).Select(f =>
                Invariant($"{f.Profile}: склепов {f.Runs}, комнат {f.Rooms.Mean:0.0} (p10/p50/p90 {f.Rooms.P10:0}/{f.Rooms.P50:0}/{f.Rooms.P90:0}, {f.Rooms.Min:0}…{f.Rooms.Max:0}), ") +
                Invariant($"меньше {targetRooms}: {f.BelowPct:0}%, камер {f.ChambersMean:0.0}, без камер {f.NoChamber}, ярусов {f.LevelsMean:0.0}, ") +
                Invariant($"ZDO {f.ZdoMean:0.0}, ядер {f.CoresMean:0.0}, сундуков {f.ChestsMean:0.0}, скелетов {f.SkeletonsMean:0.0}, ") +
                Invariant($"мс p50/p90 {f.Ms.P50:0}/{f.Ms.P90:0}, проб {f.TrialsMean:0.0}, не совпало с пробой {f.Mismatch}")).ToList();
        }

        public static string SummaryTsv(List<RunRecord> records, int targetRooms)
        {
            var sb = new StringBuilder();
            // The header order must match the cell order of the Row call in the loop below, or the
            // columns shift.
            Row(sb, "profile", "runs", "rooms_mean", "rooms_p10", "rooms_p50", "rooms_p90", "rooms_min", "rooms_max",
                "below_target_pct", "chambers_mean", "no_chamber", "levels_mean", "zdo_mean", "cores_mean", "chests_mean",
                "skeletons_mean", "ms_p50", "ms_p90", "trials_mean", "trial_mismatch");
            foreach (var f in Gather(records, targetRooms))
                Row(sb, f.Profile, F(f.Runs), F(f.Rooms.Mean), F(f.Rooms.P10), F(f.Rooms.P50), F(f.Rooms.P90), F(f.Rooms.Min), F(f.Rooms.Max),
                    F(f.BelowPct), F(f.ChambersMean), F(f.NoChamber), F(f.LevelsMean), F(f.ZdoMean), F(f.CoresMean), F(f.ChestsMean),
                    F(f.SkeletonsMean), F(f.Ms.P50), F(f.Ms.P90), F(f.TrialsMean), F(f.Mismatch));
            return sb.ToString();
        }

        public static string RunsTsv(List<RunRecord> records)
        {
            var sb = new StringBuilder();
            Row(sb, "profile", "seed", "ms", "total", "normal", "end_caps", "chambers", "levels", "min_dy", "max_dy",
                "failed_end_caps", "attempts_used", "attempts_max", "seed_trials", "chosen_trial", "target_met", "matches_trial",
                "trial_zdos", "trial_ms", "layout_ms", "fingerprint", "zdo_total", "cores", "chests", "skeletons");
            foreach (var r in records)
            {
                LayoutStats s = r.Layout;
                // TargetMet is written as 1 or 0 because F only formats numbers; Fingerprint goes
                // out as it is.
                Row(sb, r.Profile, F(r.Seed), F(r.Ms), F(s.Total), F(s.Normal), F(s.EndCaps), F(s.Chambers), F(s.Levels), F(s.MinDy), F(s.MaxDy),
                    F(s.FailedEndCaps), F(s.AttemptsUsed), F(s.AttemptsMax), F(s.SeedTrials), F(s.ChosenTrial), s.TargetMet ? "1" : "0", F(s.MatchesTrial),
                    F(s.TrialZdos), F(s.TrialMs), F(s.LayoutMs), s.Fingerprint, F(r.ZdoTotal), F(r.Count(Cores)), F(r.CountPrefix(Chests)), F(r.CountPrefix(Skeletons)));
            }
            return sb.ToString();
        }

        // Mean count per crypt by profile, prefabs in ordinal order; an absent prefab counts as 0.
        public static string PrefabsTsv(List<RunRecord> records)
        {
            // GroupBy keeps the order in which profiles first appear, and that order sets the
            // columns.
            var groups = records.GroupBy(r => r.Profile, StringComparer.Ordinal).ToList();
            var sb = new StringBuilder();
            Row(sb, new[] { "prefab" }.Concat(groups.Select(g => g.Key)).ToArray());
            // The rows are the union of prefab names over all runs, so a prefab seen in only one
            // profile still gets a row in every column.
            var prefabs = records.SelectMany(r => r.Prefabs.Keys).Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal);
            foreach (var prefab in prefabs)
                Row(sb, new[] { prefab }.Concat(groups.Select(g => F(g.Average(r => (double)r.Count(prefab))))).ToArray());
            return sb.ToString();
        }

        // Figures of one profile, shared by SummaryLines and SummaryTsv.
        sealed class Figures
        {
            public string Profile;
            /// <summary>
            /// NoChamber counts runs with zero chambers, and Mismatch counts runs whose
            /// MatchesTrial is 0.
            /// </summary>
            public int Runs, NoChamber, Mismatch;
            public Summary Rooms, Ms;
            public double BelowPct, ChambersMean, LevelsMean, ZdoMean, CoresMean, ChestsMean, SkeletonsMean, TrialsMean;
        }

        /// <summary>
        /// Every group has at least one run, so Average and the division never see an empty set;
        /// empty records give an empty list, and the tables then hold only their header.
        /// </summary>
        static List<Figures> Gather(List<RunRecord> records, int targetRooms)
        {
            // BelowPct multiplies by 100.0 first, so the division is done in double: 3 of 10 runs
            // under the target give 30.
            return records.GroupBy(r => r.Profile, StringComparer.Ordinal).Select(g => new Figures
            {
                Profile = g.Key,
                Runs = g.Count(),
                Rooms = StatSummary.Of(g.Select(r => (double)r.Layout.Total)),
                BelowPct = 100.0 * g.Count(r => r.Layout.Total < targetRooms) / g.Count(),
                ChambersMean = g.Average(r => r.Layout.Chambers),
                NoChamber = g.Count(r => r.Layout.Chambers == 0),
                LevelsMean = g.Average(r => r.Layout.Levels),
                ZdoMean = g.Average(r => r.ZdoTotal),
                CoresMean = g.Average(r => r.Count(Cores)),
                ChestsMean = g.Average(r => r.CountPrefix(Chests)),
                SkeletonsMean = g.Average(r => r.CountPrefix(Skeletons)),
                Ms = StatSummary.Of(g.Select(r => r.Ms)),
                TrialsMean = g.Average(r => r.Layout.SeedTrials),
                Mismatch = g.Count(r => r.Layout.MatchesTrial == 0),
            }).ToList();
        }

        /// <summary>
        /// Lines always end with '\n', whatever the platform, and tabs inside a cell are not
        /// escaped.
        /// </summary>
        static void Row(StringBuilder sb, params string[] cells) => sb.Append(string.Join("\t", cells)).Append('\n');

        /// <summary>
        /// Every number, ints included, gets at most two decimals and no trailing zeros: 3 prints
        /// as "3", 2.5 as "2.5" and 0.756 as "0.76".
        /// </summary>
        static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
