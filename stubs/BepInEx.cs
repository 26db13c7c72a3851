// Stand-in for BepInEx's plugin base, paths, configuration files and log sources; not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// A writable field here so that a caller can choose the folder; in BepInEx the loader sets
    /// ConfigPath and it cannot be assigned from outside.
    /// </summary>
    public static class Paths { public static string ConfigPath = Path.Combine("BepInEx", "config"); }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The Version argument is dropped in this stub; BepInEx keeps it as the plugin's Version
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    /// <summary>Config and Logger come from the class's [BepInPlugin]: &lt;ConfigPath&gt;/&lt;GUID&gt;.cfg and a source named after the plugin.</summary>
    public class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin)) ?? throw new InvalidOperationException(GetType() + " has no [BepInPlugin]");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Reads [Section] / Key = Value lines when the file exists; Bind takes the file's value, else the default. Never writes.</summary>
    public class ConfigFile
    {
        readonly Dictionary<(string, string), string> _file = new();
        readonly Dictionary<(string, string), ConfigEntryBase> _entries = new();
        /// <summary>
        /// saveOnInit is ignored here; in BepInEx a true value makes a missing config file be
        /// written at once.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && line.IndexOf('=') is var eq and > 0) _file[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out var old)) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(defaultValue);
            if (_file.TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
            _entries[(section, key)] = entry;
            return entry;
        }
        public ConfigEntryBase this[string section, string key] => _entries[(section, key)];
    }

    public abstract class ConfigEntryBase
    {
        /// <summary>Invariant numbers and bools, strings as is, enums by name, shortcuts as "O + LeftAlt". A bad value is logged and ignored.</summary>
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }
        internal ConfigEntry(T defaultValue) => Value = defaultValue;
        public override void SetSerializedValue(string value)
        {
            try
            {
                var t = typeof(T);
                Value = (T)(t == typeof(string) ? value : t == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(value) :
                    t.IsEnum ? Enum.Parse(t, value.Trim(), true) : Convert.ChangeType(value.Trim(), t, CultureInfo.InvariantCulture));
            }
            catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException or OverflowException)
            { Console.WriteLine($"[Warning:BepInEx] Config value '{value}' is not a valid {typeof(T).Name}; kept {Value}"); }
        }
    }

    /// <summary>Descriptions and ranges are accepted and not enforced; the stand-in writes no config file to show them.</summary>
    public class ConfigDescription { public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { } }

    public abstract class AcceptableValueBase { }

    /// <summary>
    /// Both bounds are dropped in this stub, so a RangeMeters of 100 stays 100; BepInEx clamps such
    /// a value into the range.
    /// </summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable { public AcceptableValueRange(T minValue, T maxValue) { } }

    public struct KeyboardShortcut
    {
        readonly KeyCode[] _keys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) => _keys = modifiers.Prepend(mainKey).ToArray();
        public KeyCode MainKey => _keys is { Length: > 0 } ? _keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => _keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();
        /// <summary>The main key went down this frame and every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        public override string ToString() => _keys is { Length: > 0 } ? string.Join(" + ", _keys) : "None";
        internal static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(k => Enum.Parse<KeyCode>(k, true)).ToArray();
            return keys.Length == 0 ? default : new KeyboardShortcut(keys[0], keys[1..]);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes "[Info   :Name] text" (Warning, Error likewise) to standard output.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{SourceName}] {data}");
    }
}
