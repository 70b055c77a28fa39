/*
 * Installs Harmony patches that serve upgrade-instance lookups from InstanceCache and time upgrade
 * application. ApplyAll first patches the lookup, then rewrites IGear.ApplyUpgrades calls in a set
 * of methods so they go through TimedApplyUpgrades, then wraps GearUtil.ReapplyUpgrades. Four
 * per-call counters are added only when detailed profiling is on. The timing hooks keep static
 * depth counters, so nested calls are measured once, at the outermost level, and their totals
 * accumulate in Stats. Each patch class and each redirect target is patched inside its own try, so
 * one failure is logged and the rest still go in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;

namespace UpgradeLagFix;

internal static class Patches
{
    /// <summary>
    /// Set by ApplyAll. LookupPatch is always installed, so this flag decides only whether lookups
    /// take timestamps, not whether they are hooked.
    /// </summary>
    internal static bool Detailed;
    /// <summary>
    /// Counts logged verify mismatches so that only the first 20 produce an error line;
    /// Stats.VerifyMismatches keeps counting past that.
    /// </summary>
    private static int _mismatchLogs;

    private static ManualLogSource Log => Plugin.Log;

    public static void ApplyAll(Harmony harmony, bool detailed)
    {
        Detailed = detailed;
        Apply(harmony, typeof(LookupPatch));

        // The transpiler is applied to each target separately rather than through a class
        // processor. A target that fails to patch is then logged and skipped without stopping the
        // others.
        var transpiler = new HarmonyMethod(AccessTools.Method(typeof(RedirectApplyUpgradesPatch), nameof(RedirectApplyUpgradesPatch.Transpiler)));
        foreach (MethodBase target in RedirectApplyUpgradesPatch.TargetMethods())
        {
            try
            {
                harmony.Patch(target, transpiler: transpiler);
                Log.LogInfo($"Patched {Describe(target)}");
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to patch {Describe(target)}: {ex}");
            }
        }

        Apply(harmony, typeof(ReapplyPatch));

        // Lookup, ApplyUpgrades and ReapplyUpgrades timing stay installed either way; only the
        // four hooks below depend on detailed mode.
        if (!detailed)
        {
            Log.LogInfo("Detailed profiling off: per-call hooks (GetStackingModifier, GetAppliedCount, MoveNext, Cleanup counter, lookup timing) not installed");
            return;
        }
        Apply(harmony, typeof(StackingTimingPatch));
        Apply(harmony, typeof(AppliedTimingPatch));
        Apply(harmony, typeof(MoveNextCountPatch));
        Apply(harmony, typeof(CleanupCountPatch));
    }

    private static void Apply(Harmony harmony, Type patchClass)
    {
        try
        {
            harmony.CreateClassProcessor(patchClass).Patch();
            // GetPatchedMethods returns every method this Harmony instance has patched, so the
            // IsPatchedBy filter limits the log to methods that carry a patch from this class.
            foreach (MethodBase m in harmony.GetPatchedMethods())
            {
                if (IsPatchedBy(m, patchClass)) Log.LogInfo($"Patched {Describe(m)}");
            }
        }
        catch (Exception ex)
        {
            Log.LogError($"Failed to patch {patchClass.Name}: {ex}");
        }
    }

    private static bool IsPatchedBy(MethodBase original, Type patchClass)
    {
        // GetPatchInfo returns null for a method with no patches. All four patch kinds are
        // checked, so a class that only adds a finalizer still matches.
        HarmonyLib.Patches info = Harmony.GetPatchInfo(original);
        if (info == null) return false;
        foreach (Patch p in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
            if (p.PatchMethod?.DeclaringType == patchClass) return true;
        return false;
    }

    /// <summary>
    /// The parameter count tells overloads apart in the log, giving text like "Gun.Setup(2)".
    /// </summary>
    private static string Describe(MethodBase target) => $"{target.DeclaringType?.Name}.{target.Name}({target.GetParameters().Length})";

    private static string Describe(UpgradeInstance inst)
    {
        if (inst == null) return "null";
        // Any exception while reading the instance falls back to "#?", so building a mismatch
        // message cannot throw out of the lookup postfix.
        try { return $"#{inst.InstanceID} {inst.Upgrade?.name}"; }
        catch { return "#?"; }
    }

    internal static string GearName(IUpgradable gear)
    {
        try { return gear?.Info?.Name ?? "?"; }
        catch { return "?"; }
    }

    // Called by the transpiler in place of gear.ApplyUpgrades(). Logs applies slower than
    // Plugin.LogThresholdMs and keeps aggregate counters (call count, total and max ticks).
    private static readonly MethodInfo ApplyUpgradesMethod = AccessTools.Method(typeof(IGear), nameof(IGear.ApplyUpgrades));
    /// <summary>
    /// TimedApplyUpgrades is static and takes the IGear as its only parameter. Replacing a call to
    /// IGear.ApplyUpgrades with it therefore consumes the same receiver from the stack, as long as
    /// ApplyUpgrades takes no arguments and returns void.
    /// </summary>
    private static readonly MethodInfo TimedApplyUpgradesMethod = AccessTools.Method(typeof(Patches), nameof(TimedApplyUpgrades));

    /// <summary>
    /// Carried from the lookup prefix to its postfix. RanOriginal tells the postfix that __result
    /// came from the original method, and Cached holds the cache's answer for the verify
    /// comparison.
    /// </summary>
    public struct LookupState
    {
        public long Start;
        public bool RanOriginal;
        public bool FeedCache;
        public bool Verify;
        public bool CachedHit;
        public UpgradeInstance Cached;
    }

    /// <summary>
    /// Stats counter values taken at the start of an outermost operation; LogOp subtracts them from
    /// the current values to report what happened during it.
    /// </summary>
    public struct OpState
    {
        public long Start;
        public long Lookups;
        public long Stacking;
        public long MoveNext;
        public long ApplyTicks;
        public long Bumps;
        public bool Outermost;
    }

    private static int _applyDepth;
    /// <summary>
    /// Besides tracking nesting, this is read by TimedApplyUpgrades to suppress per-gear logs while
    /// a ReapplyUpgrades is running.
    /// </summary>
    private static int _reapplyDepth;
    private static int _stackDepth;
    private static int _appliedDepth;

    public static void TimedApplyUpgrades(IGear gear)
    {
        OpState state = BeginOp(ref _applyDepth);
        // The finally restores _applyDepth even if ApplyUpgrades throws. Otherwise the depth would
        // stay above zero and no later call would count as outermost. The exception itself
        // propagates unchanged.
        try
        {
            gear.ApplyUpgrades();
        }
        finally
        {
            long ticks = EndOp(ref _applyDepth, in state);
            // Only the outermost call gets ticks of 0 or more. With a nested apply, the outer call
            // moves depth 0 to 1 and the inner call 1 to 2; the inner EndOp returns -1, so one
            // call with the full time is recorded.
            if (ticks >= 0)
            {
                Stats.ApplyCalls++;
                Stats.ApplyTicks += ticks;
                if (ticks > Stats.ApplyMaxTicks) Stats.ApplyMaxTicks = ticks;
                // Apply time is still added to Stats.ApplyTicks here, and the ReapplyUpgrades log
                // reports that sum as its inner ApplyUpgrades time.
                if (_reapplyDepth == 0) LogOp(nameof(IGear.ApplyUpgrades), GearName(gear), ticks, in state);
            }
        }
    }

    // Counter deltas (lookups, stacking, MoveNext) and generation bumps are captured only for the
    // outermost call: inner calls are covered by that snapshot, so their snapshots would never
    // be read.
    private static OpState BeginOp(ref int depth)
    {
        // The post-increment compares the old value, so only the call that finds depth at 0 is
        // outermost and leaves it at 1.
        var state = new OpState { Outermost = depth++ == 0 };
        if (state.Outermost)
        {
            state.Lookups = Stats.Lookups;
            state.Stacking = Stats.StackingCalls;
            state.MoveNext = Stats.EnumMoveNext;
            state.ApplyTicks = Stats.ApplyTicks;
            state.Bumps = Stats.GenBumps;
            // The timestamp is taken after the counter snapshot, so reading the counters is not
            // part of the timed interval.
            state.Start = Stopwatch.GetTimestamp();
        }
        return state;
    }

    private static long EndOp(ref int depth, in OpState s)
    {
        depth--;
        // Inner calls return -1, which cannot be confused with a real elapsed time because a
        // timestamp difference is never negative.
        return s.Outermost ? Stopwatch.GetTimestamp() - s.Start : -1;
    }

    private static void LogOp(string what, string target, long ticks, in OpState s)
    {
        double ms = ticks * Stats.TicksToMs;
        if (ms < Plugin.LogThresholdMs) return;
        // Applies nested in a reapply are outermost for _applyDepth, which is separate from the
        // reapply depth, so they add to ApplyTicks. Two 5 ms applies inside a 12.4 ms reapply
        // print "(ApplyUpgrades inside 10.00 ms)".
        string inner = what == nameof(GearUtil.ReapplyUpgrades)
            ? $" (ApplyUpgrades inside {(Stats.ApplyTicks - s.ApplyTicks) * Stats.TicksToMs:F2} ms)"
            : "";
        // Each figure is a delta from the snapshot; if Lookups was 1500 at the start and is 1740
        // now, it prints 240. The stacking and moveNext counts stay at 0 unless detailed hooks are
        // installed.
        Log.LogInfo($"[perf] {what}{(target == null ? "" : $"[{target}]")}: {ms:F2} ms{inner} | lookups {Stats.Lookups - s.Lookups}, stacking {Stats.StackingCalls - s.Stacking}, moveNext {Stats.EnumMoveNext - s.MoveNext}, gen bumps {Stats.GenBumps - s.Bumps} | {Plugin.ModeString}");
    }

    /// <summary>
    /// The prefix picks one path per call. With the cache inactive, or when TryGet throws, the
    /// original runs. In verify mode both run and the original's result is kept. On a hit the
    /// original is skipped. On a miss the original runs and its result is fed to the cache.
    /// </summary>
    [HarmonyPatch(typeof(PlayerData), nameof(PlayerData.GetUpgradeInstanceFromID), new Type[] { typeof(int) })]
    private static class LookupPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(int id, ref UpgradeInstance __result, out LookupState __state)
        {
            // The out state must be assigned on every path, and the default gives the postfix
            // false flags and a zero start when the prefix returns early.
            __state = default;
            if (Detailed) __state.Start = Stopwatch.GetTimestamp();
            Stats.Lookups++;

            if (!Plugin.CacheActive)
            {
                __state.RanOriginal = true;
                Stats.OriginalCalls++;
                return true;
            }

            bool hit;
            UpgradeInstance fast;
            try
            {
                hit = InstanceCache.TryGet(id, out fast);
            }
            catch (Exception ex)
            {
                Plugin.OnCacheFault(ex);
                __state.RanOriginal = true;
                Stats.OriginalCalls++;
                return true;
            }

            // TryGet has already run, so verify mode still drops stale entries. FeedCache is set
            // only on a miss, so verify runs keep filling the cache.
            if (Plugin.VerifyActive)
            {
                // Both paths run; the postfix compares and the caller gets the original result.
                __state.Verify = true;
                __state.CachedHit = hit;
                __state.Cached = fast;
                __state.RanOriginal = true;
                __state.FeedCache = !hit;
                Stats.OriginalCalls++;
                return true;
            }

            if (hit)
            {
                __result = fast;
                Stats.CacheHits++;
                // Returning false skips the original method; the postfix still runs, but with
                // RanOriginal false it only records timing.
                return false;
            }

            __state.RanOriginal = true;
            __state.FeedCache = true;
            Stats.OriginalCalls++;
            return true;
        }

        [HarmonyPostfix]
        private static void Postfix(int id, UpgradeInstance __result, ref LookupState __state)
        {
            if (__state.RanOriginal)
            {
                if (__result == null) Stats.OriginalNull++;
                if (__state.Verify)
                {
                    Stats.VerifyChecks++;
                    // Only a cache hit that returns a different object counts as a mismatch. A
                    // miss where the original finds an instance feeds the cache instead.
                    if (__state.CachedHit && !ReferenceEquals(__state.Cached, __result))
                    {
                        Stats.VerifyMismatches++;
                        if (_mismatchLogs++ < 20)
                            Log.LogError($"VERIFY MISMATCH id={id} cached={Describe(__state.Cached)} original={Describe(__result)}");
                    }
                }
                // CacheActive is read again here, so nothing is fed to the cache if it has become
                // inactive since the prefix ran.
                if (__state.FeedCache && Plugin.CacheActive)
                {
                    try { InstanceCache.OnOriginalResult(id, __result); }
                    catch (Exception ex) { Plugin.OnCacheFault(ex); }
                }
            }
            if (Detailed) Stats.LookupTicks += Stopwatch.GetTimestamp() - __state.Start;
        }
    }

    [HarmonyPatch(typeof(GearUtil), nameof(GearUtil.ReapplyUpgrades))]
    private static class ReapplyPatch
    {
        [HarmonyPrefix]
        private static void Prefix(out OpState __state) => __state = BeginOp(ref _reapplyDepth);

        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception, OpState __state)
        {
            long ticks = EndOp(ref _reapplyDepth, in __state);
            if (ticks >= 0)
            {
                Stats.ReapplyCalls++;
                Stats.ReapplyTicks += ticks;
                if (ticks > Stats.ReapplyMaxTicks) Stats.ReapplyMaxTicks = ticks;
                LogOp(nameof(GearUtil.ReapplyUpgrades), null, ticks, in __state);
            }
            // Returning __exception rethrows the original exception unchanged, or nothing when the
            // call succeeded.
            return __exception;
        }
    }

    // Route every gear's upgrade application through one timing point: the methods below that
    // call IGear.ApplyUpgrades, plus the MoveNext of the Menu.CloseCoroutine iterator.
    private static IEnumerable<MethodBase> RedirectTargets()
    {
        (Type Type, string Name)[] targets =
        {
            (typeof(GearUtil), nameof(GearUtil.ReapplyUpgrades)),
            (typeof(Gun), nameof(Gun.Setup)),
            (typeof(MycoGear), nameof(MycoGear.Setup)),
            (typeof(ScrapperGear), nameof(ScrapperGear.Setup)),
            (typeof(Throwable), nameof(Throwable.Setup)),
            (typeof(Wingsuit), nameof(Wingsuit.Setup)),
            (typeof(EquipGearInteractable), nameof(EquipGearInteractable.EquipGear_ClientRpc)),
        };
        // Every declared, non-abstract overload with the listed name is included; methods
        // inherited from a base type are not.
        foreach ((Type type, string method) in targets)
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(type))
                if (m.Name == method && !m.IsAbstract) yield return m;

        MethodInfo closeCoroutine = AccessTools.Method(typeof(Menu), nameof(Menu.CloseCoroutine));
        // CloseCoroutine is an iterator, so its body, including the ApplyUpgrades call, runs
        // inside the MoveNext of its enumerator; that MoveNext is patched instead of
        // CloseCoroutine itself.
        MethodInfo moveNext = closeCoroutine == null ? null : AccessTools.EnumeratorMoveNext(closeCoroutine);
        if (moveNext != null) yield return moveNext;
        else Log.LogWarning("Menu.CloseCoroutine MoveNext not found");
    }

    private static class RedirectApplyUpgradesPatch
    {
        internal static IEnumerable<MethodBase> TargetMethods() => RedirectTargets();

        /// <summary>
        /// Instructions are changed in place rather than replaced, so labels and exception blocks
        /// attached to the call stay valid. Only call sites whose operand is exactly the IGear
        /// interface method are rewritten.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            int replaced = 0;
            foreach (CodeInstruction ins in instructions)
            {
                if ((ins.opcode == OpCodes.Callvirt || ins.opcode == OpCodes.Call) &&
                    ins.operand is MethodInfo m && m == ApplyUpgradesMethod)
                {
                    ins.opcode = OpCodes.Call;
                    ins.operand = TimedApplyUpgradesMethod;
                    replaced++;
                }
                yield return ins;
            }
            // This summary runs only after Harmony has enumerated every instruction, so it
            // reflects the full method.
            string name = $"{original?.DeclaringType?.Name}.{original?.Name}";
            if (replaced == 0) Log.LogWarning($"No IGear.ApplyUpgrades call found in {name}");
            else Log.LogInfo($"  redirected {replaced} ApplyUpgrades call(s) in {name}");
        }
    }

    [HarmonyPatch]
    private static class StackingTimingPatch
    {
        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> TargetMethods() =>
            AccessTools.GetDeclaredMethods(typeof(UpgradeProperty))
                .Where(m => m.Name == nameof(UpgradeProperty.GetStackingModifier))
                .Cast<MethodBase>();

        /// <summary>
        /// Only the outermost call takes a timestamp; nested calls store 0, which their finalizer
        /// never uses.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(out long __state) =>
            __state = _stackDepth++ == 0 ? Stopwatch.GetTimestamp() : 0;

        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception, long __state)
        {
            // Counting when the depth returns to zero records one call per outermost invocation. A
            // call that recurses once moves depth 0 to 1 to 2 and back, and counts once with the
            // full time.
            if (--_stackDepth == 0)
            {
                Stats.StackingCalls++;
                Stats.StackingTicks += Stopwatch.GetTimestamp() - __state;
            }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(UpgradeProperty), nameof(UpgradeProperty.GetAppliedCount))]
    private static class AppliedTimingPatch
    {
        /// <summary>
        /// Same outermost-only scheme as the stacking hook, with its own depth counter.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(out long __state) =>
            __state = _appliedDepth++ == 0 ? Stopwatch.GetTimestamp() : 0;

        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception, long __state)
        {
            if (--_appliedDepth == 0)
            {
                Stats.AppliedCountCalls++;
                Stats.AppliedCountTicks += Stopwatch.GetTimestamp() - __state;
            }
            return __exception;
        }
    }

    // Counts Enumerator.MoveNext calls on the equipped-upgrade enumerator.
    [HarmonyPatch(typeof(PlayerData.EquippedUpgradeEnumerator), "MoveNext")]
    private static class MoveNextCountPatch
    {
        [HarmonyPrefix]
        private static void Prefix() => Stats.EnumMoveNext++;
    }

    [HarmonyPatch(typeof(PlayerData.GearData), nameof(PlayerData.GearData.Cleanup))]
    private static class CleanupCountPatch
    {
        /// <summary>
        /// Every Cleanup call is counted, nested or not, and none is timed.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix() => Stats.GearDataCleanup++;
    }
}
