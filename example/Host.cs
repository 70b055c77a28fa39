// The host, a small stand-in for the running game with the loader: it does the loader's part
// (BepInEx/ in the working directory, the Plugin added to a GameObject), the engine's (a frame
// for each line read from standard input, then quit and destroy) and the game's (a local player
// holding one gear of each type, and a Global with one Character).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using MycopunkShared;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UpgradeLagFix;

public static class Host
{
    /// <summary>
    /// Keyed by the gear's type name, case-insensitively, so a command may say gun or Gun; Add
    /// fills it once per type at start.
    /// </summary>
    public static readonly Dictionary<string, UpgradableGear> Gear = new Dictionary<string, UpgradableGear>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One Upgrade per name, made on its first give and reused after that, so later gives of the
    /// same name add instances to the same Upgrade.
    /// </summary>
    static readonly Dictionary<string, Upgrade> Upgrades = new Dictionary<string, Upgrade>();
    /// <summary>
    /// Holds every instance handed out by give, keyed by InstanceID; equip, scrap and stack resolve
    /// their numbers here, and scrap removes the entry.
    /// </summary>
    static readonly Dictionary<int, UpgradeInstance> Instances = new Dictionary<int, UpgradeInstance>();
    static readonly OuroMission Mission = new OuroMission();

    public static void Main()
    {
        Start();
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit") Step(line);
        Application.Quit();
    }

    public static Plugin Start()
    {
        // PlayerData must exist before the Add calls, because each one registers its gear in
        // collectedGear; the Plugin is added last, once the gear, Global and the local player are
        // set.
        PlayerData.Instance = new PlayerData();
        var gear = new UpgradableGear[]
        {
            Add<Gun>(1), Add<MycoGear>(2), Add<ScrapperGear>(3), Add<Throwable>(4), Add<Wingsuit>(5),
        };
        Character character = new GameObject("Character").AddComponent<Character>();
        character.info = new GearInfo { ID = 10, Name = "Character" };
        character.UtilityItem = new GameObject("Utility Item");
        Global.Instance = new Global { Characters = new[] { character }, info = new GearInfo { ID = 0, Name = "Global" } };
        Pigeon.Movement.Player.LocalPlayer = new Pigeon.Movement.Player { Gear = gear, Character = character };
        return new GameObject(Plugin.Name).AddComponent<Plugin>();
    }

    static UpgradableGear Add<T>(int id) where T : UpgradableGear, new()
    {
        T gear = new GameObject(typeof(T).Name).AddComponent<T>();
        gear.info = new GearInfo { ID = id, Name = typeof(T).Name };
        PlayerData.Instance.collectedGear[id] = new PlayerData.GearData { gear = gear };
        return Gear[typeof(T).Name] = gear;
    }

    /// <summary>One line, one frame: the command, then Update on every live behaviour.</summary>
    public static void Step(string line)
    {
        // A blank line leaves no words, so only the frame runs; this is how a caller can advance
        // one frame without a command.
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            if (w.Length > 0) Do(w);
        }
        catch (Exception e) when (e is ArgumentException || e is FormatException || e is KeyNotFoundException || e is IndexOutOfRangeException)
        {
            Console.WriteLine("cannot follow '" + line.Trim() + "': " + e.Message);
        }
        // The frame runs whether or not the command failed.
        Application.Frame();
    }

    static void Do(string[] w)
    {
        switch (w[0])
        {
            case "scene": SceneManager.LoadScene(w[1]); break;
            case "room": Mission.OnRoomCompleted(); break;
            case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(w[1], CultureInfo.InvariantCulture))); break;
            case "give":
                UpgradableGear gear = Gear[w[1]];
                if (!Upgrades.TryGetValue(w[2], out Upgrade upgrade)) Upgrades[w[2]] = upgrade = new Upgrade { name = w[2], APIName = w[2] };
                // The count defaults to one, so give Gun Spike 4 collects four instances of Spike
                // on the Gun and prints their four ids.
                var given = Enumerable.Range(0, w.Length > 3 ? int.Parse(w[3]) : 1)
                    .Select(_ => PlayerData.Instance.CollectUpgrade(gear, upgrade)).ToList();
                given.ForEach(i => Instances.Add(i.InstanceID, i));
                Console.WriteLine($"{gear.Info.Name} got {upgrade.name}: " + string.Join(" ", given.Select(i => "#" + i.InstanceID)));
                break;
            case "equip":
                List<PlayerData.UpgradeEquipData> equipped = PlayerData.GetGearData(Gear[w[1]]).equippedUpgrades;
                // ToList resolves every id before the list is cleared, so an unknown id throws and
                // leaves the equipped list as it was; with no ids the list ends empty.
                var ids = w.Skip(2).Select(Instance).Select(i => new PlayerData.UpgradeEquipData { upgradeID = i.InstanceID }).ToList();
                equipped.Clear();
                equipped.AddRange(ids);
                break;
            case "scrap":
                UpgradeInstance scrapped = Instance(w[1]);
                PlayerData.Instance.DestroyUpgrade(scrapped);
                Instances.Remove(scrapped.InstanceID);
                break;
            // Setup is found by reflection on the runtime type, because each gear class declares
            // its own.
            case "setup": Gear[w[1]].GetType().GetMethod("Setup").Invoke(Gear[w[1]], null); break;
            case "reapply": GearUtil.ReapplyUpgrades(); break;
            case "menu":
                var coroutine = new Menu().CloseCoroutine();
                // Runs the coroutine to its end within this frame; whatever it yields is not
                // waited on.
                while (coroutine.MoveNext()) { }
                break;
            case "stack":
                var (modifier, prevCount, applied) = Stack(w[1], Instance(w[2]));
                Console.WriteLine($"stack {w[1]} #{w[2]}: modifier {modifier.ToString("R", CultureInfo.InvariantCulture)}, prevCount {prevCount}, applied count {applied}");
                break;
            // This case must stay above the plain mods case: with a key and a value it sets the
            // setting, and a refusal text becomes an ArgumentException that Step reports.
            case "mods" when w.Length > 2:
                string refused = ModsMenu.Set(w[1], w[2]);
                if (refused != null) throw new ArgumentException(refused);
                break;
            case "mods":
                foreach (string line in ModsMenu.Tab(w.Length > 1 ? w[1] : "en")) Console.WriteLine(line);
                break;
            default:
                // Any other word must start with F and name a Key, so F9 presses Key.F9 while jump
                // is an unknown command.
                if (!w[0].StartsWith('F') || !Enum.TryParse(w[0], out Key key)) throw new ArgumentException("unknown command " + w[0]);
                Keyboard.current.Press(key);
                break;
        }
    }

    /// <summary>What the `stack` command asks: the stacking modifier with its count, and the applied count.</summary>
    public static (float Modifier, int PrevCount, int Applied) Stack(string gear, UpgradeInstance instance)
    {
        // The base of 0.1 and the true flag match what UpgradableGear.ApplyUpgrades passes, so the
        // command asks the same question the gear does.
        float modifier = UpgradeProperty.GetStackingModifier(Gear[gear], instance, 0.1f, true, out int prevCount);
        return (modifier, prevCount, UpgradeProperty.GetAppliedCount(Gear[gear], instance, true));
    }

    /// <summary>
    /// A non-number throws FormatException and an unknown number throws KeyNotFoundException; Step
    /// reports both.
    /// </summary>
    static UpgradeInstance Instance(string id)
        => Instances.TryGetValue(int.Parse(id), out UpgradeInstance i) ? i : throw new KeyNotFoundException("no upgrade instance #" + id);
}
