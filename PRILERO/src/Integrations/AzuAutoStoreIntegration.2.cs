/*
 * Routes the AzuAutoStore plugin's chest choices through PRILERO chest rules using Harmony
 * patches. Initialize finds the plugin by GUID, resolves the types and methods it expects by
 * reflection, and has AzuStoreCompatibility check the gathered assembly shape before anything is
 * patched. TryStore gets a prefix, and TryStore and AnyContainerWants get transpilers that swap
 * their HaveItem and CanItemBeStored calls for wrappers that consult Decide. The plugin's entry
 * points keep a shared nesting depth, which a prefix on Inventory.AddItem uses to refuse writes
 * into ruled chests. A failed check or exception goes to Disable, which removes these patches and
 * marks the integration Disabled.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;
using PRILERO.Cleanup;
using PRILERO.Core.Classification;
using PRILERO.Core.Transfers;
using PRILERO.Interface;
using PRILERO.Transfers;

namespace PRILERO.Integrations
{
    internal static class AzuAutoStoreIntegration
    {
        /// <summary>
        /// Used to look the plugin up in the chainloader and to leave its own patches out of
        /// ReportOtherPatchers.
        /// </summary>
        internal const string AzuGuid = "Azumatt.AzuAutoStore";
        /// <summary>
        /// UnpatchSelf in Disable removes only the patches registered under this id.
        /// </summary>
        private const string HarmonyId = "com.prisaro.prilero.azuautostore";

        private static ManualLogSource? log;
        private static Harmony? harmony;
        /// <summary>
        /// Stays Absent when the plugin is not loaded, becomes Active only after every check and
        /// the transpiler site counts pass, and Disable sets it to Disabled.
        /// </summary>
        internal static AzuIntegrationState State { get; private set; } = AzuIntegrationState.Absent;
        internal static string Status { get; private set; } = "Isolated PRILERO stashing rules active.";

        /// <summary>
        /// Filled by the Container.Awake postfix so that Backstop can map the Inventory passed to
        /// AddItem back to its chest; the inventory is held weakly, so entries go away with it.
        /// </summary>
        private static readonly ConditionalWeakTable<Inventory, Container> InventoryOwners = new();
        private static readonly ChestRuleDecision[] NoDecisions = [];
        /// <summary>
        /// Deduplicates warnings: Backstop keys by entry-point name and Decide keys by "decide:",
        /// the exception type and the chest uid, so each combination is logged once.
        /// </summary>
        private static readonly HashSet<string> ReportedBackstops = new(StringComparer.Ordinal);
        /// <summary>
        /// Nesting count of patched entry points currently running; Backstop does nothing while it
        /// is zero. entry holds the outermost entry point's name for the warning.
        /// </summary>
        private static int depth;
        private static string entry = "";
        /// <summary>
        /// Incremented by the transpilers while Patch runs; Initialize requires exactly 2 HaveItem
        /// sites and 1 CanItemBeStored site.
        /// </summary>
        private static int haveItemSites;
        private static int canStoreSites;
        /// <summary>
        /// Set once the first read fails, so later reads return null at once and the warning is
        /// logged only once.
        /// </summary>
        private static FieldInfo? existingItemField;
        private static bool existingItemFailed;
        /// <summary>
        /// Starts at negative infinity so the first NoticePending call always passes the 30-second
        /// throttle.
        /// </summary>
        private static float lastPendingNotice = float.NegativeInfinity;
        /// <summary>
        /// Names of methods whose IL could not be read, capped at 64; unreadReported counts how
        /// many have already been logged.
        /// </summary>
        private static readonly List<string> unread = [];
        private static int unreadReported;
        /// <summary>
        /// Updated in Decide's finally block, so failed evaluations are counted and timed too;
        /// DecisionTicks is in Stopwatch ticks.
        /// </summary>
        internal static long Decisions;
        internal static long DecisionTicks;
        internal static long BackstopRefusals;
        /// <summary>
        /// Bound by the AnyContainerWants transpiler to the original callee it replaces, so
        /// CanItemBeStoredInPull can still get the plugin's own answer.
        /// </summary>
        private static Func<string, string, bool>? canItemBeStored;

        /// <summary>
        /// Reads the plugin's config entry by reflection: true for "On", false for "Off", and null
        /// for any other value, when the field is missing, or after a read has failed.
        /// </summary>
        internal static bool? ExistingItemOnly
        {
            get
            {
                if (existingItemField is null || existingItemFailed) return null;
                try
                {
                    Enum? toggle = (existingItemField.GetValue(null) as ConfigEntryBase)?.BoxedValue as Enum;
                    // The enum type is matched by its name because it belongs to the other
                    // assembly.
                    if (toggle is { } && toggle.GetType().Name == "Toggle") return toggle.ToString() switch { "On" => true, "Off" => false, _ => null };
                    return null;
                }
                catch (Exception failure) when (OptionalFailure.Recoverable(failure))
                {
                    // Latching the failure keeps a broken field from throwing and logging on every
                    // read.
                    existingItemFailed = true;
                    log?.LogWarning("Reading AzuAutoStore's \"Must Have Existing Item To Pull\" failed (" +
                        failure.GetType().Name + ": " + failure.Message +
                        "); the rule panel no longer says what it does with a chest without a rule.");
                    return null;
                }
            }
        }
        /// <summary>
        /// Optional hook consulted by HaveItem only when the inventory lacks the item; it is
        /// cleared on its first exception.
        /// </summary>
        internal static Func<Container, ItemDrop.ItemData, bool>? ReservedDrawerWants { get; set; }

        internal static void Initialize(ManualLogSource logger)
        {
            log = logger;
            // Leaves State Absent when the plugin is not loaded or has no instance.
            if (!Chainloader.PluginInfos.TryGetValue(AzuGuid, out var info) || info?.Instance == null) return;
            string version = info.Metadata.Version.ToString();
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                Assembly assembly = info.Instance.GetType().Assembly;
                AzuExclusions.Initialize(assembly, logger);
                CleanupTriggers.BindAzuStoreKey(assembly, logger);
                // Resolve appends every type or member it cannot find to missing, and a chest rule
                // binding failure is added to the same list.
                Members members = Resolve(assembly, out List<string> missing);
                if (!string.IsNullOrEmpty(ChestRuleStore.BindingFailure)) missing.Add(ChestRuleStore.BindingFailure!);
                IReadOnlyList<string> problems = AzuStoreCompatibility.Check(Gather(assembly, members, missing), null);
                // Unread methods are logged before Disable, because the message says the reasons
                // for switching off follow.
                ReportUnread(logger, problems.Count == 0);
                if (problems.Count != 0) { Disable(version, problems); return; }
                harmony = new Harmony(HarmonyId);
                Apply(harmony, members);
                // The transpilers run during Apply, so these counts are final here; any other
                // count means the patched code does not have the expected shape.
                if (haveItemSites != 2 || canStoreSites != 1)
                {
                    Disable(version, ["Transpilers replaced " + haveItemSites + " HaveItem and " + canStoreSites + " CanItemBeStored sites; expected 2 and 1."]);
                    return;
                }
                State = AzuIntegrationState.Active;
                // Exercises the rule evaluator once on a pool thread; Warm swallows any failure.
                ThreadPool.QueueUserWorkItem(_ => Warm());
                Status = "PRILERO/AzuAutoStore " + version + " integrated chest rules active.";
                logger.LogInfo(Status + " Compatibility checks passed in " + watch.ElapsedMilliseconds + " ms.");
                ReportOtherPatchers(members, logger);
                // The reorder runs every range tick; it must be wired only after the checks above all passed.
                AzuStoreOrder.Initialize(assembly, logger, method => Shape(method as MethodInfo));
                // A MethodBase subclass PRILERO has never seen can be loaded after this point. Its
                // failure is reported once under the real method name, on this already-active path
                // where nothing else was going to say anything.
                ReportUnread(logger, true);
            }
            catch (Exception failure) { Disable(version, ["Integration failed: " + failure.GetType().Name + ": " + failure.Message]); }
        }

        /// <summary>
        /// Stops the reorder, removes this integration's patches and resets depth, so that Backstop
        /// stays inert even if a finalizer never ran. At most 12 problems are logged.
        /// </summary>
        private static void Disable(string version, IEnumerable<string> problems)
        {
            AzuStoreOrder.Disable();
            harmony?.UnpatchSelf();
            harmony = null;
            depth = 0;
            State = AzuIntegrationState.Disabled;
            Status = "AzuAutoStore " + version + " changed in ways PRILERO does not recognise; chest rules have no stash effect. AzuAutoStore keeps working normally.";
            log?.LogWarning(Status + " " + string.Join(" ", problems.Take(12)));
        }

        /// <summary>
        /// Each field stays null when Resolve cannot find that member.
        /// </summary>
        private sealed class Members
        {
            internal MethodInfo? TryStore, AnyContainerWants, StoreHotkey, StoreThisItem, StoreDrop;
            internal MethodInfo? ContainerAwake;
        }

        /// <summary>
        /// found and missing are the same list, so the local helpers record each absent type or
        /// member straight into the caller's list.
        /// </summary>
        private static Members Resolve(Assembly assembly, out List<string> missing)
        {
            List<string> found = missing = [];
            Type? functions = FindType("AzuAutoStore.Util.Functions");
            Type? boxes = FindType("AzuAutoStore.Util.Boxes");
            Type? plugin = FindType("AzuAutoStore.AzuAutoStorePlugin");
            existingItemField = plugin is null ? null : AccessTools.DeclaredField(plugin, "MustHaveExistingItemToPull");
            Type? muc = FindType("AzuAutoStore.APIs.MUC.MUCCompat");
            // Looked up only so that its absence is recorded.
            FindType("AzuAutoStore.Interfaces.IContainer");
            FindMethod(boxes, "CanItemBeStored", typeof(bool), [typeof(string), typeof(string)]);
            if (plugin is not null && AccessTools.DeclaredField(plugin, "MustHaveExistingItemToPull") is null) found.Add("AzuAutoStorePlugin.MustHaveExistingItemToPull");
            // When MUCCompat itself is missing, FindType has already recorded it, so only a
            // missing getter is added here.
            if (muc is not null && AccessTools.DeclaredProperty(muc, "CanRouteToOtherOwner")?.GetGetMethod(true) is null) found.Add("MUCCompat.CanRouteToOtherOwner");
            return new Members
            {
                TryStore = FindMethod(functions, "TryStore", typeof(bool), [typeof(Container), typeof(ItemDrop.ItemData).MakeByRefType(), typeof(bool), typeof(bool)]),
                AnyContainerWants = FindMethod(functions, "AnyContainerWants", typeof(bool), [typeof(ItemDrop)]),
                StoreHotkey = FindMethod(functions, "TryStore", typeof(void), []),
                StoreThisItem = FindMethod(functions, "TryStoreThisItem", typeof(void), [typeof(ItemDrop.ItemData), typeof(Inventory)]),
                StoreDrop = FindMethod(functions, "CheckItemDropInstanceAndStore", typeof(void), [typeof(ItemDrop)]),
                ContainerAwake = AccessTools.DeclaredMethod(typeof(Container), "Awake")
            };

            Type? FindType(string name)
            {
                Type? type = assembly.GetType(name, false);
                if (type is null) found.Add(name);
                return type;
            }

            // Requires the exact parameter list and return type; a mismatch is recorded as
            // "Type::name", or "?::name" when the type itself was not found.
            MethodInfo? FindMethod(Type? type, string name, Type returns, Type[] parameters)
            {
                MethodInfo? method = type is null ? null : AccessTools.DeclaredMethod(type, name, parameters);
                if (method is null || method.ReturnType != returns)
                {
                    found.Add((type?.FullName ?? "?") + "::" + name);
                    return null;
                }
                return method;
            }
        }

        /// <summary>
        /// Lists every concrete IContainer implementer, and every method or constructor in an
        /// AzuAutoStore namespace whose body calls something IsWriteSink accepts, for
        /// AzuStoreCompatibility.Check to judge.
        /// </summary>
        private static AzuAssemblyShape Gather(Assembly assembly, Members members, List<string> missing)
        {
            if (members.ContainerAwake is null) missing.Add("Container::Awake");
            Type? contract = assembly.GetType("AzuAutoStore.Interfaces.IContainer", false);
            string[] containerFields = contract is null ? [] : [.. AccessTools.GetTypesFromAssembly(assembly).Where(x => x != contract && contract.IsAssignableFrom(x) && !x.IsInterface).Select(x => x.FullName)];
            List<string> writes = [];
            foreach (Type type in AccessTools.GetTypesFromAssembly(assembly))
            {
                if (type.Namespace is null || !type.Namespace.StartsWith("AzuAutoStore", StringComparison.Ordinal)) continue;
                foreach (MethodBase method in type.GetMethods(AccessTools.allDeclared).Cast<MethodBase>().Concat(type.GetConstructors(AccessTools.allDeclared)))
                {
                    // Abstract, open generic and bodyless methods have no IL to read.
                    if (method.IsAbstract || method.ContainsGenericParameters || method.GetMethodBody() is null) continue;
                    if (Calls(method).Any(AzuStoreCompatibility.IsWriteSink)) writes.Add(Name(method));
                }
            }
            return new AzuAssemblyShape(missing, containerFields, Shape(members.TryStore), Shape(members.AnyContainerWants), writes);
        }

        /// <summary>
        /// Describes a method by its name, the methods it calls and its local variable type names;
        /// null when the method was not found.
        /// </summary>
        private static AzuMethodShape? Shape(MethodInfo? method) => method is null ? null
            : new AzuMethodShape(Name(method), Calls(method), method.GetMethodBody()?.LocalVariables.Select(x => x.LocalType.Name) ?? []);

        /// <summary>
        /// Returns "Type::Method" names of call, callvirt and newobj targets. Being an iterator, it
        /// reads the IL only when enumerated, so a failure may be added to unread after
        /// Initialize's first ReportUnread; such a method then appears to call nothing.
        /// </summary>
        private static IEnumerable<string> Calls(MethodBase method)
        {
            List<KeyValuePair<OpCode, object?>> body;
            try { body = [.. PatchProcessor.ReadMethodBody(method)]; }
            catch (Exception failure)
            {
                if (unread.Count < 64) unread.Add(Name(method) + " (" + failure.GetType().Name + ")");
                yield break;
            }
            foreach (KeyValuePair<OpCode, object?> instruction in body)
            {
                if (instruction.Value is MethodBase called && (instruction.Key == OpCodes.Call || instruction.Key == OpCodes.Callvirt || instruction.Key == OpCodes.Newobj))
                    yield return Name(called);
            }
        }

        /// <summary>
        /// Logs only entries added since the last call. With 15 unread and none reported, 12 names
        /// and an ellipsis are logged and unreadReported becomes 15, so a second call with nothing
        /// new returns at once.
        /// </summary>
        private static void ReportUnread(ManualLogSource logger, bool stayingOn)
        {
            if (unread.Count == unreadReported) return;
            List<string> fresh = [.. unread.Skip(unreadReported)];
            unreadReported = unread.Count;
            logger.LogWarning("AzuAutoStore check: the code of " + fresh.Count + " method" +
                (fresh.Count == 1 ? "" : "s") + " could not be read, so " + (fresh.Count == 1 ? "it was" : "they were") +
                " not checked for other ways AzuAutoStore puts items into chests: " + string.Join(", ", fresh.Take(12)) +
                (fresh.Count > 12 ? ", …" : "") + ". " + (stayingOn
                    ? "The integration stays on"
                    : "The integration is off for the reasons logged next") + "; please report this with your AzuAutoStore version.");
        }

        /// <summary>
        /// IsCall compares callees against strings of this form, such as "Inventory::HaveItem".
        /// </summary>
        internal static string Name(MethodBase method) => (method.DeclaringType?.FullName ?? "?") + "::" + method.Name;

        private static void Apply(Harmony patcher, Members members)
        {
            // Reset before patching because the transpilers increment them while Patch runs.
            haveItemSites = 0; canStoreSites = 0;
            // Priority 400 equals Harmony's normal priority; the entry-point and AddItem prefixes
            // use 800, which runs them before normal-priority prefixes.
            patcher.Patch(members.ContainerAwake, postfix: Low(nameof(RememberInventory), 400));
            patcher.Patch(members.TryStore, prefix: Low(nameof(TryStorePrefix), 400), transpiler: Low(nameof(TryStoreTranspiler), 400));
            patcher.Patch(members.AnyContainerWants, transpiler: Low(nameof(AnyContainerWantsTranspiler), 400));
            // The finalizer runs even when the entry point throws, so depth is always decremented.
            foreach (MethodInfo entryPoint in new[] { members.StoreHotkey, members.StoreThisItem, members.StoreDrop })
                patcher.Patch(entryPoint, prefix: Low(nameof(EnterAzu), 800), finalizer: Low(nameof(LeaveAzu), 400));
            // Both AddItem overloads are covered; if either is missing, the exception reaches
            // Initialize's catch and the integration is disabled.
            foreach (MethodInfo write in new[] { AccessTools.DeclaredMethod(typeof(Inventory), "AddItem", [typeof(ItemDrop.ItemData)]),
                AccessTools.DeclaredMethod(typeof(Inventory), "AddItem", [typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool)]) })
                patcher.Patch(write ?? throw new MissingMethodException("Inventory", "AddItem"), prefix: Low(nameof(Backstop), 800));
        }

        private static void ReportOtherPatchers(Members members, ManualLogSource logger)
        {
            // Only logs patch owners other than this integration and the plugin itself.
            foreach (MethodInfo? method in new[] { members.TryStore, members.AnyContainerWants })
            {
                string[] owners = method is null ? [] : [.. Harmony.GetPatchInfo(method)?.Owners.Where(x => x != HarmonyId && x != AzuGuid) ?? []];
                if (owners.Length != 0) logger.LogInfo("Other patches on " + Name(method!) + ": " + string.Join(", ", owners) + ".");
            }
        }

        /// <summary>
        /// Any exception is logged once per exception type and chest and turned into StateMismatch.
        /// The inner try keeps a failure while describing the chest from hiding the original one.
        /// </summary>
        internal static ChestRuleDecision Decide(Container? chest, ItemDrop.ItemData? item)
        {
            long started = Stopwatch.GetTimestamp();
            try { return DecideUnguarded(chest, item); }
            catch (Exception failure)
            {
                string uid = "?", running = "";
                try
                {
                    uid = chest ? ChestRuleStore.View(chest)?.GetZDO()?.m_uid.ToString() ?? "?" : "none";
                    running = " for " + (item?.m_dropPrefab ? item.m_dropPrefab.name : "an item") + " into " +
                        (chest ? chest.m_name + " at " + chest.transform.position + " (" + uid + ")" : "no chest");
                }
                catch (Exception) { }
                if (ReportedBackstops.Add("decide:" + failure.GetType().Name + ":" + uid))
                    log?.LogWarning("Chest rule evaluation failed" + running + " (" + failure.GetType().Name + ": " +
                        failure.Message + RuleControls.Where(failure) + "); the chest is treated as accepting nothing from AzuAutoStore.");
                return ChestRuleDecision.StateMismatch;
            }
            finally { Decisions++; DecisionTicks += Stopwatch.GetTimestamp() - started; }
        }
        // Throwable on purpose: Decide must be able to name the chest it failed under, which an
        // inline guard cannot do without repeating every access.
        private static ChestRuleDecision DecideUnguarded(Container? chest, ItemDrop.ItemData? item)
        {
            // No chest or no item, or a chest without a stored payload, counts as NoRule; a
            // missing plugin instance or an item without a drop prefab counts as StateMismatch.
            if (!chest || item is null) return ChestRuleDecision.NoRule;
            string payload = ChestRuleStore.Payload(chest);
            if (payload.Length == 0) return ChestRuleDecision.NoRule;
            Plugin? plugin = Plugin.Instance;
            string? prefab = item.m_dropPrefab ? item.m_dropPrefab.name : null;
            if (plugin == null || prefab is null) return ChestRuleDecision.StateMismatch;
            // Without category answers, NoAnswers reports categories as not ready and resolves
            // nothing.
            ICategoryAnswers answers = plugin.CategoryAnswers ?? NoAnswers.Instance;
            return plugin.RuleEvaluator.Evaluate(payload, prefab, plugin.RuleTaxonomy, answers, plugin.InstanceFacetsFor(payload, prefab, item, answers));
        }

        /// <summary>
        /// Builds a throwaway negative rule set and evaluates one matching and one non-matching
        /// prefab; the results are discarded.
        /// </summary>
        private static void Warm()
        {
            try
            {
                ClassificationTaxonomy taxonomy = DefaultClassificationTaxonomy.Create();
                string probe = ContainerPolicyEnvelope.Serialize(1, new ChestRules(taxonomy,
                    ChestRuleState.Negative, [new ClassificationFilterRule(taxonomy, ["misc"])], ["Wood"], ["Stone"]));
                var evaluator = new ChestRuleEvaluator(4, 4);
                _ = evaluator.Evaluate(probe, "Wood", taxonomy, NoAnswers.Instance);
                _ = evaluator.Evaluate(probe, "Copper", taxonomy, NoAnswers.Instance);   // miss path too
            }
            catch { }   // evaluation still works lazily
        }

        private sealed class NoAnswers : ICategoryAnswers
        {
            internal static readonly NoAnswers Instance = new();
            public long Generation => long.MinValue;
            public bool CategoriesReady => false;
            public ClassificationResult? Resolve(string prefab) => null;
        }
        private static void NoticePending()
        {
            // Throttled to once per 30 seconds of unscaled time, and skipped when there is no
            // local player.
            if (Time.unscaledTime - lastPendingNotice < 30f || !Player.m_localPlayer) return;
            lastPendingNotice = Time.unscaledTime;
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "PRILERO: categories are still initializing; category chests were skipped.");
        }

        /// <summary>
        /// AddOrUpdate lets a container that awakes again replace the earlier mapping for its
        /// inventory.
        /// </summary>
        private static void RememberInventory(Container __instance) { Inventory? inventory = __instance ? __instance.GetInventory() : null; if (inventory != null) InventoryOwners.AddOrUpdate(inventory, __instance); }

        /// <summary>
        /// Returning false skips TryStore, and __result false tells the caller the item was not
        /// stored. The reorder's refusal is checked before the rules, and MayTry decides whether
        /// the original runs.
        /// </summary>
        private static bool TryStorePrefix(Container nearbyContainer, ref ItemDrop.ItemData? item, ref bool __result)
        {
            if (nearbyContainer && item != null && AzuStoreOrder.Refuses(nearbyContainer, item)) { __result = false; return false; }    // an earlier chest has the stack
            ChestRuleDecision decision = Decide(nearbyContainer, item);
            if (AzuStoreCompatibility.MayTry(decision)) return true;
            if (decision == ChestRuleDecision.CategoriesPending) NoticePending();
            __result = false;
            return false;
        }
        /// <summary>
        /// Matches the stack the transpiler builds: HaveItem's own arguments, then TryStore's
        /// argument 0 (the container) and argument 1 (the item, by reference).
        /// </summary>
        private static bool HaveItemInTryStore(Inventory inventory, string name, bool matchWorldLevel, Container chest, ref ItemDrop.ItemData? item) => HaveItem(inventory, name, matchWorldLevel, chest, item);
        private static bool HaveItemInPull(Inventory inventory, string name, bool matchWorldLevel, Container chest, ItemDrop? drop) => HaveItem(inventory, name, matchWorldLevel, chest, drop ? drop.m_itemData : null);
        /// <summary>
        /// An inventory that already holds the item returns true without evaluating rules;
        /// otherwise the reserved-drawer hook and Decide are combined by
        /// AzuStoreCompatibility.HasItem.
        /// </summary>
        private static bool HaveItem(Inventory inventory, string name, bool matchWorldLevel, Container chest, ItemDrop.ItemData? item)
        {
            bool raw = inventory.HaveItem(name, matchWorldLevel);
            if (raw || item is null) return raw;
            bool reserved = false; try { reserved = ReservedDrawerWants?.Invoke(chest, item) == true; } catch (Exception failure) { ReservedDrawerWants = null; log?.LogWarning("Reserved drawer support disabled: " + failure.GetType().Name); }
            return AzuStoreCompatibility.HasItem(raw, Decide(chest, item), reserved);
        }
        /// <summary>
        /// Calls the plugin's original CanItemBeStored through the bound delegate and lets CanStore
        /// combine it with the chest's decision.
        /// </summary>
        private static bool CanItemBeStoredInPull(string container, string prefab, Container chest, ItemDrop? drop) => AzuStoreCompatibility.CanStore(canItemBeStored!(container, prefab), Decide(chest, drop ? drop.m_itemData : null));

        /// <summary>
        /// Every Inventory::HaveItem call is replaced by two argument loads and a call to
        /// HaveItemInTryStore. Labels move from the dropped call to the first load, so branches
        /// that targeted the call still land there.
        /// </summary>
        private static IEnumerable<CodeInstruction> TryStoreTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo pull = AccessTools.DeclaredMethod(typeof(AzuAutoStoreIntegration), nameof(HaveItemInTryStore))!;
            foreach (CodeInstruction instruction in instructions)
            {
                if (!IsCall(instruction, "Inventory::HaveItem")) { yield return instruction; continue; }
                haveItemSites++;
                CodeInstruction replacement = new(OpCodes.Ldarg_0);
                yield return replacement.MoveLabelsFrom(instruction);
                yield return new CodeInstruction(OpCodes.Ldarg_1);
                yield return new CodeInstruction(OpCodes.Call, pull);
            }
        }

        private static IEnumerable<CodeInstruction> AnyContainerWantsTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> list = instructions.ToList();
            // The local loaded just before the first GetInventory call is taken as the container.
            // If none is found, the body is returned unchanged, the site counts stay short and
            // Initialize disables the integration.
            int j = list.FindIndex(x => IsCall(x, "Container::GetInventory"));
            if (j < 1 || !IsLoadLocal(list[j - 1].opcode)) return list;
            CodeInstruction local = list[j - 1];
            MethodInfo pull = AccessTools.DeclaredMethod(typeof(AzuAutoStoreIntegration), nameof(HaveItemInPull))!;
            MethodInfo store = AccessTools.DeclaredMethod(typeof(AzuAutoStoreIntegration), nameof(CanItemBeStoredInPull))!;
            List<CodeInstruction> output = new(list.Count + 8);
            foreach (CodeInstruction instruction in list)
            {
                bool have = IsCall(instruction, "Inventory::HaveItem"), can = IsCall(instruction, "AzuAutoStore.Util.Boxes::CanItemBeStored");
                if (!have && !can) { output.Add(instruction); continue; }
                if (can)
                {
                    // Bound once as a static delegate from the callee operand of the first site.
                    canItemBeStored ??= AccessTools.MethodDelegate<Func<string, string, bool>>((MethodInfo)instruction.operand, null);
                    canStoreSites++;
                }
                else haveItemSites++;
                // Each replaced site gets the container local and argument 0, which is the
                // ItemDrop, before the call to the wrapper.
                output.Add(new CodeInstruction(local.opcode, local.operand).MoveLabelsFrom(instruction));
                output.Add(new CodeInstruction(OpCodes.Ldarg_0));
                output.Add(new CodeInstruction(OpCodes.Call, have ? pull : store));
            }
            return output;
        }

        /// <summary>
        /// Accepts only the ldloc forms; an address load such as ldloca does not count.
        /// </summary>
        private static bool IsLoadLocal(OpCode opcode) => opcode == OpCodes.Ldloc || opcode == OpCodes.Ldloc_S || opcode == OpCodes.Ldloc_0 ||
            opcode == OpCodes.Ldloc_1 || opcode == OpCodes.Ldloc_2 || opcode == OpCodes.Ldloc_3;
        private static bool IsCall(CodeInstruction instruction, string callee) => (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) && instruction.operand is MethodBase called && Name(called) == callee;
        /// <summary>
        /// Only the outermost entry point sets entry, so nested calls keep the first name.
        /// </summary>
        private static void EnterAzu(MethodBase __originalMethod) { if (depth++ == 0) entry = __originalMethod.Name; }
        /// <summary>
        /// Returns the exception unchanged so it still propagates; the guard keeps depth from going
        /// negative after Disable has reset it.
        /// </summary>
        private static Exception? LeaveAzu(Exception? __exception) { if (depth > 0) depth--; return __exception; }
        private static void Backstop(Inventory __instance, ItemDrop.ItemData? item, ref bool __runOriginal, ref bool __result)
        {
            // Acts only inside an entry point, when no earlier prefix has already skipped the
            // original, for an inventory owned by a known chest, and when RefuseWrite refuses the
            // decision.
            if (depth == 0 || !__runOriginal || item is null || !InventoryOwners.TryGetValue(__instance, out Container chest) || !AzuStoreCompatibility.RefuseWrite(depth, Decide(chest, item))) return;
            // Skips AddItem with a false result, so the item stays where it was.
            __runOriginal = false; __result = false; BackstopRefusals++;
            if (ReportedBackstops.Add(entry)) log?.LogWarning("AzuAutoStore tried to put an item into a ruled chest outside the checked path (" + entry + "); the write was refused and the item stayed where it was. Chest rules remain active.");
        }
        /// <summary>
        /// Wraps a method of this class, looked up by name, with the given Harmony priority.
        /// </summary>
        private static HarmonyMethod Low(string name, int priority = 400) => new(AccessTools.DeclaredMethod(typeof(AzuAutoStoreIntegration), name)) { priority = priority };
    }
}
