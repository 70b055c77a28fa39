/*
 * Drives the settings tab through the host's mods command. The tab lists tagged settings in
 * Japanese or English and falls back to English for an unknown language code. A change must be
 * applied and saved, and an unknown key or a value of the wrong type must be refused.
 */
using System.IO;
using BepInEx;
using Xunit;
using static Session;

public class ModsTests
{
    [Fact]
    public void TheTabShowsTaggedSettingsInJapaneseAndEnglishAndAChangeTakesEffect()
    {
        string ja = Run("mods ja");
        Assert.Contains("アップグレード検索のキャッシュ [perf.cache] = True", ja);
        Assert.Contains("アップグレード検索にキャッシュを使います。", ja);
        string en = Run("mods");
        Assert.Contains("Upgrade lookup cache [perf.cache] = True", en);
        Assert.Contains("Use the InstanceID index for PlayerData.GetUpgradeInstanceFromID.", en);
        Assert.DoesNotContain("LogThresholdMs", en);
        Assert.Equal(en, Run("mods xx"));

        try
        {
            Assert.Contains("Mode is now cache=OFF", Run("mods perf.cache false"));
            Assert.Contains("Enabled = false", File.ReadAllText(Path.Combine(Paths.ConfigPath, "solnerio.UpgradeLagFix.cfg")));
        }
        finally { Run("mods perf.cache true"); }
    }

    [Fact]
    public void AnUnknownKeyOrAValueOfTheWrongTypeChangesNothing()
    {
        Assert.StartsWith("cannot follow 'mods perf.nope 1'", Run("mods perf.nope 1"));
        Assert.StartsWith("cannot follow 'mods perf.cache maybe'", Run("mods perf.cache maybe"));
        Assert.True(Setting<bool>("Enabled").Value);
    }
}
