using System.Collections.Generic;
using HarmonyLib;

namespace UpgradeLagFix
{
    /// <summary>
    /// Replaces PlayerData.GetUpgradeInstanceFromID's enumerate-every-upgrade loop
    /// with a dictionary lookup.
    ///
    /// The map is a performance layer only. Every access is revalidated against
    /// PlayerData.data, so a wrong or stale entry degrades to "not found" and the
    /// original code runs instead.
    /// </summary>
    static class InstanceCache
    {
        // PlayerData.data is private, so it is read through a field ref.
        static readonly AccessTools.FieldRef<PlayerData, Dictionary<int, List<UpgradeInfo>>> DataRef =
            AccessTools.FieldRefAccess<PlayerData, Dictionary<int, List<UpgradeInfo>>>("data");

        /// <summary>
        /// Maps InstanceID to where it was found in PlayerData.data. The capacity only presizes the
        /// table; Clear keeps the buckets, so rebuilds after the first rarely reallocate.
        /// </summary>
        static readonly Dictionary<int, Entry> Map = new Dictionary<int, Entry>(4096);

        // IDs seen more than once in a rebuild. They are never indexed, so lookups
        // for them always go to the original.
        static readonly HashSet<int> Duplicates = new HashSet<int>();

        // IDs the original lookup resolved but no same-epoch rebuild could reproduce
        // at lookup time. They remain unresolved until PlayerData's private map changes.
        static readonly HashSet<int> Bypass = new HashSet<int>();

        /// <summary>PlayerData that owns the indexed data dictionary.</summary>
        static PlayerData _ownerPlayerData;

        /// <summary>PlayerData.data dictionary instance whose private List tree was indexed.</summary>
        static Dictionary<int, List<UpgradeInfo>> _ownerData;

        public static int IndexedCount => Map.Count;
        public static int DuplicateCount => Duplicates.Count;
        public static int BypassCount => Bypass.Count;

        /// <summary>
        /// True when the last rebuild saw null in the collections and stopped early.
        /// </summary>
        public static bool LastRebuildIncomplete { get; private set; }

        /// <summary>
        /// Drops every index and the owner references, so the next TryGet counts an epoch change
        /// and the next original result rebuilds from scratch.
        /// </summary>
        public static void Clear()
        {
            Map.Clear();
            Duplicates.Clear();
            Bypass.Clear();
            _ownerPlayerData = null;
            _ownerData = null;
        }

        /// <summary>
        /// Cached lookup. Returns true with the result when the cache is trustworthy;
        /// returns false to mean "call the original". A fresh epoch clears the
        /// dictionary; an entry that no longer reaches its instance is removed.
        /// </summary>
        public static bool TryGet(int id, out UpgradeInstance result)
        {
            // Set first so every false return leaves result null, as an out parameter must be
            // assigned.
            result = null;

            PlayerData pd = PlayerData.Instance;
            if (pd == null)
                return false;

            // A null data dictionary is treated as "call the original" without touching the owner
            // references, so no reset is counted for it.
            var data = DataRef(pd);
            if (data == null)
                return false;

            // On an epoch change all state derived from the old collections is void --
            // notably a Bypass entry, which only proves the *previous* data could not
            // be resolved.
            if (!ReferenceEquals(pd, _ownerPlayerData) || !ReferenceEquals(data, _ownerData))
            {
                Map.Clear();
                Duplicates.Clear();
                Bypass.Clear();
                _ownerPlayerData = pd;
                _ownerData = data;
                Stats.CacheResets++;
            }

            // A miss is not negative caching: the caller runs the original, whose postfix may then
            // rebuild the index.
            if (!Map.TryGetValue(id, out var e))
                return false;

            // Entry is a struct, so it is passed by ref; index repairs made during the check are
            // written back through Map[id] inside IsStillReachable.
            if (!IsStillReachable(ref e, data, id))
            {
                Map.Remove(id);
                Stats.CacheStale++;
                return false;
            }

            result = e.Instance;
            return true;
        }

        /// <summary>
        /// Proves an entry still leads to the same instance before its result is
        /// trusted. Remembered indices are used when still valid and refreshed by a
        /// reference search otherwise.
        /// </summary>
        static bool IsStillReachable(ref Entry e, Dictionary<int, List<UpgradeInfo>> data, int id)
        {
            var inst = e.Instance;
            // The instance's own ID is rechecked, so an instance whose ID changed after indexing
            // is never returned under its old ID.
            if (inst == null || inst.InstanceID != id)
                return false;

            // Shelf: the list stored under the entry's key must still hold our info.
            if (!data.TryGetValue(e.Key, out var list) || list == null)
                return false;
            // Fast path: a stored index that is in range and still points at the same object costs
            // one comparison. Otherwise a linear reference search finds the item's new position
            // after insertions or removals ahead of it.
            if (e.InfoIndex >= list.Count || !ReferenceEquals(list[e.InfoIndex], e.Info))
            {
                int ii = IndexOfRef(list, e.Info);
                if (ii < 0)
                    return false; // e.Info no longer lives in our shelf
                e.InfoIndex = ii;
                Map[id] = e;
            }

            // Slot: the info's instance list must still hold our instance.
            var lst = e.Info.Instances;
            if (lst == null)
                return false;
            if (e.InstanceIndex >= lst.Count || !ReferenceEquals(lst[e.InstanceIndex], inst))
            {
                int ii = IndexOfRef(lst, inst);
                if (ii < 0)
                    return false; // our object is no longer in this list
                e.InstanceIndex = ii;
                Map[id] = e;
            }

            return true;
        }

        /// <summary>
        /// Compares by reference, not Equals, so only the very object that was indexed counts as
        /// found.
        /// </summary>
        static int IndexOfRef<T>(List<T> list, T item) where T : class
        {
            for (int i = 0; i < list.Count; i++)
                if (ReferenceEquals(list[i], item))
                    return i;
            return -1;
        }

        /// <summary>
        /// Called only after the original ran. A null result or an ID already in Bypass triggers no
        /// rebuild, so repeated misses do not rescan the whole tree each call.
        /// </summary>
        public static void OnOriginalResult(int id, UpgradeInstance originalResult)
        {
            if (originalResult == null || Bypass.Contains(id))
                return;

            // A full rebuild also clears Bypass, so the check below is the only thing that adds
            // this ID back.
            Rebuild();

            // The original found this ID, but the rebuilt index cannot serve it, so
            // stop rebuilding for it until the data changes.
            if (!Map.ContainsKey(id))
                Bypass.Add(id);
        }

        /// <summary>
        /// Rebuilding also takes ownership of the current PlayerData and data instance, so the next
        /// TryGet sees the same epoch and does not clear the fresh index.
        /// </summary>
        public static void Rebuild()
        {
            PlayerData pd = PlayerData.Instance;
            if (pd == null)
                return;

            var data = DataRef(pd);
            // Clearing happens before the null checks, so a rebuild that finds no data or stops
            // early leaves a partial or empty index rather than a stale one.
            Map.Clear();
            Duplicates.Clear();
            Bypass.Clear();
            _ownerPlayerData = pd;
            _ownerData = data;
            LastRebuildIncomplete = false;
            Stats.CacheRebuilds++;

            if (data == null)
                return;

            foreach (var kv in data)
            {
                var list = kv.Value;
                // A null list, info or instance ends the scan at once. IDs indexed before that
                // point stay usable and the rest fall through to the original.
                if (list == null)
                {
                    LastRebuildIncomplete = true;
                    return;
                }

                for (int i = 0; i < list.Count; i++)
                {
                    var info = list[i];
                    if (info == null)
                    {
                        LastRebuildIncomplete = true;
                        return;
                    }

                    var instances = info.Instances;
                    // An info with no instance list has nothing to index, so it is skipped instead
                    // of ending the scan.
                    if (instances == null)
                        continue;

                    for (int j = 0; j < instances.Count; j++)
                    {
                        var inst = instances[j];
                        if (inst == null)
                        {
                            LastRebuildIncomplete = true;
                            return;
                        }

                        int iid = inst.InstanceID;
                        // A third or later copy of an ID lands here; without this check it would
                        // be re-added after being removed as a duplicate.
                        if (Duplicates.Contains(iid))
                            continue;

                        if (Map.ContainsKey(iid))
                        {
                            // Ambiguous ID: drop the entry and leave it to the original.
                            Map.Remove(iid);
                            Duplicates.Add(iid);
                            continue;
                        }

                        Map[iid] = new Entry
                        {
                            Instance      = inst,
                            Key           = kv.Key,
                            Info          = info,
                            InfoIndex     = i,
                            InstanceIndex = j
                        };
                    }
                }
            }
        }

        /// <summary>
        /// InfoIndex and InstanceIndex are hints only; IsStillReachable corrects them by reference
        /// search when they are stale.
        /// </summary>
        struct Entry
        {
            // Key: the PlayerData.data key of the list that holds Info
            public UpgradeInstance Instance;
            public int             Key;
            public UpgradeInfo     Info;
            public int             InfoIndex;
            public int             InstanceIndex;
        }
    }
}
