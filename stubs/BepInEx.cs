// Stand-in for the BepInEx mod loader: plug-in attributes, the IL2CPP chainloader, the config
// file and the log sources, with only the members the plug-in uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            Flags = flags;
        }
    }

    public class PluginInfo
    {
        public object Instance { get; set; }
    }

    public static class Paths
    {
        /// <summary>The loader's config folder; the host's part may point it elsewhere.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }
}

namespace BepInEx.IL2CPP
{
    public abstract class BasePlugin
    {
        public abstract void Load();
    }

    public class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new IL2CPPChainloader();
        public Dictionary<string, PluginInfo> Plugins { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// The loader's part for one plug-in type: reads its GUID, creates it, records it in
        /// Plugins and calls Load.
        /// </summary>
        public T LoadPlugin<T>() where T : BasePlugin, new()
        {
            var plugin = new T();
            Plugins[typeof(T).GetCustomAttribute<BepInPlugin>().GUID] = new PluginInfo { Instance = plugin };
            plugin.Load();
            return plugin;
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only changes the property, and nothing is written back to the file;
        /// in BepInEx the setter raises SettingChanged and saves the file when SaveOnConfigSet is
        /// on.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>
    /// A plain text file of "[section]" headers, "## description" comments and "key = value"
    /// lines. A value already in the file wins over the default; a missing key is written with
    /// its default.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<string> lines = new List<string>();

        public ConfigFile(string path, bool saveOnInit)
        {
            this.path = path;
            if (File.Exists(path))
                lines.AddRange(File.ReadAllLines(path));
            if (saveOnInit)
                Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            int header = lines.FindIndex(l => l.Trim() == $"[{section}]");
            for (int i = header + 1; header >= 0 && i < lines.Count && !lines[i].Trim().StartsWith("["); i++)
            {
                string[] pair = lines[i].Split('=', 2);
                if (pair.Length == 2 && !lines[i].TrimStart().StartsWith("#") && pair[0].Trim() == key)
                    return new ConfigEntry<T> { Value = (T)Convert.ChangeType(pair[1].Trim(), typeof(T), CultureInfo.InvariantCulture) };
            }
            if (header < 0)
            {
                lines.Add($"[{section}]");
                header = lines.Count - 1;
            }
            string text = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            lines.InsertRange(header + 1, new[] { "", "## " + description, $"{key} = {(defaultValue is bool ? text.ToLowerInvariant() : text)}", "" });
            Save();
            return new ConfigEntry<T> { Value = defaultValue };
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogMessage(object data) => Log("Message", data);
        public void LogDebug(object data) => Log("Debug", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Each line goes straight to the console whether or not the source was added to
        /// Logger.Sources, whereas in BepInEx a source's messages reach the log listeners only
        /// after it is added there.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }

    public static class Logger
    {
        public static List<ManualLogSource> Sources { get; } = new List<ManualLogSource>();
    }
}
