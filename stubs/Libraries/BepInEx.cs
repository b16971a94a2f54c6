// Stand-in for BepInEx (plug-in loader, host library, not served here): only the members src/ uses.
// A plug-in's Config is a plain .cfg file under Paths.ConfigPath, read at bind and written on every change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public string DependencyGUID { get; } public string MinimumVersion { get; }
        public BepInDependency(string guid, string minimumVersion) { DependencyGUID = guid; MinimumVersion = minimumVersion; }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new Logging.ManualLogSource(info.Name);
        }
        public Configuration.ConfigFile Config { get; }
        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) => this.source = source;
        /// <summary>
        /// The real ManualLogSource passes messages to the logging system's listeners, while this
        /// stub writes them straight to the console.
        /// </summary>
        void Write(string level, object data) => Console.WriteLine("[" + level + ": " + source + "] " + data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } public T MaxValue { get; }
        /// <summary>
        /// The real AcceptableValueRange throws ArgumentException unless min is lower than max;
        /// this stub accepts any pair.
        /// </summary>
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public string Description { get; } public AcceptableValueBase AcceptableValues { get; } public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description; AcceptableValues = acceptableValues; Tags = tags; }
    }

    public sealed class ConfigDefinition
    {
        public string Section { get; } public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public abstract object BoxedValue { get; set; }
        internal ConfigFile File;
        public event EventHandler SettingChanged;
        protected void Changed() { File.Save(); SettingChanged?.Invoke(this, EventArgs.Empty); }
        internal string Serialized => TomlTypeConverter.Write(BoxedValue);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public T DefaultValue { get; }
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        { File = file; Definition = definition; Description = description; DefaultValue = value = defaultValue; }
        public T Value
        {
            get => value;
            set
            {
                if (Description?.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                Changed();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal void Load(T loaded) => value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(loaded) : loaded;
    }

    static class TomlTypeConverter
    {
        public static string Write(object v) => v switch
        {
            float f => f.ToString(CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            Vector2 p => "{\"x\":" + p.x.ToString(CultureInfo.InvariantCulture) + ", \"y\":" + p.y.ToString(CultureInfo.InvariantCulture) + "}",
            _ => v?.ToString() ?? "",
        };
        public static object Read(string s, Type t)
        {
            if (t == typeof(string)) return s;
            if (t == typeof(bool)) return bool.Parse(s);
            if (t == typeof(int)) return int.Parse(s, CultureInfo.InvariantCulture);
            if (t == typeof(float)) return float.Parse(s, CultureInfo.InvariantCulture);
            if (t.IsEnum) return Enum.Parse(t, s);
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(s);
            if (t == typeof(Vector2))
            {
                float[] xy = s.Trim('{', '}').Split(',').Select(part => float.Parse(part.Split(':')[1], CultureInfo.InvariantCulture)).ToArray();
                return new Vector2(xy[0], xy[1]);
            }
            throw new NotSupportedException(t.Name);
        }
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new();
        readonly Dictionary<(string, string), string> stored = new();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int i = line.IndexOf('=');
                    stored[(section, line.Substring(0, i).Trim())] = line.Substring(i + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            // In real BepInEx, binding an existing section and key with another type fails on the
            // cast; here the type test fails instead, and a second entry with the same key is
            // added.
            if (entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key) is ConfigEntry<T> known) return known;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            if (stored.TryGetValue((section, key), out string text))
                try { entry.Load((T)TomlTypeConverter.Read(text, typeof(T))); } catch (Exception) { }
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            if (!SaveOnConfigSet) return;
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add("[" + group.Key + "]");
                lines.Add("");
                foreach (ConfigEntryBase e in group)
                {
                    // Real BepInEx also writes a header naming the plug-in and, per setting, its
                    // type, default value and acceptable range; this stub writes only the
                    // description.
                    if (!string.IsNullOrEmpty(e.Description?.Description)) lines.Add("## " + e.Description.Description);
                    lines.Add(e.Definition.Key + " = " + e.Serialized);
                    lines.Add("");
                }
            }
            foreach (var pair in stored.Where(p => !entries.Any(e => e.Definition.Section == p.Key.Item1 && e.Definition.Key == p.Key.Item2)))
                lines.Add("[" + pair.Key.Item1 + "]\n" + pair.Key.Item2 + " = " + pair.Value + "\n");
            System.IO.File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new();
        readonly KeyCode[] keys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) => keys = new[] { mainKey }.Concat(modifiers).ToArray();
        public KeyCode MainKey => keys is { Length: > 0 } ? keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();
        bool ModifiersHeld => Modifiers.All(Input.GetKey);
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld;
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld;
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld;
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", keys);
        public static KeyboardShortcut Deserialize(string s)
        {
            KeyCode[] parsed = s.Split('+').Select(k => k.Trim()).Where(k => Enum.IsDefined(typeof(KeyCode), k)).Select(Enum.Parse<KeyCode>).ToArray();
            return parsed.Length == 0 ? Empty : new KeyboardShortcut(parsed[0], parsed.Skip(1).ToArray());
        }
        public override bool Equals(object o) => o is KeyboardShortcut k && ToString() == k.ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }
}
