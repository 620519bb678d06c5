// Stand-in for the BepInEx loader's settings files (BepInEx.Configuration): binding entries, writing and reading the .cfg, for running the plug-in outside the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section ?? "").GetHashCode() ^ (Key ?? "").GetHashCode() * 31;
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0];
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public virtual T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T t && AcceptableValues.Any(x => x.Equals(t));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlTypeConverter.ConvertToString(x, typeof(T))));
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType;
            Description = description ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("AcceptableValues has a different type than the setting");
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>
        /// A value that fails to parse is reported with Console.Out.WriteLine, so no
        /// ManualLogSource listener (AnyLog included) sees it; BepInEx sends this warning through
        /// its logger. The entry keeps its previous value.
        /// </summary>
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { Console.Out.WriteLine("[Warning:BepInEx] Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value); }
        }

        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        public virtual void WriteDescription(TextWriter w)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (var line in Description.Description.Replace("\r", "").Split('\n')) w.WriteLine("## " + line);
            w.WriteLine("# Setting type: " + SettingType.Name);
            w.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) w.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) w.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = ClampValue(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    /// <summary>
    /// This ConfigFile offers only binding, Reload, Save and change events; BepInEx's class also
    /// gives dictionary-style access to its entries (an indexer, ContainsKey, Keys) and raises
    /// ConfigReloaded after Reload, which this one never does.
    /// </summary>
    public class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public void Reload()
        {
            OrphanedEntries.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value);
                else OrphanedEntries[def] = value;
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var sb = new StringBuilder();
            using (var w = new StringWriter(sb, CultureInfo.InvariantCulture))
            {
                w.NewLine = "\n";
                if (_owner != null)
                {
                    w.WriteLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                    w.WriteLine("## Plugin GUID: " + _owner.GUID);
                    w.WriteLine();
                }
                var all = _entries.Select(kv => new { Def = kv.Key, Entry = kv.Value, Value = (string)null })
                    .Concat(OrphanedEntries.Select(kv => new { Def = kv.Key, Entry = (ConfigEntryBase)null, Value = kv.Value }));
                foreach (var group in all.GroupBy(x => x.Def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    w.WriteLine("[" + group.Key + "]");
                    w.WriteLine();
                    foreach (var x in group.OrderBy(x => x.Def.Key, StringComparer.Ordinal))
                    {
                        x.Entry?.WriteDescription(w);
                        w.WriteLine(x.Def.Key + " = " + (x.Entry != null ? x.Entry.GetSerializedValue() : x.Value));
                        w.WriteLine();
                    }
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            if (_entries.TryGetValue(configDefinition, out var existing))
                return existing as ConfigEntry<T> ?? throw new InvalidOperationException("The setting " + configDefinition + " is already bound with another type");
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            if (OrphanedEntries.TryGetValue(configDefinition, out var raw))
            {
                entry.SetSerializedValue(raw);
                OrphanedEntries.Remove(configDefinition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(entry));
        }
    }

    public static class TomlTypeConverter
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Only enums, bool, int, float, double, string, Color and Vector2 are accepted here, so
        /// Bind throws for other types; BepInEx's converter also handles the other integer types,
        /// decimal and further Unity types.
        /// </summary>
        public static bool CanConvert(Type t) => t.IsEnum || t == typeof(bool) || t == typeof(int) || t == typeof(float)
            || t == typeof(double) || t == typeof(string) || t == typeof(Color) || t == typeof(Vector2);

        public static string ConvertToString(object value, Type t)
        {
            if (t.IsEnum) return value.ToString();
            if (t == typeof(bool)) return ((bool)value) ? "true" : "false";
            if (t == typeof(int)) return ((int)value).ToString(Inv);
            if (t == typeof(float)) return ((float)value).ToString("R", Inv);
            if (t == typeof(double)) return ((double)value).ToString("R", Inv);
            if (t == typeof(string)) return Escape((string)value ?? "");
            if (t == typeof(Color))
            {
                var c = (Color)value;
                return Hex(c.r) + Hex(c.g) + Hex(c.b) + Hex(c.a);
            }
            if (t == typeof(Vector2))
            {
                var v = (Vector2)value;
                return "{\"x\":" + v.x.ToString("R", Inv) + ", \"y\":" + v.y.ToString("R", Inv) + "}";
            }
            throw new InvalidOperationException("Cannot convert from type " + t);
        }

        public static object ConvertToValue(string value, Type t)
        {
            value = value ?? "";
            if (t.IsEnum) return Enum.Parse(t, value.Trim(), true);
            if (t == typeof(bool)) return bool.Parse(value.Trim());
            if (t == typeof(int)) return int.Parse(value, NumberStyles.Integer, Inv);
            if (t == typeof(float)) return float.Parse(value, NumberStyles.Float, Inv);
            if (t == typeof(double)) return double.Parse(value, NumberStyles.Float, Inv);
            if (t == typeof(string)) return Unescape(value);
            if (t == typeof(Color))
            {
                string s = value.Trim().TrimStart('#');
                if (s.Length != 6 && s.Length != 8) throw new FormatException("Invalid color: " + value);
                float P(int i) => i < s.Length ? int.Parse(s.Substring(i, 2), NumberStyles.HexNumber, Inv) / 255f : 1f;
                return new Color(P(0), P(2), P(4), P(6));
            }
            if (t == typeof(Vector2))
            {
                float x = 0, y = 0;
                foreach (var part in value.Trim().Trim('{', '}').Split(','))
                {
                    var kv = part.Split(':');
                    if (kv.Length != 2) throw new FormatException("Invalid Vector2: " + value);
                    string k = kv[0].Trim().Trim('"');
                    float f = float.Parse(kv[1].Trim(), NumberStyles.Float, Inv);
                    if (k == "x") x = f; else if (k == "y") y = f; else throw new FormatException("Invalid Vector2: " + value);
                }
                return new Vector2(x, y);
            }
            throw new InvalidOperationException("Cannot convert to type " + t);
        }

        private static string Hex(float f) => ((int)Math.Round(Math.Clamp(f, 0f, 1f) * 255f)).ToString("X2", Inv);

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }
}
