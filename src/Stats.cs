/*
 * Holds process-wide counters and tick totals that the patches add to. Reset zeroes them, and
 * Summary formats them into a multi-line text report. The Has* properties let a caller check
 * whether anything was recorded before it asks for a report. Tick fields hold raw Stopwatch ticks,
 * and conversion to milliseconds happens only when the report is written.
 */
using System.Diagnostics;
using System.Text;

namespace UpgradeLagFix;

internal static class Stats
{
    public static long Lookups;
    public static long LookupTicks;
    public static long CacheHits;
    public static long OriginalCalls;
    public static long OriginalNull;
    public static long CacheStale;
    public static long CacheRebuilds;
    public static long CacheResets;
    public static long VerifyChecks, VerifyMismatches;
    public static long StackingCalls, StackingTicks;
    public static long AppliedCountCalls, AppliedCountTicks;
    public static long EnumMoveNext, GearDataCleanup;
    public static long CleanupSkipped, CleanupRun, CleanupVerifyChecks, CleanupVerifyMismatches;
    public static long GenBumps, PrepGenBumps, InfoSortUnchanged, InfoSortHarmless;
    public static long PrepareSkipped, PrepareRun, PrepareVerifyChecks, PrepareVerifyMismatches;
    public static long SortSkipped, SortRun, SortVerifyChecks, SortVerifyMismatches;
    /// <summary>
    /// StackingMemo feeds these. StackFast counts calls answered from the table in Commit, and
    /// StackRun counts each original run passed through AfterOriginal. StackBuilds and
    /// StackBuildFailed count Build passes that completed or stopped at an unresolved upgrade ID.
    /// The two verify counters count Check calls and mismatches.
    /// </summary>
    public static long StackFast, StackRun, StackBuilds, StackBuildFailed, StackVerifyChecks, StackVerifyMismatches;

    public static long ApplyCalls, ApplyTicks, ApplyMaxTicks;
    public static long ReapplyCalls, ReapplyTicks, ReapplyMaxTicks;

    /// <summary>
    /// Counts table answers and original runs as activity alongside the apply timings, unlike
    /// HasActivity, which looks at lookups and stacking calls instead.
    /// </summary>
    public static bool HasApplyActivity => ApplyCalls > 0 || ReapplyCalls > 0 || StackFast > 0 || StackRun > 0;

    /// <summary>
    /// Milliseconds per Stopwatch tick, computed once. For example, if Frequency were 10,000,000,
    /// one tick would be 0.0001 ms, so 25,000 ticks would print as 2.50 ms.
    /// </summary>
    public static readonly double TicksToMs = 1000.0 / Stopwatch.Frequency;

    public static void Reset()
    {
        // Chained assignments evaluate right to left, so every field in a chain ends at 0.
        OriginalNull = OriginalCalls = CacheHits = LookupTicks = Lookups = 0;
        VerifyMismatches = VerifyChecks = CacheResets = CacheRebuilds = CacheStale = 0;
        AppliedCountTicks = AppliedCountCalls = StackingTicks = StackingCalls = 0;
        EnumMoveNext = GearDataCleanup = 0;
        GenBumps = CleanupVerifyMismatches = CleanupVerifyChecks = CleanupRun = CleanupSkipped = 0;
        PrepGenBumps = InfoSortHarmless = InfoSortUnchanged = 0;
        PrepareVerifyMismatches = PrepareVerifyChecks = PrepareRun = PrepareSkipped = 0;
        SortVerifyMismatches = SortVerifyChecks = SortRun = SortSkipped = 0;
        StackVerifyMismatches = StackVerifyChecks = StackBuildFailed = StackBuilds = StackRun = StackFast = 0;
        ApplyMaxTicks = ApplyTicks = ApplyCalls = 0;
        ReapplyMaxTicks = ReapplyTicks = ReapplyCalls = 0;
        // Also clears CleanupMemo's per-site bump counts, so the "bump sites" line covers the same
        // span as these counters.
        CleanupMemo.ResetSiteCounts();
    }

    public static bool HasActivity
        => Lookups != 0 || ApplyCalls != 0 || ReapplyCalls != 0 || StackingCalls != 0;

    public static string Summary(string title)
    {
        var st = new StringBuilder();
        // The header states the mode and whether detailed profiling is on. Without it, the
        // per-call time and count fields stay 0 and would look like idle code.
        st.Append("=== ").Append(title).Append(" (").Append(Plugin.ModeString)
          .Append(Patches.Detailed ? ", detailed" : ", detailed profiling off: per-call times/counts are 0").AppendLine(") ===");
        st.AppendFormat("  ReapplyUpgrades : {0} calls, total {1:F2} ms, max {2:F2} ms",
            ReapplyCalls, ReapplyTicks * TicksToMs, ReapplyMaxTicks * TicksToMs).AppendLine();
        st.AppendFormat("  ApplyUpgrades   : {0} calls, total {1:F2} ms, max {2:F2} ms",
            ApplyCalls, ApplyTicks * TicksToMs, ApplyMaxTicks * TicksToMs).AppendLine();
        st.AppendFormat("  GetStackingModifier : {0} calls, {1:F2} ms", StackingCalls, StackingTicks * TicksToMs).AppendLine();
        st.AppendFormat("  GetAppliedCount     : {0} calls, {1:F2} ms", AppliedCountCalls, AppliedCountTicks * TicksToMs).AppendLine();
        st.AppendFormat("  EquippedUpgradeEnumerator.MoveNext : {0}, GearData.Cleanup : {1} (skipped {2}, ran tracked {3}), generation bumps {4}",
            EnumMoveNext, GearDataCleanup, CleanupSkipped, CleanupRun, GenBumps).AppendLine();
        st.AppendFormat("  PrepareUpgrades destroyed-check : skipped {0}, ran tracked {1} | Sort : skipped {2}, ran {3} | prepare-only bumps {4} (List<UpgradeInfo>.Sort with no change: {5}, reordered but unobservable: {6})",
            PrepareSkipped, PrepareRun, SortSkipped, SortRun, PrepGenBumps, InfoSortUnchanged, InfoSortHarmless).AppendLine();
        // "answered" plus "original ran" is how many intercepted stacking or applied-count calls
        // reached a decision.
        st.AppendFormat("  stacking table : answered {0}, original ran {1}, builds {2} (failed {3})",
            StackFast, StackRun, StackBuilds, StackBuildFailed).AppendLine();
        st.AppendFormat("  GetUpgradeInstanceFromID : {0} calls, {1:F2} ms (hits {2}, original {3}, original-null {4})",
            Lookups, LookupTicks * TicksToMs, CacheHits, OriginalCalls, OriginalNull).AppendLine();
        st.AppendFormat("  cache: indexed {0}, bypass {1}, duplicates {2}, stale {3}, rebuilds {4}, resets {5}, incomplete={6}",
            InstanceCache.IndexedCount, InstanceCache.BypassCount, InstanceCache.DuplicateCount,
            CacheStale, CacheRebuilds, CacheResets, InstanceCache.LastRebuildIncomplete).AppendLine();
        // Printed only when a generation bump happened, so the site list is never empty noise.
        if (GenBumps > 0 || PrepGenBumps > 0)
            st.Append("  bump sites: ").AppendLine(CleanupMemo.TopSites(int.MaxValue));
        // Any nonzero verify check count prints the checks/mismatches pairs for all five verifiers
        // together, zeros included.
        if (VerifyChecks > 0 || CleanupVerifyChecks > 0 || PrepareVerifyChecks > 0 || SortVerifyChecks > 0 || StackVerifyChecks > 0)
            st.AppendFormat("  verify: lookup {0} checks, {1} mismatches | cleanup {2}/{3} | prepare {4}/{5} | sort {6}/{7} | stacking {8}/{9} (checks/mismatches)",
                VerifyChecks, VerifyMismatches, CleanupVerifyChecks, CleanupVerifyMismatches,
                PrepareVerifyChecks, PrepareVerifyMismatches, SortVerifyChecks, SortVerifyMismatches,
                StackVerifyChecks, StackVerifyMismatches).AppendLine();
        // TrimEnd drops the newline left by the last AppendLine.
        return st.ToString().TrimEnd();
    }

}
