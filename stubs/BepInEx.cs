// Stand-in for the BepInEx loader's plug-in API (BepInEx, BepInEx.Configuration): the plug-in attributes,
// BaseUnityPlugin with its Config, and a config file that keeps settings by section in plain text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx {
    public class BepInPlugin : Attribute {
        public string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public class BepInDependency : Attribute {
        public string DependencyGUID;
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    public class BaseUnityPlugin : MonoBehaviour {
        // BepInEx/config/<GUID>.cfg under the working directory.
        public ConfigFile Config { get; }
        protected BaseUnityPlugin() {
            Config = new ConfigFile(Path.Combine("BepInEx", "config", GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration {
    public class ConfigEntry<T> {
        /// <summary>
        /// Setting Value here only stores it; BepInEx's entry also raises SettingChanged and, with
        /// SaveOnConfigSet on as by default, writes the file again.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile {
        readonly string path;
        readonly Dictionary<string, string> values = new Dictionary<string, string>();
        readonly List<(string section, string[] lines)> entries = new List<(string, string[])>();

        public ConfigFile(string path) {
            this.path = path;
            if(!File.Exists(path)) return;
            string section = "";
            foreach(string line in File.ReadAllLines(path).Select(l => l.Trim())) {
                if(line.StartsWith("[")) section = line.Trim('[', ']');
                else if(!line.StartsWith("#") && line.Contains("=")) values[section + "\n" + line.Split('=')[0].Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        // The value set in the file, else the default; the file is written again with every setting.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            var entry = new ConfigEntry<T> { Value = values.TryGetValue(section + "\n" + key, out string s) ? (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture) : defaultValue };
            string Text(T v) => Convert.ToString(v, CultureInfo.InvariantCulture);
            entries.Add((section, description.Split('\n').Select(d => "## " + d).Concat(new[] { "# Default value: " + Text(defaultValue), key + " = " + Text(entry.Value), "" }).ToArray()));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, entries.GroupBy(e => e.section).OrderBy(g => g.Key).SelectMany(g => new[] { "[" + g.Key + "]", "" }.Concat(g.SelectMany(e => e.lines))));
            return entry;
        }
    }
}
