/*
 * Describes one dungeon generation profile, decides which spawned generator a profile applies to,
 * and splits separated name lists. DungeonProfile keeps nullable overrides, where null keeps the
 * game's value, and derives from them whether it changes anything and a readable summary. With
 * produces modified copies so that presets never alter their source. ProfileMatcher accepts only
 * the forest crypt generator with theme value 8 when dungeonAlgorithm is true, and ThemeList turns
 * separated text into a distinct, trimmed list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElsaRa.Core
{
    // Один набор настроек генерации подземелья. Поля со значением null оставляют значение игры.
    public sealed class DungeonProfile
    {
        public string Name = "";

        public float? ZoneHeight;
        public float CenterOffsetY;

        public int? Attempts;
        public int? MinRooms;
        public bool? UseWeights;
        public IReadOnlyDictionary<string, float> Weights = new Dictionary<string, float>();

        public int? RequiredChambers;
        public int MaxChambers;   // 0 = без предела

        public IReadOnlyList<string> ExtraThemes = new List<string>();

        public int TargetRooms;
        public int TargetChambers;
        public int Retries;

        public bool RetriesActive => RetryPolicy.Active(TargetRooms, TargetChambers, Retries);

        /// <summary>
        /// Vanilla only when every override is unset and the centre offset is within 0.001 m of
        /// zero. It also needs no weights, no themes, no chamber cap and inactive retries.
        /// </summary>
        public bool IsVanilla =>
            ZoneHeight == null && Math.Abs(CenterOffsetY) < 1e-3f &&
            Attempts == null && MinRooms == null && UseWeights == null && Weights.Count == 0 &&
            RequiredChambers == null && MaxChambers <= 0 && ExtraThemes.Count == 0 && !RetriesActive;

        /// <summary>
        /// Passes RequiredChambers through Chambers.ClampRequired with MaxChambers, so Describe
        /// shows the adjusted value rather than the raw setting.
        /// </summary>
        public int? EffectiveRequiredChambers =>
            RequiredChambers == null ? null : Chambers.ClampRequired(RequiredChambers.Value, MaxChambers);

        /// <summary>
        /// Lists only the settings that differ from the game, in a fixed order and joined by
        /// commas. F prints at most two decimals without trailing zeros, so 256 prints as 256 and
        /// 2.5 as 2.5.
        /// </summary>
        public string Describe()
        {
            if (IsVanilla) return "как в игре";
            var parts = new List<string>();
            if (ZoneHeight != null) parts.Add($"высота {F(ZoneHeight.Value)}");
            if (Math.Abs(CenterOffsetY) >= 1e-3f) parts.Add($"сдвиг центра {F(CenterOffsetY)}");
            if (Attempts != null) parts.Add($"попыток {Attempts.Value.ToString()}");
            if (MinRooms != null) parts.Add($"порог {MinRooms.Value.ToString()}");
            if (UseWeights != null) parts.Add(UseWeights.Value ? "веса" : "без весов");
            if (Weights.Count > 0) parts.Add("веса комнат " + RoomWeights.Format(Weights));
            if (RequiredChambers != null) parts.Add($"камер обязательно {EffectiveRequiredChambers.ToString()}");
            if (MaxChambers > 0) parts.Add($"камер не больше {MaxChambers.ToString()}");
            if (ExtraThemes.Count > 0) parts.Add("темы +" + string.Join("+", ExtraThemes));
            if (RetriesActive)
                parts.Add($"цель ≥{TargetRooms.ToString()} комнат, ≥{TargetChambers.ToString()} камер, повторов до {Retries.ToString()}");
            return string.Join(", ", parts);
        }

        static string F(float v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// MemberwiseClone copies fields shallowly, so Weights and ExtraThemes stay shared with the
        /// source; a change should assign new collections rather than edit them. The name is set
        /// before change runs, so change can still override it.
        /// </summary>
        public DungeonProfile With(Action<DungeonProfile> change, string name)
        {
            var copy = (DungeonProfile)MemberwiseClone();
            copy.Name = name;
            change(copy);
            return copy;
        }
    }

    // По какому профилю строить склеп. У имени объекта отрезается суффикс «(Clone)».
    public static class ProfileMatcher
    {
        public const string ForestCryptPrefab = "DG_ForestCrypt";
        public const string ForestCryptProfile = "ForestCrypt";
        public const int ForestCryptTheme = 8;

        /// <summary>
        /// All three checks must pass. Any other generator name, any theme value other than 8 or a
        /// false dungeonAlgorithm yields null, meaning no profile.
        /// </summary>
        public static string Match(string prefabName, int themes, bool dungeonAlgorithm)
        {
            if (!dungeonAlgorithm) return null;
            if (!string.Equals(StripClone(prefabName), ForestCryptPrefab, StringComparison.Ordinal)) return null;
            if (themes != ForestCryptTheme) return null;
            return ForestCryptProfile;
        }

        /// <summary>
        /// Cuts at the first '(' anywhere in the name and trims what remains.
        /// "DG_ForestCrypt(Clone)" and "DG_ForestCrypt (Clone)" both become "DG_ForestCrypt", and
        /// null becomes an empty string.
        /// </summary>
        public static string StripClone(string name)
        {
            if (name == null) return "";
            int i = name.IndexOf('(');
            return (i < 0 ? name : name.Substring(0, i)).Trim();
        }
    }

    public static class ThemeList
    {
        /// <summary>
        /// Null is treated as empty text. Parts are trimmed, blanks are dropped and repeats are
        /// removed case-sensitively, keeping first-seen order: "a, b;;a+c" gives a, b, c.
        /// </summary>
        public static List<string> Parse(string text)
        {
            return (text ?? "")
                .Split(new[] { ',', ';', '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }
    }
}
