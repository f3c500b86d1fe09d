// Stand-in for the BepInEx mod loader: the plug-in attribute and base class, its log, its config file and its
// input backend, with only the members the plug-in uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            // The loader keeps each plug-in's config in BepInEx/config under the game's folder.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public interface IInputSystem
    {
        bool GetKey(KeyCode key);
    }

    // The legacy backend, reading UnityEngine.Input.
    public class LegacyInputSystem : IInputSystem
    {
        public bool GetKey(KeyCode key) => Input.GetKey(key);
    }

    public static class UnityInput
    {
        /// <summary>
        /// This stub always uses the legacy backend, whereas BepInEx picks a backend by what the
        /// game provides.
        /// </summary>
        public static IInputSystem Current { get; } = new LegacyInputSystem();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string sourceName) { _name = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{_name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Here this is a plain property. In BepInEx, setting Value also fires SettingChanged and
        /// saves the file; in this stub, a value changed in code reaches the file only at the next
        /// Bind.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private readonly string _path;
        private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, string Description, Func<string> Text)> _entries =
            new List<(string, string, string, Func<string>)>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (!File.Exists(configPath))
                return;
            var section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                var eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0)
                    _fileValues[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Binding the same section and key a second time adds a second entry here, which is then
        /// written twice; BepInEx instead returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (_fileValues.TryGetValue(section + "/" + key, out var text))
            {
                var value = Read(typeof(T), text);
                if (value != null)
                    entry.Value = (T)value;
                else
                    Log.LogWarning($"Could not read \"{text}\" for {section}.{key}; the default is kept");
            }
            _entries.Add((section, key, description, () => Write(entry.Value)));
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, so keys in the file that nothing binds are dropped;
        /// BepInEx keeps such orphaned entries and writes them back.
        /// </summary>
        private void Save()
        {
            var text = new StringBuilder();
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                text.AppendLine($"[{section.Key}]");
                foreach (var e in section)
                    text.AppendLine().AppendLine("## " + e.Description).AppendLine($"{e.Key} = {e.Text()}");
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }

        private static object Read(Type type, string text)
        {
            var inv = CultureInfo.InvariantCulture;
            if (type == typeof(bool) && bool.TryParse(text, out var b))
                return b;
            if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, inv, out var f))
                return f;
            // Colours are RRGGBBAA hex.
            if (type == typeof(Color) && text.Length == 8 && uint.TryParse(text, NumberStyles.HexNumber, inv, out var c))
                return new Color((c >> 24) / 255f, (c >> 16 & 255) / 255f, (c >> 8 & 255) / 255f, (c & 255) / 255f);
            if (type == typeof(KeyboardShortcut))
                return KeyboardShortcut.Deserialize(text);
            return null;
        }

        private static string Write(object value)
        {
            switch (value)
            {
                case bool b:
                    return b ? "true" : "false";
                case float f:
                    return f.ToString(CultureInfo.InvariantCulture);
                case Color c:
                    return string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(v => ((int)Math.Round(Math.Clamp(v, 0f, 1f) * 255)).ToString("X2")));
                default:
                    return value.ToString();
            }
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        public override string ToString() => string.Join(" + ", Modifiers.Prepend(MainKey));

        // "Mouse1 + LeftControl": the main key first. Unreadable text gives the empty shortcut.
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = new List<KeyCode>();
            foreach (var part in text.Split('+'))
            {
                if (!Enum.TryParse(part.Trim(), out KeyCode key) || !Enum.IsDefined(key))
                    return new KeyboardShortcut(KeyCode.None);
                keys.Add(key);
            }
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
