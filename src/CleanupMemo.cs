/*
 * Memoises whether PlayerData.GearData.Cleanup left the equipped-upgrades and equipped-skins lists
 * unchanged, and skips the call while that result is still valid. Setup reads the game assembly
 * with Cecil to find methods that store to watched fields or call removing or reordering methods
 * on watched collections. It then patches those methods with a transpiler that puts a Bump or
 * BumpPrep call before each such instruction, advancing the generation counters. The Cleanup
 * prefix compares the generation, PlayerData instance, its data object, and each list's identity
 * and _version with a Memo kept per GearData, and returns false on a match unless verify mode is
 * on. The finalizer stores a new Memo only when Cleanup threw nothing, left both lists untouched
 * and saw no generation change while running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Code = Mono.Cecil.Cil.Code;
using OpCodes = System.Reflection.Emit.OpCodes;

namespace UpgradeLagFix
{
    /// <summary>
    /// Skip PlayerData.GearData.Cleanup when it is provably a no-op.
    /// </summary>
    internal static class CleanupMemo
    {
        /// <summary>
        /// Bit flags: a method's kind is the OR of its instructions' kinds, and any KindCleanup bit
        /// decides which unpatchable list the method lands in.
        /// </summary>
        private const int KindNone = 0;
        private const int KindCleanup = 1;
        private const int KindPrepare = 2;

        // ---- identity keys ------------------------------------------------

        private static string FieldKey(string type, string field) => type + "::" + field;

        /// <summary>
        /// Ref-returning accessor for List&lt;T&gt;._version, the struct
        /// enumerator's snapshot. Advances on Add/Clear/Remove/list-grow.
        /// </summary>
        private static AccessTools.FieldRef<List<PlayerData.UpgradeEquipData>, int> _versionRef;

        /// <summary>
        /// Bumped by every instrumented write to a Cleanup-relevant field or
        /// collection.
        /// </summary>
        private static int _gen;

        /// <summary>
        /// Generation for Prepare's preconditions. Bumped at every watched
        /// Cleanup or Prepare mutation site.
        /// </summary>
        private static int _prepGen;

        /// <summary>
        /// Read-only view of _prepGen; a value read earlier differs from the current one if any
        /// watched site bumped in between.
        /// </summary>
        internal static int PrepGen => _prepGen;
        /// <summary>
        /// Set in Setup; false when a Prepare-only method could not be resolved or patched, or when
        /// instrumentation failed.
        /// </summary>
        internal static bool PrepAvailable { get; private set; }

        /// <summary>
        /// Caps the verify-mismatch error log in the finalizer at 20 messages.
        /// </summary>
        private static int _mismatchLogs;

        /// <summary>
        /// True only after both the instrumentation and the Cleanup patch applied without throwing.
        /// </summary>
        public static bool Available { get; private set; }
        public static int InstrumentedMethods { get; private set; }
        public static int InstrumentedSites { get; private set; }

        // ---- setup --------------------------------------------------------

        public static void Setup(Harmony harmony)
        {
            var log = Plugin.Log;
            try
            {
                // Bound before anything is patched, so a failure here lands in the outer catch
                // with no patch applied.
                _versionRef = AccessTools.FieldRefAccess<List<PlayerData.UpgradeEquipData>, int>("_version");

                var sw = Stopwatch.StartNew();
                // Patchable methods come back as the result; methods that could not be resolved or
                // patched are split by whether they hold a Cleanup-relevant site.
                var instTargets = FindMutators(out var unpatchable, out var unpatchablePrep);
                log.LogInfo($"Cleanup memo: found {instTargets.Count} methods with watched instructions in {sw.ElapsedMilliseconds} ms");

                // A Cleanup-relevant write that cannot be instrumented would change state without
                // moving _gen, so the whole feature stays off and neither patch is applied.
                if (unpatchable.Count > 0)
                {
                    log.LogWarning($"Cleanup/prepare memo disabled: cannot patch {string.Join(", ", unpatchable)}");
                    return;
                }
                // Prepare-only failures turn off just the prepare side; the Cleanup memo still
                // goes ahead.
                PrepAvailable = unpatchablePrep.Count == 0;
                if (!PrepAvailable)
                    log.LogWarning($"Prepare memo disabled: cannot patch {string.Join(", ", unpatchablePrep)}");

                // Must be set before CreateClassProcessor runs, because TargetMethods returns this
                // list during patching.
                InstrumentPatch.Targets = instTargets;
                try
                {
                    harmony.CreateClassProcessor(typeof(InstrumentPatch)).Patch();
                    InstrumentedMethods = instTargets.Count;
                }
                catch (Exception ex)
                {
                    log.LogWarning($"Cleanup/prepare memo disabled: failed to patch: {ex.Message}");
                    // The transpiler patch may have partially applied; mark the
                    // memo dirty so nothing can rely on it.
                    _gen++;
                    _prepGen++;
                    PrepAvailable = false;
                    return;
                }

                // The Cleanup patch is applied only after instrumentation succeeded, so the prefix
                // never trusts generations that unpatched writes could leave stale.
                harmony.CreateClassProcessor(typeof(CleanupPatch)).Patch();
                Available = true;
                log.LogInfo($"Cleanup memo ready: instrumented {InstrumentedSites} instructions in {InstrumentedMethods} methods");
            }
            catch (Exception ex)
            {
                Available = false;
                log.LogError("Cleanup memo setup failed, feature disabled: " + ex);
            }
        }

        // ---- mutator discovery --------------------------------------------

        private static readonly HashSet<string> RemovingMethods = new HashSet<string>
        {
            "Remove", "RemoveAt", "RemoveAll", "RemoveRange", "Clear", "set_Item", "TrimExcess",
        };

        /// <summary>
        /// Keys are the declaring type's simple Name, then "::", then the field name, built the
        /// same way in ClassifyCecil and ClassifyRuntime; a store to any of them is a Cleanup site.
        /// </summary>
        private static readonly HashSet<string> WatchedFields = new HashSet<string>
        {
            FieldKey("PlayerData",     "data"),
            FieldKey("PlayerData",     "_instance"),
            FieldKey("UpgradeInfo",    "Instances"),
            FieldKey("UpgradeInstance", "id"),
        };

        /// <summary>
        /// Stores to these fields count as Prepare sites and advance only _prepGen.
        /// </summary>
        private static readonly HashSet<string> PrepFields = new HashSet<string>
        {
            FieldKey("PlayerData",      "collectedGear"),
            FieldKey("PlayerData",      "upgradeIDs"),
            FieldKey("GearData",        "gear"),
            FieldKey("UpgradeInstance", "gearID"),
            FieldKey("UpgradeInstance", "upgradeIDv2"),
            FieldKey("UpgradeInfo",     "idV2"),
            FieldKey("UpgradeInstance", "timeEquipped"),
            FieldKey("Upgrade",         "_name"),
            FieldKey("Upgrade",         "<Priority>k__BackingField"),
        };

        /// <summary>
        /// Calls that reorder without removing; they count as Prepare sites only on collection
        /// types that mention UpgradeInfo.
        /// </summary>
        private static readonly HashSet<string> OrderMethods = new HashSet<string>
        {
            "Sort", "Reverse", "Insert", "InsertRange",
        };

        /// <summary>
        /// Matched against a Cecil type's FullName or any generic argument's, so for example
        /// List&lt;UpgradeInstance&gt;.Remove is a Cleanup site.
        /// </summary>
        private static readonly HashSet<string> CleanupTypeNames = new HashSet<string>
        {
            "UpgradeInstance", "UpgradeInfo",
        };
        /// <summary>
        /// "PlayerData/GearData" is Cecil's FullName form for a nested type, which uses a slash
        /// rather than a plus.
        /// </summary>
        private static readonly HashSet<string> PrepTypeNames = new HashSet<string>
        {
            "PlayerData/GearData", "Upgrade",
        };
        private static readonly HashSet<string> InfoTypeNames = new HashSet<string>
        {
            "UpgradeInfo",
        };

        /// <summary>
        /// Clear called on a list just returned by one of these parameterless getters is not
        /// treated as a Cleanup site.
        /// </summary>
        private static readonly HashSet<string> ScratchListGetters = new HashSet<string>
        {
            "get_ActiveUpgrades", "get_ActiveSkins",
        };

        /// <summary>
        /// Handed from Prefix to Finalizer through Harmony's __state; holds the generation and both
        /// lists' identities and _version values at entry.
        /// </summary>
        public struct State
        {
            public bool Track;
            public bool ExpectNoop;
            public int Gen;
            public List<PlayerData.UpgradeEquipData> Ups;
            public int UpsVer;
            public List<PlayerData.UpgradeEquipData> Skins;
            public int SkinsVer;
        }

        /// <summary>
        /// Scans every method that has a body in PlayerData's assembly, static constructors
        /// excluded, and keeps those with at least one classified instruction. Methods on
        /// interfaces, generic methods and methods of generic types, plus any token that does not
        /// resolve, are reported instead of returned.
        /// </summary>
        private static List<MethodBase> FindMutators(out List<string> unpatchable, out List<string> unpatchablePrep)
        {
            unpatchable = new List<string>();
            unpatchablePrep = new List<string>();
            var result = new List<MethodBase>();

            var module = typeof(PlayerData).Module;
            using (var cecil = AssemblyDefinition.ReadAssembly(typeof(PlayerData).Assembly.Location))
            {
                foreach (var type in cecil.MainModule.GetTypes())
                {
                    foreach (var method in type.Methods)
                    {
                        if (!method.HasBody) continue;
                        if (method.IsConstructor && method.IsStatic) continue;

                        int kind = KindNone;
                        foreach (var ins in method.Body.Instructions)
                            kind |= ClassifyCecil(ins);
                        if (kind == KindNone) continue;

                        string label = method.DeclaringType.FullName + "::" + method.Name;
                        if (method.DeclaringType.IsInterface ||
                            method.HasGenericParameters ||
                            method.DeclaringType.HasGenericParameters)
                        {
                            if ((kind & KindCleanup) != 0) unpatchable.Add(label);
                            else unpatchablePrep.Add(label);
                            continue;
                        }

                        MethodBase resolved;
                        // The Cecil metadata token maps to the runtime MethodBase because both
                        // come from the same assembly file; any exception counts as unresolvable.
                        try { resolved = module.ResolveMethod(method.MetadataToken.ToInt32()); }
                        catch { resolved = null; }
                        if (resolved == null)
                        {
                            if ((kind & KindCleanup) != 0) unpatchable.Add(label);
                            else unpatchablePrep.Add(label);
                            continue;
                        }

                        result.Add(resolved);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Classifies one IL instruction. Examples: List&lt;UpgradeInfo&gt;.Remove gives
        /// KindCleanup, List&lt;Upgrade&gt;.Clear gives KindPrepare, List&lt;UpgradeInfo&gt;.Sort
        /// gives KindPrepare, and a store to UpgradeInstance::id gives KindCleanup.
        /// </summary>
        private static int ClassifyCecil(Instruction ins)
        {
            var op = ins.OpCode.Code;
            if (op == Code.Call || op == Code.Callvirt)
            {
                if (ins.Operand is MethodReference mr)
                {
                    var declType = mr.DeclaringType;
                    if (RemovingMethods.Contains(mr.Name))
                    {
                        // Cleanup names are checked first, so a type mentioning both sets, such as
                        // Dictionary<Upgrade, UpgradeInfo>, counts as Cleanup.
                        if (MentionsCecil(declType, CleanupTypeNames))
                            return IsScratchReceiver(mr.Name, ins.Previous) ? KindNone : KindCleanup;
                        if (MentionsCecil(declType, PrepTypeNames)) return KindPrepare;
                    }
                    if (OrderMethods.Contains(mr.Name) && MentionsCecil(declType, InfoTypeNames))
                        return KindPrepare;
                }
            }
            else if (op == Code.Stfld || op == Code.Stsfld)
            {
                if (ins.Operand is FieldReference fr)
                {
                    string key = fr.DeclaringType.Name + "::" + fr.Name;
                    if (WatchedFields.Contains(key)) return KindCleanup;
                    if (PrepFields.Contains(key)) return KindPrepare;
                }
            }
            return KindNone;
        }

        /// <summary>
        /// Recurses through generic arguments, so List&lt;List&lt;UpgradeInstance&gt;&gt; also
        /// matches.
        /// </summary>
        private static bool MentionsCecil(TypeReference t, HashSet<string> names)
        {
            if (names.Contains(t.FullName)) return true;
            if (t is GenericInstanceType gi)
            {
                foreach (var a in gi.GenericArguments)
                    if (MentionsCecil(a, names)) return true;
            }
            return false;
        }

        /// <summary>
        /// True only for Clear whose receiver was pushed by the instruction just before it: either
        /// a parameterless scratch getter call or a load of static PlayerData.infoBuffer.
        /// </summary>
        private static bool IsScratchReceiver(string method, Instruction prev)
        {
            if (method != "Clear" || prev == null) return false;
            var op = prev.OpCode.Code;
            if (op == Code.Call || op == Code.Callvirt)
            {
                if (prev.Operand is MethodReference m)
                    return ScratchListGetters.Contains(m.Name) && m.Parameters.Count == 0;
            }
            if (op == Code.Ldsfld)
            {
                if (prev.Operand is FieldReference f)
                    return f.Name == "infoBuffer" && f.DeclaringType.Name == "PlayerData";
            }
            return false;
        }

        /// <summary>
        /// Runtime counterpart of ClassifyCecil, run on Harmony's instructions inside the
        /// transpiler. Unlike the Cecil pass, a call whose declaring type is not generic always
        /// yields KindNone here.
        /// </summary>
        private static int ClassifyRuntime(CodeInstruction ins, CodeInstruction prev)
        {
            if (ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt)
            {
                if (ins.operand is MethodInfo m)
                {
                    var declType = m.DeclaringType;
                    if (declType == null || !declType.IsGenericType) return KindNone;
                    if (RemovingMethods.Contains(m.Name))
                    {
                        if (Mentions(declType, typeof(UpgradeInstance), typeof(UpgradeInfo)))
                            return IsScratchReceiverRuntime(m.Name, prev) ? KindNone : KindCleanup;
                        if (Mentions(declType, typeof(PlayerData.GearData), typeof(Upgrade)))
                            return KindPrepare;
                    }
                    if (OrderMethods.Contains(m.Name) && Mentions(declType, typeof(UpgradeInfo)))
                        return KindPrepare;
                }
            }
            else if (ins.opcode == OpCodes.Stfld || ins.opcode == OpCodes.Stsfld)
            {
                if (ins.operand is FieldInfo f && f.DeclaringType != null)
                {
                    string key = f.DeclaringType.Name + "::" + f.Name;
                    if (WatchedFields.Contains(key)) return KindCleanup;
                    if (PrepFields.Contains(key)) return KindPrepare;
                }
            }
            return KindNone;
        }

        /// <summary>
        /// Same test as IsScratchReceiver, on reflection operands, with the infoBuffer owner
        /// compared by Type identity.
        /// </summary>
        private static bool IsScratchReceiverRuntime(string method, CodeInstruction prev)
        {
            if (method != "Clear" || prev == null) return false;
            if (prev.opcode == OpCodes.Call || prev.opcode == OpCodes.Callvirt)
            {
                if (prev.operand is MethodInfo m && ScratchListGetters.Contains(m.Name) &&
                    m.GetParameters().Length == 0) return true;
            }
            if (prev.opcode == OpCodes.Ldsfld)
            {
                if (prev.operand is FieldInfo f && f.Name == "infoBuffer")
                    return f.DeclaringType == typeof(PlayerData);
            }
            return false;
        }

        /// <summary>
        /// Exact Type equality, recursing into generic arguments: List&lt;UpgradeInfo&gt; matches
        /// UpgradeInfo, but a type that only derives from a target does not.
        /// </summary>
        private static bool Mentions(Type t, params Type[] targets)
        {
            foreach (var target in targets)
                if (t == target) return true;
            if (!t.IsGenericType) return false;
            foreach (var arg in t.GetGenericArguments())
                if (Mentions(arg, targets)) return true;
            return false;
        }

        // ---- transpiler ---------------------------------------------------

        private static readonly MethodInfo BumpMethod = AccessTools.Method(typeof(CleanupMemo), nameof(Bump));
        private static readonly MethodInfo BumpPrepMethod = AccessTools.Method(typeof(CleanupMemo), nameof(BumpPrep));

        /// <summary>
        /// A site's index in this list is the int passed to Bump and BumpPrep; _siteCounts holds
        /// the hit count at the same index.
        /// </summary>
        private static readonly List<string> SiteNames = new List<string>();
        private static long[] _siteCounts = new long[64];

        // Calls to List<UpgradeInfo>.Sort() are routed through
        // SortInfosTracked, which bumps only when the element order changed
        // and the change cannot be proven unobservable.
        private static readonly MethodInfo InfoListSort =
            AccessTools.Method(typeof(List<UpgradeInfo>), nameof(List<UpgradeInfo>.Sort), Type.EmptyTypes);
        /// <summary>
        /// Static (List, int) signature: the list already on the stack for the instance call
        /// becomes the first argument, and the injected site constant the second.
        /// </summary>
        private static readonly MethodInfo SortInfosTrackedMethod =
            AccessTools.Method(typeof(CleanupMemo), nameof(SortInfosTracked));

        // Reused across sorts to avoid a per-sort allocation.
        private static UpgradeInfo[] _sortBuffer = new UpgradeInfo[256];
        /// <summary>
        /// Reference equality keeps any Equals or GetHashCode override on Upgrade out of the
        /// matching; this shared scratch map is cleared before and after each use.
        /// </summary>
        private static readonly Dictionary<Upgrade, UpgradeInfo> _firstInfo =
            new Dictionary<Upgrade, UpgradeInfo>(RefEq<Upgrade>.Instance);
        private static readonly HashSet<int> _seenIds = new HashSet<int>();

        /// <summary>
        /// Compares by identity and hashes with the runtime's identity hash, ignoring overrides.
        /// </summary>
        private sealed class RefEq<T> : IEqualityComparer<T> where T : class
        {
            public static readonly RefEq<T> Instance = new RefEq<T>();
            public bool Equals(T a, T b) => ReferenceEquals(a, b);
            public int GetHashCode(T o) => RuntimeHelpers.GetHashCode(o);
        }

        [HarmonyPatch]
        private static class InstrumentPatch
        {
            /// <summary>
            /// Set by Setup just before patching; TargetMethods returns it as is.
            /// </summary>
            internal static List<MethodBase> Targets;

            [HarmonyTargetMethods]
            private static IEnumerable<MethodBase> TargetMethods() => Targets;

            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions, MethodBase original)
            {
                return Instrument(instructions, original);
            }
        }

        /// <summary>
        /// Inserts "ldc.i4 site; call Bump or BumpPrep" before each classified instruction. The
        /// pair leaves the stack as it found it, so the original call's receiver and arguments stay
        /// in place. Parameterless List&lt;UpgradeInfo&gt;.Sort calls are replaced with
        /// SortInfosTracked instead.
        /// </summary>
        private static IEnumerable<CodeInstruction> Instrument(
            IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            var src = instructions.ToList();
            var output = new List<CodeInstruction>(src.Count + 8);
            // Used only to build readable site names for TopSites.
            string methodName = (original?.DeclaringType?.Name) + "." + original?.Name;

            for (int i = 0; i < src.Count; i++)
            {
                var ins = src[i];
                // The previous instruction is taken from the original list, not from output, so
                // injected bump calls never hide a scratch receiver.
                int kind = ClassifyRuntime(ins, i > 0 ? src[i - 1] : null);

                if (kind == KindPrepare && IsInfoListSort(ins))
                {
                    int site = RegisterSite(methodName + " @" + i + " Sort, changed order (prepare)");
                    var load = new CodeInstruction(OpCodes.Ldc_I4, site);
                    // Labels and exception-block markers move to the injected load, so branches
                    // and try blocks that started at the original instruction now start at the
                    // bump.
                    ins.MoveLabelsTo(load);
                    ins.MoveBlocksTo(load);
                    output.Add(load);
                    // The original Sort instruction is not emitted; SortInfosTracked performs the
                    // sort itself.
                    output.Add(new CodeInstruction(OpCodes.Call, SortInfosTrackedMethod));
                    InstrumentedSites++;
                    continue;
                }

                if (kind != KindNone)
                {
                    int site = RegisterSite(methodName + " @" + i + " " + Describe(ins) +
                                            (kind == KindPrepare ? " (prepare)" : ""));
                    var load = new CodeInstruction(OpCodes.Ldc_I4, site);
                    ins.MoveLabelsTo(load);
                    ins.MoveBlocksTo(load);
                    output.Add(load);
                    output.Add(new CodeInstruction(OpCodes.Call, kind == KindPrepare ? BumpPrepMethod : BumpMethod));
                    InstrumentedSites++;
                }
                output.Add(ins);
            }
            return output;
        }

        /// <summary>
        /// Matches only the parameterless Sort overload; other Sort overloads stay ordinary
        /// BumpPrep sites.
        /// </summary>
        private static bool IsInfoListSort(CodeInstruction ins)
        {
            if ((ins.opcode == OpCodes.Callvirt || ins.opcode == OpCodes.Call) && ins.operand is MethodInfo m)
                return m == InfoListSort;
            return false;
        }

        /// <summary>
        /// Replaces a List&lt;UpgradeInfo&gt;.Sort() call. Sorts the list and
        /// bumps the prepare generation unless the order is unchanged or the
        /// reorder is proven unobservable.
        /// </summary>
        public static void SortInfosTracked(List<UpgradeInfo> list, int site)
        {
            // Example: [A,B] sorting to [A,B] counts as unchanged with no bump; sorting to [B,A]
            // goes to ReorderIsUnobservable, and only a false result there calls BumpPrep.
            int n = list.Count;
            // Grows to at least n by doubling: a 256-slot buffer with n=300 becomes 512 slots.
            if (_sortBuffer.Length < n)
                _sortBuffer = new UpgradeInfo[Math.Max(n, _sortBuffer.Length * 2)];
            var before = _sortBuffer;
            list.CopyTo(before, 0);

            bool sorted = false;
            try
            {
                // If Sort throws, sorted stays false, the finally block bumps, and the exception
                // still propagates to the caller.
                list.Sort();
                sorted = true;
            }
            finally
            {
                // A failed sort or a change in length always counts as a change.
                bool changed = !sorted || list.Count != n;
                for (int i = 0; !changed && i < n; i++)
                    if (!ReferenceEquals(before[i], list[i])) changed = true;
                if (!changed) { Stats.InfoSortUnchanged++; }
                else if (sorted && list.Count == n && ReorderIsUnobservable(before, list, n)) { Stats.InfoSortHarmless++; }
                else { BumpPrep(site); }
                // Clears only the slots used, so the shared buffer keeps no UpgradeInfo references
                // between sorts.
                Array.Clear(before, 0, n);
            }
        }

        /// <summary>
        /// True when the reorder is a permutation of the input in which every
        /// Upgrade appears once with the same UpgradeInfo as in the input, and
        /// every InstanceID in the list is unique. Any null element, null
        /// Upgrade, null instance or exception yields false.
        /// </summary>
        private static bool ReorderIsUnobservable(UpgradeInfo[] before, List<UpgradeInfo> after, int n)
        {
            // For each Upgrade, the first UpgradeInfo carrying it in the input must also be its
            // first carrier in the output; later carriers are skipped once claimed. Example: input
            // [X(u1), Y(u1), Z(u2)] with output [X, Z, Y] passes this stage, while output [Y, X,
            // Z] fails because u1's first carrier changed from X to Y.
            try
            {
                _firstInfo.Clear();
                for (int i = 0; i < n; i++)
                {
                    var info = before[i];
                    if (info == null) return false;
                    var u = info.Upgrade;
                    if (u == null) return false;
                    if (!_firstInfo.ContainsKey(u)) _firstInfo.Add(u, info);
                }
                // Each after-element's Upgrade must map to that same element,
                // and every Upgrade must be claimed.
                int claimed = 0;
                for (int i = 0; i < n; i++)
                {
                    var info = after[i];
                    var u = info.Upgrade;
                    if (u == null || !_firstInfo.TryGetValue(u, out var first)) return false;
                    if (first != null)
                    {
                        if (!ReferenceEquals(first, info)) return false;
                        // Nulling the entry marks the Upgrade as claimed, so later carriers of it
                        // skip the identity check.
                        _firstInfo[u] = null;
                        claimed++;
                    }
                }
                // Every distinct Upgrade from the input must have been claimed by some output
                // element.
                if (claimed != _firstInfo.Count) return false;

                // Every InstanceID across all Instances lists must be distinct; a null Instances
                // list is skipped, but a null element fails the check.
                _seenIds.Clear();
                for (int i = 0; i < n; i++)
                {
                    var instances = after[i].Instances;
                    if (instances == null) continue;
                    for (int j = 0; j < instances.Count; j++)
                    {
                        var inst = instances[j];
                        if (inst == null) return false;
                        if (!_seenIds.Add(inst.InstanceID)) return false;
                    }
                }
                return true;
            }
            catch { return false; }
            finally
            {
                // Runs on every return and on exceptions, so no references stay in the shared
                // scratch collections.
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

        /// <summary>
        /// A 65th site, index 64, grows the counts array from 64 to 128 so the index stays in
        /// range.
        /// </summary>
        private static int RegisterSite(string name)
        {
            SiteNames.Add(name);
            if (SiteNames.Count > _siteCounts.Length)
                Array.Resize(ref _siteCounts, _siteCounts.Length * 2);
            return SiteNames.Count - 1;
        }

        // -------------------------------------------------------------------

        /// <summary>
        /// Injected before every Cleanup-relevant write; site = site index.
        /// Bumps both memo generations.
        /// </summary>
        public static void Bump(int site)
        {
            // Cleanup-relevant writes also invalidate anything keyed on the prepare generation, so
            // both counters advance.
            _gen++;
            _prepGen++;
            Stats.GenBumps++;
            // The unsigned cast rejects negative and too-large indices in a single comparison.
            if ((uint)site < (uint)_siteCounts.Length) _siteCounts[site]++;
        }

        /// <summary>
        /// Injected at every watched Prepare write; site = site index.
        /// Bumps _prepGen only.
        /// </summary>
        public static void BumpPrep(int site)
        {
            _prepGen++;
            Stats.PrepGenBumps++;
            if ((uint)site < (uint)_siteCounts.Length) _siteCounts[site]++;
        }

        /// <summary>
        /// Lists the max most-hit sites, highest first, as "count" + "x " + site name, joined with
        /// "; ".
        /// </summary>
        public static string TopSites(int max)
        {
            var parts = Enumerable.Range(0, SiteNames.Count)
                .Where(i => _siteCounts[i] > 0)
                .OrderByDescending(i => _siteCounts[i])
                .Take(max)
                .Select(i => _siteCounts[i] + "x " + SiteNames[i]);
            return string.Join("; ", parts);
        }

        public static void ResetSiteCounts() => Array.Clear(_siteCounts, 0, _siteCounts.Length);

        // ---- memo state ---------------------------------------------------

        private sealed class Memo
        {
            /// <summary>
            /// Each field is compared against live values in Prefix and IsClean; any difference
            /// means the memo no longer applies.
            /// </summary>
            public int Gen;
            public PlayerData Pd;
            public object Data;
            public List<PlayerData.UpgradeEquipData> Ups;
            public int UpsVer;
            public List<PlayerData.UpgradeEquipData> Skins;
            public int SkinsVer;
        }

        /// <summary>
        /// Keyed by GearData reference without keeping it alive; an entry goes away once its
        /// GearData is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<PlayerData.GearData, Memo> Memos =
            new ConditionalWeakTable<PlayerData.GearData, Memo>();

        internal static int Gen => _gen;

        /// <summary>
        /// Same validity test as the Cleanup prefix, but with the caller's PlayerData; returns
        /// false when inactive, when pd is null or when no memo exists, and ignores verify mode.
        /// </summary>
        internal static bool IsClean(PlayerData.GearData gearData, PlayerData pd)
        {
            if (!Plugin.CleanupMemoActive || pd == null) return false;
            var ups = gearData.equippedUpgrades;
            var skins = gearData.equippedSkins;
            if (Memos.TryGetValue(gearData, out var m) && m.Gen == _gen &&
                ReferenceEquals(m.Pd, pd) && ReferenceEquals(m.Data, pd.data) &&
                ReferenceEquals(m.Ups, ups) &&
                (ups == null || _versionRef(ups) == m.UpsVer) &&
                ReferenceEquals(m.Skins, skins) &&
                (skins == null || _versionRef(skins) == m.SkinsVer))
                return true;
            return false;
        }

        /// <summary>
        /// Records a new expected version for the memoised equipped-upgrades list.
        /// </summary>
        internal static void AdvanceUpsVersion(PlayerData.GearData gearData, int version)
        {
            // Lets code that changed the list itself keep the memo valid by recording the new
            // _version; does nothing if no memo exists.
            if (Memos.TryGetValue(gearData, out var m)) m.UpsVer = version;
        }

        /// <summary>
        /// Invalidates every memo at once through the generation mismatch, without touching the
        /// table.
        /// </summary>
        public static void Clear() { _gen++; _prepGen++; }

        // ---- patch --------------------------------------------------------

        [HarmonyPatch(typeof(PlayerData.GearData), nameof(PlayerData.GearData.Cleanup))]
        private static class CleanupPatch
        {
            /// <summary>
            /// Returning false skips Cleanup. That happens only when every memo field matches and
            /// verify mode is off; otherwise Cleanup runs, tracked.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix(PlayerData.GearData __instance, out State __state)
            {
                __state = default;
                // Inactive: Cleanup runs with Track false, so the finalizer neither counts nor
                // memoises.
                if (!Plugin.CleanupMemoActive) return true;

                var ups = __instance.equippedUpgrades;
                var skins = __instance.equippedSkins;
                var pd = PlayerData.Instance;
                // Without a PlayerData instance nothing can be compared or recorded, so Cleanup
                // runs untracked.
                if (pd == null) return true;

                if (Memos.TryGetValue(__instance, out var m) &&
                    m.Gen == _gen && ReferenceEquals(m.Pd, pd) && ReferenceEquals(m.Data, pd.data) &&
                    ReferenceEquals(m.Ups, ups) &&
                    (ups == null || _versionRef(ups) == m.UpsVer) &&
                    ReferenceEquals(m.Skins, skins) &&
                    (skins == null || _versionRef(skins) == m.SkinsVer))
                {
                    if (!Plugin.VerifyActive)
                    {
                        Stats.CleanupSkipped++;
                        return false;
                    }
                    // Verify mode: let Cleanup run, compare after.
                    __state.ExpectNoop = true;
                }

                // Snapshot taken just before Cleanup runs, so the finalizer can compare list
                // identity and _version afterwards.
                __state.Track = true;
                __state.Gen = _gen;
                __state.Ups = ups;
                __state.UpsVer = ups == null ? 0 : _versionRef(ups);
                __state.Skins = skins;
                __state.SkinsVer = skins == null ? 0 : _versionRef(skins);
                return true;
            }

            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception, PlayerData.GearData __instance, ref State __state)
            {
                // Track is false for skipped, inactive and no-PlayerData calls, so those pass
                // straight through.
                if (!__state.Track) return __exception;

                Stats.CleanupRun++;
                var ups = __instance.equippedUpgrades;
                var skins = __instance.equippedSkins;
                // A no-op means no exception, the same list objects, and unchanged _version values
                // on both lists.
                bool noop = __exception == null &&
                            ReferenceEquals(ups, __state.Ups) &&
                            (ups == null || _versionRef(ups) == __state.UpsVer) &&
                            ReferenceEquals(skins, __state.Skins) &&
                            (skins == null || _versionRef(skins) == __state.SkinsVer);

                if (__state.ExpectNoop)
                {
                    Stats.CleanupVerifyChecks++;
                    if (!noop)
                    {
                        // The memo predicted a no-op but Cleanup changed something.
                        Stats.CleanupVerifyMismatches++;
                        if (_mismatchLogs++ < 20)
                            Plugin.Log.LogError("CLEANUP VERIFY MISMATCH: memo said no-op but Cleanup changed the equipped list");
                    }
                }

                // Removed first because ConditionalWeakTable.Add throws when the key already
                // exists; a call that was not a no-op also leaves no memo behind.
                Memos.Remove(__instance);
                // If any instrumented write bumped _gen while Cleanup ran, the entry snapshot is
                // stale, and nothing is memoised.
                if (noop && __state.Gen == _gen)
                {
                    var pd = PlayerData.Instance;
                    if (pd != null)
                    {
                        // Versions come from the entry snapshot, which equal the current ones
                        // because noop was true.
                        Memos.Add(__instance, new Memo
                        {
                            Gen = _gen,
                            Pd = pd,
                            Data = pd.data,
                            Ups = ups,
                            UpsVer = __state.UpsVer,
                            Skins = skins,
                            SkinsVer = __state.SkinsVer,
                        });
                    }
                }
                return __exception;
            }
        }
    }
}
