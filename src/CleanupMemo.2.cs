using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;
using OpCodes = System.Reflection.Emit.OpCodes;

namespace UpgradeLagFix
{
    // Makes GearData.Cleanup() free on equipped lists that are already clean.
    //
    // After a Cleanup run that left both equipped lists untouched, the state is
    // remembered per GearData. The next Cleanup is skipped if nothing it depends on
    // has changed since then. A Harmony transpiler inserts a generation bump before
    // every instruction in the game assembly that could change Cleanup's output:
    // removals or clears on lists of UpgradeInstance/UpgradeInfo, and stores to the
    // watched fields. A second "prepare" generation covers state that only later
    // preparation depends on. If any such method cannot be patched, the memo stays off.
    internal static class CleanupMemo
    {
        private const int KindNone = 0;
        private const int KindCleanup = 1;
        private const int KindPrepare = 2;

        private static AccessTools.FieldRef<object, List<PlayerData.UpgradeEquipData>> _upsRef;
        private static AccessTools.FieldRef<object, List<PlayerData.UpgradeEquipData>> _skinsRef;
        private static AccessTools.FieldRef<List<PlayerData.UpgradeEquipData>, int> _versionRef;
        private static AccessTools.FieldRef<PlayerData, Dictionary<int, List<UpgradeInfo>>> _dataRef;

        internal static int PrepGen => _prepGen;
        internal static bool PrepAvailable { get; private set; }
        public static bool Available { get; private set; }
        public static int InstrumentedMethods { get; private set; }
        public static int InstrumentedSites { get; private set; }

        private static readonly HashSet<string> RemovingMethods = new HashSet<string>
        {
            "Remove", "RemoveAt", "RemoveAll", "RemoveRange", "Clear", "set_Item", "TrimExcess"
        };

        // Stores to these fields can change Cleanup's output.
        private static readonly HashSet<string> WatchedFields = new HashSet<string>
        {
            "PlayerData::data",
            "PlayerData::_instance",
            "UpgradeInfo::Instances",
            "UpgradeInstance::id",
        };

        // Stores to these fields do not change Cleanup's output, but do change what is
        // prepared from the equipped lists; they bump the prepare generation only.
        private static readonly HashSet<string> PrepFields = new HashSet<string>
        {
            "PlayerData::collectedGear",
            "PlayerData::upgradeIDs",
            "GearData::gear",
            "UpgradeInstance::gearID",
            "UpgradeInstance::upgradeIDv2",
            "UpgradeInfo::idV2",
            "UpgradeInstance::timeEquipped",
            "Upgrade::_name",
            "Upgrade::<Priority>k__BackingField",
        };

        // List methods that can change an instance list's ORDER
        private static readonly HashSet<string> OrderMethods = new HashSet<string>
        {
            "Sort", "Reverse", "Insert", "InsertRange"
        };

        // Type names whose lists are watched when scanning the game assembly.
        private static readonly HashSet<string> CleanupTypeNames = new HashSet<string> { "UpgradeInstance", "UpgradeInfo" };
        private static readonly HashSet<string> PrepTypeNames = new HashSet<string> { "PlayerData/GearData", "Upgrade" };
        private static readonly HashSet<string> InfoTypeNames = new HashSet<string> { "UpgradeInfo" };

        public static void Setup(Harmony harmony)
        {
            var log = Plugin.Log;
            try
            {
                var gearType = AccessTools.Inner(typeof(PlayerData), "GearData");
                _upsRef = AccessTools.FieldRefAccess<List<PlayerData.UpgradeEquipData>>(gearType, "equippedUpgrades");
                _skinsRef = AccessTools.FieldRefAccess<List<PlayerData.UpgradeEquipData>>(gearType, "equippedSkins");
                _versionRef = AccessTools.FieldRefAccess<List<PlayerData.UpgradeEquipData>, int>("_version");
                _dataRef = AccessTools.FieldRefAccess<PlayerData, Dictionary<int, List<UpgradeInfo>>>("data");

                var sw = Stopwatch.StartNew();
                List<string> unpatchable, unpatchablePrep;
                var mutators = FindMutators(out unpatchable, out unpatchablePrep);
                log.LogInfo("Cleanup memo: found " + mutators.Count + " methods with watched instructions in "
                    + sw.ElapsedMilliseconds + " ms");
                // Patching is not attempted when any Cleanup-relevant method is unpatchable, so
                // Available stays false.
                if (unpatchable.Count > 0)
                {
                    log.LogWarning("Cleanup/prepare memo disabled: cannot patch " + string.Join(", ", unpatchable));
                    return;
                }
                PrepAvailable = unpatchablePrep.Count == 0;
                if (!PrepAvailable)
                    log.LogWarning("Prepare memo disabled: cannot patch " + string.Join(", ", unpatchablePrep));

                var transpiler = new HarmonyMethod(typeof(CleanupMemo), nameof(Instrument_Transpiler));
                foreach (var method in mutators)
                {
                    try
                    {
                        harmony.Patch(method, transpiler: transpiler);
                        InstrumentedMethods++;
                    }
                    catch (Exception ex)
                    {
                        log.LogWarning("Cleanup/prepare memo disabled: failed to patch "
                            + method.DeclaringType?.Name + "." + method.Name + ": " + ex.Message);
                        // A failed patch leaves earlier methods instrumented; both generations are
                        // bumped so no memo recorded so far can match again.
                        _gen++;
                        _prepGen++;
                        PrepAvailable = false;
                        return;
                    }
                }

                // The gate is patched last, only after every mutator was instrumented, so skipping
                // never runs with partial tracking.
                harmony.Patch(AccessTools.Method(gearType, "Cleanup"),
                    prefix: new HarmonyMethod(typeof(CleanupMemo), nameof(Cleanup_Prefix)),
                    finalizer: new HarmonyMethod(typeof(CleanupMemo), nameof(Cleanup_Finalizer)));
                Available = true;
                log.LogInfo("Cleanup memo ready: instrumented " + InstrumentedSites + " instructions in "
                    + InstrumentedMethods + " methods");
            }
            catch (Exception ex)
            {
                Available = false;
                log.LogError("Cleanup memo setup failed, feature disabled: " + ex);
            }
        }

        // Scans every method body in the game assembly for watched instructions.
        private static List<MethodBase> FindMutators(out List<string> unpatchable, out List<string> unpatchablePrep)
        {
            unpatchable = new List<string>();
            unpatchablePrep = new List<string>();
            var result = new List<MethodBase>();
            var module = typeof(PlayerData).Module;
            using (var asm = AssemblyDefinition.ReadAssembly(typeof(PlayerData).Assembly.Location))
            {
                foreach (var type in asm.MainModule.GetTypes())
                {
                    foreach (var method in type.Methods)
                    {
                        // Static constructors are skipped and not instrumented.
                        if (!method.HasBody || (method.IsConstructor && method.IsStatic)) continue;
                        var kinds = 0;
                        foreach (var ins in method.Body.Instructions) kinds |= ClassifyCecil(ins);
                        if (kinds == 0) continue;

                        var name = method.DeclaringType.FullName + "::" + method.Name;
                        MethodBase resolved = null;
                        // Methods on interfaces or with generic parameters are not resolved; they
                        // go to the unpatchable lists by kind.
                        if (!method.DeclaringType.IsInterface && !method.HasGenericParameters
                            && !method.DeclaringType.HasGenericParameters)
                        {
                            try { resolved = module.ResolveMethod(method.MetadataToken.ToInt32()); }
                            catch { resolved = null; }
                        }
                        // Any method touching Cleanup state that cannot be resolved disables the
                        // whole memo; a prepare-only one disables just the prepare memo.
                        if (resolved == null)
                            ((kinds & KindCleanup) != 0 ? unpatchable : unpatchablePrep).Add(name);
                        else
                            result.Add(resolved);
                    }
                }
            }
            return result;
        }

        private static bool IsScratchReceiver(string method, Instruction prev)
        {
            // Only Clear calls whose receiver comes straight from the previous instruction, an
            // ActiveUpgrades or ActiveSkins getter or the PlayerData.infoBuffer static field, are
            // exempt from bumping.
            if (method != "Clear" || prev == null) return false;
            var code = prev.OpCode.Code;
            if (code == Code.Call || code == Code.Callvirt)
            {
                var pm = prev.Operand as MethodReference;
                if (pm != null)
                {
                    return ScratchListGetters.Contains(pm.Name) && pm.Parameters.Count == 0;
                }
            }
            else if (code == Code.Ldsfld)
            {
                var pf = prev.Operand as FieldReference;
                return pf != null && pf.Name == "infoBuffer" && pf.DeclaringType.Name == "PlayerData";
            }
            return false;
        }
        private static readonly HashSet<string> ScratchListGetters = new HashSet<string>
        {
            "get_ActiveUpgrades", "get_ActiveSkins",
        };

        // Per-GearData memo, keyed weakly.
        private static readonly ConditionalWeakTable<object, Memo> Memos = new ConditionalWeakTable<object, Memo>();

        // Generation of the Cleanup-output-relevant state; bumped by the instrumented sites.
        private static int _gen;
        private static int _prepGen;
        private static int _mismatchLogs;
        private static readonly MethodInfo BumpMethod =
            AccessTools.Method(typeof(CleanupMemo), nameof(Bump));
        private static readonly MethodInfo BumpPrepMethod =
            AccessTools.Method(typeof(CleanupMemo), nameof(BumpPrep));

        // ----- per-site attribution (diagnostic) -------------------------
        // Counters land in a plain managed array; steady-state bumps allocate nothing.
        private static readonly List<string> SiteNames = new List<string>();
        private static long[] _siteCounts = new long[64];
        private static readonly Type GearDataType = AccessTools.Inner(typeof(PlayerData), "GearData");

        private static readonly MethodInfo InfoListSort =
            AccessTools.Method(typeof(List<UpgradeInfo>), "Sort", Type.EmptyTypes);
        private static readonly MethodInfo SortInfosTrackedMethod =
            AccessTools.Method(typeof(CleanupMemo), nameof(SortInfosTracked));

        // Snapshot buffer for the sort check, grown on demand.
        private static UpgradeInfo[] _sortBuffer = new UpgradeInfo[256];
        private static readonly Dictionary<Upgrade, UpgradeInfo> _firstInfo =
            new Dictionary<Upgrade, UpgradeInfo>(RefEq<Upgrade>.Instance);
        private static readonly HashSet<int> _seenIds = new HashSet<int>();

        private sealed class RefEq<T> : IEqualityComparer<T> where T : class
        {
            public static readonly RefEq<T> Instance = new RefEq<T>();
            public bool Equals(T a, T b) => ReferenceEquals(a, b);
            public int GetHashCode(T o) => RuntimeHelpers.GetHashCode(o);
        }

        // ----- transpiler instrumentation --------------------------------
        private static int ClassifyRuntime(CodeInstruction ins, CodeInstruction prev)
        {
            var code = ins.opcode;
            if (code == OpCodes.Call || code == OpCodes.Callvirt)
            {
                var m = ins.operand as MethodInfo;
                if (m != null)
                {
                    var owner = m.DeclaringType;
                    // Only methods of generic types such as List<T> are considered; a call on a
                    // non-generic owner is never a watched list removal.
                    if (owner == null || !owner.IsGenericType) return KindNone;
                    if (RemovingMethods.Contains(m.Name))
                    {
                        // Instance and info lists bump the Cleanup generation; lists of GearData
                        // or Upgrade only the prepare generation.
                        if (Mentions(owner, typeof(UpgradeInstance), typeof(UpgradeInfo)))
                            return IsScratchReceiverRuntime(m.Name, prev) ? KindNone : KindCleanup;
                        if (Mentions(owner, GearDataType, typeof(Upgrade)))
                            return KindPrepare;
                    }
                    if (OrderMethods.Contains(m.Name) && Mentions(owner, typeof(UpgradeInfo)))
                        return KindPrepare;
                    return KindNone;
                }
            }
            else if (code == OpCodes.Stfld || code == OpCodes.Stsfld)
            {
                var f = ins.operand as FieldInfo;
                if (f != null && f.DeclaringType != null)
                {
                    var key = f.DeclaringType.Name + "::" + f.Name;
                    if (WatchedFields.Contains(key)) return KindCleanup;
                    if (PrepFields.Contains(key)) return KindPrepare;
                }
            }
            return KindNone;
        }

        private static bool IsScratchReceiverRuntime(string method, CodeInstruction prev)
        {
            if (method != "Clear" || prev == null) return false;
            if (prev.opcode == OpCodes.Call || prev.opcode == OpCodes.Callvirt)
            {
                var pm = prev.operand as MethodInfo;
                if (pm != null && ScratchListGetters.Contains(pm.Name) && pm.GetParameters().Length == 0)
                    return true;
            }
            else if (prev.opcode == OpCodes.Ldsfld)
            {
                var pf = prev.operand as FieldInfo;
                return pf != null && pf.Name == "infoBuffer" && pf.DeclaringType == typeof(PlayerData);
            }
            return false;
        }

        /// <summary>
        /// Recurses into generic arguments, so nested types such as Dictionary&lt;int,
        /// List&lt;UpgradeInfo&gt;&gt; also match.
        /// </summary>
        private static bool Mentions(Type t, params Type[] targets)
        {
            foreach (var x in targets) if (t == x) return true;
            if (!t.IsGenericType) return false;
            foreach (var ga in t.GetGenericArguments()) if (Mentions(ga, targets)) return true;
            return false;
        }

        private static int ClassifyCecil(Instruction ins)
        {
            var code = ins.OpCode.Code;
            if (code == Code.Call || code == Code.Callvirt)
            {
                if (ins.Operand is MethodReference m)
                {
                    var owner = m.DeclaringType;
                    if (RemovingMethods.Contains(m.Name))
                    {
                        if (MentionsCecil(owner, CleanupTypeNames))
                            return IsScratchReceiver(m.Name, ins.Previous) ? KindNone : KindCleanup;
                        if (MentionsCecil(owner, PrepTypeNames)) return KindPrepare;
                    }
                    if (OrderMethods.Contains(m.Name) && MentionsCecil(owner, InfoTypeNames))
                        return KindPrepare;
                    return KindNone;
                }
            }
            else if (code == Code.Stfld || code == Code.Stsfld)
            {
                if (ins.Operand is FieldReference f)
                {
                    var key = f.DeclaringType.Name + "::" + f.Name;
                    if (WatchedFields.Contains(key)) return KindCleanup;
                    if (PrepFields.Contains(key)) return KindPrepare;
                }
            }
            return KindNone;
        }

        private static bool MentionsCecil(TypeReference t, HashSet<string> names)
        {
            // Cecil names nested types with a slash, which is why the prepare set lists
            // "PlayerData/GearData".
            if (names.Contains(t.FullName)) return true;
            if (t is GenericInstanceType git)
                foreach (var ga in git.GenericArguments) if (MentionsCecil(ga, names)) return true;
            return false;
        }

        private static IEnumerable<CodeInstruction> Instrument_Transpiler(
            IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            var code = instructions.ToList();
            var output = new List<CodeInstruction>(code.Count + 8);
            // The name is built from null-safe parts so a missing original still yields a site
            // label.
            var methodName = (original?.DeclaringType?.Name) + "." + (original?.Name);
            for (var i = 0; i < code.Count; i++)
            {
                var ins = code[i];
                var kind = ClassifyRuntime(ins, i > 0 ? code[i - 1] : null);
                // A List<UpgradeInfo>.Sort() is replaced by a tracked sort that bumps
                // only when the order actually changed in an observable way.
                if (kind == KindPrepare && IsInfoListSort(ins))
                {
                    var psite = RegisterSite(methodName + " @" + i + " Sort, changed order (prepare)");
                    var label = new CodeInstruction(OpCodes.Ldc_I4, psite);
                    // Labels and exception blocks move to the first inserted instruction so
                    // branches into the original instruction also run the bump or tracked sort.
                    ins.MoveLabelsTo(label);
                    ins.MoveBlocksTo(label);
                    output.Add(label);
                    output.Add(new CodeInstruction(OpCodes.Call, SortInfosTrackedMethod));
                    InstrumentedSites++;
                    continue;
                }
                if (kind != KindNone)
                {
                    var site = RegisterSite(
                        methodName + " @" + i + " " + Describe(ins) + (kind == KindPrepare ? " (prepare)" : ""));
                    var label = new CodeInstruction(OpCodes.Ldc_I4, site);
                    ins.MoveLabelsTo(label);  // keep branch targets / exception blocks pointing at the bump
                    ins.MoveBlocksTo(label);
                    output.Add(label);
                    // The bump runs before the watched instruction, so a Cleanup in progress sees
                    // the generation change even if that instruction throws afterwards.
                    output.Add(new CodeInstruction(OpCodes.Call, kind == KindPrepare ? BumpPrepMethod : BumpMethod));
                    InstrumentedSites++;
                }
                output.Add(ins);
            }
            return output;
        }

        private static bool IsInfoListSort(CodeInstruction ins)
        {
            if (ins.opcode == OpCodes.Callvirt || ins.opcode == OpCodes.Call)
                if (ins.operand is MethodInfo m) return m == InfoListSort;
            return false;
        }

        // Replacement for a List<UpgradeInfo>.Sort() call inside an instrumented method.
        public static void SortInfosTracked(List<UpgradeInfo> list, int site)
        {
            var n = list.Count;
            // The buffer grows to at least n and at least doubles, for example 256 to 512 for a
            // 300-item list, so repeated sorts reuse it without allocating.
            if (_sortBuffer.Length < n)
                _sortBuffer = new UpgradeInfo[Math.Max(n, _sortBuffer.Length * 2)];
            var buf = _sortBuffer;
            list.CopyTo(buf, 0);
            var completed = false;
            try
            {
                list.Sort();
                completed = true;
            }
            finally
            {
                // A sort that threw, or a list whose count changed, is treated as changed and
                // bumps the prepare generation without the reorder check.
                var changed = !completed || list.Count != n;
                for (var i = 0; !changed && i < n; i++)
                    if (!ReferenceEquals(buf[i], list[i])) changed = true;
                if (!changed)
                    Stats.InfoSortUnchanged++;
                else if (completed && list.Count == n && ReorderIsUnobservable(buf, list, n))
                    Stats.InfoSortHarmless++;
                else
                    BumpPrep(site);
                // The shared buffer is wiped up to n so it does not keep this list's UpgradeInfo
                // objects alive between calls.
                Array.Clear(buf, 0, n);   // don't root this list's models
            }
        }

        // A reorder counts as unobservable when every Upgrade keeps the same UpgradeInfo
        // and no UpgradeInstance id appears twice. Any anomaly => not harmless => bump.
        private static bool ReorderIsUnobservable(UpgradeInfo[] before, List<UpgradeInfo> after, int n)
        {
            try
            {
                _firstInfo.Clear();
                for (var j = 0; j < n; j++)
                {
                    var info = before[j];
                    if (info == null) return false;
                    var up = info.Upgrade;
                    if (up == null) return false;
                    if (!_firstInfo.ContainsKey(up)) _firstInfo.Add(up, info);
                }
                // Each Upgrade's first UpgradeInfo before the sort must also be the first one for
                // that Upgrade after it; later infos for the same Upgrade are passed over once the
                // key is consumed.
                var matched = 0;
                for (var i = 0; i < n; i++)
                {
                    var info = after[i];
                    var up = info.Upgrade;
                    UpgradeInfo b;
                    if (up == null || !_firstInfo.TryGetValue(up, out b)) return false;
                    if (b != null)
                    {
                        if (!ReferenceEquals(b, info)) return false;   // foreign info mid-list
                        // Setting the entry to null marks the key consumed without removing it, so
                        // later infos for the same Upgrade still pass TryGetValue and are skipped.
                        _firstInfo[up] = null;                          // one consumption per key
                        matched++;
                    }
                }
                // If a key was never matched after the sort, the first-info mapping changed and
                // the reorder is treated as observable.
                if (matched != _firstInfo.Count) return false;          // repeated key / before-only key
                _seenIds.Clear();
                for (var j = 0; j < n; j++)
                {
                    var l = after[j].Instances;
                    if (l == null) continue;
                    for (int k = 0, m = l.Count; k < m; k++)
                    {
                        var inst = l[k];
                        if (inst == null) return false;
                        // A duplicate InstanceID across all infos makes the order matter for which
                        // instance wins, so the reorder is not harmless.
                        if (!_seenIds.Add(inst.InstanceID)) return false;
                    }
                }
                return true;
            }
            catch
            {
                return false;   // any unexpected state => treat as observable
            }
            finally
            {
                // Never carry stale Upgrade/Info/id references across calls.
                _firstInfo.Clear();
                _seenIds.Clear();
            }
        }

        private static string Describe(CodeInstruction ins)
        {
            if (ins.operand is MethodInfo m) return m.Name;
            if (ins.operand is FieldInfo f) return "store " + f.Name;
            return ins.opcode.Name;
        }

        private static int RegisterSite(string name)
        {
            SiteNames.Add(name);
            // Registration happens at patch time, so the counter array is resized before any bump
            // for the new site can run.
            if (SiteNames.Count > _siteCounts.Length)
                Array.Resize(ref _siteCounts, _siteCounts.Length * 2);
            return SiteNames.Count - 1;
        }

        public static void Bump(int site)
        {
            // A Cleanup bump also bumps the prepare generation, since anything prepared from the
            // lists depends on Cleanup's output.
            _gen++;
            _prepGen++;
            Stats.GenBumps++;
            // The unsigned compare rejects both negative and out-of-range site ids with one test.
            if ((uint)site < (uint)_siteCounts.Length) _siteCounts[site]++;
        }

        public static void BumpPrep(int site)
        {
            _prepGen++;
            Stats.PrepGenBumps++;
            if ((uint)site < (uint)_siteCounts.Length) _siteCounts[site]++;
        }

        public static string TopSites(int max)
        {
            // Only sites with nonzero counts are listed, highest first, capped at max.
            var entries = Enumerable.Range(0, SiteNames.Count)
                .Where(i => _siteCounts[i] > 0)
                .OrderByDescending(i => _siteCounts[i])
                .Take(max)
                .Select(i => _siteCounts[i] + "x " + SiteNames[i]);
            return string.Join("; ", entries);
        }

        public static void ResetSiteCounts()
        {
            Array.Clear(_siteCounts, 0, _siteCounts.Length);
        }

        // ----- Cleanup() gate -------------------------------------------
        public struct State
        {
            public bool Track;
            public bool ExpectNoop;
            public int Gen;
            public List<PlayerData.UpgradeEquipData> Ups; public int UpsVer;
            public List<PlayerData.UpgradeEquipData> Skins; public int SkinsVer;
        }

        private static bool Cleanup_Prefix(object __instance, out State __state)
        {
            __state = default(State);
            if (!Plugin.CleanupMemoActive) return true;
            var ups = _upsRef(__instance);
            var skins = _skinsRef(__instance);
            var pd = PlayerData.Instance;
            if (pd == null) return true;
            Memo m;
            if (Memos.TryGetValue(__instance, out m))
            {
                // The memo holds only if no watched instruction ran since it was recorded, the
                // same PlayerData and its data dictionary are current, and both equipped lists are
                // the same objects with unchanged _version counters; any one mismatch falls
                // through to a full Cleanup.
                if (m.Gen == _gen && ReferenceEquals(m.Pd, pd) && ReferenceEquals(m.Data, _dataRef(pd))
                    && ReferenceEquals(m.Ups, ups)
                    && (ups == null || _versionRef(ups) == m.UpsVer)
                    && ReferenceEquals(m.Skins, skins)
                    && (skins == null || _versionRef(skins) == m.SkinsVer))
                {
                    if (!Plugin.VerifyActive)
                    {
                        Stats.CleanupSkipped++;
                        // Returning false makes Harmony skip the original Cleanup; the finalizer
                        // still runs but returns early because Track is false.
                        return false;   // skip the original entirely
                    }
                    // Verify mode: run the original anyway and check in the finalizer
                    // that it really changed nothing.
                    __state.ExpectNoop = true;
                }
            }
            __state.Track = true;
            __state.Gen = _gen;
            // Versions are captured before the original runs so the finalizer can tell whether
            // Cleanup touched either list.
            __state.Ups = ups; __state.UpsVer = ups == null ? 0 : _versionRef(ups);
            __state.Skins = skins; __state.SkinsVer = skins == null ? 0 : _versionRef(skins);
            return true;
        }

        private static Exception Cleanup_Finalizer(Exception __exception, object __instance, State __state)
        {
            if (!__state.Track) return __exception;
            Stats.CleanupRun++;
            var ups = _upsRef(__instance);
            var skins = _skinsRef(__instance);
            // A run counts as a no-op only if it did not throw and both lists are still the same
            // objects with the versions captured in the prefix; a null list compares by reference
            // only.
            var noop = __exception == null
                && ReferenceEquals(ups, __state.Ups) && (ups == null || _versionRef(ups) == __state.UpsVer)
                && ReferenceEquals(skins, __state.Skins) && (skins == null || _versionRef(skins) == __state.SkinsVer);

            if (__state.ExpectNoop)
            {
                Stats.CleanupVerifyChecks++;
                if (!noop)
                {
                    Stats.CleanupVerifyMismatches++;
                    // Mismatch logging stops after 20 entries while the counter keeps counting.
                    if (_mismatchLogs++ < 20)
                        Plugin.Log.LogError("CLEANUP VERIFY MISMATCH: memo said no-op but Cleanup changed the equipped list");
                }
            }

            // The old memo is dropped before recording, so a run that changed something or threw
            // leaves the GearData with no memo and the next Cleanup runs in full.
            Memos.Remove(__instance);
            // Only a run that changed nothing and bumped no generation is recorded as clean.
            if (noop && __state.Gen == _gen)
            {
                var pd = PlayerData.Instance;
                if (pd != null)
                {
                    Memos.Add(__instance, new Memo
                    {
                        Gen = _gen, Pd = pd, Data = _dataRef(pd),
                        Ups = ups, UpsVer = __state.UpsVer,
                        Skins = skins, SkinsVer = __state.SkinsVer,
                    });
                }
            }
            return __exception;
        }

        internal static int Gen => _gen;

        internal static bool IsClean(object gearData, PlayerData pd)
        {
            // With the memo inactive or no PlayerData, gear is never reported clean.
            if (!Plugin.CleanupMemoActive || pd == null) return false;
            var ups = _upsRef(gearData);
            var skins = _skinsRef(gearData);
            Memo m;
            return Memos.TryGetValue(gearData, out m)
                && m.Gen == _gen && ReferenceEquals(m.Pd, pd) && ReferenceEquals(m.Data, _dataRef(pd))
                && ReferenceEquals(m.Ups, ups)
                && (ups == null || _versionRef(ups) == m.UpsVer)
                && ReferenceEquals(m.Skins, skins)
                && (skins == null || _versionRef(skins) == m.SkinsVer);
        }

        // Updates the recorded version of the upgrade list; the generation is left alone.
        internal static void AdvanceUpsVersion(object gearData, int version)
        {
            Memo m;
            // Without a memo for this gear there is nothing to update.
            if (Memos.TryGetValue(gearData, out m)) m.UpsVer = version;
        }

        /// <summary>
        /// Bumping both generations invalidates every stored memo at once without walking the weak
        /// table.
        /// </summary>
        public static void Clear()
        {
            _gen++;
            _prepGen++;
        }

        private sealed class Memo
        {
            public int Gen;
            public PlayerData Pd;
            public object Data;
            public List<PlayerData.UpgradeEquipData> Ups;
            public int UpsVer;
            public List<PlayerData.UpgradeEquipData> Skins;
            public int SkinsVer;
        }
    }
}
