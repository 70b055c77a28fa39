/*
 * Checks the plugin's timing and reporting: the perf lines around ApplyUpgrades and
 * ReapplyUpgrades, and the detailed counters. It also covers the stats dumps on F11, on a timer
 * and on scene or room events, the session log file, the F6 to F9 mode hotkeys and the F10
 * benchmark.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine.SceneManagement;
using UpgradeLagFix;
using Xunit;
using static Session;

public class ProfilingTests
{
    /// <summary>
    /// Counts literal occurrences of part; Regex.Escape stops the brackets in [perf] ApplyUpgrades[
    /// from being read as a pattern.
    /// </summary>
    static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    [Fact]
    public void EachOutermostApplyIsTimedAndReapplyIsTimedAsAWhole()
    {
        int[] ids = Give("Wingsuit", "Lift", 2);
        Run($"equip Wingsuit {ids[0]} {ids[1]}");
        Assert.Matches(@"\[perf\] ApplyUpgrades\[Wingsuit\]: [\d.]+ ms \| lookups \d+, stacking \d+, moveNext \d+, gen bumps \d+ \| cache=ON", Run("setup Wingsuit"));
        // Closing the menu applies all five gears of the local player, giving one perf line each.
        Assert.Equal(5, Count(Run("menu"), "[perf] ApplyUpgrades["));
        string reapply = Run("reapply");
        Assert.Matches(@"\[perf\] ReapplyUpgrades: [\d.]+ ms \(ApplyUpgrades inside [\d.]+ ms\) \| lookups", reapply);
        // Inside ReapplyUpgrades only the whole call is logged, not each gear it applies.
        Assert.Equal(0, Count(reapply, "[perf] ApplyUpgrades["));
    }

    sealed class Nested : IGear
    {
        public IGear Inner;
        public IUpgradable Prefab => this;
        public GearInfo Info => new GearInfo { Name = Inner == null ? "inner" : "outer" };
        public void ApplyUpgrades() { if (Inner != null) Patches.TimedApplyUpgrades(Inner); }
    }

    [Fact]
    public void OnlyTheOutermostApplyIsCountedAndACallUnderTheThresholdIsNotLogged()
    {
        Stats.Reset();
        string log = Capture(() => Patches.TimedApplyUpgrades(new Nested { Inner = new Nested() }));
        Assert.Equal(1, Stats.ApplyCalls);
        Assert.Contains("[perf] ApplyUpgrades[outer]", log);
        Assert.DoesNotContain("[inner]", log);

        // With a 1000 ms threshold a Gun setup is too quick to be logged, but it is still counted,
        // taking ApplyCalls from 1 to 2.
        Setting<float>("LogThresholdMs").Value = 1000f;
        try
        {
            Assert.DoesNotContain("[perf]", Capture(() => ((Gun)Host.Gear["Gun"]).Setup()));
            Assert.Equal(2, Stats.ApplyCalls);
        }
        finally { Setting<float>("LogThresholdMs").Value = 0f; }
    }

    [Fact]
    public void DetailedProfilingCountsThePerCallWork()
    {
        int id = Give("Throwable", "Fuse")[0];
        Run($"equip Throwable {id}");
        Stats.Reset();
        Stack("Throwable", id);
        Assert.True(Stats.StackingCalls > 0 && Stats.AppliedCountCalls > 0 && Stats.StackingTicks > 0);
        Assert.True(Stats.EnumMoveNext > 0 && Stats.GearDataCleanup > 0 && Stats.LookupTicks > 0);
        Assert.Contains(", detailed)", Stats.Summary("stats"));
    }

    [Fact]
    public void F11PrintsAndResetsTheStats()
    {
        GearUtil.ReapplyUpgrades();
        string log = Run("F11");
        Assert.Contains("=== stats (cache=ON", log);
        Assert.Contains("ReapplyUpgrades : ", log);
        Assert.False(Stats.HasApplyActivity);
    }

    [Fact]
    public void ATimedDumpPrintsOnlyAfterApplyActivity()
    {
        GearUtil.ReapplyUpgrades();
        // Each sleep passes a 1 s dump period, and the empty line gives a frame; only the first
        // period follows apply activity.
        Thread.Sleep(1100);
        Assert.Contains("=== auto stats: every 1 s", Run(""));
        Thread.Sleep(1100);
        Assert.DoesNotContain("auto stats", Run(""));
    }

    [Fact]
    public void ASceneChangeAndARoomInOneFrameAreDumpedTogether()
    {
        GearUtil.ReapplyUpgrades();
        SceneManager.LoadScene("Arena");
        new OuroMission().OnRoomCompleted();
        // Both events come before the frame, so one dump must name both.
        Assert.Matches(@"=== auto stats: scene \w+ -> Arena; ouroboros room completed \(", Run(""));
    }

    [Fact]
    public void TheSessionLogFileHoldsThisPluginsLines()
    {
        string path = Regex.Match(Loaded, @"session log: (\S+\.log)").Groups[1].Value;
        Assert.Matches(@"UpgradeLagFix/logs/perf-\d{8}-\d{6}\.log$", path);
        Run("F11");
        string file = File.ReadAllText(path);
        Assert.Contains("[Info   :Upgrade Lag Fix] Upgrade Lag Fix 1.1.2 loaded.", file);
        Assert.Contains("=== stats (", file);
        Assert.DoesNotContain("Hotkey conflict", file);
    }

    [Fact]
    public void HotkeysToggleEachModeAndDoNothingWhenOff()
    {
        (string Key, string Mode)[] toggles = { ("F6", "stack-table=OFF"), ("F7", "prepare-skip=OFF, sort-skip=OFF"), ("F8", "cleanup-skip=OFF"), ("F9", "cache=OFF") };
        foreach (var (key, mode) in toggles)
        {
            string log = Run(key);
            Assert.Contains("=== stats before toggle", log);
            Assert.Matches("Mode is now .*" + mode, log);
            // The second press must turn the mode back on, which is checked on its last Mode is
            // now line.
            Assert.DoesNotContain(mode, Run(key).Split('\n').Last(l => l.Contains("Mode is now")));
        }
        Run("mods perf.hotkeys false");
        // With hotkeys off, F6 must change no mode.
        try { Assert.DoesNotContain("Mode is now", Run("F6")); }
        finally { Run("mods perf.hotkeys true"); }
    }

    [Fact]
    public void AHotkeyAnotherModHoldsIsReportedAtLoad()
        => Assert.Contains("Hotkey conflict: F10 is 'benchmark' of Upgrade Lag Fix and 'screenshot' of Other Mod", Loaded);

    [Fact]
    public void TheBenchmarkWalksEachEquippedGearInFourModesAndRestoresTheOverrides()
    {
        int[] ids = Give("ScrapperGear", "Gear", 3);
        // ScrapperGear is equipped out of order, and the bare equip empties the Wingsuit's list,
        // so the Wingsuit gets no bench line.
        Run($"equip ScrapperGear {ids[2]} {ids[0]} {ids[1]}", "equip Wingsuit");
        string log = Run("F10");
        Assert.Matches(@"\[bench\] ScrapperGear: n=3, reps=\d+ \| OFF [\d.]+ ms \(\d+ lookups\) \| cache .* \| \+cleanup .* \| \+prepare\+sort .* \| same order=True", log);
        Assert.DoesNotContain("[bench] Wingsuit", log);
        Assert.DoesNotContain("same order=False", log);
        Assert.True(UpgradeLagFix.Plugin.CacheOverride == null && UpgradeLagFix.Plugin.VerifyOverride == null && UpgradeLagFix.Plugin.CleanupOverride == null);
        Assert.True(UpgradeLagFix.Plugin.PrepareOverride == null && UpgradeLagFix.Plugin.SortOverride == null);

        var player = Pigeon.Movement.Player.LocalPlayer;
        // Without a local player, F10 only reports that; the player is put back in finally.
        Pigeon.Movement.Player.LocalPlayer = null;
        try { Assert.Contains("[bench] No local player yet", Run("F10")); }
        finally { Pigeon.Movement.Player.LocalPlayer = player; }
    }
}
