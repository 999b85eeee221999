using System;
using System.Collections.Generic;
using System.Linq;

namespace ElsaRa.Core
{
    // Погребальные камеры: узнаются по имени, их число ограничено MaxChambers.
    public static class Chambers
    {
        /// <summary>
        /// Case is ignored, because the game's own required list spells chambers 03–05 as
        /// "Burialchamber". Instance names with "(Clone)" match too; null does not.
        /// </summary>
        public static bool IsBurialChamber(string name) =>
            name != null && name.IndexOf("BurialChamber", StringComparison.OrdinalIgnoreCase) >= 0;

        // A max of 0 or less means no limit.
        public static int ClampRequired(int required, int max) => max > 0 ? Math.Min(required, max) : required;

        /// <summary>
        /// The chambers among the names, each once by ordinal comparison, in the given order.
        /// </summary>
        public static List<string> BuildRequiredList(List<string> names) =>
            names.Where(IsBurialChamber).Distinct(StringComparer.Ordinal).ToList();

        public static bool LimitReached(int placed, int max) => max > 0 && placed >= max;
    }
}
