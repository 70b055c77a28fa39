/*
 * Runs the session's last two checks. A one-time fault in the InstanceID getter must switch the
 * cache off while lookups still return the same instances. Quitting must dump the stats, close the
 * session log, remove every patch under the plugin's GUID and stop all counting.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UpgradeLagFix;
using Xunit;
using static Session;

/// <summary>Turns the cache off for the rest of the session, so it runs after every other collection but unload.</summary>
[Collection("~1 cache fault")]
public class CacheFaultTests
{
    static bool _armed;

    /// <summary>
    /// Throws only on the first call after _armed is set, so a single InstanceID read fails and
    /// later reads pass.
    /// </summary>
    static void ThrowOnce()
    {
        if (!_armed) return;
        _armed = false;
        throw new InvalidOperationException("test fault");
    }

    [Fact]
    public void AFaultInTheCacheTurnsItOffAndLookupsKeepTheOriginalsAnswers()
    {
        int id = Give("Gun", "Fault")[0];
        UpgradeInstance instance = PlayerData.GetUpgradeInstanceFromID(id);
        var harmony = new Harmony("tests.fault");
        harmony.Patch(AccessTools.PropertyGetter(typeof(UpgradeInstance), nameof(UpgradeInstance.InstanceID)),
            prefix: new HarmonyMethod(typeof(CacheFaultTests), nameof(ThrowOnce)));
        try
        {
            _armed = true;
            string log = Capture(() => Assert.Same(instance, PlayerData.GetUpgradeInstanceFromID(id)));
            Assert.Single(log.Split('\n'), l => l.Contains("Cache disabled after an unexpected error"));
            Assert.False(_armed);
        }
        finally { harmony.UnpatchSelf(); }
        // The counters start from zero here, so the CacheHits check shows that the lookup was made
        // without the cache.
        Stats.Reset();
        Assert.Same(instance, PlayerData.GetUpgradeInstanceFromID(id));
        Assert.Equal(0, Stats.CacheHits);
        // Two presses are sent so that one reported mode is OFF, whichever state the toggle starts
        // in.
        Assert.Contains("Mode is now cache=OFF", Run("F9", "F9"));
    }
}

/// <summary>Quits the session, so it runs last.</summary>
[Collection("~2 unload")]
public class UnloadTests
{
    [Fact]
    public void QuitDumpsTheLastStatsClosesTheSessionLogAndRemovesEveryPatch()
    {
        GearUtil.ReapplyUpgrades();
        Assert.Contains("=== auto stats: quit", Capture(Application.Quit));
        Assert.Null(SessionLog.FilePath);
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(UpgradeLagFix.Plugin.Guid));
        Stats.Reset();
        // Called after quitting, these must add nothing to the counters.
        PlayerData.GetUpgradeInstanceFromID(1);
        GearUtil.ReapplyUpgrades();
        Assert.Equal(0, Stats.Lookups + Stats.ReapplyCalls + Stats.ApplyCalls);
    }
}
