// Stand-in for BepInEx.Configuration (small working replacement; BepInEx cannot be had here): .cfg files, entries, descriptions, value converters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key)
        {
            if (string.IsNullOrWhiteSpace(section) || string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Section and key must not be empty");
            foreach (string s in new[] { section, key })
                if (s != s.Trim() || s.IndexOfAny(new[] { '=', '\n', '\t', '\\', '"', '\'', '[', ']' }) >= 0) throw new ArgumentException("Invalid characters in \"" + s + "\"");
            Section = section; Key = key;
        }
        public bool Equals(ConfigDefinition other) { return other != null && other.Section == Section && other.Key == Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) { return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b)); }
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) { return !(a == b); }
        public override string ToString() { return Section + "." + Key; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0];
        }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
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
        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public virtual T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }
        public override object Clamp(object value) { return value is T v && AcceptableValues.Any(x => x.Equals(v)) ? value : AcceptableValues[0]; }
        public override string ToDescriptionString()
        {
            return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlTypeConverter.ConvertToString(x, typeof(T))));
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("AcceptableValues has a different type than the setting");
            DefaultValue = defaultValue;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() { return TomlTypeConverter.ConvertToString(BoxedValue, SettingType); }
        // Throws when the text does not parse as the setting's type (the callers catch it to skip the value).
        public void SetSerializedValue(string value) { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }

        protected T ClampValue<T>(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }
        protected void OnSettingChanged(object sender) { ConfigFile.OnSettingChanged(sender, this); }

        public void WriteDescription(StringBuilder w)
        {
            if (!string.IsNullOrEmpty(Description.Description)) w.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).Append('\n');
            w.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            w.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).Append('\n');
            // For an enum with Flags, BepInEx adds a line saying several values can be set
            // separated by commas; this stub writes no such line.
            if (Description.AcceptableValues != null) w.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (SettingType.IsEnum) w.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            configFile.SettingChanged += (sender, args) => { if (args.ChangedSetting == this) SettingChanged?.Invoke(sender, args); };
            typedValue = ClampValue(defaultValue);
        }
        public T Value
        {
            get { return typedValue; }
            set
            {
                value = ClampValue(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigDefinition> order = new List<ConfigDefinition>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            ConfigEntryBase existing;
            if (entries.TryGetValue(configDefinition, out existing))
            {
                if (existing is ConfigEntry<T> same) return same;
                throw new InvalidOperationException("The setting " + configDefinition + " is already bound with another type");
            }
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = entry; order.Add(configDefinition);
            string text;
            if (orphans.TryGetValue(configDefinition, out text))
            {
                orphans.Remove(configDefinition);
                Apply(entry, text);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            string section = "";
            orphans.Clear();
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0 || section.Length == 0) continue;
                ConfigDefinition definition;
                try { definition = new ConfigDefinition(section, line.Substring(0, eq).Trim()); }
                catch (ArgumentException) { continue; }
                string value = line.Substring(eq + 1).Trim();
                ConfigEntryBase entry;
                if (entries.TryGetValue(definition, out entry)) Apply(entry, value);
                else orphans[definition] = value;
            }
        }

        // A value read from the file; one that does not parse is ignored with a warning, as BepInEx does.
        private void Apply(ConfigEntryBase entry, string text)
        {
            bool save = SaveOnConfigSet; SaveOnConfigSet = false;
            // In BepInEx, SetSerializedValue itself catches a value that does not parse and logs
            // this warning. Here it throws, so this catch does that work and the set command
            // reports an error instead.
            try { entry.SetSerializedValue(text); }
            catch (Exception e) { log.LogWarning("Config value of setting \"" + entry.Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + text); }
            finally { SaveOnConfigSet = save; }
        }

        public void Save()
        {
            var w = new StringBuilder();
            if (owner != null) w.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append("\n## Plugin GUID: ").Append(owner.GUID).Append("\n\n");
            var all = order.Select(d => d).Concat(orphans.Keys).ToList();
            foreach (string section in all.Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                w.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigDefinition d in all.Where(d => d.Section == section))
                {
                    ConfigEntryBase entry;
                    if (entries.TryGetValue(d, out entry)) { entry.WriteDescription(w); w.Append(d.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n"); }
                    else w.Append(d.Key).Append(" = ").Append(orphans[d]).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, w.ToString());
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            var args = new SettingChangedEventArgs(changed);
            if (SettingChanged != null)
                foreach (EventHandler<SettingChangedEventArgs> handler in SettingChanged.GetInvocationList())
                {
                    try { handler(sender, args); }
                    catch (Exception e) { log.LogError(e); }
                }
            if (SaveOnConfigSet) Save();
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            ConfigEntryBase found;
            entries.TryGetValue(new ConfigDefinition(section, key), out found);
            entry = found as ConfigEntry<T>;
            return entry != null;
        }
        public ConfigEntryBase this[ConfigDefinition key] { get { return entries[key]; } }
        public ConfigEntryBase this[string section, string key] { get { return entries[new ConfigDefinition(section, key)]; } }
        public ICollection<ConfigDefinition> Keys { get { return order.ToList(); } }
        public int Count { get { return entries.Count; } }
        public bool ContainsKey(ConfigDefinition key) { return entries.ContainsKey(key); }
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) { return entries.TryGetValue(key, out value); }
        public bool Remove(ConfigDefinition key) { order.Remove(key); return entries.Remove(key); }
        // Enumerates a snapshot in bind order, so handlers may bind or change settings while a caller walks the file.
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            return order.Select(d => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(d, entries[d])).ToList().GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    // Text form of setting values, as BepInEx writes them: invariant numbers, lower-case booleans, enum names, colours as hex RRGGBBAA.
    public static class TomlTypeConverter
    {
        public static bool CanConvert(Type type)
        {
            // BepInEx also converts the other integer types, decimal, KeyboardShortcut and Unity's
            // vectors and quaternions. Here those types give false, so Bind throws for them.
            return type.IsEnum || type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(long) || type == typeof(float)
                || type == typeof(double) || type == typeof(Color);
        }

        public static string ConvertToString(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value ?? "");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(Color))
            {
                Color c = (Color)value;
                return Byte(c.r) + Byte(c.g) + Byte(c.b) + Byte(c.a);
            }
            if (type.IsEnum) return value.ToString();
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Type " + type + " is not supported by the config system");
        }

        public static object ConvertToValue(string value, Type type)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (type == typeof(string)) return Unescape(value);
            if (type == typeof(bool)) return bool.Parse(value);
            if (type == typeof(int)) return int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type == typeof(long)) return long.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(double)) return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type.IsEnum)
            {
                object parsed = Enum.Parse(type, value, true);
                // BepInEx returns whatever Enum.Parse gives, including a number outside the enum.
                // This stub throws for such a value unless the enum has Flags.
                if (!type.IsDefined(typeof(FlagsAttribute), false) && !Enum.IsDefined(type, parsed)) throw new FormatException("\"" + value + "\" is not a " + type.Name);
                return parsed;
            }
            if (type == typeof(Color))
            {
                string hex = value.TrimStart('#');
                if (hex.Length != 6 && hex.Length != 8) throw new FormatException("\"" + value + "\" is not a colour RRGGBBAA");
                float[] c = new float[4] { 0f, 0f, 0f, 1f };
                for (int i = 0; i < hex.Length / 2; i++) c[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255f;
                return new Color(c[0], c[1], c[2], c[3]);
            }
            throw new InvalidOperationException("Type " + type + " is not supported by the config system");
        }

        private static string Byte(float v) { return ((int)Math.Round(Math.Clamp(v, 0f, 1f) * 255f)).ToString("X2", CultureInfo.InvariantCulture); }
        private static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");
        }
        private static string Unescape(string s)
        {
            var b = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { b.Append(c); continue; }
                c = s[++i];
                b.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
            }
            return b.ToString();
        }
    }
}
