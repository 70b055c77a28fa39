/*
 * Checks each speed-up against the game's own path: the InstanceID cache, the skipped cleanup, the
 * skipped prepare and sort, the stacking table, and Verify, which runs the originals alongside.
 * SpeedUpRuleTests covers the edge rules: duplicate ids, the strictly ascending sort check, when a
 * reorder bumps the prepare generation, and a table that fails to build.
 */
using System.Collections.Generic;
using System.Linq;
using UpgradeLagFix;
using Xunit;
using static Session;

public class SpeedUpTests
{
    static UpgradeInstance Find(int id) => PlayerData.GetUpgradeInstanceFromID(id);

    [Fact]
    public void TheCacheAnswersWalksAndFindsAScrappedInstanceStale()
    {
        int[] ids = Give("Throwable", "Blast", 2);
        Run($"equip Throwable {ids[0]} {ids[1]}");
        Stats.Reset();
        Assert.Equal(ids, Walk("Throwable"));
        Assert.True(Stats.CacheHits > 0);
        Assert.Equal(ids[1], Find(ids[1]).InstanceID);

        // Scrapping leaves the cached entry pointing at a removed instance, so the next lookup
        // must give null and count one stale hit.
        Run($"scrap {ids[1]}");
        Stats.Reset();
        Assert.Null(Find(ids[1]));
        Assert.Equal(1, Stats.CacheStale);
    }

    [Fact]
    public void CleanupIsSkippedOnUnchangedGearAndRunsAfterAScrap()
    {
        int[] ids = Give("Wingsuit", "Glide", 2);
        Run($"equip Wingsuit {ids[0]} {ids[1]}");
        Walk("Wingsuit");
        Stats.Reset();
        Walk("Wingsuit");
        Assert.True(Stats.CleanupSkipped > 0);

        Run($"scrap {ids[1]}");
        Stats.Reset();
        // The scrap changes the data, so cleanup runs again and the walk yields only the remaining
        // id.
        Assert.Equal(new[] { ids[0] }, Walk("Wingsuit"));
        Assert.True(Stats.CleanupRun > 0);
    }

    [Fact]
    public void PrepareIsSkippedOnAnUnchangedListAndAnotherGearsInstanceIsRemoved()
    {
        int[] ids = Give("ScrapperGear", "Saw", 3);
        int[] other = Give("MycoGear", "Spore");
        Run($"equip ScrapperGear {ids[2]} {ids[0]} {ids[1]}");
        Stats.Reset();
        // Although equipped as 2, 0, 1, the walk must yield the ids in the order Give returned
        // them, after exactly one sort.
        Assert.Equal(ids, Walk("ScrapperGear"));
        Assert.Equal(1, Stats.SortRun);
        Walk("ScrapperGear");
        Assert.True(Stats.PrepareSkipped > 0);
        Assert.True(Stats.SortSkipped > 0);

        // The MycoGear instance in the Scrapper's list is dropped from the walk, and the changed
        // list makes the next walk run prepare once.
        Run($"equip ScrapperGear {ids[0]} {other[0]}");
        Assert.Equal(new[] { ids[0] }, Walk("ScrapperGear"));
        Stats.Reset();
        Walk("ScrapperGear");
        Assert.Equal(1, Stats.PrepareRun);
    }

    [Fact]
    public void TheStackingTableGivesTheOriginalsAnswersAndIsRebuiltAfterAnEquip()
    {
        int[] spikes = Give("Gun", "Spike", 4);
        int[] scope = Give("Gun", "Scope");
        Run($"equip Gun {spikes[0]} {scope[0]} {spikes[1]} {spikes[2]}");
        int[] asked = { spikes[0], spikes[2], spikes[3] };
        var withTable = asked.Select(id => Stack("Gun", id)).ToList();
        Stats.Reset();
        var again = asked.Select(id => Stack("Gun", id)).ToList();
        Assert.True(Stats.StackFast > 0);
        // With the table off, the same questions go to the original code, and the table's answers
        // must equal them.
        Setting<bool>("StackingTable").Value = false;
        var without = asked.Select(id => Stack("Gun", id)).ToList();
        Setting<bool>("StackingTable").Value = true;
        Assert.Equal(without, withTable);
        Assert.Equal(without, again);
        // spikes[2] follows two other spikes, so prevCount is 2; both expected tuples fit 1 plus
        // 0.1 per earlier copy, giving 1.2 here and 1.1 below.
        Assert.Equal((1.2f, 2, 2), without[1]);

        // Even when listed as spikes[2] then spikes[1], the lower id still counts first, so
        // spikes[2] has one earlier copy and the modifier falls to 1.1.
        Run($"equip Gun {spikes[2]} {spikes[1]}");
        Stats.Reset();
        Stack("Gun", spikes[2]);
        Assert.Equal((1.1f, 1, 1), Stack("Gun", spikes[2]));
        // The equip made the table stale, so the first Stack rebuilds it once and the second is
        // answered from it.
        Assert.Equal(1, Stats.StackBuilds);
        Assert.True(Stats.StackFast > 0);
    }

    [Fact]
    public void UnderVerifyTheOriginalsAgreeWithEverySkip()
    {
        int[] ids = Give("Gun", "Barrel", 3);
        Setting<bool>("Verify").Value = true;
        try
        {
            Run($"equip Gun {ids[2]} {ids[0]} {ids[1]}", "reapply", "reapply", $"scrap {ids[0]}", "reapply", "menu");
            Stats.Reset();
            ((Gun)Host.Gear["Gun"]).Setup();
            Stack("Gun", ids[1]);
            Assert.True(Stats.VerifyChecks > 0 && Stats.CleanupVerifyChecks > 0 && Stats.PrepareVerifyChecks > 0);
            Assert.True(Stats.SortVerifyChecks > 0 && Stats.StackVerifyChecks > 0);
            Assert.Equal(0, Stats.VerifyMismatches + Stats.CleanupVerifyMismatches + Stats.PrepareVerifyMismatches
                + Stats.SortVerifyMismatches + Stats.StackVerifyMismatches);
        }
        finally { Setting<bool>("Verify").Value = false; }
    }
}

public class SpeedUpRuleTests
{
    [Fact]
    public void DuplicateIdsAreLeftToTheOriginalSearchAfterOneRebuild()
    {
        int[] ids = Give("Throwable", "Twin", 2);
        UpgradeInstance[] first = ids.Select(id => PlayerData.GetUpgradeInstanceFromID(id)).ToArray();
        List<UpgradeInstance> instances = PlayerData.Instance.data[4].Single(i => i.Upgrade.name == "Twin").Instances;
        // Adds a second instance for each id to Twin's list; 4 is the Throwable's gear ID set by
        // the host.
        instances.AddRange(ids.Select(id => new UpgradeInstance(id, first[0].Upgrade, 4)));
        InstanceCache.Clear();
        Stats.Reset();
        // Over two rounds, every lookup must return the first instance of its id. The index is
        // rebuilt once, its two duplicate ids are left to the original search, and no lookup is a
        // cache hit.
        for (int round = 0; round < 2; round++)
            for (int i = 0; i < ids.Length; i++)
                Assert.Same(first[i], PlayerData.GetUpgradeInstanceFromID(ids[i]));
        Assert.Equal(2, InstanceCache.DuplicateCount);
        Assert.Equal(0, Stats.CacheHits);
        Assert.Equal(1, Stats.CacheRebuilds);
        instances.RemoveRange(2, 2);
    }

    [Fact]
    public void AVerifyMismatchIsCountedAndTheOriginalsAnswerKept()
    {
        int id = Give("Throwable", "Mirror")[0];
        UpgradeInstance indexed = PlayerData.GetUpgradeInstanceFromID(id);
        var twin = new UpgradeInstance(id, indexed.Upgrade, 4);
        List<UpgradeInstance> instances = PlayerData.Instance.data[4].Single(i => i.Upgrade.name == "Mirror").Instances;
        // The twin goes in front, so the original search finds it while the index still holds the
        // collected instance; Verify must keep the original's answer.
        instances.Insert(0, twin);
        Setting<bool>("Verify").Value = true;
        try
        {
            string log = Capture(() => Assert.Same(twin, PlayerData.GetUpgradeInstanceFromID(id)));
            Assert.Equal(1, Stats.VerifyMismatches);
            Assert.Contains($"VERIFY MISMATCH id={id} cached=#{id} Mirror original=#{id} Mirror", log);
        }
        finally
        {
            Setting<bool>("Verify").Value = false;
            instances.Remove(twin);
        }
    }

    [Fact]
    public void OnlyAStrictlyAscendingListSkipsTheSort()
    {
        static List<PlayerData.UpgradeEquipData> List(params int[] ids) => ids.Select(i => new PlayerData.UpgradeEquipData { upgradeID = i }).ToList();
        Stats.Reset();
        var sorted = List(1, 2, 3);
        PrepareMemo.SortOrSkip(sorted);
        Assert.Equal(1, Stats.SortSkipped);
        var equal = List(2, 2);
        // Equal neighbours are not strictly ascending, so [2, 2] is sorted, as is [3, 1, 2], which
        // makes two sort runs.
        PrepareMemo.SortOrSkip(equal);
        var unsorted = List(3, 1, 2);
        PrepareMemo.SortOrSkip(unsorted);
        Assert.Equal(2, Stats.SortRun);
        Assert.Equal(new[] { 1, 2, 3 }, unsorted.Select(e => e.upgradeID));
    }

    [Fact]
    public void AnUpgradeListReorderBumpsThePrepareGenerationOnlyWhenItCanBeSeen()
    {
        static UpgradeInfo Info(string name, int id) => new UpgradeInfo { Upgrade = new Upgrade { name = name }, Instances = { new UpgradeInstance(id, null, 0) } };
        var inOrder = new List<UpgradeInfo> { Info("a", 1), Info("b", 2) };
        var reordered = new List<UpgradeInfo> { Info("b", 1), Info("a", 2) };
        var sharedId = new List<UpgradeInfo> { Info("b", 1), Info("a", 1) };
        Stats.Reset();
        int gen = CleanupMemo.PrepGen;
        // The test expects a name reorder among distinct ids to leave PrepGen alone, and a swap of
        // two entries sharing id 1 to raise it by one.
        CleanupMemo.SortInfosTracked(inOrder, -1);
        Assert.Equal(1, Stats.InfoSortUnchanged);
        CleanupMemo.SortInfosTracked(reordered, -1);
        Assert.Equal(1, Stats.InfoSortHarmless);
        Assert.Equal(gen, CleanupMemo.PrepGen);
        CleanupMemo.SortInfosTracked(sharedId, -1);
        Assert.Equal(gen + 1, CleanupMemo.PrepGen);
        Assert.Equal("a", sharedId[0].Upgrade.name);
    }

    [Fact]
    public void AStackingTableThatFailsToBuildLeavesTheOriginalInChargeUntilTheDataChanges()
    {
        int[] ids = Give("MycoGear", "Rot", 2);
        UpgradeInstance broken = PlayerData.GetUpgradeInstanceFromID(ids[1]);
        Upgrade rot = broken.Upgrade;
        // A null Upgrade makes the table build fail; it is restored in finally so later tests see
        // sound data.
        broken.Upgrade = null;
        try
        {
            Run($"equip MycoGear {ids[0]} {ids[1]}");
            Stats.Reset();
            UpgradeInstance first = PlayerData.GetUpgradeInstanceFromID(ids[0]);
            for (int i = 0; i < 4; i++)
                Assert.Equal(0, UpgradeProperty.GetAppliedCount(Host.Gear["MycoGear"], first, true));
            Assert.Equal(1, Stats.StackBuildFailed);
            Assert.Equal(0, Stats.StackFast);
            // Collecting an upgrade on another gear changes the data. The next call retries the
            // build and fails again, and the call after it does not retry.
            PlayerData.Instance.CollectUpgrade(Host.Gear["Wingsuit"], new Upgrade { name = "Flap" });
            UpgradeProperty.GetAppliedCount(Host.Gear["MycoGear"], first, true);
            UpgradeProperty.GetAppliedCount(Host.Gear["MycoGear"], first, true);
            Assert.Equal(2, Stats.StackBuildFailed);
        }
        finally { broken.Upgrade = rot; }
    }
}
