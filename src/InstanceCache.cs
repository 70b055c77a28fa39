using System;
using System.Collections.Generic;

namespace UpgradeLagFix;

// Caches GetUpgradeInstanceFromID's result: id -> {instance, gear key, info, entry index, slot index}.
// Hits are verified by reference against the live data structure. When the original method finds
// an instance the cache missed, the cache is rebuilt so the id can be served from then on.
//
// Invariants (hit path, game thread):
//   - A cached id only returns an instance that is still reachable through PlayerData.data: the
//     per-entry refs are re-checked on every hit (IsStillReachable).
//   - Only uncontaminated ids are indexed: ids seen more than once are excluded.
//   - A different PlayerData or data dictionary (checked by reference) drops all indices.
internal static class InstanceCache
{
    /// <summary>
    /// The map values are copies of a struct, so any index that is corrected during a hit has to be
    /// written back with Map[id] = e.
    /// </summary>
    private static readonly Dictionary<int, Entry> Map = new Dictionary<int, Entry>(4096);
    private static readonly HashSet<int> Duplicates = new HashSet<int>();
    private static readonly HashSet<int> Bypass = new HashSet<int>();  // ids the original finds but a rebuild does not index

    private static PlayerData _ownerPlayerData;
    private static Dictionary<int, List<UpgradeInfo>> _ownerData;

    /// <summary>
    /// Info and Instance are compared by reference on every hit. InfoIndex and InstanceIndex are
    /// only position hints, and they are corrected when the lists shift.
    /// </summary>
    private struct Entry
    {
        public UpgradeInstance Instance;
        public int Key;
        public UpgradeInfo Info;   // ref into that gear's list
        public int InfoIndex;
        public int InstanceIndex;
    }

    public static int IndexedCount => Map.Count;
    public static int DuplicateCount => Duplicates.Count;
    public static int BypassCount => Bypass.Count;

    // True when the last Rebuild stopped at a null list, info or instance, so some upgrades were
    // NOT indexed (left to the original method).
    public static bool LastRebuildIncomplete { get; private set; }

    public static void Clear()
    {
        Map.Clear();
        Duplicates.Clear();
        Bypass.Clear();
        _ownerPlayerData = null;
        _ownerData = null;
    }

    public static bool TryGet(int id, out UpgradeInstance result)
    {
        result = null;
        PlayerData pd = PlayerData.Instance;
        if (pd == null) return false;

        // Ownership check by reference: a recreated PlayerData or a swapped data dictionary
        // drops all indices.
        Dictionary<int, List<UpgradeInfo>> data = pd.data;
        if (data == null) return false;
        // Ownership is taken before the map is read, so a cache built for an earlier PlayerData or
        // data dictionary is never served against a new one.
        if (!ReferenceEquals(pd, _ownerPlayerData) || !ReferenceEquals(data, _ownerData))
        {
            Map.Clear();
            Duplicates.Clear();
            Bypass.Clear();
            _ownerPlayerData = pd;
            _ownerData = data;
            Stats.CacheResets++;
        }

        if (!Map.TryGetValue(id, out Entry e)) return false;
        // A stale entry is removed and reported as a miss. The caller then runs the original
        // method, which can rebuild the cache through OnOriginalResult.
        if (!IsStillReachable(ref e, data, id))
        {
            Map.Remove(id);
            Stats.CacheStale++;
            return false;
        }

        result = e.Instance;
        return true;
    }

    private static bool IsStillReachable(ref Entry e, Dictionary<int, List<UpgradeInfo>> data, int id)
    {
        // The instance's current InstanceID must still equal the key. An instance whose id has
        // changed no longer answers for the old id.
        if (e.Instance is not { InstanceID: var instanceID } || instanceID != id) return false;
        if (!data.TryGetValue(e.Key, out List<UpgradeInfo> upgrades) || upgrades == null) return false;

        // Fast path: the stored index still holds the exact object; otherwise search by
        // reference and remember the new position.
        if (e.InfoIndex >= upgrades.Count || !ReferenceEquals(upgrades[e.InfoIndex], e.Info))
        {
            int n = IndexOfRef(upgrades, e.Info);
            if (n < 0) return false;
            e.InfoIndex = n;
            // e is a copy of the stored struct. Without this store, every later hit would repeat
            // the linear search.
            Map[id] = e;
        }
        // e.Info has just been confirmed to sit in the gear's list, so its Instances list is the
        // one that is live.
        List<UpgradeInstance> slots = e.Info.Instances;
        if (slots == null) return false;
        if (e.InstanceIndex >= slots.Count || !ReferenceEquals(slots[e.InstanceIndex], e.Instance))
        {
            int n = IndexOfRef(slots, e.Instance);
            if (n < 0) return false;
            e.InstanceIndex = n;
            Map[id] = e;
        }
        return true;
    }

    /// <summary>
    /// This search uses reference identity, not Equals, so a different object that compares equal
    /// never counts as reachable.
    /// </summary>
    private static int IndexOfRef<T>(List<T> list, T item) where T : class
    {
        for (int i = 0; i < list.Count; i++)
            if (ReferenceEquals(list[i], item)) return i;
        return -1;
    }

    // The original method found an instance the cache missed. Rebuild, and if the id is still not
    // indexed, remember it (Bypass) so it doesn't trigger a Rebuild on every lookup.
    public static void OnOriginalResult(int id, UpgradeInstance originalResult)
    {
        // A null original result gives nothing to index. Bypass and Duplicates keep an id that
        // cannot be indexed from forcing a full rebuild on every lookup; a rebuild clears Bypass.
        if (originalResult == null || Bypass.Contains(id) || Duplicates.Contains(id)) return;
        Rebuild();
        // The id can still be missing after the rebuild when it is a duplicate or lies beyond the
        // point where an incomplete scan stopped.
        if (!Map.ContainsKey(id)) Bypass.Add(id);
    }

    // Full scan of all PlayerData gears. Ids found more than once are left to the original
    // method. The scan stops at the first null list, info or instance.
    public static void Rebuild()
    {
        PlayerData pd = PlayerData.Instance;
        if (pd == null) return;
        Dictionary<int, List<UpgradeInfo>> data = pd.data;
        // Ownership is set before the null-data check. A later TryGet on the same objects then
        // does not count a reset or clear the cache again.
        Map.Clear();
        Duplicates.Clear();
        Bypass.Clear();
        _ownerPlayerData = pd;
        _ownerData = data;
        LastRebuildIncomplete = false;
        Stats.CacheRebuilds++;
        if (data == null) return;

        foreach (KeyValuePair<int, List<UpgradeInfo>> kv in data)
        {
            List<UpgradeInfo> upgrades = kv.Value;
            // This returns instead of continuing. Every gear after this one in dictionary order
            // stays unindexed until the next rebuild.
            if (upgrades == null) { LastRebuildIncomplete = true; return; }
            for (int i = 0; i < upgrades.Count; i++)
            {
                UpgradeInfo info = upgrades[i];
                if (info == null) { LastRebuildIncomplete = true; return; }
                List<UpgradeInstance> slots = info.Instances;
                // A null Instances list only skips this info and does not mark the rebuild
                // incomplete. IsStillReachable also rejects such an entry.
                if (slots == null) continue;
                for (int j = 0; j < slots.Count; j++)
                {
                    UpgradeInstance inst = slots[j];
                    if (inst == null) { LastRebuildIncomplete = true; return; }
                    int id = inst.InstanceID;
                    // An id is excluded from the third occurrence on. For example, id 7 in gears A
                    // and B is removed from Map at B and skipped at any later gear.
                    if (Duplicates.Contains(id)) continue;
                    if (Map.ContainsKey(id))
                    {
                        Map.Remove(id);
                        Duplicates.Add(id);
                    }
                    else
                        Map[id] = new Entry { Instance = inst, Key = kv.Key, Info = info, InfoIndex = i, InstanceIndex = j };
                }
            }
        }
    }
}
