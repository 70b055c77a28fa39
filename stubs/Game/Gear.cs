// Stand-in for the game's gear, characters and the callers of IGear.ApplyUpgrades.
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Every gear type shares one ApplyUpgrades, which sums the stacking modifier of each equipped
/// upgrade; Setup, reapply-all, menu close and the client RPC all reach it, through gear held by
/// the local Player.
/// </summary>
public class GearInfo
{
    public int ID;
    public string Name;
}

public interface IUpgradable
{
    IUpgradable Prefab { get; }
    GearInfo Info { get; }
}

public interface IGear : IUpgradable
{
    void ApplyUpgrades();
}

/// <summary>What the gear types share: each is its own prefab and applies its equipped upgrades.</summary>
public abstract class UpgradableGear : MonoBehaviour, IGear
{
    public GearInfo info;
    public float modifiers;

    public IUpgradable Prefab => this;
    public GearInfo Info => info;

    /// <summary>Walks the equipped upgrades and asks each one's stacking modifier.</summary>
    public void ApplyUpgrades()
    {
        modifiers = 0;
        var e = new PlayerData.EquippedUpgradeEnumerator(this, true);
        while (e.MoveNext())
            modifiers += UpgradeProperty.GetStackingModifier(this, e.Upgrade, 0.1f, true, out _);
    }
}

public class Gun : UpgradableGear
{
    public void Setup() => ((IGear)this).ApplyUpgrades();
}

public class MycoGear : UpgradableGear
{
    public void Setup() => ((IGear)this).ApplyUpgrades();
}

public class ScrapperGear : UpgradableGear
{
    public void Setup() => ((IGear)this).ApplyUpgrades();
}

public class Throwable : UpgradableGear
{
    public void Setup() => ((IGear)this).ApplyUpgrades();
}

public class Wingsuit : UpgradableGear
{
    public void Setup() => ((IGear)this).ApplyUpgrades();
}

public static class GearUtil
{
    public static void ReapplyUpgrades()
    {
        foreach (IGear gear in Pigeon.Movement.Player.LocalPlayer.Gear) gear.ApplyUpgrades();
    }
}

public class EquipGearInteractable
{
    public void EquipGear_ClientRpc(IGear gear) => gear.ApplyUpgrades();
}

public class Menu
{
    /// <summary>Closing the menu applies the upgrades of every gear of the local player.</summary>
    public IEnumerator CloseCoroutine()
    {
        yield return null;
        foreach (IGear gear in Pigeon.Movement.Player.LocalPlayer.Gear) gear.ApplyUpgrades();
    }
}

public class OuroMission
{
    public void OnRoomCompleted() { }
}

public class Global : IUpgradable
{
    public static Global Instance;
    public Character[] Characters;
    public GearInfo info;

    public IUpgradable Prefab => null;
    public GearInfo Info => info;
}

public class Character : MonoBehaviour, IUpgradable
{
    public GameObject UtilityItem;
    public GearInfo info;

    public IUpgradable Prefab => this;
    public GearInfo Info => info;
}

namespace Pigeon.Movement
{
    public class Player
    {
        public static Player LocalPlayer;
        public IGear[] Gear;
        public Character Character;
    }
}

[Flags]
public enum ModFlags
{
    None = 0,
    Library = 1,
}

[AttributeUsage(AttributeTargets.Class)]
public class MycoModAttribute : Attribute
{
    public MycoModAttribute(string name = null, ModFlags flags = ModFlags.None) { }
}
