using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using MycopunkShared;
using UnityEngine.InputSystem;
using UpgradeLagFix;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Session", "Tests")]

/// <summary>
/// One launch of the host for the whole test run, as the loader loads the plug-in once per game
/// process: a config file written beforehand, another mod holding F10, then Host.Start.
/// Collections run in name order, so the ones that end the session ("~ …") come last.
/// </summary>
public sealed class Session : ITestCollectionOrderer
{
    static readonly StringWriter Output = new StringWriter();

    [BepInPlugin("other.mod", "Other Mod", "1.0")]
    sealed class OtherMod : BaseUnityPlugin { }

    static Session()
    {
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "solnerio.UpgradeLagFix.cfg"),
            "[Profiling]\nLogThresholdMs = 0\nDetailed = true\nHotkeys = true\nStatsDumpSeconds = 1\n");
        Console.SetOut(Output);
        Hotkeys.Register(new UnityEngine.GameObject("Other Mod").AddComponent<OtherMod>(), Key.F10, "screenshot");
        Plugin = Host.Start();
        Loaded = Output.ToString();
    }

    public static readonly Plugin Plugin;

    /// <summary>What the start printed.</summary>
    public static readonly string Loaded;

    /// <summary>What the action printed.</summary>
    public static string Capture(Action action)
    {
        int from = Output.GetStringBuilder().Length;
        action();
        return Output.ToString().Substring(from);
    }

    /// <summary>Runs lines as the host does, a frame each, and returns what they printed.</summary>
    public static string Run(params string[] lines) => Capture(() => Array.ForEach(lines, Host.Step));

    /// <summary>The ids of COUNT new instances of the upgrade for the gear.</summary>
    public static int[] Give(string gear, string upgrade, int count = 1)
        => Regex.Matches(Run($"give {gear} {upgrade} {count}"), @"#(\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToArray();

    public static ConfigEntry<T> Setting<T>(string key) => Plugin.Config.Entries.OfType<ConfigEntry<T>>().Single(e => e.Key == key);

    /// <summary>One walk over the gear's equipped upgrades, as the game walks them: the ids in order.</summary>
    public static List<int> Walk(string gear)
    {
        var ids = new List<int>();
        var e = new PlayerData.EquippedUpgradeEnumerator(Host.Gear[gear], true);
        while (e.MoveNext()) ids.Add(e.Upgrade.InstanceID);
        return ids;
    }

    /// <summary>The `stack` command's question for the instance with the id.</summary>
    public static (float Modifier, int PrevCount, int Applied) Stack(string gear, int id)
        => Host.Stack(gear, PlayerData.GetUpgradeInstanceFromID(id));

    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
        => collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
}
