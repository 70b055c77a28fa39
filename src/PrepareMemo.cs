/*
 * Avoids repeated work in GearData.PrepareUpgrades. A transpiler reroutes its List.Sort() call
 * through SortOrSkip. A prefix/finalizer pair records, per gear, that a run removed nothing, and
 * skips later runs while the generation from CleanupMemo, the PlayerData instance, its data
 * object, the list reference and the list's private _version all still match. IsClean lets other
 * code ask whether that memo holds, and AdvanceVersion moves its expected version forward. Setup
 * must run after CleanupMemo.Setup.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using BepInEx.Logging;

namespace UpgradeLagFix
{
    // GearData.PrepareUpgrades runs at the start of EVERY equipped-upgrade walk, even when the
    // previous walk already left the list clean, and may end with equippedUpgrades.Sort().
    // This memoizes a successful destroyed-entry scan per gear/list/list-version, and skips
    // List.Sort when the list is already strictly ascending.
    // The destroyed-check skip requires CleanupMemo.
    internal static class PrepareMemo
    {
        /// <summary>
        /// Weak keys: a memo never keeps a GearData alive, and its entry goes away with the gear.
        /// </summary>
        static readonly ConditionalWeakTable<PlayerData.GearData, Memo> Memos =
            new ConditionalWeakTable<PlayerData.GearData, Memo>();
        /// <summary>
        /// Matches only the parameterless overload; Sort(Comparison) or Sort(IComparer) calls are
        /// left untouched.
        /// </summary>
        static readonly MethodInfo ListSort =
            AccessTools.Method(typeof(List<PlayerData.UpgradeEquipData>), "Sort", Type.EmptyTypes);
        /// <summary>
        /// List&lt;T&gt; increments _version on every mutation, including Sort, so equality with a
        /// stored value shows the list was not changed since then.
        /// </summary>
        static AccessTools.FieldRef<List<PlayerData.UpgradeEquipData>, int> _versionRef;

        /// <summary>
        /// Snapshot of a clean run; every field must match the current state for a memo hit.
        /// </summary>
        sealed class Memo
        {
            public int Gen;
            public PlayerData Pd;
            public object Data;
            public List<PlayerData.UpgradeEquipData> List;
            public int VersionAfter;
        }

        public static bool PrepareAvailable { get; private set; }
        public static bool SortAvailable { get; private set; }

        /// <summary>
        /// Each counter caps its error logs at 20.
        /// </summary>
        static int _mismatchLogs;
        static int _sortMismatchLogs;
        static int _sortSitesReplaced;

        /// <summary>
        /// Any exception leaves both features off. If it comes after SortPatch is applied, the
        /// rerouted call still ends in a plain list.Sort(), because SortOrSkip checks
        /// SortAvailable.
        /// </summary>
        public static void Setup(Harmony harmony)
        {
            ManualLogSource log = Plugin.Log;
            try
            {
                _versionRef = AccessTools.FieldRefAccess<List<PlayerData.UpgradeEquipData>, int>("_version");
                harmony.CreateClassProcessor(typeof(SortPatch)).Patch();
                // The transpiler ran inside Patch, so the count is final here. With 0 or 2 sites
                // the flag stays false, and any rerouted site just sorts.
                SortAvailable = _sortSitesReplaced == 1;
                if (!SortAvailable) log.LogWarning("Sort skip disabled: expected 1 List.Sort() call in PrepareUpgrades, found " + _sortSitesReplaced);
                // The memo is keyed by CleanupMemo.PrepGen, so without generation tracking the
                // prepare hook is not installed at all.
                if (CleanupMemo.Available && CleanupMemo.PrepAvailable)
                {
                    harmony.CreateClassProcessor(typeof(PreparePatch)).Patch();
                    PrepareAvailable = true;
                }
                else log.LogWarning("Prepare memo disabled: generation tracking is not available");
                log.LogInfo("Prepare memo: destroyed-check skip " + (PrepareAvailable ? "ready" : "N/A") +
                    ", sort skip " + (SortAvailable ? "ready" : "N/A"));
            }
            catch (Exception e)
            {
                PrepareAvailable = false;
                SortAvailable = false;
                log.LogError("Prepare memo setup failed, feature disabled: " + e);
            }
        }

        // True when the memo for this gear still matches the current generation, player data,
        // list and list version.
        internal static bool IsClean(PlayerData.GearData gearData, List<PlayerData.UpgradeEquipData> ups, PlayerData pd)
        {
            // Returns false whenever the feature is off or an input is null; callers then fall
            // back to the normal walk.
            if (!Plugin.PrepareMemoActive || ups == null || pd == null) return false;
            Memo memo;
            return Memos.TryGetValue(gearData, out memo)
                && memo.Gen == CleanupMemo.PrepGen
                && memo.Pd == pd
                && ReferenceEquals(memo.Data, pd.data)
                && ReferenceEquals(memo.List, ups)
                && _versionRef(ups) == memo.VersionAfter;
        }

        // Without a memo to update, this does nothing.
        internal static void AdvanceVersion(PlayerData.GearData gearData, int version)
        {
            // The next IsClean or prefix check accepts the list at this version instead of the
            // recorded one.
            Memo memo;
            if (Memos.TryGetValue(gearData, out memo))
                memo.VersionAfter = version;
        }

        // Replacement for List.Sort() inside PrepareUpgrades (IL see SortPatch).
        public static void SortOrSkip(List<PlayerData.UpgradeEquipData> list)
        {
            // Switched off or not verified at setup: behaves exactly like the original call.
            if (!Plugin.SortSkipActive || !SortAvailable)
            {
                list.Sort();
                return;
            }
            int n = list.Count;
            // Lists of 0 or 1 entries count as sorted and are always skipped.
            bool ascending = true;
            if (n > 1)
            {
                // The default comparer is what List.Sort() uses.
                Comparer<PlayerData.UpgradeEquipData> cmp = Comparer<PlayerData.UpgradeEquipData>.Default;
                try
                {
                    PlayerData.UpgradeEquipData prev = list[0];
                    for (int i = 1; i < n; i++)
                    {
                        PlayerData.UpgradeEquipData x = list[i];
                        // Equal neighbours count as unsorted because List.Sort is unstable and may
                        // swap them; for example, ids 1, 2, 2 compare 0 at the last pair and are
                        // really sorted.
                        if (cmp.Compare(prev, x) >= 0) { ascending = false; break; }
                        prev = x;
                    }
                }
                catch { ascending = false; } // whatever Sort would do, it is not skipping
            }
            if (!ascending)
            {
                Stats.SortRun++;
                list.Sort();
                return;
            }
            // Verification only covers the skipped path; a real Sort needs no check.
            if (Plugin.VerifyActive && n > 1) VerifySorted(list);
            // List.Sort() advances _version, so do the same.
            _versionRef(list)++;
            Stats.SortSkipped++;
        }

        // Sort() on a clean list must be a no-op, or skipping it changes the walk order.
        static void VerifySorted(List<PlayerData.UpgradeEquipData> list)
        {
            Stats.SortVerifyChecks++;
            // Sorts a copy and compares field by field, so the kept list itself is never reordered
            // by the check.
            List<PlayerData.UpgradeEquipData> clone = new List<PlayerData.UpgradeEquipData>(list);
            clone.Sort();
            for (int i = 0; i < list.Count; i++)
            {
                PlayerData.UpgradeEquipData a = list[i];
                PlayerData.UpgradeEquipData b = clone[i];
                if (a.upgradeID != b.upgradeID || a.x != b.x || a.y != b.y || a.rotation != b.rotation)
                {
                    Stats.SortVerifyMismatches++;
                    // Stops at the first differing index per call.
                    if (_sortMismatchLogs++ < 20)
                        Plugin.Log.LogError("SORT VERIFY MISMATCH at " + i + ": kept #" + a.upgradeID + ", Sort() gives #" + b.upgradeID);
                    return;
                }
            }
        }

        // List<UpgradeEquipData>.Sort() calls inside PrepareUpgrades -> our helper.
        // Setup checks that exactly one call was replaced.
        [HarmonyPatch(typeof(PlayerData.GearData), "PrepareUpgrades")]
        static class SortPatch
        {
            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                MethodInfo helper = AccessTools.Method(typeof(PrepareMemo), "SortOrSkip");
                int replaced = 0;
                foreach (CodeInstruction inst in instructions)
                {
                    // Both opcodes are checked, since the call site may be emitted either way.
                    if (inst.opcode == OpCodes.Callvirt || inst.opcode == OpCodes.Call)
                    {
                        MethodInfo m = inst.operand as MethodInfo;
                        if (m != null && m == ListSort)
                        {
                            // The helper is static, so it takes Call; the list already on the
                            // stack becomes its argument.
                            inst.opcode = OpCodes.Call;
                            inst.operand = helper;
                            replaced++;
                        }
                    }
                    yield return inst;
                }
                // Runs only after Harmony has enumerated every instruction, which happens inside
                // Patch, before Setup reads the count.
                _sortSitesReplaced = replaced;
            }
        }

        /// <summary>
        /// Passed from prefix to finalizer: Track asks the finalizer to do bookkeeping; ExpectNoop
        /// marks a memo hit that is being run anyway under Verify.
        /// </summary>
        public struct State
        {
            public bool Track;
            public bool ExpectNoop;
            public int Gen;
            public List<PlayerData.UpgradeEquipData> List;
            public int CountBefore;
        }

        [HarmonyPatch(typeof(PlayerData.GearData), "PrepareUpgrades")]
        static class PreparePatch
        {
            [HarmonyPrefix]
            static bool Prefix(PlayerData.GearData __instance, bool sort, out State __state)
            {
                __state = default(State);
                if (!Plugin.PrepareMemoActive) return true;
                List<PlayerData.UpgradeEquipData> ups = __instance.equippedUpgrades;
                if (ups == null) return true;
                PlayerData pd = PlayerData.Instance;
                if (pd == null) return true;
                Memo memo;
                // Same match test as IsClean.
                if (Memos.TryGetValue(__instance, out memo)
                    && memo.Gen == CleanupMemo.PrepGen
                    && memo.Pd == pd
                    && ReferenceEquals(memo.Data, pd.data)
                    && ReferenceEquals(memo.List, ups)
                    && _versionRef(ups) == memo.VersionAfter)
                {
                    // The skip still honours sort, and VersionAfter is re-read because SortOrSkip
                    // bumps _version either way: for example, 7 becomes 8, and the memo stores 8
                    // so the next call matches.
                    if (!Plugin.VerifyActive)
                    {
                        if (sort) SortOrSkip(ups);
                        memo.VersionAfter = _versionRef(ups);
                        Stats.PrepareSkipped++;
                        return false;
                    }
                    // Under Verify the original runs, and the finalizer checks that it really
                    // removed nothing.
                    __state.ExpectNoop = true;
                }
                __state.Track = true;
                // Captured so that, if the generation changes during the call, the finalizer
                // refuses to memoize.
                __state.Gen = CleanupMemo.PrepGen;
                __state.List = ups;
                __state.CountBefore = ups.Count;
                return true;
            }

            // Finalizer so an exception in the real call also drops the memo.
            [HarmonyFinalizer]
            static Exception Finalizer(Exception __exception, PlayerData.GearData __instance, ref State __state)
            {
                if (!__state.Track) return __exception;
                Stats.PrepareRun++;
                List<PlayerData.UpgradeEquipData> ups = __instance.equippedUpgrades;
                // An unchanged count on the same list shows the destroyed-check removed nothing;
                // an exception or a replaced list counts as unclean.
                bool clean = __exception == null && ReferenceEquals(ups, __state.List) && ups.Count == __state.CountBefore;
                if (__state.ExpectNoop)
                {
                    Stats.PrepareVerifyChecks++;
                    if (!clean)
                    {
                        Stats.PrepareVerifyMismatches++;
                        if (_mismatchLogs++ < 20) Plugin.Log.LogError("PREPARE VERIFY MISMATCH: memo said no-op but PrepareUpgrades removed entries");
                    }
                }
                // Removed first because ConditionalWeakTable.Add throws on an existing key; an
                // unclean run therefore leaves no memo.
                Memos.Remove(__instance);
                // Only a clean finish in the same generation is memoized.
                if (clean && __state.Gen == CleanupMemo.PrepGen)
                {
                    PlayerData pd = PlayerData.Instance;
                    if (pd != null)
                        Memos.Add(__instance, new Memo { Gen = __state.Gen, Pd = pd, Data = pd.data, List = ups, VersionAfter = _versionRef(ups) });
                }
                // Returned unchanged, so the original exception still propagates to the caller.
                return __exception;
            }
        }
    }
}
