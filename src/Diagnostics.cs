/*
 * Records millisecond timestamps around dungeon generator phases through Harmony prefixes and
 * postfixes and formats them as a phase breakdown. Every timestamp is measured from one stopwatch
 * that Begin restarts. Callers set Active and call Begin before generation; while Active is false
 * the hooks record nothing. Setup timestamps are taken only once per Begin, layout timestamps are
 * overwritten on each GenerateRooms call, and SnappAll and Save durations add up across calls.
 */
using System.Diagnostics;
using HarmonyLib;

namespace ElsaRa
{
    // Диагностика таймингов раскладки склепа.
    [HarmonyPatch]
    internal static class Diagnostics
    {
        /// <summary>
        /// Gate checked by every hook; Begin does not set it.
        /// </summary>
        internal static bool Active;
        internal static double SetupStart, SetupEnd;   // SetupAvailableRooms
        internal static double RoomsStart, RoomsEnd;   // раскладка комнат (GenerateRooms)
        internal static double SnapMs;                 // из них SnappAll
        internal static double SaveMs;

        private static readonly Stopwatch Watch = new Stopwatch();
        private static double _snap0, _save0;

        internal static void Begin()
        {
            // Zero means "not recorded yet"; the setup hooks rely on this to keep only the first
            // call after Begin.
            SetupStart = SetupEnd = RoomsStart = RoomsEnd = SnapMs = SaveMs = 0;
            Watch.Restart();
        }

        internal static double Now => Watch.Elapsed.TotalMilliseconds;

        [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.SetupAvailableRooms)),
         HarmonyPrefix]
        private static void SetupPrefix()
        {
            if (Active && SetupStart == 0) SetupStart = Now;
        }

        /// <summary>
        /// Priority.Last makes this postfix run after other postfixes on the method, so the end
        /// time includes them.
        /// </summary>
        [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.SetupAvailableRooms)),
         HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void SetupPostfix()
        {
            if (Active && SetupEnd == 0) SetupEnd = Now;
        }

        /// <summary>
        /// Priority.First makes this prefix run before other prefixes, so the layout interval
        /// includes their work.
        /// </summary>
        [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.GenerateRooms)),
         HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void RoomsPrefix()
        {
            if (Active) RoomsStart = Now;
        }

        [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.GenerateRooms)),
         HarmonyPostfix]
        private static void RoomsPostfix()
        {
            if (Active) RoomsEnd = Now;
        }

        [HarmonyPatch(typeof(SnapToGround), nameof(SnapToGround.SnappAll)), HarmonyPrefix]
        private static void SnapPrefix()
        {
            if (Active) _snap0 = Now;
        }

        [HarmonyPatch(typeof(SnapToGround), nameof(SnapToGround.SnappAll)), HarmonyPostfix]
        private static void SnapPostfix()
        {
            // Adds rather than assigns, so several SnappAll calls in one run are summed.
            if (Active) SnapMs += Now - _snap0;
        }

        [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.Save)), HarmonyPrefix]
        private static void SavePrefix()
        {
            if (Active) _save0 = Now;
        }

        [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.Save)), HarmonyPostfix]
        private static void SavePostfix()
        {
            if (Active) SaveMs += Now - _save0;
        }

        /// <summary>
        /// Each phase is the difference of adjacent timestamps; for example setup 5–20, layout
        /// 50–150 and total 200 give 5, 15, 30, 100 and 50 ms.
        /// </summary>
        internal static string Describe(double total) =>
            $"до SetupAvailableRooms {SetupStart:0}, " +
            $"SetupAvailableRooms {SetupEnd - SetupStart:0}, " +
            $"загрузка комнат и журнал {RoomsStart - SetupEnd:0}, " +
            $"раскладка {RoomsEnd - RoomsStart:0}, " +
            $"после раскладки {total - RoomsEnd:0} (из них Save {SaveMs:0}, SnappAll {SnapMs:0}), " +
            $"всего {total:0} мс";
    }
}
