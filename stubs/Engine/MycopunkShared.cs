// Stand-in for the shared mod library MycopunkShared: hotkey registry, the MODS tab of the
// options window with its localized tags, and the per-session log file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine.InputSystem;

namespace MycopunkShared
{
    public static class Hotkeys
    {
        static readonly ManualLogSource Log = new ManualLogSource("MycopunkShared");
        static readonly List<(BaseUnityPlugin Owner, Key Key, string Action)> Registered = new List<(BaseUnityPlugin, Key, string)>();

        public static void Register(BaseUnityPlugin owner, Key key, string action) => Registered.Add((owner, key, action));

        /// <summary>Warns for each key of the owner that another owner registered too.</summary>
        public static void ReportConflicts(BaseUnityPlugin owner)
        {
            foreach (var mine in Registered.Where(r => r.Owner == owner))
                foreach (var other in Registered.Where(r => r.Owner != owner && r.Key == mine.Key))
                    Log.LogWarning($"Hotkey conflict: {mine.Key} is '{mine.Action}' of {owner.Metadata.Name} and '{other.Action}' of {other.Owner.Metadata.Name}");
        }
    }

    /// <summary>
    /// A config entry's tag: the entry's name and description in the game's language, falling
    /// back to English, then to the entry's own text.
    /// </summary>
    public sealed class ModsMenuTag
    {
        ModsMenuTag(string key, Dictionary<string, Dictionary<string, string>> names, Dictionary<string, Dictionary<string, string>> descriptions)
        {
            Key = key;
            _names = names;
            _descriptions = descriptions;
        }

        readonly Dictionary<string, Dictionary<string, string>> _names, _descriptions;

        public string Key { get; }

        public static object[] Label(string key, Dictionary<string, Dictionary<string, string>> names,
            Dictionary<string, Dictionary<string, string>> descriptions)
            => new object[] { new ModsMenuTag(key, names, descriptions) };

        public string Name(string language, string fallback) => Resolve(_names, language) ?? fallback;
        public string Description(string language, string fallback) => Resolve(_descriptions, language) ?? fallback;

        string Resolve(Dictionary<string, Dictionary<string, string>> table, string language)
        {
            if (table.TryGetValue(language ?? "", out var texts) && texts.TryGetValue(Key, out string text)) return text;
            return table.TryGetValue("en", out texts) && texts.TryGetValue(Key, out text) ? text : null;
        }
    }

    /// <summary>The MODS tab: each installed plug-in's tagged config entries, shown and set from there.</summary>
    public static class ModsMenu
    {
        static readonly List<BaseUnityPlugin> Installed = new List<BaseUnityPlugin>();

        public static void Install(Harmony harmony, BaseUnityPlugin plugin) => Installed.Add(plugin);

        static IEnumerable<(BaseUnityPlugin Plugin, ConfigEntryBase Entry, ModsMenuTag Tag)> Tagged()
            => from p in Installed
               from e in p.Config.Entries
               from t in e.Description.Tags.OfType<ModsMenuTag>()
               select (p, e, t);

        public static IEnumerable<string> Tab(string language)
        {
            foreach (var group in Tagged().GroupBy(x => x.Plugin))
            {
                yield return "MODS > " + group.Key.Metadata.Name;
                foreach (var (_, entry, tag) in group)
                    yield return $"  {tag.Name(language, entry.Key)} [{tag.Key}] = {Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)}"
                        + Environment.NewLine + "    " + tag.Description(language, entry.Description.Description);
            }
        }

        /// <summary>Sets the entry tagged with key, as the tab's control does; returns why it could not, or null.</summary>
        public static string Set(string key, string value)
        {
            var found = Tagged().FirstOrDefault(x => x.Tag.Key == key);
            if (found.Entry == null) return "no setting " + key + " in the MODS tab";
            object parsed;
            try { parsed = Convert.ChangeType(value, found.Entry.SettingType, CultureInfo.InvariantCulture); }
            catch (FormatException) { return value + " is not a " + found.Entry.SettingType.Name + " for " + key; }
            found.Entry.BoxedValue = parsed;
            return null;
        }
    }

    /// <summary>BepInEx/&lt;folder&gt;/logs/&lt;prefix&gt;-&lt;start time&gt;.log: every line of one log source until Dispose.</summary>
    public sealed class SessionLogFile : IDisposable
    {
        readonly ManualLogSource _source;
        readonly StreamWriter _writer;

        SessionLogFile(ManualLogSource source, string path)
        {
            FilePath = path;
            _source = source;
            _writer = new StreamWriter(path, true) { AutoFlush = true };
            _source.LineLogged += Write;
        }

        public string FilePath { get; }

        public static SessionLogFile Open(ManualLogSource log, string folder, string prefix)
        {
            string dir = Path.Combine(Paths.BepInExRootPath, folder, "logs");
            Directory.CreateDirectory(dir);
            return new SessionLogFile(log, Path.Combine(dir, prefix + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log"));
        }

        void Write(string line) => _writer.WriteLine(line);

        public void Dispose()
        {
            _source.LineLogged -= Write;
            _writer.Dispose();
        }
    }
}
