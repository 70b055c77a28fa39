/*
 * Checks what loading leaves behind. The load lines in Session.Loaded must show every feature on,
 * the cleanup memo ready and one ApplyUpgrades call redirected in the menu's close coroutine. The
 * config file must hold each entry's description above its value.
 */
using System.IO;
using BepInEx;
using Xunit;

public class LoadTests
{
    [Fact]
    public void LoadingShowsEveryFeatureOn()
    {
        Assert.Contains("Upgrade Lag Fix 1.1.2 loaded. cache=ON, cleanup-skip=ON, prepare-skip=ON, sort-skip=ON, stack-table=ON", Session.Loaded);
        Assert.Contains("Cleanup memo ready: instrumented", Session.Loaded);
        Assert.Contains("redirected 1 ApplyUpgrades call(s) in <CloseCoroutine>", Session.Loaded);
    }

    [Fact]
    public void TheConfigFileIsReadAtTheStartAndWrittenWithEveryEntry()
    {
        Assert.Contains("detailed profiling=True", Session.Loaded);
        string file = File.ReadAllText(Path.Combine(Paths.ConfigPath, "solnerio.UpgradeLagFix.cfg"));
        Assert.Contains("## Use the InstanceID index for PlayerData.GetUpgradeInstanceFromID. Toggle in game with F9.\nEnabled = true", file);
        Assert.Contains("Detailed = true", file);
        Assert.Contains("StatsDumpOnEvents = true", file);
    }
}
