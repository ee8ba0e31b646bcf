// Stand-in for the BepInEx loader: the plug-in attribute, the plug-in base class, its config file
// and its log, plus the one Harmony overload that only BepInEx's Harmony fork has. It is not
// BepInEx; the real patching stays Lib.Harmony's.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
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

    public sealed class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            // The path is relative to the working directory here, whereas BepInEx keeps its config
            // folder inside its own directory under the game.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", meta.GUID + ".cfg"));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// A [Section] / ## description / Key = Value file: values found in it win over the defaults,
    /// and the file is written back with every bound setting.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> found = new();
        private readonly List<(string section, string text)> bound = new();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line[1..^1];
                }
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    found[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
                }
            }
        }

        /// <summary>
        /// A key bound a second time gets a fresh entry and a second block in the file here;
        /// BepInEx hands back the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new() { Value = defaultValue };
            if (found.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.Value = typeof(T).IsEnum
                        ? (T)Enum.Parse(typeof(T), text, true)
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    Console.WriteLine($"[Warning:BepInEx] Could not read {section}.{key} = {text}; using {defaultValue}.");
                }
            }
            bound.Add((section, $"## {description}\n# Default value: {Format(defaultValue)}\n{key} = {Format(entry.Value)}\n"));
            Save();
            return entry;
        }

        private static string Format(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        private void Save()
        {
            // Only bound settings are written back, so keys that nothing binds drop out of the
            // file; BepInEx keeps them.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using StreamWriter w = new(path);
            foreach (IGrouping<string, (string section, string text)> group in bound.GroupBy(b => b.section))
            {
                w.WriteLine($"[{group.Key}]\n");
                foreach ((string _, string text) in group)
                {
                    w.WriteLine(text);
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string source)
        {
            this.source = source;
        }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Lines go only to the console; BepInEx also hands them to its other log listeners.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{source}] {data}");
    }
}

namespace HarmonyLib
{
    public static class HarmonyPatchTypeExtensions
    {
        /// <summary>BepInEx's Harmony patches one class by its type; Lib.Harmony does the work.</summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
