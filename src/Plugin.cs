/*
 * Speeds up upgrade handling as a BepInEx plugin, without changing results: it installs Harmony
 * hooks and decides, per call, whether each shortcut may be used. Each feature switch is a config
 * entry, optionally overridden at runtime and ANDed with the Available flag its hook class sets
 * during Setup; the Active properties below are what the hook classes consult. Awake binds the
 * config, registers hotkeys, then installs the hooks in a fixed order and logs the resulting mode.
 * Update ticks the session log every frame and, when hotkeys are on, flips config entries, whose
 * SettingChanged handlers log and reset the stats.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;
using HarmonyLib;

namespace UpgradeLagFix
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("doku_macaron.mycopunk.macaroncore", "1.1.0")]
    [MycoMod(flags: ModFlags.Library)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "solnerio.UpgradeLagFix";
        public const string Name = "Upgrade Lag Fix";
        public const string Version = "1.1.2";

        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// Bound once in Awake. The bool switches and the threshold are read live through the
        /// properties below, so edits take effect immediately; the profiling, session-file and dump
        /// entries are only read in Awake, hence their "needs a game restart".
        /// </summary>
        static ConfigEntry<bool> _cacheEnabled;
        static ConfigEntry<bool> _verify;
        static ConfigEntry<bool> _cleanupMemo;
        static ConfigEntry<bool> _prepareMemo;
        static ConfigEntry<bool> _sortSkip;
        static ConfigEntry<bool> _stackTable;
        static ConfigEntry<float> _logThresholdMs;
        static ConfigEntry<bool> _hotkeys;
        static ConfigEntry<bool> _detailedProfiling;
        static ConfigEntry<bool> _sessionFile;
        static ConfigEntry<float> _dumpSeconds;
        static ConfigEntry<bool> _dumpOnEvents;

        // The mod fixes itself: if the cache throws once, it is turned off for the session and
        // every lookup goes to the original method (performance is back to vanilla, nothing is
        // lost). An exception here must never break game save loading.
        static bool _cacheFaulted;

        /// <summary>
        /// Kept so OnDestroy can remove every patch applied under this plugin's Guid.
        /// </summary>
        Harmony _harmony;

        // Runtime overrides that take priority over the config when set. They are not
        // saved and reset on game restart.
        internal static bool? CacheOverride;
        internal static bool? VerifyOverride;
        internal static bool? CleanupOverride;
        internal static bool? PrepareOverride;
        internal static bool? SortOverride;

        /// <summary>
        /// Nothing in this class resets _cacheFaulted, so after OnCacheFault the cache stays off
        /// even if the config entry or CacheOverride says on.
        /// </summary>
        internal static bool CacheActive { get { return !_cacheFaulted && (CacheOverride ?? _cacheEnabled.Value); } }
        internal static bool VerifyActive { get { return VerifyOverride ?? _verify.Value; } }
        internal static bool CleanupMemoActive
        {
            // A switch left on in the config still reads false when CleanupMemo could not install
            // its hook, so callers never rely on a missing patch.
            get { return CleanupMemo.Available && (CleanupOverride ?? _cleanupMemo.Value); }
        }

        internal static bool PrepareMemoActive
        {
            get { return PrepareMemo.PrepareAvailable && (PrepareOverride ?? _prepareMemo.Value); }
        }

        internal static bool SortSkipActive
        {
            get { return PrepareMemo.SortAvailable && (SortOverride ?? _sortSkip.Value); }
        }

        internal static bool StackTableActive
        {
            // Has no runtime override and depends on two other switches: F7 turning prepare off
            // also turns this off without changing its own config value.
            get { return StackingMemo.Available && PrepareMemoActive && CleanupMemoActive && _stackTable.Value; }
        }

        internal static string ModeString
        {
            get
            {
                // Example: cleanup hook not installed and cache faulted gives "cache=OFF,
                // cleanup-skip=N/A, ..."; the cache is passed available=true, so it can show OFF
                // but never N/A.
                return
                    "cache=" + OnOff(CacheActive, true) +
                    ", cleanup-skip=" + OnOff(CleanupMemoActive, CleanupMemo.Available) +
                    ", prepare-skip=" + OnOff(PrepareMemoActive, PrepareMemo.PrepareAvailable) +
                    ", sort-skip=" + OnOff(SortSkipActive, PrepareMemo.SortAvailable) +
                    ", stack-table=" + OnOff(StackTableActive, StackingMemo.Available) +
                    (VerifyActive ? ", verify" : "");
            }
        }

        /// <summary>
        /// ON means in use, OFF means installed but switched off, N/A means the hook never became
        /// available.
        /// </summary>
        static string OnOff(bool active, bool available)
        {
            return active ? "ON" : (available ? "OFF" : "N/A");
        }
        /// <summary>
        /// Read live and widened to double for comparison with measured call times.
        /// </summary>
        internal static double LogThresholdMs { get { return _logThresholdMs.Value; } }

        void Awake()
        {
            // Assigned first because every Setup call below logs through Plugin.Log.
            Log = Logger;
            _cacheEnabled = Config.Bind("Cache", "Enabled", true,
                new ConfigDescription(
                    "Use the InstanceID index for PlayerData.GetUpgradeInstanceFromID. Toggle in game with F9.", null, MenuText.Label("perf.cache")));
            _verify = Config.Bind("Cache", "Verify", false,
                new ConfigDescription(
                    "Debug: run the original lookup on every call, compare it with the cache, and log mismatches. The original result is always used, so this is safe but slow.", null, MenuText.Label("perf.verify")));
            _cleanupMemo = Config.Bind("Cleanup", "SkipRedundant", true,
                new ConfigDescription(
                    "Skip GearData.Cleanup when it provably cannot remove anything (it runs on every step of EquippedUpgradeEnumerator). With Cache.Verify the original Cleanup still runs and is checked. Toggle in game with F8.", null, MenuText.Label("perf.cleanup")));
            _prepareMemo = Config.Bind("Walk", "SkipRedundantPrepare", true,
                new ConfigDescription(
                    "Skip the destroyed-check in GearData.PrepareUpgrades (run at the start of every equipped-upgrade walk) when it provably cannot remove anything. Toggle in game with F7 (together with SkipSortedSort).", null, MenuText.Label("perf.prepare")));
            _sortSkip = Config.Bind("Walk", "SkipSortedSort", true,
                new ConfigDescription(
                    "Skip equippedUpgrades.Sort() in PrepareUpgrades when the list is already strictly ascending, where sorting cannot change it. Toggle in game with F7 (together with SkipRedundantPrepare).", null, MenuText.Label("perf.sort")));
            _stackTable = Config.Bind("Walk", "StackingTable", true,
                new ConfigDescription(
                    "Answer GetStackingModifier / GetAppliedCount (how many copies of an upgrade come before this one) from a per-gear table instead of walking the equipped list on every call. Used only while the walk would provably change nothing; needs SkipRedundantPrepare and Cleanup.SkipRedundant. Toggle in game with F6.", null, MenuText.Label("perf.stacking")));
            _logThresholdMs = Config.Bind("Profiling", "LogThresholdMs", 1f,
                "Log ApplyUpgrades / ReapplyUpgrades calls that take at least this many milliseconds.");
            _detailedProfiling = Config.Bind("Profiling", "Detailed", false,
                "Install per-call profiling hooks (GetStackingModifier / GetAppliedCount timing, MoveNext and Cleanup counts, lookup timing). They add overhead to the hot path, so leave this off except when investigating. Needs a game restart.");
            _hotkeys = Config.Bind("Profiling", "Hotkeys", false,
                new ConfigDescription(
                    "F6: toggle stacking table, F7: toggle prepare+sort skip, F8: toggle cleanup skip, " +
                    "F9: toggle cache (all print and reset stats). F10: run benchmark. F11: print and reset stats. " +
                    "Off by default: switch these in the MODS tab of the options window instead.", null, MenuText.Label("perf.hotkeys")));
            _sessionFile = Config.Bind("Profiling", "SessionLogFile", true,
                "Also write this mod's log lines to BepInEx/UpgradeLagFix/logs/perf-<start time>.log, " +
                "one file per launch (LogOutput.log is overwritten on every launch). Needs a game restart.");
            _dumpSeconds = Config.Bind("Profiling", "StatsDumpSeconds", 120f,
                "Print and reset the stats (like F11) every this many seconds of real time. 0 turns it off. " +
                "Nothing is printed when no ApplyUpgrades ran since the last dump. Needs a game restart.");
            _dumpOnEvents = Config.Bind("Profiling", "StatsDumpOnEvents", true,
                "Also print and reset the stats on scene changes, when an Ouroboros room is completed, and on quit. " +
                "Needs a game restart.");
            // Subscribed before the loop below, so on a cache toggle the index is cleared before
            // OnModeChanged logs the new mode.
            _cacheEnabled.SettingChanged += (_, __) => InstanceCache.Clear();
            // Each entry that actually changes raises its own event, so F7, which writes two
            // entries, can log and reset the stats twice.
            foreach (ConfigEntry<bool> entry in new[] { _cacheEnabled, _verify, _cleanupMemo, _prepareMemo, _sortSkip, _stackTable })
                entry.SettingChanged += (_, __) => OnModeChanged();

            if (_hotkeys.Value)
            {
                // Keys and action labels are paired by index and must stay the same length.
                Key[] keys = { Key.F6, Key.F7, Key.F8, Key.F9, Key.F10, Key.F11 };
                string[] actions = { "toggle stacking table", "toggle prepare+sort skip", "toggle cleanup skip",
                    "toggle cache", "benchmark", "print stats" };
                for (int i = 0; i < keys.Length; i++)
                    MycopunkShared.Hotkeys.Register(this, keys[i], actions[i]);
            }
            MycopunkShared.Hotkeys.ReportConflicts(this);

            _harmony = new Harmony(Guid);
            // Order matters: PrepareMemo.Setup reads CleanupMemo.Available and
            // CleanupMemo.PrepAvailable to decide whether to install its prepare hook, so
            // CleanupMemo.Setup must run first.
            MycopunkShared.ModsMenu.Install(_harmony, this);
            Patches.ApplyAll(_harmony, _detailedProfiling.Value);
            CleanupMemo.Setup(_harmony);
            PrepareMemo.Setup(_harmony);
            StackingMemo.Setup(_harmony);
            SessionLog.Setup(_harmony, Log, _sessionFile.Value, _dumpSeconds.Value, _dumpOnEvents.Value);
            // Logged after every Setup, so ModeString already shows N/A for any hook that failed
            // to install.
            Log.LogInfo(Name + " " + Version + " loaded. " + ModeString +
                ", detailed profiling=" + _detailedProfiling.Value +
                (SessionLog.FilePath != null ? ", session log: " + SessionLog.FilePath : ""));
        }

        internal static void OnCacheFault(System.Exception e)
        {
            // Only the first fault clears the index and logs; later faults return here, so the
            // error appears once per session.
            if (_cacheFaulted) return;
            _cacheFaulted = true;
            InstanceCache.Clear();
            Log.LogError("Cache disabled after an unexpected error; falling back to the original lookup. " + e);
        }

        void OnApplicationQuit()
        {
            SessionLog.OnQuit();
        }

        void OnDestroy()
        {
            // OnApplicationQuit may already have called OnQuit; OnQuit disposes the file and nulls
            // it, so this second call does not dispose it again.
            SessionLog.OnQuit();
            // Null when Awake stopped before the Harmony instance was created.
            if (_harmony != null) _harmony.UnpatchSelf();
        }

        static void OnModeChanged()
        {
            // Runs inside a SettingChanged handler raised by the setter that Update or the mods
            // menu called; catching keeps a logging failure from escaping into that caller.
            try
            {
                Log.LogInfo(Stats.Summary("stats before toggle"));
                Stats.Reset();
                // CleanupMemo is cleared on every mode change, not only when the cleanup switch
                // flips.
                CleanupMemo.Clear();
                Log.LogInfo("Mode is now " + ModeString);
            }
            catch (System.Exception e)
            {
                Log.LogWarning("Mode change handling failed: " + e.Message);
            }
        }

        void Update()
        {
            // Ticked before the hotkey check, so periodic and event-driven stats dumps still
            // happen with hotkeys off.
            SessionLog.Tick();
            if (!_hotkeys.Value) return;
            // The new Input System (active here) has no Input singleton on this Unity version,
            // so the legacy Input.GetKeyDown calls threw every frame forever. Read the keyboard
            // through Keyboard.current instead.
            Keyboard keyboard;
            try { keyboard = Keyboard.current; } catch { return; }
            if (keyboard == null) return;
            // The else-if chain handles at most one key per frame, checked from F6 to F11.
            if (keyboard.f6Key.wasPressedThisFrame)
            {
                // Writing Value raises SettingChanged, which runs OnModeChanged; no stats call is
                // needed here.
                _stackTable.Value = !_stackTable.Value;
            }
            else if (keyboard.f7Key.wasPressedThisFrame)
            {
                // The new state comes from the prepare entry alone and is written to both: prepare
                // on with sort off becomes both off, realigning them.
                bool on = !_prepareMemo.Value;
                _prepareMemo.Value = on;
                _sortSkip.Value = on;
            }
            else if (keyboard.f8Key.wasPressedThisFrame)
            {
                _cleanupMemo.Value = !_cleanupMemo.Value;
            }
            else if (keyboard.f9Key.wasPressedThisFrame)
            {
                _cacheEnabled.Value = !_cacheEnabled.Value;
            }
            else if (keyboard.f10Key.wasPressedThisFrame)
            {
                Bench.Run();
            }
            else if (keyboard.f11Key.wasPressedThisFrame)
            {
                // Same summary-and-reset as a mode change, without changing any switch.
                Log.LogInfo(Stats.Summary("stats"));
                Stats.Reset();
            }
        }
    }
}
