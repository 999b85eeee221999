// Stand-in for the plug-in loader's configuration (BepInEx.Configuration): a .cfg file of
// [Section] and "Key = Value" lines with descriptions. A value already in the file wins over the
// default, ranges clamp, every bound entry is written back, and a changed value is saved and
// raises SettingChanged.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// BepInEx throws ArgumentException when minValue is not lower than maxValue; this stub
        /// takes any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigEntryBase.Format(MinValue)} to {ConfigEntryBase.Format(MaxValue)}";
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        internal abstract Type SettingType { get; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => Format(BoxedValue);

        // A text that is not a value of the entry's type throws FormatException.
        public void SetSerializedValue(string value) => BoxedValue = Parse(value);

        /// <summary>
        /// Convert.ChangeType cannot convert text to an enum type and throws InvalidCastException,
        /// which Load does not catch; BepInEx reads enums through its own type converter.
        /// </summary>
        internal object Parse(string text) => Convert.ChangeType(text.Trim(), SettingType, CultureInfo.InvariantCulture);

        internal static string Format(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override Type SettingType => typeof(T);

        internal T Clamp(T value) =>
            Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);

        // A value from the file is taken without raising SettingChanged.
        internal void Load(string text)
        {
            try { _value = Clamp((T)Parse(text)); }
            catch (Exception e) when (e is FormatException || e is OverflowException) { }
        }
    }

    public sealed class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _fromFile = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            if (saveOnInit) Save();
        }

        public ConfigEntryBase this[string section, string key] =>
            _entries.Find(e => e.Definition.Section == section && e.Definition.Key == key)
            ?? throw new KeyNotFoundException($"[{section}] {key}");

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// BepInEx hands back the existing entry when the same section and key are bound again with
        /// the same type, and throws for another type; here every call adds a new entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            if (_fromFile.TryGetValue((section, key), out string text)) entry.Load(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// In BepInEx, Reload is public and raises ConfigReloaded; here it is private and runs only
        /// from the constructor.
        /// </summary>
        private void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _fromFile[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
                text.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n");
            var sections = new List<string>();
            foreach (ConfigEntryBase e in _entries)
                if (!sections.Contains(e.Definition.Section)) sections.Add(e.Definition.Section);
            foreach (string section in sections)
            {
                text.Append($"\n[{section}]\n");
                foreach (ConfigEntryBase e in _entries.FindAll(x => x.Definition.Section == section))
                {
                    text.Append($"\n## {e.Description.Description}\n# Setting type: {e.SettingType.Name}\n# Default value: {ConfigEntryBase.Format(e.DefaultValue)}\n");
                    if (e.Description.AcceptableValues != null) text.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    text.Append($"{e.Definition.Key} = {e.GetSerializedValue()}\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            // BepInEx saves here only while SaveOnConfigSet is true, which is its default; this
            // stub always saves.
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }
    }
}
