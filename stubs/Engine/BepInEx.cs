// Stand-in for the BepInEx loader: the plug-in base class and its attributes, the config file
// and the log source, with only the members that this project calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped here, while BepInEx's attribute keeps it in a Version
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// Both arguments are ignored in this stub, while BepInEx keeps the dependency GUID and
        /// minimum version for its dependency checks.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { }
    }

    /// <summary>The loader's folder: BepInEx/ in the working directory.</summary>
    public static class Paths
    {
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg"));
        }

        internal BepInPlugin Metadata { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Prints each line to the console and to BepInEx/LogOutput.log (made new at each start), and
    /// hands it to the listeners of LineLogged.
    /// </summary>
    public class ManualLogSource
    {
        static StreamWriter _output;
        readonly string _name;

        public ManualLogSource(string sourceName) { _name = sourceName; }

        public event Action<string> LineLogged;

        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);

        void Log(string level, object data)
        {
            string line = "[" + level + ":" + _name + "] " + data;
            Console.WriteLine(line);
            lock (typeof(ManualLogSource))
            {
                if (_output == null)
                {
                    Directory.CreateDirectory(Paths.BepInExRootPath);
                    _output = new StreamWriter(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), false) { AutoFlush = true };
                }
                _output.WriteLine(line);
            }
            LineLogged?.Invoke(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        /// <summary>
        /// acceptableValues is ignored here, so no entry is held to a range or a list, unlike
        /// BepInEx, which keeps it as AcceptableValues and limits the entry's value to it.
        /// </summary>
        public ConfigDescription(string description, object acceptableValues = null, params object[] tags)
        {
            Description = description;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            File = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile File { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value, ConfigDescription description)
            : base(file, section, key, description) { _value = value; }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                File.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>
    /// BepInEx/config/&lt;GUID&gt;.cfg: the values a user wrote there are read at the start, and the
    /// file is written again with each entry's description and value.
    /// </summary>
    public class ConfigFile
    {
        readonly string _path;
        readonly Dictionary<string, string> _written = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    _written[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public List<ConfigEntryBase> Entries { get; } = new List<ConfigEntryBase>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = defaultValue;
            if (_written.TryGetValue(section + "." + key, out string text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            var entry = new ConfigEntry<T>(this, section, key, value, configDescription);
            Entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            using var w = new StreamWriter(_path, false);
            string section = null;
            foreach (ConfigEntryBase e in Entries)
            {
                if (e.Section != section) w.WriteLine((section == null ? "" : Environment.NewLine) + "[" + (section = e.Section) + "]");
                w.WriteLine();
                foreach (string line in e.Description.Description.Split('\n')) w.WriteLine("## " + line);
                w.WriteLine(e.Key + " = " + Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture).ToLowerInvariant());
            }
        }
    }
}
