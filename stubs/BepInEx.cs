// Stand-in for BepInEx, the plugin loader that the Valheim server runs mods under:
// the plugin attribute and base class, its log source and its settings file, with only the members the plugin calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped here, unlike BepInEx, whose attribute parses it and keeps it as a
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            // As on a server install: BepInEx/config/<GUID>.cfg under the server's folder
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine($"[Info: {sourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Get-only in this stub, unlike BepInEx, where setting Value changes the setting and can
        /// save the file.
        /// </summary>
        public T Value { get; }
    }

    public class ConfigFile
    {
        private readonly string path;
        // Values found in the file, by "Section.Key"
        private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, string Description, string Value)> entries = new List<(string, string, string, string)>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;

            string section = "";
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    fileValues[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        // Returns the file's value for the key, else the default, and writes the file with every entry bound so far
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (fileValues.TryGetValue(section + "." + key, out string text))
            {
                try
                {
                    value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException || e is OverflowException)
                {
                    // Not a value of this type: keep the default
                }
            }

            entries.Add((section, key, description, Convert.ToString(value, CultureInfo.InvariantCulture)));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (StreamWriter writer = new StreamWriter(path))
            {
                foreach (var group in entries.GroupBy(entry => entry.Section))
                {
                    writer.WriteLine($"[{group.Key}]");
                    foreach (var entry in group)
                    {
                        writer.WriteLine($"# {entry.Description}");
                        writer.WriteLine($"{entry.Key} = {entry.Value}");
                        writer.WriteLine();
                    }
                }
            }
            return new ConfigEntry<T>(value);
        }
    }
}
