// Stand-in for the game's player data: collected upgrade instances per gear, each gear's equipped
// list, and the slow id search with the equipped-upgrade walk that the plug-in speeds up.
using System;
using System.Collections;
using System.Collections.Generic;

public class PlayerData
{
    static PlayerData _instance;
    static int _nextID = 1;

    public static PlayerData Instance { get => _instance; set => _instance = value; }

    /// <summary>Gear id to that gear's upgrade infos.</summary>
    public Dictionary<int, List<UpgradeInfo>> data = new Dictionary<int, List<UpgradeInfo>>();
    public Dictionary<int, GearData> collectedGear = new Dictionary<int, GearData>();

    /// <summary>Every list, info and instance in order: the first whose InstanceID is id.</summary>
    public static UpgradeInstance GetUpgradeInstanceFromID(int id)
    {
        foreach (List<UpgradeInfo> infos in Instance.data.Values)
            foreach (UpgradeInfo info in infos)
                foreach (UpgradeInstance instance in info.Instances)
                    if (instance.InstanceID == id) return instance;
        return null;
    }

    public static GearData GetGearData(IUpgradable gear)
        => Instance.collectedGear.TryGetValue(gear.Info.ID, out GearData gd) ? gd : null;

    /// <summary>The player collects a new instance of the upgrade for the gear; a gear's upgrades stay in name order.</summary>
    public UpgradeInstance CollectUpgrade(IUpgradable gear, Upgrade upgrade)
    {
        if (!data.TryGetValue(gear.Info.ID, out List<UpgradeInfo> infos)) data[gear.Info.ID] = infos = new List<UpgradeInfo>();
        UpgradeInfo info = infos.Find(i => i.Upgrade == upgrade);
        if (info == null)
        {
            infos.Add(info = new UpgradeInfo { Upgrade = upgrade });
            infos.Sort();
        }
        var instance = new UpgradeInstance(_nextID++, upgrade, gear.Info.ID);
        info.Instances.Add(instance);
        return instance;
    }

    /// <summary>The instance is destroyed: it leaves its info's instances.</summary>
    public void DestroyUpgrade(UpgradeInstance instance)
    {
        foreach (List<UpgradeInfo> infos in data.Values)
            foreach (UpgradeInfo info in infos)
                info.Instances.Remove(instance);
    }

    public class GearData
    {
        public IUpgradable gear;
        public List<UpgradeEquipData> equippedUpgrades = new List<UpgradeEquipData>();
        public List<UpgradeEquipData> equippedSkins = new List<UpgradeEquipData>();

        /// <summary>Drops each equipped entry whose instance the search no longer finds.</summary>
        public void Cleanup()
        {
            RemoveMissing(equippedUpgrades);
            RemoveMissing(equippedSkins);
        }

        static void RemoveMissing(List<UpgradeEquipData> list)
        {
            for (int i = list.Count - 1; i >= 0; i--)
                if (GetUpgradeInstanceFromID(list[i].upgradeID) == null) list.RemoveAt(i);
        }

        /// <summary>The destroyed-check drops entries whose instance belongs to another gear.</summary>
        public void PrepareUpgrades(bool sort)
        {
            for (int i = equippedUpgrades.Count - 1; i >= 0; i--)
            {
                UpgradeInstance instance = GetUpgradeInstanceFromID(equippedUpgrades[i].upgradeID);
                if (instance != null && instance.gearID != gear.Info.ID) equippedUpgrades.RemoveAt(i);
            }
            if (sort) equippedUpgrades.Sort();
        }
    }

    public struct UpgradeEquipData : IComparable<UpgradeEquipData>
    {
        public int upgradeID;
        public int x, y, rotation;

        public int CompareTo(UpgradeEquipData other) => upgradeID.CompareTo(other.upgradeID);
    }

    public class EquippedUpgradeEnumerator
    {
        readonly GearData _gear;
        readonly bool _sort;
        int _index = -1;

        public EquippedUpgradeEnumerator(IUpgradable gear, bool sort)
        {
            _gear = GetGearData(gear);
            _sort = sort;
        }

        public UpgradeInstance Upgrade { get; private set; }

        public bool MoveNext()
        {
            if (_gear == null) return false;
            if (_index < 0) _gear.PrepareUpgrades(_sort);
            _gear.Cleanup();
            if (++_index >= _gear.equippedUpgrades.Count) return false;
            Upgrade = GetUpgradeInstanceFromID(_gear.equippedUpgrades[_index].upgradeID);
            return true;
        }
    }
}

public class UpgradeInfo : IComparable<UpgradeInfo>
{
    public Upgrade Upgrade;
    public List<UpgradeInstance> Instances = new List<UpgradeInstance>();

    public int CompareTo(UpgradeInfo other) => string.CompareOrdinal(Upgrade?.name, other.Upgrade?.name);
}

public class UpgradeInstance
{
    int id;
    public Upgrade Upgrade;
    public int gearID;

    public UpgradeInstance(int id, Upgrade upgrade, int gearID)
    {
        this.id = id;
        Upgrade = upgrade;
        this.gearID = gearID;
    }

    public int InstanceID => id;
}

public class Upgrade : UnityEngine.ScriptableObject
{
    public string APIName;
}

public static class UpgradeProperty
{
    /// <summary>1 + coefficient for each copy of the instance's upgrade equipped before it.</summary>
    public static float GetStackingModifier(IUpgradable gear, UpgradeInstance instance, float coefficient, bool mustBeEquipped, out int prevCount)
    {
        bool equipped = Count(gear, instance, out prevCount);
        if (!equipped && mustBeEquipped)
        {
            prevCount = 0;
            return 1f;
        }
        return prevCount * coefficient + 1f;
    }

    public static int GetAppliedCount(IUpgradable gear, UpgradeInstance instance, bool mustBeEquipped)
        => Count(gear, instance, out int count) || !mustBeEquipped ? count : 0;

    /// <summary>Entries of the instance's upgrade before its first entry, or all of them when it is not equipped.</summary>
    static bool Count(IUpgradable gear, UpgradeInstance instance, out int count)
    {
        count = 0;
        int before = -1;
        var e = new PlayerData.EquippedUpgradeEnumerator(gear.Prefab ?? gear, true);
        while (e.MoveNext())
        {
            if (e.Upgrade == instance && before < 0) before = count;
            if (e.Upgrade != null && e.Upgrade.Upgrade == instance.Upgrade) count++;
        }
        if (before >= 0) count = before;
        return before >= 0;
    }
}
