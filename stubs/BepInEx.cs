/*
 * Stand-in for the BepInEx IL2CPP mod loader: the plug-in base class and attributes, the paths,
 * the config file, the log source, and the loader's own part (IL2CPPChainloader.Load), which
 * creates the plug-ins in dependency order, registers each under its guid, gives each its Log and
 * Config and calls Load. Only the members the plug-ins call, plus that loading step for the host.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
        public string Version { get; } = version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// This stub ignores the version range, so any loaded version of the dependency satisfies
        /// it, unlike BepInEx, which checks the range.
        /// </summary>
        public BepInDependency(string dependencyGuid, string versionRange) => DependencyGUID = dependencyGuid;

        public string DependencyGUID { get; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; } = "BepInEx";
        public static string ConfigPath { get; internal set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; internal set; }
        public ConfigFile Config { get; internal set; }

        public abstract void Load();

        /// <summary>Creates the component as Il2CppInterop does, through its pointer constructor, and hands it to the engine.</summary>
        public T AddComponent<T>() where T : MonoBehaviour
        {
            // This stub only calls the pointer constructor with a zero pointer, unlike BepInEx,
            // which registers the type with Il2CppInterop and adds the component to a game object.
            var component = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero)!;
            Engine.Add(component);
            return component;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");

        public void LogError(object data) => Console.WriteLine($"[Error  :{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>The plug-in's .cfg file: a value written there is what Bind reads; bound entries are written back with their description and default.</summary>
    public sealed class ConfigFile(string path)
    {
        private readonly List<(string Section, string Key, string Description, object Default, Func<object> Current)> _bound = [];
        private readonly Dictionary<(string, string), object> _entries = [];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_entries.TryGetValue((section, key), out var known)) return (ConfigEntry<T>)known;
            var entry = new ConfigEntry<T>(Written(section, key) is { } text ? (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture) : defaultValue, Save);
            _entries[(section, key)] = entry;
            _bound.Add((section, key, description, defaultValue!, () => entry.Value!));
            Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue((section, key), out var known) ? known as ConfigEntry<T> : null;
            return entry is not null;
        }

        private string? Written(string section, string key)
        {
            if (!File.Exists(path)) return null;
            var current = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) current = line[1..^1];
                else if (current == section && !line.StartsWith('#') && line.IndexOf('=') is > 0 and var at && line[..at].Trim() == key) return line[(at + 1)..].Trim();
            }
            return null;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var text = new System.Text.StringBuilder();
            foreach (var group in _bound.GroupBy(entry => entry.Section))
            {
                text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var (_, key, description, defaultValue, current) in group)
                {
                    foreach (var line in description.Split('\n')) text.Append("## ").AppendLine(line);
                    text.Append("# Default value: ").AppendLine(Text(defaultValue));
                    text.Append(key).Append(" = ").AppendLine(Text(current())).AppendLine();
                }
            }
            // Only bound entries are written, so a key in the file that no Bind has asked for is
            // lost, unlike BepInEx, which keeps such orphaned entries and writes them back.
            File.WriteAllText(path, text.ToString());
        }

        private static string Text(object value) => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!;
    }

    public sealed class ConfigEntry<T>
    {
        private readonly Action _save;
        private T _value;

        internal ConfigEntry(T value, Action save)
        {
            _value = value;
            _save = save;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                _save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public sealed class PluginInfo
    {
        public object Instance { get; internal set; }
    }

    public sealed class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();

        public Dictionary<string, PluginInfo> Plugins { get; } = [];

        /// <summary>
        /// The loader's part: a fresh game under gameFolder, then each plug-in after those it
        /// depends on, registered under its guid, given its Log and Config, and loaded.
        /// </summary>
        public void Load(string gameFolder, params Type[] pluginTypes)
        {
            Paths.BepInExRootPath = Path.Combine(gameFolder, "BepInEx");
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            Engine.Start(gameFolder);
            Plugins.Clear();
            var waiting = pluginTypes.ToList();
            while (waiting.Count > 0)
            {
                // A missing dependency throws and stops the whole load in this stub, unlike
                // BepInEx, which logs an error and skips only that plug-in.
                var type = waiting.FirstOrDefault(candidate => candidate.GetCustomAttributes(typeof(BepInDependency), false)
                        .Cast<BepInDependency>().All(dependency => Plugins.ContainsKey(dependency.DependencyGUID)))
                    ?? throw new InvalidOperationException("a plug-in's dependency is missing: " + waiting[0].Name);
                waiting.Remove(type);
                var meta = (BepInPlugin)type.GetCustomAttributes(typeof(BepInPlugin), false).Single();
                var plugin = (BasePlugin)Activator.CreateInstance(type)!;
                plugin.Log = new ManualLogSource(meta.Name);
                plugin.Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
                Plugins[meta.GUID] = new PluginInfo { Instance = plugin };
                plugin.Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                plugin.Load();
            }
        }
    }
}
