/*
 * Integrates the chest rules into the add-on once its plugin is found loaded. Initialize reads the
 * add-on's assembly by reflection, resolves its store methods and scans their IL for calls that
 * write into chests, and asks AzuStoreCompatibility whether that shape is still known. It then
 * patches. A prefix gates TryStore, and transpilers rewrite its HaveItem and CanItemBeStored
 * checks to also ask the chest's rule. Entry points get enter and leave hooks that raise a shared
 * depth counter, so the AddItem backstop refuses or logs ruled writes made inside them. Any
 * unrecoverable failure calls Disable, which removes every patch and resets that shared state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using PRILERO.Core.Classification;
using PRILERO.Core.Interface;
using PRILERO.Interface;
using PRILERO.Transfers;
using Object = UnityEngine.Object;

namespace PRILERO.Integrations;

/// <summary>
/// Makes AzuAutoStore follow PRILERO chest rules: its store and pickup paths
/// ask the chest's rule before an item goes in, and writes into ruled chests
/// from paths that were not checked are refused or logged.
/// </summary>
internal static class AzuAutoStoreIntegration
{
    /// <summary>
    /// Plugin key used to find the add-on in the chainloader; ReportOtherPatchers also leaves it
    /// out of the list of other patch owners.
    /// </summary>
    internal const string AzuGuid = "Azumatt.AzuAutoStore";
    /// <summary>
    /// Identifies this class's patches, so Transpile can remove only its own transpiler and
    /// ReportOtherPatchers can leave them out.
    /// </summary>
    private const string HarmonyId = "com.prisaro.prilero.azuautostore";

    private static ManualLogSource? log;
    private static Harmony? harmony;

    /// <summary>
    /// Stays Absent when the add-on is not loaded, becomes Active only at the end of a successful
    /// Initialize, and Disable sets Disabled.
    /// </summary>
    internal static AzuIntegrationState State { get; private set; } = AzuIntegrationState.Absent;

    internal static string Status { get; private set; } = "Isolated PRILERO stashing rules active.";

    /// <summary>
    /// Each flag is true only when the compatibility check allowed that section and its transpiler
    /// replaced exactly the expected number of call sites.
    /// </summary>
    internal static bool EmptyChestsActive { get; private set; }
    internal static bool PickupRulesActive { get; private set; }

    /// <summary>
    /// Decide adds to Decisions and DecisionTicks in its finally block without Interlocked, and
    /// they are also counted for failed decisions. DecisionTicks sums Stopwatch timestamp
    /// differences, so it divides by Stopwatch.Frequency to give seconds.
    /// </summary>
    internal static long Decisions;
    internal static long DecisionTicks;
    internal static long BackstopRefusals;

    /// <summary>
    /// AzuAutoStore's "Must Have Existing Item To Pull" toggle, read live so
    /// the panel text matches the behaviour it describes. Null when the field
    /// could not be found or read, or holds no On/Off toggle.
    /// </summary>
    internal static bool? ExistingItemOnly
    {
        get
        {
            // After the first failed read, existingItemFailed stays set, so the warning below is
            // logged once and later reads return null without touching the field.
            if (existingItemField == null || existingItemFailed)
            {
                return null;
            }

            try
            {
                // The field must hold a config entry whose boxed value is an enum type named
                // Toggle. Its text "On" gives true and "Off" gives false. Any other member, or any
                // other type, gives null.
                object? value = (existingItemField.GetValue(null) as ConfigEntryBase)?.BoxedValue;
                if (value is Enum widget && widget.GetType().Name == "Toggle")
                {
                    return $"{widget}" switch
                    {
                        "On" => true,
                        "Off" => false,
                        _ => null,
                    };
                }

                return null;
            }
            catch (Exception ex) when (OptionalFailure.Recoverable(ex))
            {
                existingItemFailed = true;
                log?.LogWarning($"Reading AzuAutoStore's \"Must Have Existing Item To Pull\" failed ({ex.GetType().Name}: {ex.Message}); the rule panel no longer says what it does with a chest without a rule.");
                return null;
            }
        }
    }

    /// <summary>
    /// Category answers that know nothing; used when the plugin has none.
    /// </summary>
    private sealed class NoAnswers : ICategoryAnswers
    {
        /// <summary>
        /// Reports the lowest possible generation, that categories are never ready, and no
        /// classification for any prefab, so rules that need categories cannot be satisfied through
        /// these answers.
        /// </summary>
        internal static readonly NoAnswers Instance = new();
        public long Generation => long.MinValue;
        public bool CategoriesReady => false;
        public ClassificationResult? Resolve(string prefab) => null;
    }

    /// <summary>
    /// Filled by RememberInventory and read by Backstop. The weak table does not keep an inventory
    /// or chest alive after the game drops it, and AddOrUpdate lets a rebuilt chest replace the
    /// older entry.
    /// </summary>
    private static readonly ConditionalWeakTable<Inventory, Container> InventoryOwners = new();

    private static readonly ChestRuleDecision[] NoDecisions = [];

    /// <summary>
    /// Set by AnyContainerWantsTranspiler from the first CanItemBeStored call it finds.
    /// CanItemBeStoredInPull calls the original check through it.
    /// </summary>
    private static Func<string, string, bool>? canItemBeStored;
    /// <summary>
    /// Deduplicates warnings across the whole session. Keys are "decide:" plus the exception type
    /// and chest id, "log:" plus a path name, or a bare entry-point name.
    /// </summary>
    private static readonly HashSet<string> ReportedBackstops = new(StringComparer.Ordinal);
    /// <summary>
    /// entry holds the bare method name of the outermost tracked call, and logOnlyEntry holds the
    /// full Type::Method name of the outermost log-only path. Both are used only in Backstop's
    /// warnings.
    /// </summary>
    private static string entry = "";
    private static string logOnlyEntry = "";
    /// <summary>
    /// Negative infinity lets the first pending notice pass the 30-second spacing check in
    /// NoticePending.
    /// </summary>
    private static float lastPendingNotice = float.NegativeInfinity;
    /// <summary>
    /// depth counts nested tracked calls, log-only ones included. logOnlyDepth counts only the
    /// log-only ones, so a non-zero value tells Backstop to log and let the write through.
    /// </summary>
    private static int depth;
    private static int logOnlyDepth;
    /// <summary>
    /// The transpilers increment these while Harmony runs them inside Patch, and Transpile compares
    /// them only after the patch call returns.
    /// </summary>
    private static int tryStoreSites;
    private static int pullHaveSites;
    private static int canStoreSites;
    private static FieldInfo? existingItemField;
    private static bool existingItemFailed;
    /// <summary>
    /// unread holds at most 64 names of methods whose IL could not be read. unreadReported is how
    /// many of those have already been logged, so each ReportUnread call logs only the newer ones.
    /// </summary>
    private static int unreadReported;
    private static readonly List<string> unread = [];

    internal static void Initialize(ManualLogSource logger)
    {
        log = logger;
        // Without a loaded plugin instance, nothing is patched and State stays Absent.
        if (!Chainloader.PluginInfos.TryGetValue(AzuGuid, out PluginInfo? info)
            || info?.Instance == null)
        {
            return;
        }

        string version = info.Metadata.Version.ToString();
        Stopwatch timer = Stopwatch.StartNew();
        try
        {
            Assembly assembly = info.Instance.GetType().Assembly;
            AzuExclusions.Initialize(assembly, logger);
            Cleanup.CleanupTriggers.BindAzuStoreKey(assembly, logger);
            Members members = Resolve(assembly, out List<string> missing, out List<string> optional);
            // A failed chest rule store binding is treated like a missing member, so the
            // compatibility check can turn the rules off for it.
            if (!string.IsNullOrEmpty(ChestRuleStore.BindingFailure))
            {
                missing.Add(ChestRuleStore.BindingFailure!);
            }

            Dictionary<string, List<MethodBase>> newWritePaths;
            // Besides the shape handed to the check, Gather fills newWritePaths, which maps each
            // write-calling method name to all its overloads; GuardNewPaths later uses this for
            // the names the check flags.
            AzuCompatibility compatibility = AzuStoreCompatibility.Assess(
                Gather(assembly, members, missing, out newWritePaths), null);
            // Unreadable methods are reported before a possible Disable, so the log explains any
            // checks that were skipped.
            ReportUnread(logger, compatibility.Rules);

            if (!compatibility.Rules)
            {
                Disable(version, compatibility.Whole);
                return;
            }

            harmony = new Harmony(HarmonyId);
            List<string> sectionProblems = [];
            sectionProblems.AddRange(compatibility.EmptyChestProblems);
            sectionProblems.AddRange(compatibility.PickupProblems);
            // Apply has to run before either Transpile call, because it resets the site counters
            // those calls compare.
            Apply(harmony, members);
            // When the check rules out a section, the && stops the transpiler from being applied
            // at all, and the flag stays false.
            EmptyChestsActive = compatibility.EmptyChests && Transpile(
                harmony, members.TryStore, nameof(TryStoreTranspiler),
                () => tryStoreSites == 1,
                () => $"The TryStore transpiler replaced {tryStoreSites} HaveItem sites; expected 1.",
                sectionProblems);
            PickupRulesActive = compatibility.Pickup && Transpile(
                harmony, members.AnyContainerWants, nameof(AnyContainerWantsTranspiler),
                () => pullHaveSites == 1 && canStoreSites == 1,
                () => $"The AnyContainerWants transpiler replaced {pullHaveSites} HaveItem and {canStoreSites} CanItemBeStored sites; expected 1 and 1.",
                sectionProblems);
            IEnumerable<string> guardProblems = GuardNewPaths(harmony, compatibility.NewWritePaths, newWritePaths);
            State = AzuIntegrationState.Active;
            // Runs one throwaway rule evaluation on a pool thread, so the first real decision does
            // not carry that first-run cost on the game thread.
            ThreadPool.QueueUserWorkItem(_ => Warm());
            Status = $"PRILERO/AzuAutoStore {version} integrated chest rules active." +
                (EmptyChestsActive ? "" : " Empty chests with a rule don't take items from the stash keys (AzuAutoStore changed).") +
                (PickupRulesActive ? "" : " Ground pickup doesn't ask chest rules (AzuAutoStore changed); stores still follow them.");
            logger.LogInfo($"{Status} Compatibility checks done in {timer.ElapsedMilliseconds} ms" +
                (sectionProblems.Count == 0 ? "." : "; parts are off (see the next warning)."));
            if (sectionProblems.Count != 0)
            {
                logger.LogWarning("AzuAutoStore check, parts turned off: " + string.Join(" ", sectionProblems.Take(12)));
            }

            // Joins compatibility notes, missing optional entry points and guarded-path results
            // into one warning, capped at 24 items.
            List<string> notes = compatibility.Notes.Concat(optional).Concat(guardProblems).ToList();
            if (notes.Count != 0)
            {
                logger.LogWarning($"AzuAutoStore {version} differs from the version PRILERO was checked against; chest rules stay on: " +
                    string.Join(" ", notes.Take(24)) + (notes.Count > 24 ? " …" : ""));
            }

            ReportOtherPatchers(members, logger);
            AzuStoreOrder.Initialize(assembly, logger, method => Shape(method as MethodInfo));
            // AzuStoreOrder.Initialize reads more method bodies through Shape, so a second report
            // picks up any failures it added.
            ReportUnread(logger, compatibility.Rules);
        }
        catch (Exception ex)
        {
            // Catches any unexpected exception, so a partial patch set never stays installed.
            Disable(version, [$"Integration failed: {ex.GetType().Name}: {ex.Message}"]);
        }
    }

    /// <summary>
    /// Unpatches everything this instance installed and zeroes the depth counters, so Backstop
    /// returns early for any later write. harmony may still be null if the failure came before it
    /// was created.
    /// </summary>
    private static void Disable(string version, IEnumerable<string> problems)
    {
        AzuStoreOrder.Disable();
        harmony?.UnpatchSelf();
        harmony = null;
        depth = 0;
        logOnlyDepth = 0;
        logOnlyEntry = "";
        State = AzuIntegrationState.Disabled;
        PickupRulesActive = EmptyChestsActive = false;
        Status = $"AzuAutoStore {version} changed in ways PRILERO does not recognise; chest rules have no stash effect. AzuAutoStore keeps working normally.";
        log?.LogWarning($"{Status} {string.Join(" ", problems.Take(12))}");
    }

    private sealed class Members
    {
        internal MethodInfo? TryStore, AnyContainerWants, StoreHotkey, StoreThisItem, StoreDrop, ContainerAwake;
    }

    /// <summary>
    /// Only the optional entry points add notes here. A missing TryStore or AnyContainerWants adds
    /// no message and reaches Gather as a null shape, while a missing Container.Awake is added to
    /// the problem list directly.
    /// </summary>
    private static Members Resolve(Assembly assembly, out List<string> missing, out List<string> optional)
    {
        List<string> problems = [], notes = [];
        missing = problems;
        optional = notes;
        Type? functions = assembly.GetType("AzuAutoStore.Util.Functions", throwOnError: false);
        Type? plugin = assembly.GetType("AzuAutoStore.AzuAutoStorePlugin", throwOnError: false);
        existingItemField = plugin == null ? null : AccessTools.DeclaredField(plugin, "MustHaveExistingItemToPull");
        Members members = new();
        // Matches the exact signature (Container, ref ItemData, bool, bool) returning bool, so any
        // other overload of the same name is not picked.
        members.TryStore = Member(functions, "TryStore", typeof(bool), null,
            typeof(Container), typeof(ItemDrop.ItemData).MakeByRefType(), typeof(bool), typeof(bool));
        members.AnyContainerWants = Member(functions, "AnyContainerWants", typeof(bool), null, typeof(ItemDrop));
        // The parameterless overload returning void is the hotkey entry point. It is told apart
        // from the bool-returning TryStore only by its signature.
        members.StoreHotkey = Member(functions, "TryStore", typeof(void), optional);
        members.StoreThisItem = Member(functions, "TryStoreThisItem", typeof(void), optional,
            typeof(ItemDrop.ItemData), typeof(Inventory));
        members.StoreDrop = Member(functions, "CheckItemDropInstanceAndStore", typeof(void), optional, typeof(ItemDrop));
        members.ContainerAwake = AccessTools.DeclaredMethod(typeof(Container), "Awake");
        if (members.ContainerAwake == null)
        {
            problems.Add("Container::Awake");
        }
        return members;
    }

    /// <summary>
    /// Returns a method only when one is declared on the type with exactly these parameter types
    /// and the expected return type. For example, a void AnyContainerWants(ItemDrop) gives null.
    /// The message falls back to the Functions type name when the type itself was not found.
    /// </summary>
    internal static MethodInfo? Member(Type? type, string name, Type returns, List<string>? list, params Type[] parameters)
    {
        MethodInfo? method = type == null ? null : AccessTools.DeclaredMethod(type, name, parameters);
        if (method != null && method.ReturnType == returns)
        {
            return method;
        }
        list?.Add($"Missing member: {type?.FullName ?? "AzuAutoStore.Util.Functions"}::{name}.");
        return null;
    }

    /// <summary>
    /// Scans every concrete method and constructor declared in the add-on's own namespaces and
    /// records those whose IL calls a write sink. The records are keyed by Type::Method name, so
    /// overloads share one list. It also collects every concrete type that implements the add-on's
    /// container interface.
    /// </summary>
    private static AzuAssemblyShape Gather(
        Assembly assembly, Members members, List<string> missing, out Dictionary<string, List<MethodBase>> paths)
    {
        paths = new Dictionary<string, List<MethodBase>>(StringComparer.Ordinal);
        Type? contract = assembly.GetType("AzuAutoStore.Interfaces.IContainer", throwOnError: false);
        string[] containers = contract == null ? [] : AccessTools.GetTypesFromAssembly(assembly)
            .Where(type => type != contract && contract.IsAssignableFrom(type) && !type.IsInterface)
            .Select(type => type.FullName!).ToArray();
        List<string> writeCallers = [];
        foreach (Type type in AccessTools.GetTypesFromAssembly(assembly))
        {
            // The check is an ordinal prefix match, so any namespace that merely starts with the
            // same text is scanned too.
            if (type.Namespace is null || !type.Namespace.StartsWith("AzuAutoStore", StringComparison.Ordinal))
            {
                continue;
            }

            foreach (MethodBase method in type.GetMethods(AccessTools.allDeclared).Cast<MethodBase>()
                .Concat(type.GetConstructors(AccessTools.allDeclared).Cast<MethodBase>()))
            {
                // Abstract, open generic and bodiless methods have no IL that could be read, so
                // they are skipped.
                if (method.IsAbstract || method.ContainsGenericParameters || method.GetMethodBody() == null)
                {
                    continue;
                }
                if (Calls(method).Any(AzuStoreCompatibility.IsWriteSink))
                {
                    writeCallers.Add(Name(method));
                    if (!paths.TryGetValue(Name(method), out List<MethodBase>? list))
                    {
                        paths.Add(Name(method), list = []);
                    }
                    list.Add(method);
                }
            }
        }
        return new AzuAssemblyShape(missing, containers, Shape(members.TryStore),
            Shape(members.AnyContainerWants), writeCallers);
    }

    /// <summary>
    /// Captures a method's name, its callees and the short type names of its locals, which are what
    /// the compatibility check compares.
    /// </summary>
    private static AzuMethodShape? Shape(MethodInfo? method) =>
        method == null ? null : new AzuMethodShape(Name(method), Calls(method),
            method.GetMethodBody()?.LocalVariables.Select(x => x.LocalType.Name) ?? Enumerable.Empty<string>());

    /// <summary>
    /// As an iterator, the body is read each time the sequence is enumerated, and a read failure is
    /// recorded and yields no callees. Only Call, Callvirt and Newobj operands count, so
    /// constructor calls appear as Type::.ctor.
    /// </summary>
    private static IEnumerable<string> Calls(MethodBase method)
    {
        List<KeyValuePair<OpCode, object>> body;
        try
        {
            body = PatchProcessor.ReadMethodBody(method).ToList();
        }
        catch (Exception ex)
        {
            if (unread.Count < 64)
            {
                unread.Add($"{Name(method)} ({ex.GetType().Name})");
            }
            yield break;
        }

        foreach (var instruction in body)
        {
            if (instruction.Value is not MethodBase callee)
            {
                continue;
            }
            if (instruction.Key == OpCodes.Call || instruction.Key == OpCodes.Callvirt || instruction.Key == OpCodes.Newobj)
            {
                yield return Name(callee);
            }
        }
    }

    /// <summary>
    /// Logs nothing when no unreadable method has been added since the last report; otherwise it
    /// lists up to 12 of the new names.
    /// </summary>
    private static void ReportUnread(ManualLogSource logger, bool stayingOn)
    {
        if (unread.Count == unreadReported)
        {
            return;
        }
        List<string> fresh = unread.Skip(unreadReported).ToList();
        unreadReported = unread.Count;
        logger.LogWarning($"AzuAutoStore check: the code of {fresh.Count} method{(fresh.Count == 1 ? "" : "s")} could not be read, so " +
            (fresh.Count == 1 ? "it was" : "they were") + " not checked for other ways AzuAutoStore puts items into chests: " +
            string.Join(", ", fresh.Take(12)) + (fresh.Count > 12 ? ", …" : "") + ". " +
            (stayingOn ? "The integration stays on" : "The integration is off for the reasons logged next") +
            "; please report this with your AzuAutoStore version.");
    }

    /// <summary>
    /// Example: the TryStore method on AzuAutoStore.Util.Functions gives
    /// "AzuAutoStore.Util.Functions::TryStore". Overloads give the same string, and a method with
    /// no declaring type gets "?".
    /// </summary>
    internal static string Name(MethodBase method) => $"{method.DeclaringType?.FullName ?? "?"}::{method.Name}";

    /// <summary>
    /// Looks up a hook in this class by name alone, so each hooked name must exist here exactly
    /// once.
    /// </summary>
    private static HarmonyMethod Hook(string name, int priority = Priority.Normal) =>
        new(AccessTools.DeclaredMethod(typeof(AzuAutoStoreIntegration), name)) { priority = priority };

    /// <summary>
    /// Backstop goes on both AddItem overloads at Priority.First, so it sees __runOriginal before
    /// other prefixes act. Each entry point gets EnterAzu first, with LeaveAzu as a finalizer, so
    /// depth still drops when the store throws. A missing AddItem overload throws, which Initialize
    /// turns into Disable.
    /// </summary>
    private static void Apply(Harmony patcher, Members members)
    {
        // First application of this patcher, so its own counters hold only this
        // initialization's sites, whatever an earlier run in this game process left.
        tryStoreSites = 0;
        pullHaveSites = 0;
        canStoreSites = 0;
        patcher.Patch(members.ContainerAwake, postfix: Hook(nameof(RememberInventory), Priority.Normal));
        patcher.Patch(members.TryStore!, prefix: Hook(nameof(TryStorePrefix), Priority.Normal));
        foreach (MethodBase? entry in new MethodBase?[] { members.StoreHotkey, members.StoreThisItem, members.StoreDrop })
        {
            if (entry is MethodInfo method)
            {
                patcher.Patch(method, prefix: Hook(nameof(EnterAzu), Priority.First),
                    finalizer: Hook(nameof(LeaveAzu), Priority.Normal));
            }
        }

        foreach (MethodBase overload in new[]
        {
            AccessTools.DeclaredMethod(typeof(Inventory), nameof(Inventory.AddItem), [typeof(ItemDrop.ItemData)]),
            AccessTools.DeclaredMethod(typeof(Inventory), nameof(Inventory.AddItem),
                [typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool)]),
        })
        {
            patcher.Patch(overload ?? throw new MissingMethodException(nameof(Inventory), nameof(Inventory.AddItem)),
                prefix: Hook(nameof(Backstop), Priority.First));
        }
    }

    /// <summary>
    /// The site counters are filled while Patch runs the transpiler, so replaced() is checked
    /// afterwards. On a count mismatch or a recoverable failure, only this id's transpiler is
    /// removed from the method; the prefixes from Apply stay.
    /// </summary>
    private static bool Transpile(Harmony patcher, MethodInfo method, string transpiler,
        Func<bool> replaced, Func<string> mismatch, List<string> problems)
    {
        try
        {
            patcher.Patch(method, transpiler: Hook(transpiler));
            if (replaced())
            {
                return true;
            }
            problems.Add(mismatch());
        }
        catch (Exception ex) when (OptionalFailure.Recoverable(ex))
        {
            problems.Add($"Patching {Name(method)} failed ({ex.GetType().Name}: {ex.Message}).");
        }

        try
        {
            patcher.Unpatch(method, HarmonyPatchType.Transpiler, HarmonyId);
        }
        catch (Exception ex) when (OptionalFailure.Recoverable(ex))
        {
            problems.Add($"Removing the {Name(method)} transpiler failed ({ex.GetType().Name}).");
        }

        return false;
    }

    /// <summary>
    /// For each path name the check flagged, every overload gathered under that name gets the
    /// log-only hooks. A name with no gathered methods adds no note.
    /// </summary>
    private static IEnumerable<string> GuardNewPaths(
        Harmony patcher, IReadOnlyList<string> names, Dictionary<string, List<MethodBase>> paths)
    {
        List<string> notes = [];
        foreach (string name in names)
        {
            foreach (MethodBase method in paths.TryGetValue(name, out List<MethodBase>? bodies) ? bodies : [])
            {
                try
                {
                    patcher.Patch(method, prefix: Hook(nameof(EnterLogOnly), Priority.First),
                        finalizer: Hook(nameof(LeaveLogOnly), Priority.Normal));
                    notes.Add($"Its writes into chests with a rule that doesn't accept the item are logged ({name}).");
                }
                catch (Exception ex) when (OptionalFailure.Recoverable(ex))
                {
                    notes.Add($"Watching {name} failed ({ex.GetType().Name}: {ex.Message}); its writes aren't checked.");
                }
            }
        }
        return notes;
    }

    private static void ReportOtherPatchers(Members members, ManualLogSource logger)
    {
        foreach (MethodInfo? entry in new[] { members.TryStore, members.AnyContainerWants })
        {
            // Lists Harmony owners other than this integration and the add-on itself, for the two
            // methods whose logic is rewritten.
            string[] owners = (entry == null ? null : Harmony.GetPatchInfo(entry))?.Owners.Where(x => x != HarmonyId && x != AzuGuid).ToArray() ?? [];
            if (owners.Length != 0)
            {
                logger.LogInfo($"Other patches on {Name(entry!)}: {string.Join(", ", owners)}.");
            }
        }
    }

    /// <summary>
    /// Any exception gives Inconclusive, and a warning logs once per exception type and chest id.
    /// The inner try swallows failures while building the chest description, so the warning is
    /// still written.
    /// </summary>
    internal static ChestRuleDecision Decide(Container chest, ItemDrop.ItemData item)
    {
        long start = Stopwatch.GetTimestamp();
        try
        {
            return DecideUnguarded(chest, item);
        }
        catch (Exception ex)
        {
            string uid = "?";
            string reference = "";
            try
            {
                // Unity's object test treats a destroyed chest as missing, which gives "none".
                uid = !chest ? "none" : ChestRuleStore.View(chest)?.GetZDO()?.m_uid.ToString() ?? "?";
                reference = string.Concat([
                    " for ",
                    item?.m_dropPrefab ? item.m_dropPrefab.name : "an item",
                    " into ",
                    chest ? $"{chest.m_name} at {chest.transform.position} ({uid})" : "no chest"
                ]);
            }
            catch (Exception)
            {
            }
            if (ReportedBackstops.Add("decide:" + ex.GetType().Name + ":" + uid))
            {
                log?.LogWarning($"Chest rule evaluation failed{reference} ({ex.GetType().Name}: {ex.Message}{RuleControls.Where(ex)}); the chest is treated as accepting nothing from AzuAutoStore.");
            }
            return ChestRuleDecision.RejectUnreadable;
        }
        finally
        {
            Decisions++;
            DecisionTicks += Stopwatch.GetTimestamp() - start;
        }
    }

    /// <summary>
    /// Gives None when there is no chest or item, or when the chest has no rule. A rule that exists
    /// but cannot be evaluated gives Inconclusive, because the plugin is gone or the item has no
    /// drop prefab. Otherwise the evaluator's answer is narrowed by the chest's filter entries.
    /// </summary>
    private static ChestRuleDecision DecideUnguarded(Container chest, ItemDrop.ItemData item)
    {
        if (!chest || item == null)
        {
            return ChestRuleDecision.NoRule;
        }
        Plugin? plugin = Plugin.Instance;
        string rule;
        ContainerFilter? filter;
        if (plugin == null)
        {
            // The plugin is gone; the stored rule stands in.
            rule = ChestRuleStore.Payload(chest);
            filter = null;
        }
        else
        {
            (rule, filter) = plugin.RuleOf(chest);
        }
        if (rule.Length == 0)
        {
            return ChestRuleDecision.NoRule;
        }
        string? prefab = item.m_dropPrefab ? item.m_dropPrefab.name : null;
        if (plugin == null || prefab == null)
        {
            return ChestRuleDecision.RejectUnreadable;
        }
        // Falls back to answers that know nothing when the plugin has no category source.
        ICategoryAnswers answers = plugin.CategoryAnswers ?? NoAnswers.Instance;
        IReadOnlyList<FacetEvidence>? evidence = plugin.InstanceFacetsFor(rule, prefab, item, answers);
        return ContainerFilter.Narrow(plugin.RuleEvaluator.Evaluate(
            rule, prefab, plugin.RuleTaxonomy, answers, evidence), filter, prefab);
    }

    private static void Warm()
    {
        try
        {
            // Builds a throwaway rule and evaluates two prefabs with a separate evaluator,
            // touching none of the shared state.
            ClassificationTaxonomy taxonomy = Core.Classification.DefaultClassificationTaxonomy.Create();
            string rule = Core.Transfers.ContainerPolicyEnvelope.Serialize(1ul, new ChestRules(taxonomy, ChestRuleState.Configured,
                [new ClassificationFilterRule(taxonomy, ["misc"], null)], ["Wood"], ["Stone"], 0, false, false, null));
            ChestRuleEvaluator worker = new(4, 4);
            worker.Evaluate(rule, "Wood", taxonomy, NoAnswers.Instance, null);
            worker.Evaluate(rule, "Copper", taxonomy, NoAnswers.Instance, null);
        }
        catch
        {
            // A failed warm-up falls back to the original user-time behaviour.
        }
    }

    private static void NoticePending()
    {
        // Shows at most one notice every 30 seconds of real time, and only while a local player
        // exists.
        if (Time.unscaledTime - lastPendingNotice < 30f || !Player.m_localPlayer)
        {
            return;
        }
        lastPendingNotice = Time.unscaledTime;
        GameText.Say(CategoryWait.AzuPending(Plugin.Instance?.CategoriesWait ?? default), false);
    }

    /// <summary>
    /// Records each chest's inventory at construction, so an AddItem call can
    /// find the chest it writes into.
    /// </summary>
    private static void RememberInventory(Container __instance)
    {
        // A destroyed instance or a chest without an inventory is not recorded.
        if ((__instance ? __instance.GetInventory() : null) is { } inventory)
        {
            InventoryOwners.AddOrUpdate(inventory, __instance);
        }
    }

    /// <summary>
    /// The store-order check can refuse first. Otherwise the chest's rule decides, and a refusal
    /// skips the original TryStore with a false result. A null chest or item reaches Decide, which
    /// returns None for it.
    /// </summary>
    private static bool TryStorePrefix(Container? nearbyContainer, ref ItemDrop.ItemData? item, ref bool __result)
    {
        if (nearbyContainer && item != null && AzuStoreOrder.Refuses(nearbyContainer, item))
        {
            __result = false;
            return false;
        }
        ChestRuleDecision decision = Decide(nearbyContainer!, item!);
        if (AzuStoreCompatibility.MayTry(decision))
        {
            return true;
        }
        if (decision == ChestRuleDecision.RejectCategoriesPending)
        {
            NoticePending();
        }
        __result = false;
        return false;
    }

    /// <summary>
    /// These signatures match the stack after the transpilers run: the original HaveItem arguments,
    /// then the injected chest and item. In TryStore, argument 0 is the container and argument 1 is
    /// the ref item.
    /// </summary>
    private static bool HaveItemInTryStore(Inventory inventory, string name, bool matchWorldLevel,
        Container chest, ref ItemDrop.ItemData item)
    {
        return HaveItem(inventory, name, matchWorldLevel, chest, item);
    }

    private static bool HaveItemInPull(Inventory inventory, string name, bool matchWorldLevel,
        Container chest, ItemDrop drop)
    {
        return HaveItem(inventory, name, matchWorldLevel, chest, drop ? drop.m_itemData : null);
    }

    /// <summary>
    /// Optional check whether a chest is a reserved drawer that wants the item.
    /// </summary>
    internal static Func<Container, ItemDrop.ItemData, bool>? ReservedDrawerWants { get; set; }

    /// <summary>
    /// When the chest already holds the item, or there is no item, the original answer stands.
    /// Otherwise the reserved-drawer hook and the rule decision are combined by
    /// AzuStoreCompatibility.HasItem.
    /// </summary>
    private static bool HaveItem(Inventory inventory, string name, bool matchWorldLevel,
        Container chest, ItemDrop.ItemData? item)
    {
        bool have = inventory.HaveItem(name, matchWorldLevel);
        if (have || item == null)
        {
            return have;
        }
        bool designated = false;
        try
        {
            designated = ReservedDrawerWants?.Invoke(chest, item) ?? false;
        }
        catch (Exception ex)
        {
            // A hook that throws is dropped for the rest of the session, so it is not called again
            // on every store.
            ReservedDrawerWants = null;
            log?.LogWarning("Reserved drawer support disabled: " + ex.GetType().Name);
        }
        return AzuStoreCompatibility.HasItem(have, Decide(chest, item), designated);
    }

    private static bool CanItemBeStoredInPull(string container, string prefab, Container chest, ItemDrop drop)
    {
        // Combines the original CanItemBeStored answer with the chest's decision. A destroyed drop
        // gives a null item, for which Decide returns None.
        return AzuStoreCompatibility.CanStore(
            canItemBeStored!(container, prefab), Decide(chest, drop ? drop.m_itemData : null));
    }

    /// <summary>
    /// Replaces the `Inventory.HaveItem` and `Boxes.CanItemBeStored` calls in
    /// Functions.AnyContainerWants with calls that also pass the destination
    /// container and the ItemDrop, so the chest's rule is asked too.
    /// </summary>
    private static IEnumerable<CodeInstruction> AnyContainerWantsTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> source = instructions.ToList();
        // The chest is taken from the local loaded just before the first GetInventory call. If
        // that load is missing or is not a plain local load, the method is returned unchanged with
        // both counts at zero, so Transpile removes the patch.
        int inventoryGetter = source.FindIndex(x => IsCall(x, "Container::GetInventory"));
        if (inventoryGetter < 1 || !IsLoadLocal(source[inventoryGetter - 1].opcode))
        {
            return source;
        }
        CodeInstruction chestReference = source[inventoryGetter - 1];
        MethodInfo haveItem = AccessTools.DeclaredMethod(typeof(AzuAutoStoreIntegration), nameof(HaveItemInPull))!;
        MethodInfo canStore = AccessTools.DeclaredMethod(typeof(AzuAutoStoreIntegration), nameof(CanItemBeStoredInPull))!;
        List<CodeInstruction> output = new(source.Count + 8);
        foreach (CodeInstruction instruction in source)
        {
            bool have = IsCall(instruction, "Inventory::HaveItem");
            bool store = IsCall(instruction, "AzuAutoStore.Util.Boxes::CanItemBeStored");
            if (!have && !store)
            {
                output.Add(instruction);
                continue;
            }
            if (store)
            {
                // The replacement calls the original through this delegate.
                if (canItemBeStored == null)
                {
                    // Only the first CanItemBeStored operand is captured; any later sites are
                    // routed through that same delegate.
                    canItemBeStored = AccessTools.MethodDelegate<Func<string, string, bool>>((MethodInfo)instruction.operand!);
                }
                canStoreSites++;
            }
            else
            {
                pullHaveSites++;
            }
            // Each replaced call keeps its original arguments on the stack and adds the chest
            // local and argument 0, the ItemDrop. The call's labels move to the first added load,
            // so jumps that targeted the call still run the added loads.
            output.Add(new CodeInstruction(chestReference.opcode, chestReference.operand).MoveLabelsFrom(instruction));
            output.Add(new CodeInstruction(OpCodes.Ldarg_0));
            output.Add(new CodeInstruction(OpCodes.Call, have ? haveItem : canStore));
        }
        return output;
    }

    /// <summary>
    /// Only plain loads count, so address loads such as ldloca forms are rejected.
    /// </summary>
    private static bool IsLoadLocal(OpCode opcode) =>
        opcode == OpCodes.Ldloc || opcode == OpCodes.Ldloc_S || opcode == OpCodes.Ldloc_0
        || opcode == OpCodes.Ldloc_1 || opcode == OpCodes.Ldloc_2 || opcode == OpCodes.Ldloc_3;

    /// <summary>
    /// Replaces `Inventory.HaveItem` in Functions.TryStore with a call that
    /// also passes the destination container and the item.
    /// </summary>
    private static IEnumerable<CodeInstruction> TryStoreTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        // This iterator is lazy, so tryStoreSites grows only while Harmony enumerates the output
        // inside Patch.
        MethodInfo haveItem = AccessTools.DeclaredMethod(typeof(AzuAutoStoreIntegration), nameof(HaveItemInTryStore))!;
        foreach (CodeInstruction instruction in instructions)
        {
            if (IsCall(instruction, "Inventory::HaveItem"))
            {
                tryStoreSites++;
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
                yield return new CodeInstruction(OpCodes.Ldarg_1);
                yield return new CodeInstruction(OpCodes.Call, haveItem);
                continue;
            }
            yield return instruction;
        }
    }

    /// <summary>
    /// Compares the callee's Type::Method name, so every overload of a named method matches.
    /// </summary>
    private static bool IsCall(CodeInstruction instruction, string callee) =>
        instruction.opcode is { } op && (op == OpCodes.Call || op == OpCodes.Callvirt)
        && instruction.operand is MethodBase method && Name(method) == callee;

    /// <summary>
    /// Tracks the outermost AzuAutoStore store call in progress, so Backstop
    /// can tell its writes into chests apart.
    /// </summary>
    private static void EnterAzu(MethodBase __originalMethod)
    {
        // Only the outermost call records its name; nested calls only raise the depth.
        if (depth++ == 0)
        {
            entry = __originalMethod.Name;
        }
    }

    /// <summary>
    /// Returning the same exception lets it propagate unchanged. The zero check keeps depth from
    /// going negative when a call that was already running ends after Disable reset the counters.
    /// </summary>
    private static Exception? LeaveAzu(Exception? __exception)
    {
        if (depth > 0)
        {
            depth--;
        }
        return __exception;
    }

    /// <summary>
    /// Raises the shared depth as well, so Backstop also sees writes from these unchecked paths;
    /// the second counter marks them as log only.
    /// </summary>
    private static void EnterLogOnly(MethodBase __originalMethod)
    {
        EnterAzu(__originalMethod);
        if (logOnlyDepth++ == 0)
        {
            logOnlyEntry = Name(__originalMethod);
        }
    }

    private static Exception? LeaveLogOnly(Exception? __exception)
    {
        if (logOnlyDepth > 0)
        {
            logOnlyDepth--;
        }
        return LeaveAzu(__exception);
    }

    /// <summary>
    /// Returns early outside any tracked call, when another prefix already skipped AddItem, when
    /// there is no item, or when the inventory belongs to no remembered chest.
    /// AzuStoreCompatibility.RefuseWrite then decides from the depth and the chest's decision.
    /// </summary>
    private static void Backstop(Inventory __instance, ItemDrop.ItemData? item, ref bool __runOriginal, ref bool __result)
    {
        if (depth == 0 || !__runOriginal || item == null || !InventoryOwners.TryGetValue(__instance, out Container chest))
        {
            return;
        }
        if (!AzuStoreCompatibility.RefuseWrite(depth, Decide(chest, item)))
        {
            return;
        }
        if (logOnlyDepth > 0)
        {
            // The route was not recognized, so refusing it could lose the item.
            if (ReportedBackstops.Add("log:" + logOnlyEntry))
            {
                log?.LogWarning("AzuAutoStore put an item into a chest whose rule doesn't accept it, " +
                    $"through a path PRILERO hasn't checked ({logOnlyEntry}). Refusing could have lost the item, " +
                    "so the write went through. Chest rules remain active; please report this with your AzuAutoStore version.");
            }
            return;
        }
        // Skips the game's AddItem and reports false, so the item stays with its source. The count
        // uses Interlocked, unlike the decision counters.
        __runOriginal = false;
        __result = false;
        Interlocked.Increment(ref BackstopRefusals);
        // Warns once per entry-point name, whatever chest or item was involved.
        if (ReportedBackstops.Add(entry))
        {
            log?.LogWarning($"AzuAutoStore tried to put an item into a ruled chest outside the " +
                $"checked path ({entry})" + "; the write was refused and the item stayed where it was. Chest rules remain active.");
        }
    }
}
