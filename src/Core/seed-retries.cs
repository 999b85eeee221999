using System;
using System.Collections.Generic;

namespace ElsaRa.Core
{
    // Одна пробная раскладка: зерно, из которого она построена, и что вышло.
    public readonly struct SeedTrial
    {
        public int Seed { get; }
        public int Rooms { get; }
        public int Chambers { get; }

        public SeedTrial(int seed, int rooms, int chambers)
        {
            Seed = seed;
            Rooms = rooms;
            Chambers = chambers;
        }
    }

    // Повтор склепа с другими зёрнами, пока он не достигнет целевого размера.
    public static class RetryPolicy
    {
        public static bool Active(int targetRooms, int targetChambers, int retries) =>
            retries > 0 && (targetRooms > 0 || targetChambers > 0);

        /// <summary>
        /// seed ^ Mix(seed + i·φ) ^ Mix(seed): i = 0 gives the seed itself. Mix is a bijection and
        /// φ is odd, so for one seed every i below 2^32 gives its own value, none equal to the seed.
        /// </summary>
        public static int SeedFor(int seed, int i)
        {
            unchecked
            {
                uint s = (uint)seed;
                return (int)(s ^ Mix(s + (uint)i * 0x9E3779B9u) ^ Mix(s));
            }
        }

        // Murmur3's 32-bit finaliser.
        static uint Mix(uint h)
        {
            unchecked
            {
                h = (h ^ (h >> 16)) * 0x85EBCA6Bu;
                h = (h ^ (h >> 13)) * 0xC2B2AE35u;
                return h ^ (h >> 16);
            }
        }

        public static bool Meets(SeedTrial trial, int targetRooms, int targetChambers) =>
            trial.Rooms >= targetRooms && trial.Chambers >= targetChambers;

        /// <summary>
        /// The first trial that meets both targets. Otherwise the most chambers counted up to the
        /// target, then the most rooms; the earliest wins a tie.
        /// </summary>
        public static int PickBest(List<SeedTrial> trials, int targetRooms, int targetChambers)
        {
            int best = 0;
            for (int i = 0; i < trials.Count; i++)
            {
                SeedTrial t = trials[i], b = trials[best];
                if (Meets(t, targetRooms, targetChambers)) return i;
                int tc = Math.Min(t.Chambers, targetChambers), bc = Math.Min(b.Chambers, targetChambers);
                if (tc > bc || (tc == bc && t.Rooms > b.Rooms)) best = i;
            }
            return best;
        }
    }
}
