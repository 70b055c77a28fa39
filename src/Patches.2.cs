using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;

namespace UpgradeLagFix
{
    static class Patches
    {
        internal static bool Detailed;

        static ManualLogSource Log => Plugin.Log;

        public static void ApplyAll(Harmony harmony, bool detailed)
        {
            Detailed = detailed;

            // GearData is a nested type of PlayerData, looked up by name. A null here makes Patch
            // log a warning instead of throwing.
            var gearDataType = AccessTools.Inner(typeof(PlayerData), "GearData");

            // --- Hotspot 1: the directory search (PlayerData.GetUpgradeInstanceFromID)

            Patch(harmony,
                AccessTools.Method(typeof(PlayerData), nameof(PlayerData.GetUpgradeInstanceFromID), new[] { typeof(int) }),
                prefix: nameof(Lookup_Prefix),
                postfix: nameof(Lookup_Postfix));

            // --- ApplyUpgrades callers (transpiler call-site replacement)

            foreach (var m in ApplyUpgradesCallers())
                Patch(harmony, m, transpiler: nameof(RedirectApplyUpgrades_Transpiler));

            // --- Equip path: ReapplyUpgrades itself (timing prefix/finalizer, no transpiler)

            Patch(harmony,
                AccessTools.Method(typeof(GearUtil), nameof(GearUtil.ReapplyUpgrades)),
                prefix: nameof(Reapply_Prefix),
                finalizer: nameof(Reapply_Finalizer));

            // Every hook below fires once per call of a hot method, so they are installed only
            // with detailed profiling on.
            if (!detailed)
            {
                Plugin.Log.LogInfo("Detailed profiling off: per-call hooks (GetStackingModifier, GetAppliedCount, MoveNext, Cleanup counter, lookup timing) not installed");
                return; // ApplyUpgrades wall timing is covered by the redirect hook above
            }

            // --- Hotspot 2: the stacking table

            foreach (var m in AccessTools.GetDeclaredMethods(typeof(UpgradeProperty)))
                if (m.Name == nameof(UpgradeProperty.GetStackingModifier))
                    Patch(harmony, m, nameof(Stacking_Prefix), finalizer: nameof(Stacking_Finalizer));

            // --- Hotspot 3: GetAppliedCount
            Patch(harmony,
                AccessTools.Method(typeof(UpgradeProperty), nameof(UpgradeProperty.GetAppliedCount)),
                prefix: nameof(Applied_Prefix), finalizer: nameof(Applied_Finalizer));

            // --- MoveNext: is it still driving the directory search?
            Patch(harmony,
                AccessTools.Method(typeof(PlayerData.EquippedUpgradeEnumerator), nameof(PlayerData.EquippedUpgradeEnumerator.MoveNext)),
                prefix: nameof(MoveNext_Prefix));

            // --- Cleanup: does anyone actually trigger it?  (counter only, no original logic change)

            Patch(harmony,
                gearDataType == null ? null : AccessTools.Method(gearDataType, "Cleanup"),
                prefix: nameof(Cleanup_Prefix));
        }

        /// <summary>
        /// A missing target or a failed patch is logged and skipped, so one changed game method
        /// does not stop the other patches from installing.
        /// </summary>
        static void Patch(Harmony harmony, MethodBase target,
            string prefix = null, string postfix = null, string finalizer = null, string transpiler = null)
        {
            if (target == null)
            {
                Plugin.Log.LogWarning($"Patch target not found (prefix={prefix})");
                return;
            }

            string name = $"{target.DeclaringType?.Name}.{target.Name}({target.GetParameters().Length})";
            try
            {
                harmony.Patch(target,
                    prefix    == null ? null : new HarmonyMethod(typeof(Patches), prefix),
                    postfix   == null ? null : new HarmonyMethod(typeof(Patches), postfix),
                    transpiler == null ? null : new HarmonyMethod(typeof(Patches), transpiler),
                    finalizer == null ? null : new HarmonyMethod(typeof(Patches), finalizer));
                Plugin.Log.LogInfo($"Patched {name}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Failed to patch {name}: {ex}");
            }
        }

        // --- Hotspot 1 hooks: the search ---------------------------------------------

        public struct LookupState
        {
            /// <summary>
            /// Timestamp 0 is also the default; the postfix subtracts it only when Detailed is set,
            /// the same flag that set it.
            /// </summary>
            public long           Start;      // stopwatch timestamp; 0 = not ticking
            public bool           RanOriginal;
            public bool           FeedCache;
            public bool           Verify;
            public bool           CachedHit;
            public UpgradeInstance Cached;
        }

        /// <summary>
        /// Returning false skips the original and hands back __result, which happens only on a
        /// trusted cache hit with verify off.
        /// </summary>
        static bool Lookup_Prefix(int id, ref UpgradeInstance __result, out LookupState __state)
        {
            __state = default;
            if (Detailed)
                __state.Start = Stopwatch.GetTimestamp();

            Stats.Lookups++;

            if (!Plugin.CacheActive)
            {
                __state.RanOriginal = true;
                Stats.OriginalCalls++;
                return true;
            }

            // A cache fault is reported and this call falls back to the original search.
            bool cachedHit = false;
            UpgradeInstance cached = null;
            try
            {
                cachedHit = InstanceCache.TryGet(id, out cached);
            }
            catch (Exception ex)
            {
                Plugin.OnCacheFault(ex);
                __state.RanOriginal = true;
                Stats.OriginalCalls++;
                return true;
            }

            // In verify mode the cached answer is never returned; the original's result always
            // wins. FeedCache is set only on a miss, so hits do not trigger rebuilds.
            if (Plugin.VerifyActive)
            {
                // Verify always runs the original and compares the results in the postfix.
                __state.Verify    = true;
                __state.CachedHit = cachedHit;
                __state.Cached    = cached;
                __state.RanOriginal = true;
                __state.FeedCache = !cachedHit;
                Stats.OriginalCalls++;
                return true;
            }

            if (cachedHit)
            {
                __result = cached;
                Stats.CacheHits++;
                return false;
            }

            __state.RanOriginal = true;
            __state.FeedCache   = true;
            Stats.OriginalCalls++;
            return true;
        }

        static void Lookup_Postfix(int id, UpgradeInstance __result, LookupState __state)
        {
            if (__state.RanOriginal)
            {
                if (__result == null)
                    Stats.OriginalNull++;

                if (__state.Verify)
                {
                    Stats.VerifyChecks++;
                    if (__state.CachedHit && !ReferenceEquals(__state.Cached, __result))
                    {
                        Stats.VerifyMismatches++;
                        // Limits mismatch logging to 20 lines per session while VerifyMismatches
                        // keeps counting every one.
                        if (_mismatchLogs++ < 20)
                            Plugin.Log.LogError($"VERIFY MISMATCH id={id} cached={Describe(__state.Cached)} original={Describe(__result)}");
                    }
                }

                // CacheActive is checked again because the cache may have been turned off between
                // prefix and postfix, for example by a fault.
                if (__state.FeedCache && Plugin.CacheActive)
                {
                    try { InstanceCache.OnOriginalResult(id, __result); }
                    catch (Exception ex) { Plugin.OnCacheFault(ex); }
                }
            }

            if (Detailed)
                Stats.LookupTicks += Stopwatch.GetTimestamp() - __state.Start;
        }

        static string Describe(UpgradeInstance inst)
        {
            if (inst == null) return "null";
            // Wrapped in try because touching a game object's name can throw; a log line must
            // never raise its own exception.
            try { return $"#{inst.InstanceID} {inst.Upgrade?.name}"; }
            catch { return "#?"; }
        }
        static int _mismatchLogs;

        // --- ApplyUpgrades call sites ----------------------------------------------

        static readonly MethodInfo ApplyUpgradesMethod =
            AccessTools.Method(typeof(IGear), nameof(IGear.ApplyUpgrades));

        static readonly MethodInfo TimedApplyUpgradesMethod =
            AccessTools.Method(typeof(Patches), nameof(TimedApplyUpgrades));

        // Each call site invokes ApplyUpgrades() on some IGear. Replacing the
        // callvirt with a static call to TimedApplyUpgrades(gear) keeps the semantics
        // (a null reference still throws) while giving the wall-clock time.
        //
        // Covered: the methods listed below and the Menu.CloseCoroutine MoveNext.
        static IEnumerable<MethodBase> ApplyUpgradesCallers()
        {
            string[] targets =
            {
                "GearUtil:ReapplyUpgrades",
                "Gun:Setup",
                "MycoGear:Setup",
                "ScrapperGear:Setup",
                "Throwable:Setup",
                "Wingsuit:Setup",
                "EquipGearInteractable:EquipGear_ClientRpc",
            };

            foreach (string t in targets)
            {
                var parts = t.Split(':');
                var type = AccessTools.TypeByName(parts[0]);
                if (type == null)
                {
                    Plugin.Log.LogWarning($"ApplyUpgrades caller type not found: {parts[0]}");
                    continue;
                }
                foreach (var m in AccessTools.GetDeclaredMethods(type))
                {
                    if (m.Name == parts[1] && !m.IsAbstract)
                        yield return m;
                }
            }

            // Menu.CloseCoroutine is an iterator; its MoveNext holds the calls.
            var menuType   = AccessTools.TypeByName("Menu");
            var closeMethod = menuType == null ? null : AccessTools.Method(menuType, "CloseCoroutine");
            var closeMove  = closeMethod == null ? null : AccessTools.EnumeratorMoveNext(closeMethod);
            if (closeMove != null) yield return closeMove;
            else Plugin.Log.LogWarning("Menu.CloseCoroutine MoveNext not found");
        }

        /// <summary>
        /// Only call sites whose operand is exactly IGear.ApplyUpgrades are rewritten. An override
        /// called directly on a concrete type does not match and is not timed.
        /// </summary>
        static IEnumerable<CodeInstruction> RedirectApplyUpgrades_Transpiler(
            IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            int replaced = 0;
            foreach (var instr in instructions)
            {
                // Matches both call and callvirt and rewrites to a static call; the IGear receiver
                // already on the stack becomes the static method's only argument.
                if ((instr.opcode == OpCodes.Callvirt || instr.opcode == OpCodes.Call)
                    && instr.operand is MethodInfo mi && mi == ApplyUpgradesMethod)
                {
                    // Stack at this point: [IGear]  ->  TimedApplyUpgrades(IGear) pops it.
                    instr.opcode  = OpCodes.Call;
                    instr.operand = TimedApplyUpgradesMethod;
                    replaced++;
                }
                yield return instr;
            }

            string name = $"{original?.DeclaringType?.Name}.{original?.Name}";
            if (replaced == 0)
                Plugin.Log.LogWarning($"No IGear.ApplyUpgrades call found in {name}");
            else
                Plugin.Log.LogInfo($"  redirected {replaced} ApplyUpgrades call(s) in {name}");
        }

        /// <summary>
        /// The try/finally keeps the depth counter balanced when ApplyUpgrades throws. The
        /// exception still propagates to the caller.
        /// </summary>
        public static void TimedApplyUpgrades(IGear gear)
        {
            var snap = BeginOp(ref _applyDepth);
            try
            {
                gear.ApplyUpgrades();
            }
            finally
            {
                long dt = EndOp(ref _applyDepth, in snap);
                // A result of -1 marks a nested call. Only the outermost call is counted, so
                // nested time is not added twice.
                if (dt >= 0) // outermost
                {
                    Stats.ApplyCalls++;
                    Stats.ApplyTicks += dt;
                    if (dt > Stats.ApplyMaxTicks) Stats.ApplyMaxTicks = dt;
                    // When nested inside a ReapplyUpgrades, skip its own line; the
                    // ReapplyUpgrades line reports the ApplyUpgrades time inside it.
                    if (_reapplyDepth == 0)
                        LogOp("ApplyUpgrades", GearName(gear), dt, in snap);
                }
            }
        }

        // --- Operation timing (depth-aware, outermost only) ----------------------

        public struct OpState
        {
            /// <summary>
            /// Counter values are snapshots taken at the outermost begin; LogOp subtracts them to
            /// report work done inside this one operation.
            /// </summary>
            public long Start;          // 0 = not an outermost call, not timed
            public long Lookups;
            public long Stacking;
            public long MoveNext;
            public long ApplyTicks;
            public long Bumps;
            public bool Outermost;
        }

        static int _applyDepth;   // TimedApplyUpgrades nesting
        static int _reapplyDepth; // nested ReapplyUpgrades tagging

        static OpState BeginOp(ref int depth)
        {
            // The depth increments whatever the result, and EndOp must always decrement it; an
            // unbalanced pair would leave every later call marked as nested.
            var s = new OpState { Outermost = (depth++ == 0) };
            if (s.Outermost)
            {
                s.Lookups  = Stats.Lookups;
                s.Stacking = Stats.StackingCalls;
                s.MoveNext = Stats.EnumMoveNext;
                s.ApplyTicks = Stats.ApplyTicks;
                s.Bumps    = Stats.GenBumps;
                s.Start    = Stopwatch.GetTimestamp();
            }
            return s;
        }

        static long EndOp(ref int depth, in OpState s)
        {
            depth--;
            return s.Outermost ? Stopwatch.GetTimestamp() - s.Start : -1;
        }

        static void LogOp(string what, string target, long ticks, in OpState s)
        {
            double ms = ticks * Stats.TicksToMs;
            // Timing is still recorded into Stats below the threshold; the threshold only
            // suppresses the log line.
            if (ms < Plugin.LogThresholdMs) return;

            string inner = what == "ReapplyUpgrades"
                ? $" (ApplyUpgrades inside {(Stats.ApplyTicks - s.ApplyTicks) * Stats.TicksToMs:F2} ms)"
                : "";
            Plugin.Log.LogInfo($"[perf] {what}{(target == null ? "" : $"[{target}]")}: {ms:F2} ms{inner}" +
                               $" | lookups {Stats.Lookups - s.Lookups}, stacking {Stats.StackingCalls - s.Stacking}," +
                               $" moveNext {Stats.EnumMoveNext - s.MoveNext}, gen bumps {Stats.GenBumps - s.Bumps}" +
                               $" | {Plugin.ModeString}");
        }

        // GearUtil.ReapplyUpgrades is timed as a whole (outermost call only).
        static void Reapply_Prefix(out OpState __state)
        {
            __state = BeginOp(ref _reapplyDepth);
        }

        /// <summary>
        /// Used as a finalizer so the depth is restored even when ReapplyUpgrades throws. Returning
        /// __exception rethrows it unchanged.
        /// </summary>
        static Exception Reapply_Finalizer(Exception __exception, OpState __state)
        {
            long dt = EndOp(ref _reapplyDepth, in __state);
            if (dt >= 0)
            {
                Stats.ReapplyCalls++;
                Stats.ReapplyTicks += dt;
                if (dt > Stats.ReapplyMaxTicks) Stats.ReapplyMaxTicks = dt;
                LogOp("ReapplyUpgrades", null, dt, in __state);
            }
            return __exception;
        }

        internal static string GearName(IUpgradable gear)
        {
            try { return gear?.Info?.Name ?? "?"; } catch { return "?"; }
        }

        // --- Hotspot 2 and 3 hooks: the stacking table and GetAppliedCount ------

        static void Stacking_Prefix(out long __state)
        {
            // Recursive calls get 0 and only the outermost call adds elapsed time, so
            // StackingCalls counts top-level calls, not every recursion.
            __state = _stackDepth++ == 0 ? Stopwatch.GetTimestamp() : 0;
        }

        static Exception Stacking_Finalizer(Exception __exception, long __state)
        {
            if (--_stackDepth == 0)
            {
                Stats.StackingCalls++;
                Stats.StackingTicks += Stopwatch.GetTimestamp() - __state;
            }
            return __exception;
        }
        static int _stackDepth;

        static void Applied_Prefix(out long __state)
        {
            __state = _appliedDepth++ == 0 ? Stopwatch.GetTimestamp() : 0;
        }

        static Exception Applied_Finalizer(Exception __exception, long __state)
        {
            if (--_appliedDepth == 0)
            {
                Stats.AppliedCountCalls++;
                Stats.AppliedCountTicks += Stopwatch.GetTimestamp() - __state;
            }
            return __exception;
        }
        static int _appliedDepth;

        static void MoveNext_Prefix()
        {
            Stats.EnumMoveNext++;
        }

        static void Cleanup_Prefix()
        {
            Stats.GearDataCleanup++;
        }
    }
}
