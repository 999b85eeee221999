/*
 * Unit checks for the pure rules in ElsaRa.Core: room-weight text, chamber counting, the
 * seed-retry policy, layout fingerprints, measurement tables, presets, percentiles, layout
 * statistics and profile matching. None of them starts the game world, and each builds its input
 * inline, so the expected values here pin down the parsing and scoring rules. Only the first test
 * touches shared state, the current culture, and it restores it in a finally block.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElsaRa.Core;
using Xunit;

namespace ElsaRa.Tests
{
    public class RoomWeightsTests
    {
        [Fact]
        public void Parse_TrimsNamesAndReadsInvariantDecimals()
        {
            var warnings = new List<string>();
            var old = CultureInfo.CurrentCulture;
            // German formatting uses a comma as its decimal separator, so this proves weights are
            // read with invariant rules rather than the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // Spaces are trimmed, the empty pieces from ",," and the trailing comma are
                // skipped without a warning, and a weight of 0 is kept as a real entry.
                var w = RoomWeights.Parse(" forestcrypt_Stairs1 : 1.5 ,,forestcrypt_Chasm01:0,", warnings);
                Assert.Equal(new Dictionary<string, float> { ["forestcrypt_Stairs1"] = 1.5f, ["forestcrypt_Chasm01"] = 0f }, w);
            }
            finally { CultureInfo.CurrentCulture = old; }
            Assert.Empty(warnings);
        }

        [Theory]
        [InlineData("a2", "нет «:»")]
        [InlineData(" :2", "пустое имя")]
        [InlineData("a:x", "вес не число")]
        [InlineData("a:-1", "вес не число")]
        public void Parse_WarnsAndSkipsBadEntry(string entry, string reason)
        {
            var warnings = new List<string>();
            var w = RoomWeights.Parse("good:2," + entry, warnings);
            Assert.Equal(new[] { "good" }, w.Keys);
            string warning = Assert.Single(warnings);
            // The warning quotes the trimmed entry, so " :2" shows as «:2»; a negative weight gets
            // the same reason as a non-number.
            Assert.Contains("«" + entry.Trim() + "»", warning);
            Assert.Contains(reason, warning);
        }

        [Fact]
        public void Parse_RepeatWarnsAndLaterWins()
        {
            var warnings = new List<string>();
            // A repeated name keeps the later weight, 3, and gives exactly one warning naming the
            // key.
            var w = RoomWeights.Parse("a:1,a:3", warnings);
            Assert.Equal(3f, w["a"]);
            Assert.Contains("«a»", Assert.Single(warnings));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("  ")]
        public void Parse_BlankIsEmptyWithoutWarnings(string text)
        {
            var warnings = new List<string>();
            Assert.Empty(RoomWeights.Parse(text, warnings));
            Assert.Empty(warnings);
        }

        [Fact]
        public void Format_IsOrdinalAndReadsBack()
        {
            // Keys that differ only by case expose the ordering: ordinal order puts "B" before "a"
            // before "b", and whole floats print without decimals.
            var w = new Dictionary<string, float> { ["b"] = 2f, ["a"] = 0.25f, ["B"] = 1f };
            string text = RoomWeights.Format(w);
            Assert.Equal("B:1,a:0.25,b:2", text);
            var warnings = new List<string>();
            // Parsing the formatted text must give back an equal dictionary, so Format and Parse
            // share one number style.
            Assert.Equal(w, RoomWeights.Parse(text, warnings));
            Assert.Empty(warnings);
        }
    }

    public class ChambersTests
    {
        [Theory]
        [InlineData("forestcrypt_BurialChamber01(Clone)", true)]
        [InlineData("forestcrypt_Burialchamber03", true)]
        [InlineData("forestcrypt_Stairs1(Clone)", false)]
        [InlineData(null, false)]
        public void IsBurialChamber(string name, bool expected)
        {
            Assert.Equal(expected, Chambers.IsBurialChamber(name));
        }

        [Theory]
        [InlineData(100, 0, false)]
        [InlineData(1, 2, false)]
        [InlineData(2, 2, true)]
        public void LimitReached_CapZeroNeverReached(int placed, int max, bool expected)
        {
            // A cap of 0 means unlimited, so 100 placed still reports false; otherwise the cap is
            // reached when placed equals it, 2 of 2.
            Assert.Equal(expected, Chambers.LimitReached(placed, max));
        }

        [Theory]
        [InlineData(5, 3, 3)]
        [InlineData(2, 3, 2)]
        [InlineData(5, 0, 5)]
        public void ClampRequired(int required, int max, int expected)
        {
            // Required is cut to the cap (5 with cap 3 gives 3), kept when already below it (2),
            // and never cut by a cap of 0.
            Assert.Equal(expected, Chambers.ClampRequired(required, max));
        }

        [Fact]
        public void BuildRequiredList_ChambersOnceInOrder()
        {
            var names = new List<string> { "forestcrypt_Stairs1", "forestcrypt_BurialChamber02", "forestcrypt_Burialchamber03", "forestcrypt_BurialChamber02", "forestcrypt_BurialChamber01" };
            // Non-chambers are dropped, the repeated chamber 02 appears once, and first-seen order
            // is kept.
            Assert.Equal(new[] { "forestcrypt_BurialChamber02", "forestcrypt_Burialchamber03", "forestcrypt_BurialChamber01" }, Chambers.BuildRequiredList(names));
        }
    }

    public class RetryPolicyTests
    {
        [Theory]
        [InlineData(60, 0, 8, true)]
        [InlineData(0, 1, 8, true)]
        [InlineData(60, 1, 0, false)]
        [InlineData(0, 0, 8, false)]
        public void Active_NeedsRetriesAndATarget(int rooms, int chambers, int retries, bool expected)
        {
            // Retries need a count above 0 and at least one nonzero target, rooms or chambers;
            // with both targets at 0 there is nothing to aim for.
            Assert.Equal(expected, RetryPolicy.Active(rooms, chambers, retries));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(123456789)]
        [InlineData(-42)]
        public void SeedFor_FirstIsSeedAndLaterDifferFixed(int seed)
        {
            Assert.Equal(seed, RetryPolicy.SeedFor(seed, 0));
            var seeds = Enumerable.Range(0, 50).Select(i => RetryPolicy.SeedFor(seed, i)).ToList();
            // Fifty derived seeds are all distinct and a second pass repeats them exactly, so the
            // series depends only on the seed and the index.
            Assert.Equal(seeds.Count, seeds.Distinct().Count());
            Assert.Equal(seeds, Enumerable.Range(0, 50).Select(i => RetryPolicy.SeedFor(seed, i)));
        }

        [Fact]
        public void PickBest_FirstThatMeets()
        {
            // Trials read as (label, rooms, chambers) against 60 rooms and 1 chamber; the result
            // is a list index, and index 1, the first to meet both, beats the richer index 2.
            var trials = new List<SeedTrial> { new SeedTrial(1, 40, 0), new SeedTrial(2, 70, 1), new SeedTrial(3, 90, 2) };
            Assert.Equal(1, RetryPolicy.PickBest(trials, 60, 1));
        }

        [Fact]
        public void PickBest_ElseCappedChambersThenRooms()
        {
            // Trial 2's extra chamber is above the target, so trial 3 wins on rooms; trial 4 lacks the chamber.
            var trials = new List<SeedTrial> { new SeedTrial(1, 70, 0), new SeedTrial(2, 50, 2), new SeedTrial(3, 60, 1), new SeedTrial(4, 79, 0) };
            Assert.Equal(2, RetryPolicy.PickBest(trials, 80, 1));
        }

        [Fact]
        public void PickBest_EarliestOnTie()
        {
            var trials = new List<SeedTrial> { new SeedTrial(1, 30, 0), new SeedTrial(2, 50, 1), new SeedTrial(3, 50, 1) };
            // Indexes 1 and 2 tie on 50 rooms and 1 chamber with 80 rooms unmet; the earlier index
            // is returned.
            Assert.Equal(1, RetryPolicy.PickBest(trials, 80, 1));
        }
    }

    public class LayoutFingerprintTests
    {
        /// <summary>
        /// Two rooms where only the second room's x and the angle ry vary, so any change in Value
        /// comes from those two numbers.
        /// </summary>
        static string Print(float x, float ry)
        {
            var fp = new LayoutFingerprint();
            fp.Add(7, 0f, -3f, 12.5f, 0f, 90f, 0f);
            fp.Add(9, x, -8f, 4f, 0f, ry, 0f);
            return fp.Value;
        }

        [Fact]
        public void SameValuesSameTextMovedRoomDiffers()
        {
            // 9.96 and 10.01 would agree at a coarser 0.1 m.
            Assert.Equal(Print(9.96f, 180f), Print(9.96f, 180f));
            // The two x values lie only 0.05 m apart, so positions must be kept finer than that.
            Assert.NotEqual(Print(9.96f, 180f), Print(10.01f, 180f));
        }

        [Fact]
        public void AnglesWrapAt360()
        {
            // -0.01 plus 360 is 359.99, so angles are brought into one 360-degree range before
            // being written.
            Assert.Equal(Print(10f, 359.99f), Print(10f, -0.01f));
        }
    }

    public class MeasureReportTests
    {
        static RunRecord Run(string profile, int rooms, int chests)
        {
            var r = new RunRecord { Profile = profile, Layout = new LayoutStats { Total = rooms } };
            if (chests > 0) r.Prefabs["TreasureChest_forestcrypt"] = chests;
            return r;
        }

        // B first, so the profiles go B then A.
        static List<RunRecord> Records() => new List<RunRecord> { Run("B", 70, 0), Run("A", 50, 3), Run("A", 70, 1), Run("B", 90, 0) };

        /// <summary>
        /// Drops the last newline, then splits into lines and each line into tab-separated cells;
        /// row 0 is the header.
        /// </summary>
        static string[][] Rows(string tsv) => tsv.TrimEnd('\n').Split('\n').Select(l => l.Split('\t')).ToArray();

        [Fact]
        public void SummaryTsv_MeansAndBelowTargetShare()
        {
            // Target 70: B has 70 and 90, mean 80, none below, so a run equal to the target is not
            // below; A has 50 and 70, mean 60, half below, chests (3 + 1) / 2 = 2. Profiles keep
            // first-appearance order.
            var rows = Rows(MeasureReport.SummaryTsv(Records(), 70));
            var head = rows[0].ToList();
            Assert.Equal(new[] { "B", "A" }, rows.Skip(1).Select(r => r[0]));
            string Cell(int row, string col) => rows[row][head.IndexOf(col)];
            Assert.Equal("80", Cell(1, "rooms_mean"));
            Assert.Equal("0", Cell(1, "below_target_pct"));
            Assert.Equal("60", Cell(2, "rooms_mean"));
            Assert.Equal("50", Cell(2, "below_target_pct"));
            Assert.Equal("2", Cell(2, "chests_mean"));
        }

        [Fact]
        public void RunsTsv_OneRowPerRecord()
        {
            var rows = Rows(MeasureReport.RunsTsv(Records()));
            Assert.Equal(new[] { "B", "A", "A", "B" }, rows.Skip(1).Select(r => r[0]));
            Assert.All(rows, r => Assert.Equal(rows[0].Length, r.Length));
        }

        [Fact]
        public void PrefabsTsv_MeanPerProfile()
        {
            var records = Records();
            // B's spawners average (3 + 0) / 2 = 1.5 and A's are 0, while chests average 0 for B
            // and (3 + 1) / 2 = 2 for A; absent prefabs count as 0.
            records[0].Prefabs["Spawner_Skeleton"] = 3;
            Assert.Equal("prefab\tB\tA\nSpawner_Skeleton\t1.5\t0\nTreasureChest_forestcrypt\t0\t2\n", MeasureReport.PrefabsTsv(records));
        }
    }

    public class FirstCommitRulesTests
    {
        [Fact]
        public void MeasurePresets_VariantSetsTargetAndRetries()
        {
            var errors = new List<string>();
            var p = Assert.Single(MeasurePresets.Parse("prototype/60/8", new DungeonProfile(), errors));
            Assert.Equal(("prototype/60/8", 60, 8), (p.Name, p.TargetRooms, p.Retries));
            Assert.Empty(errors);
        }

        [Theory]
        [InlineData("nope")]
        [InlineData("prototype/")]
        public void MeasurePresets_BadEntryIsError(string list)
        {
            var errors = new List<string>();
            Assert.Empty(MeasurePresets.Parse(list, new DungeonProfile(), errors));
            // An unknown name and a variant lacking its numbers each give no preset and exactly
            // one error.
            Assert.Single(errors);
        }

        [Theory]
        [InlineData(0, 1)]
        [InlineData(1, 5)]
        [InlineData(0.1, 1.4)]
        public void Percentile_EndsAndInterpolation(double p, double expected)
        {
            // On 1 to 5, p = 0 and p = 1 give the ends; p = 0.1 sits at 0.1 × 4 = 0.4 between 1
            // and 2, giving 1.4.
            Assert.Equal(expected, StatSummary.Percentile(new double[] { 1, 2, 3, 4, 5 }, p), 9);
        }

        [Fact]
        public void LayoutStats_From()
        {
            var rooms = new List<PlacedRoomInfo>
            {
                new PlacedRoomInfo("forestcrypt_Entrance", true, false, 0f, 4f),
                new PlacedRoomInfo("forestcrypt_Room1", false, false, -1f, 4f),
                new PlacedRoomInfo("forestcrypt_BurialChamber01(Clone)", false, false, -10f, 4f),
                new PlacedRoomInfo("forestcrypt_BurialChamber_Cap", false, true, -50f, 4f),
            };
            // The chamber counts despite its (Clone) suffix and the cap counts apart; fourth
            // arguments 0, -1 and -10 set MaxDy 0 and MinDy -10, while the cap's -50 stays out of
            // the range.
            var s = LayoutStats.From(rooms, 0, 10, 20);
            Assert.Equal((4, 2, 1, 1, 2, -10f, 0f), (s.Total, s.Normal, s.EndCaps, s.Chambers, s.Levels, s.MinDy, s.MaxDy));
        }

        [Fact]
        public void DungeonProfile_VanillaUntilAFieldIsSet()
        {
            var p = new DungeonProfile();
            Assert.True(p.IsVanilla);
            Assert.Equal("как в игре", p.Describe());
            p.MinRooms = 20;
            Assert.False(p.IsVanilla);
        }

        [Theory]
        [InlineData(8, true, "ForestCrypt")]
        [InlineData(2, true, null)]
        [InlineData(8, false, null)]
        public void ProfileMatcher_Match(int themes, bool dungeonAlgorithm, string expected)
        {
            // The (Clone) suffix is ignored, but a match also needs the theme value 8 and the
            // dungeon algorithm; lacking either gives null.
            Assert.Equal(expected, ProfileMatcher.Match("DG_ForestCrypt(Clone)", themes, dungeonAlgorithm));
        }
    }
}
