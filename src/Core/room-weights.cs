using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ElsaRa.Core
{
    // Веса комнат из настроек: записи «имя:вес» через запятую.
    public static class RoomWeights
    {
        /// <summary>
        /// A bad entry adds one warning and is skipped; a repeated name warns and the later weight
        /// wins. Empty pieces between commas are skipped silently, so null or blank text gives an
        /// empty map without warnings.
        /// </summary>
        public static Dictionary<string, float> Parse(string text, List<string> warnings)
        {
            var result = new Dictionary<string, float>(StringComparer.Ordinal);
            foreach (var piece in (text ?? "").Split(','))
            {
                string entry = piece.Trim();
                if (entry.Length == 0) continue;
                int colon = entry.IndexOf(':');
                string name = colon < 0 ? "" : entry.Substring(0, colon).Trim();
                float w = 0;
                // !(w >= 0) also rejects NaN.
                string bad = colon < 0 ? "нет «:»"
                    : name.Length == 0 ? "пустое имя"
                    : !float.TryParse(entry.Substring(colon + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out w) || !(w >= 0) ? "вес не число ≥ 0"
                    : null;
                if (bad != null)
                {
                    warnings.Add($"«{entry}»: {bad} — пропущено");
                    continue;
                }
                if (result.ContainsKey(name)) warnings.Add($"«{name}» повторяется — беру последний вес");
                result[name] = w;
            }
            return result;
        }

        /// <summary>
        /// Names in ordinal order, weights as "0.##", in the form Parse reads back.
        /// </summary>
        public static string Format(IReadOnlyDictionary<string, float> weights)
        {
            return string.Join(",", weights.Keys
                .OrderBy(k => k, StringComparer.Ordinal)
                .Select(k => k + ":" + weights[k].ToString("0.##", CultureInfo.InvariantCulture)));
        }
    }
}
