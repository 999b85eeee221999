/*
 * Binds the mod's settings to the BepInEx config file and turns the ForestCrypt section into a
 * single DungeonProfile. Bind must run first: it creates every entry, builds the profile once
 * without logging, and only then subscribes to changes. After that, any edit in the ForestCrypt
 * section rebuilds the whole profile. General and Measure values are not cached here; the getters
 * and the internal Measure entries read the live value. Rebuild also clamps the chamber target to
 * the cap and logs warnings for settings that contradict each other or approach the crypt
 * environment's height limit.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;
using ElsaRa.Core;

namespace ElsaRa
{
    internal static class PluginConfig
    {
        /// <summary>
        /// Used only by the warning in Rebuild, with a 10 m margin: half the zone height plus the
        /// absolute offset should stay within 240 m.
        /// </summary>
        const float EnvHalfHeight = 250f; // игра проверяет дистанцию до «локация + (0; 5000; 0)»

        /// <summary>
        /// Bound as the defaults of TargetRooms and Retries.
        /// </summary>
        internal const int TargetRoomsDefault = 55;
        internal const int RetriesDefault = 8;

        /// <summary>
        /// Every entry here is null until Bind runs, so Bind is a precondition for every other
        /// member of this class.
        /// </summary>
        static ConfigEntry<bool> _enabled = null!;

        // Forest Crypt (Black Forest)
        static ConfigEntry<bool> _cryptEnabled = null!;
        static ConfigEntry<bool> _cryptUseWeights = null!;
        static ConfigEntry<float> _cryptZoneHeight = null!;
        static ConfigEntry<float> _cryptCenterOffset = null!;
        static ConfigEntry<int> _cryptAttempts = null!;
        static ConfigEntry<int> _cryptMinRooms = null!;
        static ConfigEntry<int> _cryptRequired = null!;
        static ConfigEntry<int> _cryptMax = null!;
        static ConfigEntry<int> _cryptTargetRooms = null!;
        static ConfigEntry<int> _cryptTargetChambers = null!;
        static ConfigEntry<int> _cryptRetries = null!;
        static ConfigEntry<string> _cryptWeights = null!;
        static ConfigEntry<string> _cryptThemes = null!;

        /// <summary>
        /// Internal entries are read directly, so each read sees the current config value.
        /// </summary>
        internal static ConfigEntry<bool> MeasureEnabled = null!;

        internal static ConfigEntry<int> MeasureRuns = null!;
        internal static ConfigEntry<int> MeasureFirstSeed = null!;
        internal static ConfigEntry<int> MeasureZoneX = null!;
        internal static ConfigEntry<int> MeasureZoneZ = null!;
        internal static ConfigEntry<string> MeasureProfiles = null!;
        internal static ConfigEntry<float> MeasureDelay = null!;

        /// <summary>
        /// Enabled and ForestCryptEnabled read their entry on every call, so toggling them takes
        /// effect without a rebuild. ForestCrypt instead returns the last profile Rebuild produced.
        /// </summary>
        public static bool Enabled => _enabled.Value;
        public static bool ForestCryptEnabled => _cryptEnabled.Value;
        public static DungeonProfile ForestCrypt { get; private set; } = null!;

        public static void Bind(ConfigFile cfg)
        {
            _enabled = cfg.Bind("General", "Enabled", true, "Мод целиком. false — все подземелья строятся как в игре. Уже построенные склепы не меняются ни в одну сторону.");

            _cryptEnabled = cfg.Bind("ForestCrypt", "Enabled", true, "Менять склепы Чёрного леса (генератор DG_ForestCrypt, тема ForestCrypt; локации Crypt2/3/4). Склеп Хильдир и остальные подземелья не затрагиваются. Действует только на склепы, построенные после включения.");
            // The ranges allow ZoneHeight 64 to 480 and CenterOffsetY ±200, so combined they can
            // still pass the environment margin; Rebuild only warns about that.
            _cryptZoneHeight = cfg.Bind("ForestCrypt", "ZoneHeight", 256f,
                new ConfigDescription("Высота коробки, в которую должны поместиться все комнаты, м (в игре 64; у склепа Хильдир 256). Ширина и длина остаются 64 м — склеп не выходит из своей зоны. Больше высота — больше ярусов и комнат: больше скелетов, сундуков и ядер на склеп, дольше проходить.", new AcceptableValueRange<float>(64f, 480f)));
            _cryptCenterOffset = cfg.Bind("ForestCrypt", "CenterOffsetY", 0f,
                new ConfigDescription("Сдвиг центра коробки по высоте относительно входа, м (0 — поровну вверх и вниз; отрицательное — больше места вниз). Коробка с учётом сдвига должна оставаться внутри среды склепа (±250 м), иначе в дальних комнатах будут небо и погода.", new AcceptableValueRange<float>(-200f, 200f)));
            _cryptAttempts = cfg.Bind("ForestCrypt", "Attempts", 300,
                new ConfigDescription("Число попыток поставить комнату (m_maxRooms; в игре 40). Это не число комнат: часть попыток отбрасывается.", new AcceptableValueRange<int>(1, 1000)));
            _cryptMinRooms = cfg.Bind("ForestCrypt", "MinRooms", 200,
                new ConfigDescription("Порог остановки (m_minRooms; в игре 20): после него генерация прекращается, как только поставлено нужное число камер.", new AcceptableValueRange<int>(0, 1000)));
            _cryptUseWeights = cfg.Bind("ForestCrypt", "UseWeights", true, "Выбирать комнаты по весам (m_alternativeFunctionality; в игре — нет, все комнаты равновероятны). Нужно для RoomWeights.");
            // The text is parsed only in Rebuild, where RoomWeights.Parse reports problems through
            // a warnings list and each one is logged.
            _cryptWeights = cfg.Bind("ForestCrypt", "RoomWeights", "forestcrypt_Stairs1:8,forestcrypt_Chasm01:8", "Веса комнат «имя:вес» через запятую, остальные 1. Лестница и провал меняют ярус — больший вес даёт больше ярусов. Действует только при UseWeights=true и только на время постройки этого склепа (комнаты общие со склепом Хильдир).");
            _cryptRequired = cfg.Bind("ForestCrypt", "RequiredChambers", 2,
                new ConfigDescription("Сколько погребальных камер нужно, чтобы генерация могла остановиться раньше (m_minRequiredRooms; в игре 1). Список камер берётся по настоящим именам комнат (в игре в нём ошибка регистра у камер 03–05). Это не гарантия: если камеры не встали за отпущенные попытки, склеп останется с меньшим числом. Не больше MaxChambers.", new AcceptableValueRange<int>(0, 5)));
            _cryptMax = cfg.Bind("ForestCrypt", "MaxChambers", 3,
                new ConfigDescription("Наибольшее число погребальных камер в одном склепе (0 — без предела, как в игре). В камерах почти все ядра суртлинга, сундуки и вегвизиры: предел не даёт большому склепу стать фермой ядер.", new AcceptableValueRange<int>(0, 50)));
            _cryptTargetRooms = cfg.Bind("ForestCrypt", "TargetRooms", TargetRoomsDefault,
                new ConfigDescription("Желаемый минимум комнат в склепе (вместе с заглушками). Если склеп вышел меньше, сервер подбирает другое зерно (до Retries раз) и строит лучший вариант. Раскладка рано упирается в стены зоны, поэтому число попыток размер не гарантирует. 0 — повторы по размеру выключены. Больше цель — меньше «стандартных» маленьких склепов, больше скелетов и обычных сундуков на склеп; ядра ограничены MaxChambers.", new AcceptableValueRange<int>(0, 300)));
            _cryptTargetChambers = cfg.Bind("ForestCrypt", "TargetChambers", 1,
                new ConfigDescription("Минимум погребальных камер (0 — не требовать). Склеп без камер почти без ядер суртлинга; с 1 таких склепов не остаётся, если хватает повторов. Не больше MaxChambers.", new AcceptableValueRange<int>(0, 5)));
            _cryptRetries = cfg.Bind("ForestCrypt", "Retries", RetriesDefault,
                new ConfigDescription("Сколько других зёрен можно попробовать, если склеп не достиг TargetRooms/TargetChambers (0 — без повторов). Пробы строят только раскладку, без сундуков, существ и дверей, и не оставляют ничего в мире; настоящая постройка — одна. Каждая проба — десятки миллисекунд в кадре сервера при постановке склепа.", new AcceptableValueRange<int>(0, 30)));
            _cryptThemes = cfg.Bind("ForestCrypt", "ExtraThemes", "", "Добавить на время постройки комнаты других наборов игры по именам тем Room.Theme через запятую (например, ForestCryptHildir — комнаты склепа Хильдир, в том числе зал Бренны). Пусто — только свои комнаты. Вид таких комнат у клиентов без модов и их баланс не проверены.");

            // Measure entries take no part in Rebuild, so changing them never rebuilds the
            // profile.
            MeasureEnabled = cfg.Bind("Measure", "Enabled", false, "Режим замера для администратора: после загрузки мира сервер строит склепы в пустой зоне за краем мира, считает комнаты и сетевые объекты, удаляет всё созданное и пишет таблицы в BepInEx/config/elralix.Dungeons/. Сам не выключается — выключить после замера. Существующие склепы не трогает.");

            MeasureRuns = cfg.Bind("Measure", "Runs", 30, new ConfigDescription("Склепов на профиль.", new AcceptableValueRange<int>(1, 500)));
            // The default text equals MeasurePresets.DefaultList.
            MeasureProfiles = cfg.Bind("Measure", "Profiles", "vanilla,strong,prototype", "Профили через запятую: vanilla — как в игре; attempts — только Attempts/MinRooms; height — только ZoneHeight/CenterOffsetY; height_attempts; height_attempts_weights (+ UseWeights/RoomWeights); strong — весь раздел [ForestCrypt] без повторов; prototype — весь раздел [ForestCrypt]. Вариант с другой целью и числом повторов: prototype/цель/повторы[/камеры], например prototype/60/8.");
            MeasureFirstSeed = cfg.Bind("Measure", "FirstSeed", 1, "Первое зерно; у всех профилей одни и те же зёрна, место входа и поворот.");
            MeasureZoneX = cfg.Bind("Measure", "ZoneX", 180, new ConfigDescription("Зона замера по X (×64 м). По умолчанию 180 — 11,5 км, за краем мира. Зона и соседние должны быть пустыми.", new AcceptableValueRange<int>(-250, 250)));
            MeasureZoneZ = cfg.Bind("Measure", "ZoneZ", 180, new ConfigDescription("Зона замера по Z (×64 м).", new AcceptableValueRange<int>(-250, 250)));
            MeasureDelay = cfg.Bind("Measure", "DelaySeconds", 20f, new ConfigDescription("Пауза после загрузки мира перед замером, с.", new AcceptableValueRange<float>(0f, 600f)));

            // Builds the first profile before subscribing, so ForestCrypt is set as soon as Bind
            // returns, and nothing is logged.
            Rebuild(false);

            // Only the ForestCrypt section triggers a rebuild, which then logs the new summary.
            // Other sections need no rebuild because their values are read live.
            cfg.SettingChanged += (_, args) =>
            {
                if (args.ChangedSetting.Definition.Section == "ForestCrypt") Rebuild(true);
            };
        }

        /// <summary>
        /// A short status for logs. A disabled mod or crypt section returns early; otherwise it
        /// gives the profile summary, with a note when measure mode is on.
        /// </summary>
        public static string Describe()
        {
            if (!_enabled.Value) return "выключен";
            if (!_cryptEnabled.Value) return "склепы Чёрного леса — как в игре";
            return "склепы Чёрного леса: " + ForestCrypt.Describe() + (MeasureEnabled.Value ? "; включён режим замера" : "");
        }

        /// <summary>
        /// Reads every ForestCrypt entry at once into a new profile. log is false only for the
        /// first build inside Bind.
        /// </summary>
        static void Rebuild(bool log)
        {
            var warnings = new List<string>();
            var weights = RoomWeights.Parse(_cryptWeights.Value, warnings);
            // Plugin.Log may be null, in which case these warnings are dropped.
            foreach (var w in warnings) Plugin.Log?.LogWarning("RoomWeights: " + w);

            // The chamber target is set after the initializer so that it can be clamped.
            // TargetChambers 5 with MaxChambers 3 becomes 3, while MaxChambers 0 means no cap and
            // 5 is kept.
            var p = new DungeonProfile
            {
                Name = "ForestCrypt",
                ZoneHeight = _cryptZoneHeight.Value,
                CenterOffsetY = _cryptCenterOffset.Value,
                Attempts = _cryptAttempts.Value,
                MinRooms = _cryptMinRooms.Value,
                UseWeights = _cryptUseWeights.Value,
                Weights = weights,
                RequiredChambers = _cryptRequired.Value,
                MaxChambers = _cryptMax.Value,
                ExtraThemes = ThemeList.Parse(_cryptThemes.Value),
                TargetRooms = _cryptTargetRooms.Value,
            };
            // камер не может быть по цели больше, чем разрешено склепу
            p.TargetChambers = _cryptMax.Value > 0 ? Math.Min(_cryptTargetChambers.Value, _cryptMax.Value) : _cryptTargetChambers.Value;
            p.Retries = _cryptRetries.Value;
            if (_cryptMax.Value > 0 && _cryptTargetChambers.Value > _cryptMax.Value)
                Plugin.Log?.LogWarning($"TargetChambers {_cryptTargetChambers.Value} больше MaxChambers {_cryptMax.Value} — беру {_cryptMax.Value}.");
            // RequiredChambers itself is stored unclamped; the cap is applied when
            // EffectiveRequiredChambers is read, and this line only warns.
            if (_cryptMax.Value > 0 && _cryptRequired.Value > _cryptMax.Value)
                Plugin.Log?.LogWarning($"RequiredChambers {_cryptRequired.Value} больше MaxChambers {_cryptMax.Value} — беру {_cryptMax.Value}.");
            // The weights stay in the profile either way and still make IsVanilla false; only the
            // warning marks the mismatch.
            if (weights.Count != 0 && !_cryptUseWeights.Value)
                Plugin.Log?.LogWarning("RoomWeights заданы, но UseWeights=false — игра веса не читает.");
            // ZoneHeight 480 with offset 0 gives 240, which is not above 240, so there is no
            // warning. ZoneHeight 256 with offset 120 gives 248 and does warn.
            if (_cryptZoneHeight.Value * 0.5f + Math.Abs(_cryptCenterOffset.Value) > EnvHalfHeight - 10f)
                Plugin.Log?.LogWarning("ZoneHeight/2 + |CenterOffsetY| близко к границе среды склепа (±250 м от «локация + 5000 м») или за ней.");
            // The profile is replaced as a whole, so any holder of the previous ForestCrypt
            // reference keeps the old settings unchanged.
            ForestCrypt = p;
            if (log) Plugin.Log?.LogInfo("Настройки: " + Describe());
        }
    }
}
