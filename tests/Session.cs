using System;
using System.IO;
using System.Linq;
using BepInEx;
using MycopunkShared;
using UnityEngine.InputSystem;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Session", "Tests")]

/// <summary>
/// One launch of the host for the whole test run, as the loader loads the plug-in once per game
/// process: a config file written beforehand, then Host.Start. Collections run in name order, so
/// the ones that end the session's state (a cache fault, unload) come last.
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
        Host.Start();
        Loaded = Output.ToString();
    }

    /// <summary>What the start printed.</summary>
    public static readonly string Loaded;

    /// <summary>Runs lines as the host does, a frame each, and returns what they printed.</summary>
    public static string Run(params string[] lines)
    {
        int from = Output.GetStringBuilder().Length;
        foreach (string line in lines) Host.Step(line);
        return Output.ToString().Substring(from);
    }

    public System.Collections.Generic.IEnumerable<ITestCollection> OrderTestCollections(System.Collections.Generic.IEnumerable<ITestCollection> collections)
        => collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
}
