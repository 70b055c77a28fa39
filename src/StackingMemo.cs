using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace UpgradeLagFix;

// GetStackingModifier (called once per equipped upgrade during every unit's stat
// recalculation) and GetAppliedCount(instance) both walk the whole equippedUpgrades list
// per call. Every call needs only two numbers about the gear's current list: how many
// entries name the same Upgrade as the queried instance, and the position of the queried
// instance's own first occurrence. The single pass below computes both for every instance
// at once, keyed on the list version and the cleanup/prepare generations.
//
// A miss leaves the original method running on the real list; after every original run
// the table is re-keyed, so a missed change costs a rebuild rather than a wrong answer.
internal static class StackingMemo
{
    /// <summary>
    /// Per-call bookkeeping passed from a prefix to its finalizer. Track false means the finalizer
    /// does nothing, either because the call was never cacheable or because Commit already did the
    /// finalizer's work.
    /// </summary>
    public struct State
    {
        public bool Track;
        public object Gd;
        public List<PlayerData.UpgradeEquipData> Ups;
        public int VerBefore;
        public int CountBefore;
        public int Gen;
        public int PrepGen;
        public bool TableUsable;
        public bool HasPrediction;
        public int PredCount;
        public bool PredFound;
    }

    /// <summary>
    /// Keyed weakly on the gear-data object, so a table lives only as long as its gear data and
    /// needs no explicit removal.
    /// </summary>
    private static readonly ConditionalWeakTable<object, Table> Tables = new();

    public static bool Available { get; private set; }

    public static void Setup(Harmony harmony)
    {
        var log = Plugin.Log;
        try
        {
            // The table's keys rely on both memos' generations and their IsClean answers, so
            // without them a stale table could never be detected.
            if (!CleanupMemo.Available || !PrepareMemo.PrepareAvailable)
            {
                log.LogWarning("Stacking table disabled: needs both the cleanup and the prepare memo");
                return;
            }

            // Field refs read equippedUpgrades, the list's private _version and PlayerData.data
            // directly, without invoking game code on every query.
            _upsRef = AccessTools.FieldRefAccess<List<PlayerData.UpgradeEquipData>>(
                AccessTools.Inner(typeof(PlayerData), "GearData"), "equippedUpgrades");
            _versionRef = AccessTools.FieldRefAccess<List<PlayerData.UpgradeEquipData>, int>("_version");
            _dataRef = AccessTools.FieldRefAccess<PlayerData, Dictionary<int, List<UpgradeInfo>>>("data");

            // Explicit parameter types so each lookup binds to exactly this overload.
            var mStack = AccessTools.Method(typeof(UpgradeProperty), "GetStackingModifier",
                [typeof(IUpgradable), typeof(UpgradeInstance), typeof(float), typeof(bool), typeof(int).MakeByRefType()]);
            var mApplied = AccessTools.Method(typeof(UpgradeProperty), "GetAppliedCount",
                [typeof(IUpgradable), typeof(UpgradeInstance), typeof(bool)]);
            if (mStack == null || mApplied == null)
            {
                log.LogWarning("Stacking table disabled: GetStackingModifier/GetAppliedCount signature not found");
                return;
            }

            harmony.Patch(mStack,
                prefix: new HarmonyMethod(typeof(StackingMemo), nameof(Stacking_Prefix)),
                finalizer: new HarmonyMethod(typeof(StackingMemo), nameof(Stacking_Finalizer)));
            harmony.Patch(mApplied,
                prefix: new HarmonyMethod(typeof(StackingMemo), nameof(Applied_Prefix)),
                finalizer: new HarmonyMethod(typeof(StackingMemo), nameof(Applied_Finalizer)));
            Available = true;
            log.LogInfo("Stacking table ready");
        }
        catch (Exception ex)
        {
            Available = false;
            log.LogError("Stacking table setup failed, feature disabled: " + ex);
        }
    }

    /// <summary>
    /// Answers locally only when Begin accepts the call and verify is off. Otherwise it returns
    /// true, the original runs, and the finalizer re-keys the table.
    /// </summary>
    private static bool Stacking_Prefix(IUpgradable gear, UpgradeInstance instance, float coefficient, bool mustBeEquipped,
        ref int prevCount, ref float __result, out State __state)
    {
        if (!Begin(gear, instance, out __state, out int cnt, out bool found)) return true;

        // Verify never lets the derived value stand: the prediction is compared with this
        // call's own original run in the finalizer, so a mispredict can only log.
        if (Plugin.VerifyActive)
        {
            __state.HasPrediction = true;
            __state.PredCount = cnt;
            __state.PredFound = found;
            return true;
        }

        Commit(ref __state);

        // Matches the original's two outcomes. An instance not in the list with mustBeEquipped
        // gives count 0 and modifier 1. Otherwise it is count * coefficient + 1, e.g. 3 earlier
        // copies at 0.1 gives 1.3.
        if (mustBeEquipped && !found)
        {
            prevCount = 0;
            __result = 1f;
        }
        else
        {
            prevCount = cnt;
            __result = cnt * coefficient + 1f;
        }
        return false;
    }

    private static Exception Stacking_Finalizer(Exception __exception, UpgradeInstance instance, float coefficient,
        bool mustBeEquipped, int prevCount, float __result, State __state)
    {
        if (!__state.Track) return __exception;

        // A throwing original produced no usable return value, so only comparable runs are
        // checked.
        if (__state.HasPrediction && __exception == null)
        {
            int expCount = mustBeEquipped && !__state.PredFound ? 0 : __state.PredCount;
            float expResult = mustBeEquipped && !__state.PredFound ? 1f : __state.PredCount * coefficient + 1f;
            // The floats are compared bit for bit, so any rounding difference from the original,
            // even a tiny one, counts as a mismatch.
            Check(expCount == prevCount && BitConverter.SingleToInt32Bits(expResult) == BitConverter.SingleToInt32Bits(__result),
                "GetStackingModifier", instance, $"table count {expCount} / {expResult:R}, original {prevCount} / {__result:R}");
        }

        // Runs even when the original threw. AfterOriginal then invalidates the table instead of
        // trusting a partly run original.
        AfterOriginal(ref __state, __exception);
        return __exception;
    }

    private static bool Applied_Prefix(IUpgradable gear, UpgradeInstance instance, bool mustBeEquipped, ref int __result, out State __state)
    {
        if (!Begin(gear, instance, out __state, out int cnt, out bool found)) return true;
        if (Plugin.VerifyActive)
        {
            __state.HasPrediction = true;
            __state.PredCount = cnt;
            __state.PredFound = found;
            return true;
        }

        Commit(ref __state);
        // Same rule as the stacking prefix: a missing instance with mustBeEquipped gives 0,
        // otherwise the first-occurrence rank or the total.
        __result = mustBeEquipped && !found ? 0 : cnt;
        return false;
    }

    private static Exception Applied_Finalizer(Exception __exception, UpgradeInstance instance, bool mustBeEquipped,
        int __result, State __state)
    {
        if (!__state.Track) return __exception;
        if (__state.HasPrediction && __exception == null)
        {
            int exp = mustBeEquipped && !__state.PredFound ? 0 : __state.PredCount;
            Check(exp == __result, "GetAppliedCount", instance, $"table {exp}, original {__result}");
        }

        AfterOriginal(ref __state, __exception);
        return __exception;
    }

    // Resolves the gear whose equippedUpgrades list is walked: the prefab, a character's
    // utility item mapped to its character, and the global object mapped to the local
    // player's character.
    private static IUpgradable ResolveWalkTarget(IUpgradable gear)
    {
        // The MonoBehaviour branch compares by reference against each character's UtilityItem. If
        // several match, the last one wins.
        var walk = gear.Prefab ?? gear;
        if (walk is MonoBehaviour mb)
        {
            var go = mb.gameObject;
            Character[] chars = Global.Instance.Characters;
            for (int i = 0; i < chars.Length; i++)
                if ((object)go == (object)chars[i].UtilityItem)
                    walk = chars[i];
        }
        else if ((object)walk == (object)Global.Instance)
        {
            walk = Pigeon.Movement.Player.LocalPlayer.Character;
        }
        // Prefab is applied again because the mapped character may itself be an instance of a
        // prefab.
        return walk.Prefab ?? walk;
    }

    // Decide whether this call may be cached and fill the returns; true = answer locally.
    private static bool Begin(IUpgradable gear, UpgradeInstance instance,
        out State st, out int count, out bool found)
    {
        st = default;
        count = 0;
        found = false;
        // A false return leaves __state default, Track false, so the finalizer skips all
        // bookkeeping for this call.
        if (!Plugin.StackTableActive || gear == null || instance == null) return false;

        try
        {
            object gd = PlayerData.GetGearData(ResolveWalkTarget(gear));
            if (gd == null) return false;

            List<PlayerData.UpgradeEquipData> ups = _upsRef(gd);
            PlayerData pd = PlayerData.Instance;
            if (ups == null || pd == null) return false;

            int ver = _versionRef(ups);
            // Track is set before the cleanliness and key checks, so a call rejected after this
            // point still lets AfterOriginal re-key the table from this snapshot.
            st.Track = true;
            st.Gd = gd;
            st.Ups = ups;
            st.VerBefore = ver;
            st.CountBefore = ups.Count;
            st.Gen = CleanupMemo.Gen;
            st.PrepGen = CleanupMemo.PrepGen;
            if (!IsClean(gd, ups, pd)) return false;

            var data = _dataRef(pd);
            var table = Tables.GetValue(gd, _ => new Table());
            if (!table.Matches(ups, ver, pd, data)) return false;

            // strict Build: a missing upgrade would silently remove entries and
            // change counts, so any failure leaves the original path in charge and
            // retries only after the cleanup or prepare generation changed
            if (!table.Built && !Build(table, ups)) return false;

            // Set before the null-upgrade check, so an instance without an Upgrade still runs the
            // original but leaves the built table usable for the version-only update.
            st.TableUsable = true;
            var upgrade = instance.Upgrade;
            if (upgrade == null) return false;

            // the instance's first occurrence rank when present; otherwise every
            // occurrence of the same upgrade counted from zero
            if (table.FirstRank.TryGetValue(instance, out int rank))
            {
                count = rank;
                found = true;
            }
            else
            {
                // An unknown upgrade leaves count at 0, because TryGetValue writes default on a
                // miss.
                table.Total.TryGetValue(upgrade, out count);
                found = false;
            }

            return true;
        }
        catch
        {
            st = default;
            count = 0;
            found = false;
            return false;
        }
    }

    // Both memos must report the gear's list as already prepared and cleaned.
    private static bool IsClean(object gd, List<PlayerData.UpgradeEquipData> ups, PlayerData pd)
        => PrepareMemo.IsClean((PlayerData.GearData)gd, ups, pd) && CleanupMemo.IsClean((PlayerData.GearData)gd, pd);

    private static bool Build(Table t, List<PlayerData.UpgradeEquipData> ups)
    {
        // A failed build is retried only after the cleanup or prepare generation moves. Otherwise
        // every call would repeat the same failing pass.
        if (t.Failed && t.FailGen == CleanupMemo.Gen && t.FailPrepGen == CleanupMemo.PrepGen)
            return false;

        t.FirstRank.Clear();
        t.Total.Clear();
        for (int i = 0; i < ups.Count; i++)
        {
            var inst = PlayerData.GetUpgradeInstanceFromID(ups[i].upgradeID);
            var up = inst?.Upgrade;
            if (inst == null || up == null)
            {
                t.FirstRank.Clear();
                t.Total.Clear();
                t.Failed = true;
                t.FailGen = CleanupMemo.Gen;
                t.FailPrepGen = CleanupMemo.PrepGen;
                Stats.StackBuildFailed++;
                return false;
            }

            t.Total.TryGetValue(up, out int before);
            // Only the first occurrence's rank is kept. Later duplicates of the same instance only
            // add to Total.
            if (!t.FirstRank.ContainsKey(inst)) t.FirstRank.Add(inst, before);
            t.Total[up] = before + 1;
        }
        t.Built = true;
        t.Failed = false;
        Stats.StackBuilds++;
        return true;
    }

    // Leave the same single list-version bump the original's run would have left, and
    // move the memos' and the table's keys along with it.
    private static void Commit(ref State st)
    {
        var ups = st.Ups;
        // The prefixed original would have bumped _version once. Bumping it here keeps other
        // caches and enumerators that key on the version behaving as if it had run.
        int ver = ++_versionRef(ups);
        PrepareMemo.AdvanceVersion((PlayerData.GearData)st.Gd, ver);
        CleanupMemo.AdvanceUpsVersion((PlayerData.GearData)st.Gd, ver);
        // The table is re-keyed to the new version so the next call still matches without a
        // rebuild.
        if (Tables.TryGetValue(st.Gd, out var table))
            table.Version = ver;
        Stats.StackFast++;
        st.Track = false;   // suppress the finalizer's normal bookkeeping
    }

    // After the original ran: keep the built table when only the expected single version
    // bump happened and nothing else observed changed; otherwise re-key it for a rebuild.
    private static void AfterOriginal(ref State st, Exception exception)
    {
        Stats.StackRun++;
        try
        {
            object gd = st.Gd;
            var t = Tables.GetValue(gd, _ => new Table());

            var ups = _upsRef(gd);
            var pd = PlayerData.Instance;
            if (exception != null || ups == null || pd == null || !IsClean(gd, ups, pd))
            {
                t.Invalidate();
                return;
            }

            int ver = _versionRef(ups);
            // The table is kept only if exactly one version bump happened with the same list,
            // count, generations, PlayerData and data dictionary. Anything else could mean the
            // contents changed.
            if (st.TableUsable && t.Built && ReferenceEquals(ups, st.Ups)
                && ver == st.VerBefore + 1 && ups.Count == st.CountBefore
                && st.Gen == CleanupMemo.Gen && st.PrepGen == CleanupMemo.PrepGen && t.Pd == pd
                && t.Data == _dataRef(pd))
            {
                t.Version = ver;   // only the expected version bump: contents unchanged
            }
            else
            {
                // SetKey clears Built, so the next Begin rebuilds against the new key instead of
                // answering from the old contents.
                t.SetKey(ups, ver, CleanupMemo.Gen, CleanupMemo.PrepGen, pd, _dataRef(pd));
            }
        }
        catch
        {
            if (st.Gd != null && Tables.TryGetValue(st.Gd, out var table))
                table.Invalidate();
        }
    }

    private static void Check(bool ok, string what, UpgradeInstance instance, string detail)
    {
        Stats.StackVerifyChecks++;
        if (ok) return;
        Stats.StackVerifyMismatches++;
        // Logging stops after 20 mismatches, but the mismatch counter keeps growing.
        if (_mismatchLogs++ < 20)
        {
            string name;
            try { name = instance?.Upgrade?.APIName ?? "?"; }
            catch { name = "?"; }
            Plugin.Log.LogError($"STACKING VERIFY MISMATCH in {what} for {name}: {detail}");
        }
    }

    // ---- per-gear table: one pass over equippedUpgrades ----
    private sealed class RefEq<T> : IEqualityComparer<T> where T : class
    {
        public static readonly RefEq<T> Instance = new();
        public bool Equals(T a, T b) => ReferenceEquals(a, b);
        public int GetHashCode(T o) => RuntimeHelpers.GetHashCode(o);
    }

    private sealed class Table
    {
        public readonly Dictionary<UpgradeInstance, int> FirstRank = new(RefEq<UpgradeInstance>.Instance);
        public readonly Dictionary<Upgrade, int> Total = new(RefEq<Upgrade>.Instance);

        public List<PlayerData.UpgradeEquipData> List;
        public int Version;
        public int Gen;
        public int PrepGen;
        public PlayerData Pd;
        public object Data;
        public bool Built;
        public bool Failed;
        public int FailGen;
        public int FailPrepGen;

        public bool Matches(List<PlayerData.UpgradeEquipData> ups, int ver, PlayerData pd, object data)
            => ReferenceEquals(List, ups) && Version == ver && Gen == CleanupMemo.Gen
               && PrepGen == CleanupMemo.PrepGen && ReferenceEquals(Pd, pd) && Data == data;

        public void SetKey(List<PlayerData.UpgradeEquipData> ups, int ver, int gen, int prepGen, PlayerData pd, object data)
        {
            List = ups;
            Version = ver;
            Gen = gen;
            PrepGen = prepGen;
            Pd = pd;
            Data = data;
            Built = false;
        }

        public void Invalidate()
        {
            // Clearing List makes Matches fail until AfterOriginal calls SetKey again, because
            // List is compared by reference.
            List = null;
            Built = false;
        }
    }

    // ---- reflection ----
    private static AccessTools.FieldRef<object, List<PlayerData.UpgradeEquipData>> _upsRef;
    private static AccessTools.FieldRef<List<PlayerData.UpgradeEquipData>, int> _versionRef;
    private static AccessTools.FieldRef<PlayerData, Dictionary<int, List<UpgradeInfo>>> _dataRef;
    private static int _mismatchLogs;
}
