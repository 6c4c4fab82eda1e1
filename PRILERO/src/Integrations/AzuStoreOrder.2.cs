/*
 * Puts items from AzuAutoStore's store key and ground pickup into chests in PRILERO's order, by
 * patching AzuAutoStore through Harmony after checking its members by reflection. Initialize
 * resolves and checks those members, then patches TryStore and TryStoreThisItem with prefixes that
 * hand control to Run. Run resets AzuAutoStore's ping and send state, lets Ordered store each item
 * into ruled chests in its PRILERO order, then sets restPass while AzuAutoStore's own
 * StoreToContainer pass runs, so Refuses can block ruled chests. For pickups, a prefix and
 * finalizer on the reach check bracket the static drop, and Refuses picks that drop's chest once
 * through BestForPickup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using PRILERO.Core.Classification;
using PRILERO.Core.Transfers;
using PRILERO.Transfers;

namespace PRILERO.Integrations;

/// <summary>
/// AzuAutoStore's store key follows PRILERO chest order.
///
/// AzuAutoStore's members are read by reflection and checked against the shapes
/// PRILERO expects; any mismatch leaves AzuAutoStore in charge of its own order.
///
/// Items are walked one at a time over the nearby containers that carry PRILERO
/// rules, in each item's PRILERO order, before AzuAutoStore's own pass over the
/// nearby containers stores the rest.
///
/// Ground pickup: while a pickup is being serviced, only the container
/// PRILERO chooses for the item accepts it.
/// </summary>
internal static class AzuStoreOrder
{
    /// <summary>
    /// UnpatchSelf acts on this id, so Disable and the setup failure path remove only the patches
    /// this class applied.
    /// </summary>
    private const string HarmonyId = "com.prisaro.prilero.azustoreorder";

    /// <summary>
    /// Holds exception type names that Skips has already logged, so each kind of ShouldSkip failure
    /// is warned about once per session.
    /// </summary>
    private static readonly HashSet<string> skipFailures = new HashSet<string>(StringComparer.Ordinal);

    private static ManualLogSource log;
    private static Harmony harmony;
    /// <summary>
    /// These stay null when a member is missing, but Active is set only when every member checked
    /// by Required was found.
    /// </summary>
    private static MethodInfo storeToContainer, storeSuccess, clearPendingSends, getNearby, shouldSkip, quickSlots;
    /// <summary>
    /// Built only after the pickup checks pass; BestForPickup calls them once per candidate chest.
    /// </summary>
    private static Func<Container, float> containerRange;
    private static Func<Inventory, ItemDrop.ItemData, int> howMuchFits;
    /// <summary>
    /// The four fields read by reflection: the ping list, the VanillaContainers field holding the
    /// Container, the player range setting and the full container registry.
    /// </summary>
    private static FieldInfo pingList, boxedContainer, playerRange, registry;
    /// <summary>
    /// Used to pick out VanillaContainers wrappers from the boxed entries of GetNearbyContainers;
    /// entries of other types are ignored.
    /// </summary>
    private static Type vanillaType;

    /// <summary>
    /// True only while Run's rest pass calls StoreToContainer; Refuses reads it, and every exit
    /// from Run clears it.
    /// </summary>
    private static bool restPass;
    internal static bool Active { get; private set; }
    internal static bool PickupActive { get; private set; }

    /// <summary>
    /// The ground item whose pickup is being serviced, whether its preferred chest
    /// has been decided yet, and that chest.
    /// </summary>
    private static ItemDrop drop;
    /// <summary>
    /// Refuses is asked once per chest, so this flag makes BestForPickup run at most once per
    /// pickup.
    /// </summary>
    private static bool dropDecided;
    private static Container dropBest;

    /// <summary>
    /// shape turns a reflected method into the AzuMethodShape that the store loop checks compare.
    /// Missing members are collected in problems rather than thrown, so one warning can name them
    /// all.
    /// </summary>
    internal static void Initialize(Assembly azu, ManualLogSource logger,
                                    Func<MethodBase, AzuMethodShape> shape)
    {
        log = logger;
        var problems = new List<string>();
        try
        {
            // With throwOnError false a missing type comes back null, and each lookup below checks
            // its type for null first.
            var functions = azu.GetType("AzuAutoStore.Util.Functions", false);
            var boxes = azu.GetType("AzuAutoStore.Util.Boxes", false);
            var plugin = azu.GetType("AzuAutoStore.AzuAutoStorePlugin", false);
            var iContainer = azu.GetType("AzuAutoStore.Interfaces.IContainer", false);
            var moveUtil = azu.GetType("AzuAutoStore.Util.InventoryMove", false);
            vanillaType = azu.GetType("AzuAutoStore.Interfaces.VanillaContainers", false);

            var storeAll = Required(functions == null ? null : AccessTools.DeclaredMethod(functions, "TryStore", Type.EmptyTypes),
                                    "Functions.TryStore()", problems);
            Required(iContainer, "Interfaces.IContainer", problems);
            var storeOne = Required(functions == null ? null : AccessTools.DeclaredMethod(functions, "TryStoreThisItem",
                                    new[] { typeof(ItemDrop.ItemData), typeof(Inventory) }),
                                    "Functions.TryStoreThisItem", problems);
            storeToContainer = Required(functions == null || iContainer == null ? null :
                                        AccessTools.DeclaredMethod(functions, "StoreToContainer",
                                            new[] { iContainer, typeof(ItemDrop.ItemData), typeof(Inventory) }),
                                        "Functions.StoreToContainer", problems);
            storeSuccess = Required(functions == null ? null :
                                    AccessTools.DeclaredMethod(functions, "StoreSuccess", new[] { typeof(int) }),
                                    "Functions.StoreSuccess", problems);
            clearPendingSends = Required(functions == null ? null :
                                         AccessTools.DeclaredMethod(functions, "ClearPendingSends", Type.EmptyTypes),
                                         "Functions.ClearPendingSends", problems);
            // Only a generic overload with two parameters is taken, closed over Player; if several
            // match, the first one found is used.
            getNearby = Required(boxes == null ? null :
                                 (AccessTools.GetDeclaredMethods(boxes).FirstOrDefault(
                                     x => x.Name == "GetNearbyContainers" && x.IsGenericMethodDefinition
                                          && x.GetParameters().Length == 2))?
                                 .MakeGenericMethod(typeof(Player)),
                                 "Boxes.GetNearbyContainers", problems);
            pingList = Required(boxes == null ? null : AccessTools.DeclaredField(boxes, "ContainersToPing"),
                                "Boxes.ContainersToPing", problems);
            playerRange = Required(plugin == null ? null : AccessTools.DeclaredField(plugin, "PlayerRange"),
                                   "AzuAutoStorePlugin.PlayerRange", problems);
            shouldSkip = Required(vanillaType == null ? null :
                                  AccessTools.DeclaredMethod(vanillaType, "ShouldSkip",
                                      new[] { typeof(ItemDrop.ItemData), typeof(List<ItemDrop.ItemData>) }),
                                  "VanillaContainers.ShouldSkip", problems);
            quickSlots = Required(vanillaType == null ? null :
                                  AccessTools.DeclaredMethod(vanillaType, "QuickSlots", Type.EmptyTypes),
                                  "VanillaContainers.QuickSlots", problems);
            // SingleOrDefault throws when two fields of type Container exist; the catch below then
            // switches off both features.
            boxedContainer = Required(vanillaType == null ? null :
                                      AccessTools.GetDeclaredFields(vanillaType).SingleOrDefault(
                                          x => x.FieldType == typeof(Container)),
                                      "VanillaContainers container field", problems);

            // Run and Nearby treat the result as an IList of boxed IContainer entries, so any
            // other return type is recorded as a problem.
            if (getNearby != null && iContainer != null
                && getNearby.ReturnType != typeof(List<>).MakeGenericType(iContainer))
                problems.Add("Boxes.GetNearbyContainers returns " + getNearby.ReturnType.Name + ".");
            // Range casts the field's value to ConfigEntry<float>, so its type has to match
            // exactly.
            if (playerRange != null && playerRange.FieldType != typeof(BepInEx.Configuration.ConfigEntry<float>))
                problems.Add("PlayerRange is " + playerRange.FieldType.Name + ".");
            // Run and Ordered cast each StoreToContainer result to int to count moved items.
            if (storeToContainer != null && storeToContainer.ReturnType != typeof(int))
                problems.Add("StoreToContainer returns " + storeToContainer.ReturnType.Name + ".");
            if (shouldSkip != null && shouldSkip.ReturnType != typeof(bool))
                problems.Add("ShouldSkip returns " + shouldSkip.ReturnType.Name + ".");

            // The store loops are compared with the shapes PRILERO expects; TryStore is checked as
            // not yet admitted and TryStoreThisItem as already admitted.
            problems.AddRange(AzuStoreCompatibility.CheckStoreLoop(
                storeAll == null ? null : shape(storeAll), admitted: false));
            problems.AddRange(AzuStoreCompatibility.CheckStoreLoop(
                storeOne == null ? null : shape(storeOne), admitted: true));

            // Created even when problems were found, because the pickup patch below and the
            // failure path both use it.
            harmony = new Harmony(HarmonyId);
            if (problems.Count == 0)
            {
                // Priority 0 runs these prefixes after higher-priority ones; a prefix that returns
                // false makes Harmony skip the original method.
                harmony.Patch(storeAll, prefix: W(nameof(StorePrefix), 0));
                harmony.Patch(storeOne, prefix: W(nameof(StoreThisItemPrefix), 0));
                // Set only after both patches are in place.
                Active = true;
                logger.LogInfo("AzuAutoStore's store key follows PRILERO chest priority and specificity (D070).");
            }
            else
                logger.LogWarning("AzuAutoStore's store key keeps its own chest order: its code differs from what "
                                  + "PRILERO checked. Clean up nearby may move items it stores. "
                                  + string.Join(" ", problems.Take(8)));

            // Ground pickup is attempted independently of the store key: they patch
            // different methods, and a failure in one must not switch off the other.
            var withTarget = new List<string>();
            // These pickup members are looked up without Required, so their absence goes into
            // withTarget and does not affect the store key.
            var checkReach = functions == null ? null :
                             AccessTools.DeclaredMethod(functions, "CheckItemDropInstanceAndStore", new[] { typeof(ItemDrop) });
            var range = functions == null ? null : AccessTools.DeclaredMethod(functions, "GetContainerRange", new[] { typeof(Container) });
            var fits = moveUtil == null ? null : AccessTools.DeclaredMethod(moveUtil, "HowMuchFits",
                           new[] { typeof(Inventory), typeof(ItemDrop.ItemData) });
            registry = boxes == null ? null : AccessTools.DeclaredField(boxes, "Containers");
            if (checkReach == null) withTarget.Add("Functions.CheckItemDropInstanceAndStore");
            if (range == null || range.ReturnType != typeof(float)) withTarget.Add("Functions.GetContainerRange");
            if (fits == null || fits.ReturnType != typeof(int)) withTarget.Add("InventoryMove.HowMuchFits");
            if (registry == null || registry.FieldType != typeof(List<Container>)) withTarget.Add("Boxes.Containers");
            if (withTarget.Count == 0)
            {
                containerRange = AccessTools.MethodDelegate<Func<Container, float>>(range);
                howMuchFits = AccessTools.MethodDelegate<Func<Inventory, ItemDrop.ItemData, int>>(fits);
                // The finalizer runs even when the reach check throws, so a stale drop cannot keep
                // making chests refuse items after the pickup.
                harmony.Patch(checkReach, prefix: W("PickupPrefix", 400), finalizer: W("PickupFinalizer", 400));
                PickupActive = true;
            }
            else
                logger.LogWarning("AzuAutoStore's ground pickup keeps its own chest order; missing: "
                                  + string.Join(", ", withTarget) + ".");
        }
        catch (Exception e)
        {
            // Any exception during setup, a failed Patch included, removes every patch applied so
            // far and leaves both features off.
            harmony?.UnpatchSelf();
            harmony = null;
            PickupActive = Active = false;
            logger.LogWarning("AzuAutoStore keeps its own chest order: " + e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>
    /// Clearing drop stops Refuses from filtering; it checks drop first, so the stale dropBest is
    /// never read.
    /// </summary>
    internal static void Disable()
    {
        harmony?.UnpatchSelf();
        harmony = null;
        PickupActive = Active = false;
        restPass = false;
        drop = null;
    }

    /// <summary>Does a chest's own facts refuse this item?</summary>
    internal static bool Refuses(Container chest, ItemDrop.ItemData item)
    {
        // During the rest pass a chest that carries PRILERO rules refuses everything its rules do
        // not leave unruled, so AzuAutoStore's own pass cannot undo the PRILERO order. A chest
        // without a payload accepts as usual.
        if (restPass)
        {
            // An empty payload means the chest has no PRILERO rules and accepts as usual; a
            // missing Plugin instance also accepts.
            string payload = ChestRuleStore.Payload(chest);
            var plugin = Plugin.Instance;
            return payload.Length != 0 && plugin != null
                   && !plugin.RuleEvaluator.Unruled(payload, plugin.RuleTaxonomy);
        }
        // During a ground pickup, only the chest chosen for the picked-up item accepts it.
        if (drop == null || !drop || item != drop.m_itemData) return false;
        // Decided lazily on the first chest asked, then reused for every later chest in the same
        // pickup.
        if (!dropDecided) { dropDecided = true; dropBest = BestForPickup(drop, item); }
        // With no chosen chest every chest accepts, and AzuAutoStore's own order decides.
        return dropBest != null && chest != dropBest;
    }

    /// <summary>AzuAutoStore's own exclusion rule for an item.</summary>
    internal static bool Skips(ItemDrop.ItemData item)
    {
        // Without the store key patches no item is reported as skipped; a failed call below also
        // reports false.
        if (!Active) return false;
        try { return (bool)shouldSkip.Invoke(null, new object[] { item, quickSlots.Invoke(null, null) }); }
        catch (Exception e)
        {
            // Reflection wraps errors in TargetInvocationException; unwrapping makes the log and
            // the dedupe key name ShouldSkip's own exception.
            Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
            if (skipFailures.Add(inner.GetType().Name))
                log?.LogWarning("AzuAutoStore's ShouldSkip failed (" + inner.GetType().Name
                                + ": " + inner.Message + "); explanations may say where a stack would go that AzuAutoStore keeps in your inventory.");
            return false;
        }
    }

    /// <summary>The chests AzuAutoStore keeps in range.</summary>
    internal static List<Container> Nearby(Player player)
    {
        // Returns an empty list when the store key is not active; destroyed chests and wrappers of
        // other types are left out.
        var result = new List<Container>();
        if (!Active) return result;
        foreach (var boxed in (IList)getNearby.Invoke(null, new object[] { player, Range }))
            if (boxed != null && vanillaType.IsInstanceOfType(boxed)
                && boxedContainer.GetValue(boxed) is Container chest && chest)
                result.Add(chest);
        return result;
    }

    /// <summary>
    /// Read at every use, so a change to AzuAutoStore's range setting takes effect at the next
    /// store.
    /// </summary>
    private static float Range => ((BepInEx.Configuration.ConfigEntry<float>)playerRange.GetValue(null)).Value;

    // --- the order, patched onto the store key ---

    private static bool StorePrefix() => !Run(null, null);

    /// <summary>
    /// Harmony matches prefix parameters to the original's by name, so these names must stay as
    /// they are; Run returning true makes the prefix return false and skip the original.
    /// </summary>
    private static bool StoreThisItemPrefix(ItemDrop.ItemData itemData, Inventory m_inventory)
        => !Run(itemData, m_inventory);

    /// <summary>
    /// Runs the store key in PRILERO order, then AzuAutoStore's own pass over the
    /// nearby containers for whatever is left. Returns false to leave the store key
    /// to AzuAutoStore.
    /// </summary>
    private static bool Run(ItemDrop.ItemData single, Inventory source)
    {
        // Returns true when the store was handled here, and false to let AzuAutoStore's method run
        // unchanged.
        Plugin plugin = Plugin.Instance;
        Player player = Player.m_localPlayer;
        if (!Active || plugin == null || !player) return false;

        Inventory playerInventory = player.GetInventory();
        // A single item is handled only when it comes from the local player's inventory; other
        // inventories keep AzuAutoStore's order.
        if (single != null && !ReferenceEquals(source, playerInventory)) return false;

        ICategoryAnswers answers = plugin.CategoryAnswers;
        // Before categories are ready there is no PRILERO order to apply, so AzuAutoStore runs as
        // it is.
        if (answers == null || !answers.CategoriesReady) return false;

        bool cleared = false;
        try
        {
            // Fetched once and used for both the ordered pass and the rest pass.
            var containers = (IList)getNearby.Invoke(null, new object[] { player, Range });
            ((IList)pingList.GetValue(null)).Clear();
            // Reset before any StoreToContainer call; cleared marks this point so the failure
            // message can say that stored items stay put.
            clearPendingSends.Invoke(null, null);
            cleared = true;

            // The ruled chests are filled first, so the rest pass sees only what PRILERO's order
            // could not place.
            int moved = Ordered(plugin, answers, playerInventory, containers, single);
            // While this is set, Refuses makes chests with PRILERO rules refuse items, so the rest
            // pass fills the other chests.
            restPass = true;
            foreach (var boxed in containers)
            {
                // A single item that is used up or gone from the inventory ends the rest pass
                // early.
                if (single != null && (single.m_stack <= 0 || !playerInventory.ContainsItem(single))) break;
                moved += (int)storeToContainer.Invoke(null, new object[] { boxed, single, single == null ? null : playerInventory });
            }
            restPass = false;
            // StoreSuccess receives the combined count of both passes.
            storeSuccess.Invoke(null, new object[] { moved });
            return true;
        }
        catch (Exception e)
        {
            restPass = false;
            // One failure switches the store key back to AzuAutoStore for the session; returning
            // false lets the original run for this press.
            Disable();
            Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
            log?.LogWarning("AzuAutoStore's store key failed in PRILERO's chest order ("
                            + inner.GetType().Name + ": " + inner.Message
                            + "); it keeps its own order from now on."
                            + (cleared ? " Items already stored stay stored; AzuAutoStore stores the rest now." : ""));
            return false;
        }
    }

    /// <summary>
    /// Per item: the nearby AzuAutoStore containers that carry PRILERO
    /// rules are tried in the item's PRILERO order until the item is gone.
    /// </summary>
    private static int Ordered(Plugin plugin, ICategoryAnswers answers, Inventory inventory,
                               IList boxes, ItemDrop.ItemData single)
    {
        // Chests are keyed by the ZDO uid string, which is also the identity given to StoreOrder
        // and returned by For.
        var chests = new Dictionary<string, (object boxed, Container chest)>(StringComparer.Ordinal);
        var chestFacts = new List<KeyValuePair<string, string>>();
        foreach (var boxed in boxes)
            if (boxed != null && vanillaType.IsInstanceOfType(boxed)
                && boxedContainer.GetValue(boxed) is Container chest && chest)
            {
                string payload = ChestRuleStore.Payload(chest);
                ZNetView view = ChestRuleStore.View(chest);
                // Only a persistent chest has a durable identity to accept facts
                // about, and only its own payload is read.
                if (payload.Length == 0 || !view || !view.IsValid()) continue;
                // The same ZDO can be reached from more than one entry; only its first wrapper is
                // kept.
                string id = view.GetZDO().m_uid.ToString();
                if (chests.ContainsKey(id)) continue;
                chests.Add(id, (boxed, chest));
                chestFacts.Add(new KeyValuePair<string, string>(id, payload));
            }
        // With no ruled chests nearby nothing is moved here, and the rest pass stores everything.
        if (chests.Count == 0) return 0;
        var order = new StoreOrder(plugin.RuleTaxonomy, answers, chestFacts,
                                   plugin.CategoryMemberCount, plugin.RuleEvaluator);

        // Quick slots are read once and passed to every ShouldSkip call in the loop.
        var shell = quickSlots.Invoke(null, null);
        // A copied list, so the loop's indexes stay valid while StoreToContainer moves items out
        // of the inventory.
        var items = single == null
            ? inventory.GetAllItems().ToList()
            : new List<ItemDrop.ItemData> { single };
        int moved = 0;
        // Walks the list from the end: with three items it visits positions 2, 1 and 0.
        for (int position = items.Count - 1; position >= 0; position--)
        {
            var original = items[position];
            // Empty stacks, items without a drop prefab and items that AzuAutoStore itself
            // excludes are left to the rest pass.
            if (original == null || original.m_stack <= 0 || !original.m_dropPrefab
                || (bool)shouldSkip.Invoke(null, new object[] { original, shell })) continue;
            string prefab = original.m_dropPrefab.name;
            // Each identity is looked up in chests, which holds every id that was given to
            // StoreOrder.
            foreach (string identity in order.For(prefab, plugin.InstanceFacets(original, answers)))
            {
                var entry = chests[identity];
                // Allows returns a nullable result; only an explicit false skips the chest, and an
                // unknown answer allows it.
                if (AzuExclusions.Allows(entry.chest, prefab) == false) continue;
                moved += (int)storeToContainer.Invoke(null, new object[] { entry.boxed, original, inventory });
                // A partly stored stack moves on to the next chest in order, and the loop stops
                // once the stack is fully placed.
                if (original.m_stack <= 0 || !inventory.ContainsItem(original)) break;
            }
        }
        return moved;
    }

    // --- the ground pickup, patched onto the reach check ---

    private static void PickupPrefix(ItemDrop itemDrop)
    {
        // Each pickup starts undecided, so the previous drop's chest is never reused.
        drop = itemDrop;
        dropDecided = false;
        dropBest = null;
    }

    private static Exception PickupFinalizer(Exception __exception)
    {
        // Returning the exception unchanged lets Harmony rethrow it, while the pickup state is
        // still reset.
        drop = null;
        dropDecided = false;
        dropBest = null;
        return __exception;
    }

    /// <summary>
    /// Returns null when no choice can be made; Refuses then lets every chest accept.
    /// </summary>
    private static Container BestForPickup(ItemDrop item, ItemDrop.ItemData data)
    {
        Plugin plugin = Plugin.Instance;
        Player player = Player.m_localPlayer;
        ICategoryAnswers answers = plugin?.CategoryAnswers;
        if (!PickupActive || plugin == null || !player || answers == null || !answers.CategoriesReady
            || !data.m_dropPrefab)
            return null;
        try
        {
            Vector3 position = item.transform.position;
            string prefab = data.m_dropPrefab.name;

            // Candidates: owned, in range, unused, accessible, not excluded or paused
            // by AzuAutoStore, and with room for the item.
            var chests = new Dictionary<string, Container>(StringComparer.Ordinal);
            var chestFacts = new List<KeyValuePair<string, string>>();
            // The full container registry, narrowed here to chests that carry PRILERO rules and
            // are owned by this client.
            foreach (var chest in (List<Container>)registry.GetValue(null))
            {
                if (!chest) continue;
                string payload = ChestRuleStore.Payload(chest);
                ZNetView view = ChestRuleStore.View(chest);
                if (payload.Length == 0 || !view || !view.IsValid() || !view.IsOwner()) continue;

                // A negative range excludes the chest. Squared distances are compared: with range
                // 10, a chest 8 away gives 64 ≤ 100 and is kept, one 11 away gives 121 > 100 and
                // is skipped.
                float nearby = containerRange(chest);
                if (nearby < 0f) continue;
                if ((chest.transform.position - position).sqrMagnitude > nearby * nearby) continue;

                ZDO zdo = view.GetZDO();
                // A chest open locally, or marked in use in its ZDO, is passed over.
                if (chest.IsInUse() || zdo.GetInt(ZDOVars.s_inUse, 0) != 0) continue;
                if (!ChestRuleStore.HasAccess(chest, player)) continue;
                if (AzuExclusions.Allows(chest, prefab) == false) continue;
                // Only an explicit true, meaning paused, excludes the chest; an unknown answer
                // keeps it.
                if (AzuExclusions.Paused(chest) == true) continue;

                Inventory inventory = chest.GetInventory();
                // Chests with no room for even part of the stack cannot take the pickup.
                if (inventory == null || howMuchFits(inventory, data) <= 0) continue;

                string id = zdo.m_uid.ToString();
                if (chests.ContainsKey(id)) continue;
                chests.Add(id, chest);
                chestFacts.Add(new KeyValuePair<string, string>(id, payload));
            }
            if (chests.Count == 0) return null;

            var order = new StoreOrder(plugin.RuleTaxonomy, answers, chestFacts,
                                       plugin.CategoryMemberCount, plugin.RuleEvaluator);
            // Only the first chest in the item's order is used; an empty order yields null.
            string first = order.For(prefab, plugin.InstanceFacets(data, answers)).FirstOrDefault();
            return first == null ? null : chests[first];
        }
        catch (Exception e)
        {
            // Once this is false, later calls return null at once, so every later pickup keeps
            // AzuAutoStore's own order.
            PickupActive = false;
            log?.LogWarning("AzuAutoStore's ground pickup keeps its own chest order from now on: "
                            + e.GetType().Name + ": " + e.Message);
            return null;
        }
    }

    // --- seam helpers ---

    private static T Required<T>(T member, string name, List<string> problems) where T : class
    {
        // Passes the member through unchanged, so each lookup and its problem entry fit into one
        // expression.
        if (member == null) problems.Add("Missing member: " + name);
        return member;
    }

    /// <summary>
    /// Looks up this class's own method by name; the default priority of 400 is used for the pickup
    /// patch.
    /// </summary>
    private static HarmonyMethod W(string name, int priority = 400)
        => new HarmonyMethod(AccessTools.DeclaredMethod(typeof(AzuStoreOrder), name)) { priority = priority };
}
