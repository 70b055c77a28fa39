/*
 * Binds the config switches for a set of shortcuts around the game's upgrade handling, installs
 * the Harmony patches that apply them, and prints and resets performance stats when the mode
 * changes or a dump is due. Plugin.Awake binds the entries first, then sets up ModsMenu, Patches,
 * CleanupMemo, PrepareMemo, StackingMemo and SessionLog in that order. PrepareMemo reads
 * CleanupMemo's availability flags and generation counter, so it depends on CleanupMemo being set
 * up before it. PrepareMemo keeps one memo per gear-data object, which records the state of the
 * last PrepareUpgrades run that removed nothing. A later call can skip the body when that state
 * still holds. SessionLog is driven from Plugin.Update every frame and dumps Stats on a timer, on
 * scene or room events, and on quit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MycopunkShared;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UpgradeLagFix
{
    /// <summary>
    /// Entry point of the mod. The *Active properties combine each feature's availability (set
    /// during setup), an optional override from the mods menu, and the config value, and the
    /// patched code reads them on every call.
    /// </summary>
    [MycoMod(null, ModFlags.IsClientSide)]
    [BepInDependency("doku_macaron.mycopunk.modkit", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "solnerio.UpgradeLagFix";
        public const string Name = "Upgrade Lag Fix";
        public const string Version = "1.1.0";

        /// <summary>
        /// Assigned at the start of Awake; the other classes log through it, so it is null until
        /// Awake runs.
        /// </summary>
        internal static ManualLogSource Log;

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
        /// <summary>
        /// Set only by OnCacheFault and never cleared here, so once set, CacheActive stays false
        /// for the rest of the session whatever the override or config say.
        /// </summary>
        static bool _cacheFaulted;

        /// <summary>
        /// A non-null override wins over the config value: CacheOverride = false with the config
        /// set to true gives false.
        /// </summary>
        internal static bool CacheActive =>
            !_cacheFaulted && (CacheOverride ?? _cacheEnabled.Value);
        internal static bool VerifyActive => VerifyOverride ?? _verify.Value;
        internal static bool CleanupMemoActive =>
            CleanupMemo.Available && (CleanupOverride ?? _cleanupMemo.Value);
        internal static bool PrepareMemoActive =>
            PrepareMemo.PrepareAvailable && (PrepareOverride ?? _prepareMemo.Value);
        internal static bool SortSkipActive =>
            PrepareMemo.SortAvailable && (SortOverride ?? _sortSkip.Value);
        /// <summary>
        /// Has no menu override and also requires both memo features to be active, so turning off
        /// prepare-skip or cleanup-skip turns the stacking table off as well.
        /// </summary>
        internal static bool StackTableActive =>
            StackingMemo.Available && PrepareMemoActive && CleanupMemoActive
            && _stackTable.Value;

        /// <summary>
        /// Example result: "cache=ON, cleanup-skip=OFF, prepare-skip=N/A, sort-skip=ON,
        /// stack-table=OFF". The ", verify" suffix appears only while verify is active.
        /// </summary>
        internal static string ModeString =>
            "cache=" + OnOff(CacheActive, true)
            + ", cleanup-skip=" + OnOff(CleanupMemoActive, CleanupMemo.Available)
            + ", prepare-skip=" + OnOff(PrepareMemoActive, PrepareMemo.PrepareAvailable)
            + ", sort-skip=" + OnOff(SortSkipActive, PrepareMemo.SortAvailable)
            + ", stack-table=" + OnOff(StackTableActive, StackingMemo.Available)
            + (VerifyActive ? ", verify" : "");

        /// <summary>
        /// "N/A" means the feature's setup reported it unavailable, and "OFF" means it is available
        /// but switched off. The cache passes true for available, so it never shows N/A.
        /// </summary>
        static string OnOff(bool active, bool available)
        {
            return active ? "ON" : (available ? "OFF" : "N/A");
        }

        internal static double LogThresholdMs => _logThresholdMs.Value;

        // Overrides set from the mods menu; null means the config file value is used.
        internal static bool? CacheOverride;
        internal static bool? VerifyOverride;
        internal static bool? CleanupOverride;
        internal static bool? PrepareOverride;
        internal static bool? SortOverride;

        /// <summary>
        /// Config entries are bound before any patch is installed, because the patches and the
        /// properties above read them from the first call.
        /// </summary>
        void Awake()
        {
            Log = Logger;

            _cacheEnabled = Config.Bind("Cache", "Enabled", true,
                new ConfigDescription(
                    "Use the InstanceID index for PlayerData.GetUpgradeInstanceFromID. Toggle in game with F9.",
                    null, MenuText.Label("perf.cache")));
            _verify = Config.Bind("Cache", "Verify", false,
                new ConfigDescription(
                    "Debug: run the original lookup on every call, compare it with the cache, and log mismatches. The original result is always used, so this is safe but slow.",
                    null, MenuText.Label("perf.verify")));
            _cleanupMemo = Config.Bind("Cleanup", "SkipRedundant", true,
                new ConfigDescription(
                    "Skip GearData.Cleanup when it provably cannot remove anything (it runs on every step of EquippedUpgradeEnumerator). With Cache.Verify the original Cleanup still runs and is checked. Toggle in game with F8.",
                    null, MenuText.Label("perf.cleanup")));
            _prepareMemo = Config.Bind("Walk", "SkipRedundantPrepare", true,
                new ConfigDescription(
                    "Skip the destroyed-check in GearData.PrepareUpgrades (run at the start of every equipped-upgrade walk) when it provably cannot remove anything. Toggle in game with F7 (together with SkipSortedSort).",
                    null, MenuText.Label("perf.prepare")));
            _sortSkip = Config.Bind("Walk", "SkipSortedSort", true,
                new ConfigDescription(
                    "Skip equippedUpgrades.Sort() in PrepareUpgrades when the list is already strictly ascending, where sorting cannot change it. Toggle in game with F7 (together with SkipRedundantPrepare).",
                    null, MenuText.Label("perf.sort")));
            _stackTable = Config.Bind("Walk", "StackingTable", true,
                new ConfigDescription(
                    "Answer GetStackingModifier / GetAppliedCount (how many copies of an upgrade come before this one) from a per-gear table instead of walking the equipped list on every call. Used only while the walk would provably change nothing; needs SkipRedundantPrepare and Cleanup.SkipRedundant. Toggle in game with F6.",
                    null, MenuText.Label("perf.stacking")));
            _logThresholdMs = Config.Bind("Profiling", "LogThresholdMs", 1f,
                "Log ApplyUpgrades / ReapplyUpgrades calls that take at least this many milliseconds.");
            _detailedProfiling = Config.Bind("Profiling", "Detailed", false,
                "Install per-call profiling hooks (GetStackingModifier / GetAppliedCount timing, MoveNext and Cleanup counts, lookup timing). They add overhead to the hot path, so leave this off except when investigating. Needs a game restart.");
            _hotkeys = Config.Bind("Profiling", "Hotkeys", false,
                new ConfigDescription(
                    "F6: toggle stacking table, F7: toggle prepare+sort skip, F8: toggle cleanup skip, F9: toggle cache (all print and reset stats). F10: run benchmark. F11: print and reset stats. Off by default: switch these in the MODS tab of the options window instead.",
                    null, MenuText.Label("perf.hotkeys")));
            _sessionFile = Config.Bind("Profiling", "SessionLogFile", true,
                "Also write this mod's log lines to BepInEx/UpgradeLagFix/logs/perf-<start time>.log, one file per launch (LogOutput.log is overwritten on every launch). Needs a game restart.");
            _dumpSeconds = Config.Bind("Profiling", "StatsDumpSeconds", 120f,
                "Print and reset the stats (like F11) every this many seconds of real time. 0 turns it off. Nothing is printed when no ApplyUpgrades ran since the last dump. Needs a game restart.");
            _dumpOnEvents = Config.Bind("Profiling", "StatsDumpOnEvents", true,
                "Also print and reset the stats on scene changes, when an Ouroboros room is completed, and on quit. Needs a game restart.");

            // Any change to the cache switch empties InstanceCache, in addition to the mode-change
            // handling that is registered below.
            _cacheEnabled.SettingChanged += delegate { InstanceCache.Clear(); };
            // Each of these six switches triggers OnModeChanged when its value changes. The
            // profiling entries are not hooked and only take effect after a restart.
            foreach (ConfigEntry<bool> entry in new[] {
                _cacheEnabled, _verify, _cleanupMemo, _prepareMemo, _sortSkip, _stackTable })
            {
                entry.SettingChanged += delegate { OnModeChanged(); };
            }
            // Keys are registered only when hotkeys are enabled, but ReportConflicts is called in
            // either case.
            if (_hotkeys.Value)
            {
                Hotkeys.Register(this, Key.F6, "toggle stacking table");
                Hotkeys.Register(this, Key.F7, "toggle prepare+sort skip");
                Hotkeys.Register(this, Key.F8, "toggle cleanup skip");
                Hotkeys.Register(this, Key.F9, "toggle cache");
                Hotkeys.Register(this, Key.F10, "benchmark");
                Hotkeys.Register(this, Key.F11, "print stats");
            }
            Hotkeys.ReportConflicts(this);

            // Order matters: PrepareMemo.Setup checks CleanupMemo.Available and
            // CleanupMemo.PrepAvailable, so it runs after CleanupMemo.Setup.
            var harmony = new Harmony(Guid);
            ModsMenu.Install(harmony, this);
            Patches.ApplyAll(harmony, _detailedProfiling.Value);
            CleanupMemo.Setup(harmony);
            PrepareMemo.Setup(harmony);
            StackingMemo.Setup(harmony);
            SessionLog.Setup(harmony, Log, _sessionFile.Value,
                _dumpSeconds.Value, _dumpOnEvents.Value);
            Log.LogInfo(Name + " " + Version + " loaded. " + ModeString
                + ", detailed profiling=" + _detailedProfiling.Value
                + (SessionLog.FilePath != null ? ", session log: " + SessionLog.FilePath : ""));
        }

        /// <summary>
        /// Only the first fault clears the cache and logs the error; later calls return at once.
        /// </summary>
        internal static void OnCacheFault(Exception e)
        {
            if (_cacheFaulted) return;
            _cacheFaulted = true;
            InstanceCache.Clear();
            Log.LogError("Cache disabled after an unexpected error; falling back to the original lookup. " + e);
        }

        /// <summary>
        /// Both OnApplicationQuit and OnDestroy call OnQuit, so it can run twice. The first call
        /// nulls the session file, so the file is disposed only once.
        /// </summary>
        void OnApplicationQuit()
        {
            SessionLog.OnQuit();
        }

        void OnDestroy()
        {
            SessionLog.OnQuit();
        }

        /// <summary>
        /// Runs from SettingChanged, including changes made by the hotkeys below. Exceptions are
        /// caught and logged so that a failure here does not propagate into the code that set the
        /// value.
        /// </summary>
        static void OnModeChanged()
        {
            // Don't mix measurements from different modes (this also covers changes made in the MODS menu).
            try
            {
                Log.LogInfo(Stats.Summary("stats before toggle"));
                Stats.Reset();
                CleanupMemo.Clear();
                Log.LogInfo("Mode is now " + ModeString);
            }
            catch (Exception e)
            {
                Log.LogWarning("Mode change handling failed: " + e.Message);
            }
        }

        /// <summary>
        /// Tick runs every frame before the hotkey check, so timed and event dumps work even when
        /// hotkeys are off.
        /// </summary>
        void Update()
        {
            SessionLog.Tick();
            if (!_hotkeys.Value) return;
            Keyboard kb;
            // If reading Keyboard.current throws, the frame is skipped.
            try
            {
                kb = Keyboard.current;
            }
            catch
            {
                return;
            }
            if (kb == null) return;
            // The else-if chain handles at most one hotkey per frame. Setting a Value raises
            // SettingChanged, which in turn prints and resets the stats.
            if (kb.f6Key.wasPressedThisFrame)
            {
                _stackTable.Value = !_stackTable.Value;
            }
            else if (kb.f7Key.wasPressedThisFrame)
            {
                // Both entries get the inverse of the prepare switch, so a sort switch that
                // differs in the config file is brought back in line. Two assignments mean
                // OnModeChanged can run twice for one key press.
                bool newValue = !_prepareMemo.Value;
                _prepareMemo.Value = newValue;
                _sortSkip.Value = newValue;
            }
            else if (kb.f8Key.wasPressedThisFrame)
            {
                _cleanupMemo.Value = !_cleanupMemo.Value;
            }
            else if (kb.f9Key.wasPressedThisFrame)
            {
                _cacheEnabled.Value = !_cacheEnabled.Value;
            }
            else if (kb.f10Key.wasPressedThisFrame)
            {
                Bench.Run();
            }
            else if (kb.f11Key.wasPressedThisFrame)
            {
                Log.LogInfo(Stats.Summary("stats"));
                Stats.Reset();
            }
        }
    }

    /// <summary>
    /// Skips the body of GearData.PrepareUpgrades when its last run on the same
    /// gear data removed nothing and the equipped list has not changed since,
    /// and skips the List.Sort() call inside it when the list is already
    /// strictly ascending. If the expected call sites or fields are missing,
    /// the original method runs.
    /// Toggle in game with F7 (together with SkipSortedSort).
    /// </summary>
    internal static class PrepareMemo
    {
        /// <summary>
        /// Snapshot of the conditions after a PrepareUpgrades run that removed nothing. The memo
        /// holds while the generation, PlayerData, data dictionary and list object are all
        /// unchanged and the list version matches.
        /// </summary>
        sealed class Memo
        {
            public int Gen;
            public PlayerData Pd;
            public object Data;
            public List<PlayerData.UpgradeEquipData> List;
            public int VersionAfter;
        }

        /// <summary>
        /// Keyed by the gear-data object itself, so an entry goes away when that object is
        /// collected.
        /// </summary>
        static readonly ConditionalWeakTable<object, Memo> Memos =
            new ConditionalWeakTable<object, Memo>();

        static AccessTools.FieldRef<object, List<PlayerData.UpgradeEquipData>> _upsRef;
        /// <summary>
        /// Reads the private _version field of List&lt;T&gt;, which the list increments on each
        /// modification. A mismatch with VersionAfter means the list changed after the memo was
        /// taken.
        /// </summary>
        static AccessTools.FieldRef<List<PlayerData.UpgradeEquipData>, int> _versionRef;
        static AccessTools.FieldRef<PlayerData,
            Dictionary<int, List<UpgradeInfo>>> _dataRef;
        /// <summary>
        /// The parameterless Sort overload only; the transpiler replaces calls to exactly this
        /// MethodInfo.
        /// </summary>
        static MethodInfo _listSort;

        public static bool PrepareAvailable { get; private set; }
        public static bool SortAvailable { get; private set; }
        /// <summary>
        /// Cap on the number of logged mismatches, at 20 each.
        /// </summary>
        static int _mismatchLogs;
        static int _sortMismatchLogs;
        static int _sortSitesReplaced;

        /// <summary>
        /// The transpiler is applied even if the sort check then fails. In that case SortOrSkip
        /// always calls list.Sort(), so behaviour stays that of the unpatched method.
        /// </summary>
        public static void Setup(Harmony harmony)
        {
            var log = Plugin.Log;
            try
            {
                Type gdType = AccessTools.Inner(typeof(PlayerData), "GearData");
                _upsRef = AccessTools.FieldRefAccess<List<PlayerData.UpgradeEquipData>>(
                    gdType, "equippedUpgrades");
                _versionRef = AccessTools.FieldRefAccess<
                    List<PlayerData.UpgradeEquipData>, int>("_version");
                _dataRef = AccessTools.FieldRefAccess<PlayerData,
                    Dictionary<int, List<UpgradeInfo>>>("data");
                _listSort = AccessTools.Method(typeof(List<PlayerData.UpgradeEquipData>), "Sort",
                    Type.EmptyTypes);

                MethodInfo target = AccessTools.Method(gdType, "PrepareUpgrades");

                harmony.Patch(target, transpiler: new HarmonyMethod(
                    typeof(PrepareMemo), nameof(Sort_Transpiler)));
                // Exactly one rewritten call site is required: finding 0 or 2 sites leaves
                // SortAvailable false.
                SortAvailable = _sortSitesReplaced == 1;
                if (!SortAvailable)
                {
                    log.LogWarning("Sort skip disabled: expected 1 List.Sort() call in PrepareUpgrades, found " + _sortSitesReplaced);
                }

                // The prefix and finalizer use CleanupMemo.PrepGen as the invalidation counter, so
                // without it no memo could ever be trusted.
                if (CleanupMemo.Available && CleanupMemo.PrepAvailable)
                {
                    harmony.Patch(target, prefix: new HarmonyMethod(
                        typeof(PrepareMemo), nameof(Prepare_Prefix)),
                        finalizer: new HarmonyMethod(
                        typeof(PrepareMemo), nameof(Prepare_Finalizer)));
                    PrepareAvailable = true;
                }
                else
                {
                    log.LogWarning("Prepare memo disabled: generation tracking is not available");
                }
                log.LogInfo("Prepare memo: destroyed-check skip " + (PrepareAvailable ? "ready" : "N/A")
                    + ", sort skip " + (SortAvailable ? "ready" : "N/A"));
            }
            catch (Exception e)
            {
                // A failure anywhere in setup turns off both skips. The properties in Plugin then
                // report N/A.
                PrepareAvailable = false;
                SortAvailable = false;
                log.LogError("Prepare memo setup failed, feature disabled: " + e);
            }
        }

        /// <summary>
        /// True when PrepareUpgrades last ran on this gear data in the current
        /// generation, for the same PlayerData and data dictionary, without
        /// removing anything, and the list version is still the one it left.
        /// </summary>
        internal static bool IsClean(object gearData,
            List<PlayerData.UpgradeEquipData> ups, PlayerData pd)
        {
            // Same match as the fast path in Prepare_Prefix. It returns false whenever the feature
            // is off or the inputs are null, which makes callers fall back to walking the list.
            if (!Plugin.PrepareMemoActive || ups == null || pd == null)
                return false;

            Memo m;
            return Memos.TryGetValue(gearData, out m)
                && m.Gen == CleanupMemo.PrepGen
                && ReferenceEquals(m.Pd, pd)
                && ReferenceEquals(m.Data, _dataRef(pd))
                && ReferenceEquals(m.List, ups)
                && _versionRef(ups) == m.VersionAfter;
        }

        /// <summary>
        /// Records a new list version as still clean.
        /// </summary>
        internal static void AdvanceVersion(object gearData, int version)
        {
            // Does nothing when no memo exists, so it can only extend an existing clean state and
            // never create one.
            Memo m;
            if (Memos.TryGetValue(gearData, out m))
            {
                m.VersionAfter = version;
            }
        }

        /// <summary>
        /// Turns each call or callvirt of List.Sort() into a call of the static SortOrSkip. The
        /// list that was the receiver on the stack becomes the helper's only argument, so the stack
        /// layout is unchanged.
        /// </summary>
        static IEnumerable<CodeInstruction> Sort_Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo helper = AccessTools.Method(typeof(PrepareMemo), "SortOrSkip");
            int replaced = 0;
            foreach (var inst in instructions)
            {
                if ((inst.opcode == OpCodes.Callvirt || inst.opcode == OpCodes.Call)
                    && inst.operand is MethodInfo m && m == _listSort)
                {
                    inst.opcode = OpCodes.Call;
                    inst.operand = helper;
                    replaced++;
                }
                yield return inst;
            }
            // Runs after the last instruction is yielded, that is when Harmony has consumed the
            // whole sequence.
            _sortSitesReplaced = replaced;
        }

        /// <summary>
        /// Called from the rewritten site inside PrepareUpgrades and from Prepare_Prefix's fast
        /// path.
        /// </summary>
        public static void SortOrSkip(
            List<PlayerData.UpgradeEquipData> list)
        {
            if (!Plugin.SortSkipActive || !SortAvailable)
            {
                list.Sort();
                return;
            }
            // Only skip when the list is already sorted strictly ascending: then the sort
            // cannot change the order.
            int count = list.Count;
            bool sorted = true;
            // A list with 0 or 1 elements counts as sorted, and the sort is skipped.
            if (count > 1)
            {
                IComparer<PlayerData.UpgradeEquipData> cmp =
                    Comparer<PlayerData.UpgradeEquipData>.Default;
                try
                {
                    PlayerData.UpgradeEquipData prev = list[0];
                    for (int i = 1; i < count; i++)
                    {
                        PlayerData.UpgradeEquipData cur = list[i];
                        // Equal neighbours also force a real sort: for comparer results on
                        // [1,3,3], the pair at i=2 compares as 0, so sorted becomes false and
                        // Sort() runs.
                        if (cmp.Compare(prev, cur) >= 0) { sorted = false; break; }
                        prev = cur;
                    }
                }
                catch
                {
                    // Don't break the game over a mod bug: if compare throws, let the sort run.
                    sorted = false;
                }
            }
            if (!sorted)
            {
                Stats.SortRun++;
                list.Sort();
                return;
            }
            if (Plugin.VerifyActive && count > 1)
            {
                VerifySorted(list);
            }
            // Sort() bumps the list version; keep that effect when skipping it.
            _versionRef(list) = _versionRef(list) + 1;
            Stats.SortSkipped++;
        }

        /// <summary>
        /// Sorts a copy and compares it field by field with the kept order. It stops at the first
        /// difference and never changes the list itself.
        /// </summary>
        static void VerifySorted(List<PlayerData.UpgradeEquipData> list)
        {
            Stats.SortVerifyChecks++;
            var reference = new List<PlayerData.UpgradeEquipData>(list);
            reference.Sort();
            for (int i = 0; i < list.Count; i++)
            {
                var a = list[i];
                var b = reference[i];
                if (a.upgradeID != b.upgradeID || a.x != b.x || a.y != b.y || a.rotation != b.rotation)
                {
                    Stats.SortVerifyMismatches++;
                    if (_sortMismatchLogs++ < 20)
                    {
                        Plugin.Log.LogError("SORT VERIFY MISMATCH at " + i
                            + ": kept #" + a.upgradeID + ", Sort() gives #" + b.upgradeID);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Passed from Prepare_Prefix to Prepare_Finalizer through Harmony's __state. Track is
        /// false when the prefix did not take a snapshot.
        /// </summary>
        public struct State
        {
            public bool Track;
            public bool ExpectNoop;
            public int Gen;
            public List<PlayerData.UpgradeEquipData> List;
            public int CountBefore;
        }

        /// <summary>
        /// Returns false to skip the original body. It does this only when the memo matches and
        /// verify is off; every other path lets PrepareUpgrades run and records a snapshot for the
        /// finalizer.
        /// </summary>
        static bool Prepare_Prefix(object __instance, bool sort, out State __state)
        {
            __state = default(State);
            if (!Plugin.PrepareMemoActive) return true;
            var list = _upsRef(__instance);
            if (list == null) return true;
            PlayerData pd = PlayerData.Instance;
            if (pd == null) return true;

            Memo m;
            if (Memos.TryGetValue(__instance, out m)
                && m.Gen == CleanupMemo.PrepGen
                && ReferenceEquals(m.Pd, pd)
                && ReferenceEquals(m.Data, _dataRef(pd))
                && ReferenceEquals(m.List, list)
                && _versionRef(list) == m.VersionAfter)
            {
                // The last run removed nothing and the list is unchanged since.
                if (!Plugin.VerifyActive)
                {
                    // Only the sort is left to do.
                    if (sort) SortOrSkip(list);
                    // Re-reads the version because SortOrSkip increments it. If the memo held 7
                    // and the sort ran or was skipped, it becomes 8, so the next call still
                    // matches.
                    m.VersionAfter = _versionRef(list);
                    Stats.PrepareSkipped++;
                    return false;
                }
                // In verify mode the original still runs, and the finalizer checks that it removed
                // nothing.
                __state.ExpectNoop = true;
            }

            __state.Track = true;
            __state.Gen = CleanupMemo.PrepGen;
            __state.List = list;
            // The finalizer treats a run as a no-op only when the list is the same object and its
            // count is unchanged.
            __state.CountBefore = list.Count;
            return true;
        }

        /// <summary>
        /// Runs even when PrepareUpgrades throws. The exception is returned unchanged, so it still
        /// propagates.
        /// </summary>
        static Exception Prepare_Finalizer(Exception __exception, object __instance, State __state)
        {
            if (!__state.Track) return __exception;
            Stats.PrepareRun++;
            var list = _upsRef(__instance);
            bool commit = __exception == null
                && ReferenceEquals(list, __state.List)
                && list.Count == __state.CountBefore;
            if (__state.ExpectNoop)
            {
                Stats.PrepareVerifyChecks++;
                if (!commit)
                {
                    Stats.PrepareVerifyMismatches++;
                    if (_mismatchLogs++ < 20)
                    {
                        Plugin.Log.LogError("PREPARE VERIFY MISMATCH: memo said no-op but PrepareUpgrades removed entries");
                    }
                }
            }
            // The old memo is always dropped first. ConditionalWeakTable.Add throws if the key is
            // already present, and a failed run must not leave a stale clean state behind.
            Memos.Remove(__instance);
            // If PrepGen moved while the method ran, no memo is stored, so a run that straddled an
            // invalidation is never trusted.
            if (commit && __state.Gen == CleanupMemo.PrepGen)
            {
                PlayerData pd = PlayerData.Instance;
                if (pd != null)
                {
                    Memos.Add(__instance, new Memo
                    {
                        Gen = __state.Gen,
                        Pd = pd,
                        Data = _dataRef(pd),
                        List = list,
                        VersionAfter = _versionRef(list)
                    });
                }
            }
            return __exception;
        }
    }

    /// <summary>
    /// Decides when Stats is printed and reset: on a real-time interval, on requested events, or at
    /// quit. It can also mirror the log into a per-launch session file.
    /// </summary>
    static class SessionLog
    {
        static MycopunkShared.SessionLogFile _file;
        static float _intervalSeconds;
        static bool _onEvents;
        static float _nextDump;
        static string _pendingReason;

        public static string FilePath => _file?.FilePath;

        public static void Setup(Harmony harmony, ManualLogSource log,
            bool toFile, float intervalSeconds, bool onEvents)
        {
            _intervalSeconds = intervalSeconds;
            _onEvents = onEvents;
            // An interval of 0 or less puts the next dump at float.MaxValue, so the timer never
            // fires.
            _nextDump = intervalSeconds > 0f ? Time.realtimeSinceStartup + intervalSeconds
                : float.MaxValue;
            if (toFile) _file = SessionLogFile.Open(log, "UpgradeLagFix", "perf");
            if (onEvents)
            {
                UnityEngine.SceneManagement.SceneManager.activeSceneChanged += ActiveSceneChanged;
                try
                {
                    // AccessTools.Method returns null when the method is absent, which only
                    // produces a warning.
                    MethodInfo room = AccessTools.Method(typeof(OuroMission), "OnRoomCompleted");
                    if (room != null)
                    {
                        harmony.Patch(room, postfix: new HarmonyMethod(
                            typeof(SessionLog), nameof(RoomCompleted_Postfix)));
                    }
                    else
                    {
                        log.LogWarning("OuroMission.OnRoomCompleted not found; no stats dump per room");
                    }
                }
                catch (Exception e)
                {
                    log.LogWarning("Could not hook OuroMission.OnRoomCompleted: " + e.Message);
                }
            }
        }

        static void RoomCompleted_Postfix()
        {
            Request("ouroboros room completed");
        }

        static void ActiveSceneChanged(UnityEngine.SceneManagement.Scene from,
            UnityEngine.SceneManagement.Scene to)
        {
            Request("scene " + from.name + " -> " + to.name);
        }

        /// <summary>
        /// Events that fire in the same frame are merged into one reason, for example "scene A
        /// -&gt; B; ouroboros room completed".
        /// </summary>
        static void Request(string reason)
        {
            if (!_onEvents) return;
            // Collect the reasons and dump once at the next tick.
            _pendingReason = _pendingReason == null ? reason : _pendingReason + "; " + reason;
        }

        /// <summary>
        /// A pending event reason takes priority over the timer. Any dump restarts the interval:
        /// with 120 s and a scene change at 100 s, the next timed dump comes at 220 s.
        /// </summary>
        public static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            string reason;
            if (_pendingReason != null)
            {
                reason = "auto stats: " + _pendingReason;
                _pendingReason = null;
            }
            else if (now >= _nextDump)
            {
                reason = "auto stats: every " + _intervalSeconds.ToString("0") + " s";
            }
            else return;
            Dump(reason);
            if (_intervalSeconds > 0f) _nextDump = now + _intervalSeconds;
        }

        /// <summary>
        /// The handler is removed even if it was never added, which is a no-op for C# events.
        /// </summary>
        public static void OnQuit()
        {
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= ActiveSceneChanged;
            Dump("auto stats: quit");
            _file?.Dispose();
            _file = null;
        }

        /// <summary>
        /// Skipped when no ApplyUpgrades activity was recorded. The reason is still consumed by
        /// Tick, so a skipped event dump is not retried.
        /// </summary>
        static void Dump(string title)
        {
            if (!Stats.HasApplyActivity) return;
            Plugin.Log.LogInfo(Stats.Summary(title));
            Stats.Reset();
        }
    }
}
