/*
 * Benchmarks the walk over equipped upgrades for each piece of the local player's gear under four
 * plugin settings, and logs per-walk time and lookups per walk. Run saves the five Plugin override
 * flags and turns verification off. It hands each gear prefab to RunGear, then restores the flags
 * in a finally block. RunGear records a reference sequence of instance IDs with every optimization
 * off and sizes a repetition count from one timed probe walk. It then enables one setting at a
 * time, clearing InstanceCache or CleanupMemo before each mode's first untimed walk, and checks
 * each mode's sequence against the reference. Lookup figures are differences of the shared
 * Stats.Lookups counter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using Pigeon.Movement;

namespace UpgradeLagFix
{
    /// <summary>
    /// Runtime benchmark for the upgrade walk.
    ///
    /// Walks the player's equipped upgrades for each gear in each mode, asserts all
    /// modes return the same upgrades in the same order, and reports per-walk times
    /// and lookup counts.
    ///
    /// Reps per mode are auto-tuned so each mode runs for about 300 ms.
    /// </summary>
    internal static class Bench
    {
        /// <summary>
        /// Per-mode time budget; with MaxReps it keeps reps between 1 and 500.
        /// </summary>
        private const double TargetMsPerMode = 300;
        private const int MaxReps = 500;
        /// <summary>
        /// Accumulates an XOR of instance IDs seen by WalkCount during timed loops.
        /// </summary>
        private static int _sink;

        public static void Run()
        {
            ManualLogSource log = Plugin.Log;
            Player player = Player.LocalPlayer;
            if (player == null)
            {
                log.LogWarning("[bench] No local player yet. Load into the HUB first.");
                return;
            }
            IGear[] gear = player.Gear;
            if (gear == null)
            {
                log.LogWarning("[bench] Player has no gear array.");
                return;
            }

            // infos receives the number of UpgradeInfo entries, and the return value is their
            // total instance count.
            int allInstances = CountAllInstances(out int infos);
            log.LogInfo("[bench] start. upgrade types in data: " + infos +
                ", instances (U): " + allInstances + ", cleanup-skip available: " +
                CleanupMemo.Available + " (per-walk times below)");

            // Nullable snapshots let the finally block restore each override exactly, including an
            // unset (null) one.
            bool? oldCache = Plugin.CacheOverride;
            bool? oldVerify = Plugin.VerifyOverride;
            bool? oldCleanup = Plugin.CleanupOverride;
            bool? oldPrepare = Plugin.PrepareOverride;
            bool? oldSort = Plugin.SortOverride;

            // the bench runs with verification off (the parity check below is the assertion).
            Plugin.VerifyOverride = false;
            // An exception in any gear's run stops the remaining gear, but the finally block still
            // restores the overrides.
            try
            {
                foreach (IGear g in gear)
                {
                    if (g == null)
                    {
                        continue;
                    }
                    IUpgradable prefab;
                    // A gear whose Prefab getter throws is skipped rather than ending the run.
                    try
                    {
                        prefab = g.Prefab;
                    }
                    catch
                    {
                        continue;
                    }
                    if (prefab == null)
                    {
                        continue;
                    }
                    RunGear(prefab);
                }
            }
            catch (Exception e)
            {
                log.LogError("[bench] failed: " + e);
            }
            finally
            {
                Plugin.CacheOverride = oldCache;
                Plugin.VerifyOverride = oldVerify;
                Plugin.CleanupOverride = oldCleanup;
                Plugin.PrepareOverride = oldPrepare;
                Plugin.SortOverride = oldSort;
            }

            log.LogInfo("[bench] done.");
        }

        private static void RunGear(IUpgradable prefab)
        {
            ManualLogSource log = Plugin.Log;
            string name = Patches.GearName(prefab);

            // The walk with every setting off gives the reference order that the other modes must
            // reproduce.
            SetMode(cache: false, cleanup: false, walk: false);
            List<int> baseSeq = Walk(prefab);
            if (baseSeq.Count == 0)
            {
                return; // nothing seeded for this gear type; skip the noise
            }
            // A single untimed-mode probe walk estimates the cost of one baseline walk.
            long t0 = Stopwatch.GetTimestamp();
            Walk(prefab);
            double probeMs = (Stopwatch.GetTimestamp() - t0) * Stats.TicksToMs;
            // For example, a 40 ms probe gives ceil(300/40)=8 reps, a 0.5 ms probe gives 600,
            // clamped to 500, and a 0 ms probe is floored at 0.001 ms, so it also hits 500.
            int reps = (int)Math.Max(1, Math.Min(MaxReps, Math.Ceiling(TargetMsPerMode / Math.Max(probeMs, 0.001))));

            // All four modes use the same reps count, so their averages compare like for like.
            Measure(prefab, reps, out double baseMs, out long baseLookups);

            SetMode(cache: true, cleanup: false, walk: false);
            // The cleared cache is refilled by the untimed walk that follows, so the timed reps
            // see a warm cache.
            InstanceCache.Clear();
            List<int> cacheSeq = Walk(prefab);
            Measure(prefab, reps, out double cacheMs, out long cacheLookups);

            SetMode(cache: true, cleanup: true, walk: false);
            // As with the cache, the memo is cleared, then filled by one untimed walk before
            // timing.
            CleanupMemo.Clear();
            List<int> cleanupSeq = Walk(prefab);
            Measure(prefab, reps, out double cleanupMs, out long cleanupLookups);

            // walk=true turns on both the Prepare and the Sort override.
            SetMode(cache: true, cleanup: true, walk: true);
            CleanupMemo.Clear();
            List<int> walkSeq = Walk(prefab);
            Measure(prefab, reps, out double walkMs, out long walkLookups);

            log.LogInfo(string.Format(
                "[bench] {0}: n={1}, reps={2} | OFF {3:F3} ms ({4} lookups) | cache {5:F4} ms ({6}) x{7:F1} " +
                "| +cleanup {8:F4} ms ({9}) x{10:F1} | +prepare+sort {11:F4} ms ({12}) x{13:F1} | same order={14}",
                name, baseSeq.Count, reps,
                baseMs, baseLookups,
                cacheMs, cacheLookups, Ratio(baseMs, cacheMs),
                cleanupMs, cleanupLookups, Ratio(baseMs, cleanupMs),
                walkMs, walkLookups, Ratio(baseMs, walkMs),
                SameSequence(baseSeq, cacheSeq) && SameSequence(baseSeq, cleanupSeq) && SameSequence(baseSeq, walkSeq)));
            // The parity result is recomputed here, and a mismatch logs the full reference
            // sequence.
            if (!(SameSequence(baseSeq, cacheSeq) && SameSequence(baseSeq, cleanupSeq) && SameSequence(baseSeq, walkSeq)))
            {
                log.LogError("[bench] " + name + ": sequence differs between modes! base=[" +
                    string.Join(",", baseSeq) + "]");
            }
        }

        // CacheOverride=false -> stock full-scan walk; cleanup=false -> inline cleanup; walk=false -> inline walk.
        private static void SetMode(bool cache, bool cleanup, bool walk)
        {
            // Verification is not touched here; Run sets it once for the whole bench.
            Plugin.CacheOverride = cache;
            Plugin.CleanupOverride = cleanup;
            Plugin.PrepareOverride = walk;
            Plugin.SortOverride = walk;
        }

        private static double Ratio(double a, double b)
        {
            // Gives the speedup factor, e.g. baseMs 2.0 and cacheMs 0.5 give 4.0; a zero time
            // gives infinity instead of dividing by zero.
            return b > 0 ? a / b : double.PositiveInfinity;
        }

        private static void Measure(IUpgradable prefab, int reps, out double msPerWalk, out long lookupsPerWalk)
        {
            // Lookups are measured as the change in the shared counter across the loop, so only
            // walks in this loop count.
            long lookups0 = Stats.Lookups;
            long t0 = Stopwatch.GetTimestamp();
            for (int i = 0; i < reps; i++)
            {
                WalkCount(prefab);
            }
            long elapsed = Stopwatch.GetTimestamp() - t0;
            msPerWalk = elapsed * Stats.TicksToMs / reps;
            // Integer division truncates, e.g. 1001 lookups over 500 reps reports 2.
            lookupsPerWalk = (Stats.Lookups - lookups0) / reps;
        }

        // Typed accessor for PlayerData's private "data" field (the per-UpgradeID upgrade lists).
        private static readonly HarmonyLib.AccessTools.FieldRef<PlayerData, Dictionary<int, List<UpgradeInfo>>> DataRef =
            HarmonyLib.AccessTools.FieldRefAccess<PlayerData, Dictionary<int, List<UpgradeInfo>>>("data");

        /// <summary>
        /// A null upgrade is recorded as int.MinValue, so its position still counts in the order
        /// comparison.
        /// </summary>
        private static List<int> Walk(IUpgradable prefab)
        {
            List<int> seq = new List<int>();
            PlayerData.EquippedUpgradeEnumerator e = new PlayerData.EquippedUpgradeEnumerator(prefab, true);
            while (e.MoveNext())
            {
                UpgradeInstance u = e.Upgrade;
                seq.Add(u == null ? int.MinValue : u.InstanceID);
            }
            return seq;
        }

        /// <summary>
        /// Same enumeration as Walk but without building a list, so timed reps include no list
        /// allocation.
        /// </summary>
        private static void WalkCount(IUpgradable prefab)
        {
            PlayerData.EquippedUpgradeEnumerator e = new PlayerData.EquippedUpgradeEnumerator(prefab, true);
            while (e.MoveNext())
            {
                UpgradeInstance u = e.Upgrade;
                if (u != null)
                {
                    _sink ^= u.InstanceID;
                }
            }
        }

        /// <summary>
        /// Sequences match only if they have equal length and equal IDs at every index.
        /// </summary>
        private static bool SameSequence(List<int> a, List<int> b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads PlayerData's private dictionary through DataRef. A null dictionary yields 0 with
        /// infos 0.
        /// </summary>
        private static int CountAllInstances(out int infos)
        {
            infos = 0;
            int total = 0;
            Dictionary<int, List<UpgradeInfo>> data = DataRef(PlayerData.Instance);
            if (data == null)
            {
                return 0;
            }
            // Null lists are skipped. A null UpgradeInfo still increments infos but adds no
            // instances.
            foreach (KeyValuePair<int, List<UpgradeInfo>> kv in data)
            {
                if (kv.Value == null)
                {
                    continue;
                }
                foreach (UpgradeInfo info in kv.Value)
                {
                    infos++;
                    if (info?.Instances != null)
                    {
                        total += info.Instances.Count;
                    }
                }
            }
            return total;
        }
    }
}
