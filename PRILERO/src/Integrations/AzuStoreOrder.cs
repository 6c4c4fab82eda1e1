using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using PRILERO.Core.Classification;
using PRILERO.Core.Transfers;
using PRILERO.Transfers;

namespace PRILERO.Integrations
{
    /// <summary>
    /// Makes AzuAutoStore's store key follow PRILERO's chest priority and specificity.
    ///
    /// Two entry points are patched:
    /// - <c>Functions.TryStore()</c>, the loop behind the store key: every stack in the
    ///   inventory, tried in each nearby chest.
    /// - <c>Functions.TryStoreThisItem(itemData, m_inventory)</c>, the same for a single stack.
    ///
    /// The work goes to <c>Functions.StoreToContainer(IContainer, ItemData, Inventory)</c>, chest
    /// by chest in PRILERO's order; AzuAutoStore's own order then handles what is left. Its ground
    /// pickup (<c>Functions.CheckItemDropInstanceAndStore</c>) is steered to the best accepting
    /// chest as well.
    /// </summary>
    internal static class AzuStoreOrder
    {
        /// <summary>
        /// Whether the store key follows PRILERO's priority. Only this class changes it.
        /// </summary>
        internal static bool Active { get; private set; }

        /// <summary>
        /// Whether auto-pickup from the ground follows PRILERO's priority, set independently of Active.
        /// </summary>
        internal static bool PickupActive { get; private set; }

        /// <summary>
        /// Checks the member chain and, when it all still matches what this class was written
        /// against, patches it. A renamed or reshaped member keeps AzuAutoStore's order, with
        /// the problems logged.
        /// </summary>
        internal static void Initialize(Assembly azu, ManualLogSource logger, Func<MethodBase, AzuMethodShape> shape)
        {
            log = logger;
            List<string> problems;
            Type self;
            try
            {
                Type functions = azu.GetType("AzuAutoStore.Util.Functions", false);
                Type boxes = azu.GetType("AzuAutoStore.Util.Boxes", false);
                Type plugin = azu.GetType("AzuAutoStore.AzuAutoStorePlugin", false);
                Type iContainer = azu.GetType("AzuAutoStore.Interfaces.IContainer", false);
                Type inventoryMove = azu.GetType("AzuAutoStore.Util.InventoryMove", false);
                vanillaType = azu.GetType("AzuAutoStore.Interfaces.VanillaContainers", false);

                // The list must exist before the first Assure, which adds to it.
                problems = new List<string>();

                MethodInfo storeMethod = Assure(functions == null ? null : AccessTools.DeclaredMethod(functions, "TryStore", Type.EmptyTypes), "Functions.TryStore()");
                Assure(iContainer, "Interfaces.IContainer");
                MethodInfo singleStoreMethod = Assure(functions == null ? null : AccessTools.DeclaredMethod(functions, "TryStoreThisItem", new[]
                {
                    typeof(ItemDrop.ItemData),
                    typeof(Inventory)
                }), "Functions.TryStoreThisItem");
                storeToContainer = Assure(functions == null || iContainer == null ? null : AccessTools.DeclaredMethod(functions, "StoreToContainer", new[]
                {
                    iContainer,
                    typeof(ItemDrop.ItemData),
                    typeof(Inventory)
                }), "Functions.StoreToContainer");
                storeSuccess = Assure(functions == null ? null : AccessTools.DeclaredMethod(functions, "StoreSuccess", new[] { typeof(int) }), "Functions.StoreSuccess");
                clearPendingSends = Assure(functions == null ? null : AccessTools.DeclaredMethod(functions, "ClearPendingSends", Type.EmptyTypes), "Functions.ClearPendingSends");
                MethodInfo open = boxes == null ? null : AccessTools.GetDeclaredMethods(boxes).FirstOrDefault(x => x.Name == "GetNearbyContainers" && x.IsGenericMethodDefinition && x.GetParameters().Length == 2);
                // The generic method is closed over Player, matching the player passed at every
                // call.
                getNearby = Assure(open == null ? null : open.MakeGenericMethod(typeof(Player)), "Boxes.GetNearbyContainers");
                pingList = Assure(boxes == null ? null : AccessTools.DeclaredField(boxes, "ContainersToPing"), "Boxes.ContainersToPing");
                playerRange = Assure(plugin == null ? null : AccessTools.DeclaredField(plugin, "PlayerRange"), "AzuAutoStorePlugin.PlayerRange");
                shouldSkip = Assure(vanillaType == null ? null : AccessTools.DeclaredMethod(vanillaType, "ShouldSkip", new[]
                {
                    typeof(ItemDrop.ItemData),
                    typeof(List<ItemDrop.ItemData>)
                }), "VanillaContainers.ShouldSkip");
                quickSlots = Assure(vanillaType == null ? null : AccessTools.DeclaredMethod(vanillaType, "QuickSlots", Type.EmptyTypes), "VanillaContainers.QuickSlots");
                // SingleOrDefault throws when more than one Container field exists. The catch
                // below then turns both orders off instead of picking a field at random.
                boxedContainer = Assure(vanillaType == null ? null : AccessTools.GetDeclaredFields(vanillaType).SingleOrDefault(x => x.FieldType == typeof(Container)), "VanillaContainers container field");

                // Nearby and Run cast the result to IList, so it has to be List of IContainer.
                if (getNearby != null && iContainer != null && getNearby.ReturnType != typeof(List<>).MakeGenericType(iContainer))
                    problems.Add("Boxes.GetNearbyContainers returns " + getNearby.ReturnType.Name + ".");
                // Range casts this field to ConfigEntry<float>, so any other type is refused here.
                if (playerRange != null && playerRange.FieldType != typeof(ConfigEntry<float>))
                    problems.Add("PlayerRange is " + playerRange.FieldType.Name + ".");
                if (storeToContainer != null && storeToContainer.ReturnType != typeof(int))
                    problems.Add("StoreToContainer returns " + storeToContainer.ReturnType.Name + ".");
                if (shouldSkip != null && shouldSkip.ReturnType != typeof(bool))
                    problems.Add("ShouldSkip returns " + shouldSkip.ReturnType.Name + ".");

                // The flag tells the loop check whether it is checking the single-stack method.
                problems.AddRange(AzuStoreCompatibility.CheckStoreLoop(storeMethod == null ? null : shape(storeMethod), false));
                problems.AddRange(AzuStoreCompatibility.CheckStoreLoop(singleStoreMethod == null ? null : shape(singleStoreMethod), true));

                // The Harmony instance exists before any patch, so the catch can undo whatever was
                // applied.
                harmony = new Harmony(HarmonyId);
                self = typeof(AzuStoreOrder);
                // The store key is patched only when every check passed; any single problem keeps
                // AzuAutoStore's order.
                if (problems.Count == 0)
                {
                    // Priority 0 is Harmony's lowest, so other prefixes on these methods run
                    // before this one.
                    harmony.Patch(storeMethod, Found("StorePrefix", 0));
                    harmony.Patch(singleStoreMethod, Found("StoreThisItemPrefix", 0));
                    Active = true;
                    logger.LogInfo("AzuAutoStore's store key follows PRILERO chest priority and specificity (D070).");
                }
                else
                    logger.LogWarning("AzuAutoStore's store key keeps its own chest order: its code differs from what PRILERO checked. "
                        + "Clean up nearby may move items it stores. " + string.Join(" ", problems.Take(8)));

                // Independent of the store key: auto-pickup from the ground
                List<string> pickupProblems = new List<string>();
                MethodInfo checkPickup = functions == null ? null : AccessTools.DeclaredMethod(functions, "CheckItemDropInstanceAndStore", new[] { typeof(ItemDrop) });
                MethodInfo range = functions == null ? null : AccessTools.DeclaredMethod(functions, "GetContainerRange", new[] { typeof(Container) });
                MethodInfo fits = inventoryMove == null ? null : AccessTools.DeclaredMethod(inventoryMove, "HowMuchFits", new[] { typeof(Inventory), typeof(ItemDrop.ItemData) });
                registry = boxes == null ? null : AccessTools.DeclaredField(boxes, "Containers");
                if (checkPickup == null) pickupProblems.Add("Functions.CheckItemDropInstanceAndStore");
                if (range == null || range.ReturnType != typeof(float)) pickupProblems.Add("Functions.GetContainerRange");
                if (fits == null || fits.ReturnType != typeof(int)) pickupProblems.Add("InventoryMove.HowMuchFits");
                if (registry == null || registry.FieldType != typeof(List<Container>)) pickupProblems.Add("Boxes.Containers");
                // A pickup problem leaves the store key patch in place, since it is already
                // active.
                if (pickupProblems.Count != 0)
                {
                    logger.LogWarning("AzuAutoStore's ground pickup keeps its own chest order; missing: " + string.Join(", ", pickupProblems) + ".");
                    return;
                }
                containerRange = AccessTools.MethodDelegate<Func<Container, float>>(range);
                howMuchFits = AccessTools.MethodDelegate<Func<Inventory, ItemDrop.ItemData, int>>(fits);

                // Behaviour-equal when nothing matches or nothing is accepted.
                harmony.Patch(checkPickup, Found("PickupPrefix", 400), null, null, Found("PickupFinalizer", 400));
                PickupActive = true;
            }
            catch (Exception error)
            {
                // Patches already applied are removed, so a failure in the pickup part also turns
                // the store key off. Both stay off together rather than half patched.
                harmony?.UnpatchSelf();
                harmony = null;
                PickupActive = Active = false;
                logger.LogWarning("AzuAutoStore keeps its own chest order: " + error.GetType().Name + ": " + error.Message);
            }

            // Records a missing member as a problem and passes the member on.
            T Assure<T>(T member, string name) where T : class
            {
                if (member == null) problems.Add("Missing member: " + name);
                return member;
            }

            // One of this class's static methods as a patch with the given priority.
            HarmonyMethod Found(string name, int priority = 400)
            {
                return new HarmonyMethod(AccessTools.DeclaredMethod(self, name)) { priority = priority };
            }
        }

        /// <summary>Removes the replacement.</summary>
        internal static void Disable()
        {
            // Clearing restPass and drop makes Refuses refuse nothing once disabled.
            harmony?.UnpatchSelf();
            harmony = null;
            PickupActive = Active = false;
            restPass = false;
            drop = null;
        }

        /// <summary>
        /// Whether the chest's rule refuses this stack. During the rest pass of the store key,
        /// a chest with a rule that is not unruled refuses everything, so AzuAutoStore's own
        /// order only fills chests PRILERO does not govern. During a ground pickup decision,
        /// every chest but the best accepting one refuses the dropped stack.
        /// </summary>
        internal static bool Refuses(Container chest, ItemDrop.ItemData item)
        {
            // The rest pass is checked first, so it takes precedence over any pickup decision
            // still set.
            if (restPass)
            {
                Plugin plugin = Plugin.Instance;
                if (plugin == null) return false;

                string payload = plugin.RuleOf(chest).Item1;
                // An empty rule id means the chest has no rule, and such a chest accepts.
                return payload.Length != 0 && !plugin.RuleEvaluator.Unruled(payload, plugin.RuleTaxonomy);
            }

            // ReferenceEquals limits the decision to the exact stack being picked up. Other stacks
            // and a destroyed drop are never refused.
            if (drop == null || !drop || !ReferenceEquals(item, drop.m_itemData)) return false;
            // The best chest is chosen once per pickup, on the first chest asked, and reused for
            // the rest. dropDecided is kept apart from dropBest because null is itself a valid
            // decision.
            if (!dropDecided)
            {
                dropDecided = true;
                dropBest = BestForPickup(drop, item);
            }
            // With no best chest, nothing is refused and AzuAutoStore's own order picks the chest
            // as it would unpatched.
            return dropBest != null && !ReferenceEquals(chest, dropBest);
        }

        /// <summary>
        /// Vanilla's quick slot and equipped exception, asked of AzuAutoStore's own
        /// <c>VanillaContainers.ShouldSkip(item, QuickSlots())</c>, so explanations only say
        /// where a stack would go when AzuAutoStore would store it.
        /// </summary>
        internal static bool Skips(ItemDrop.ItemData item)
        {
            if (!Active) return false;
            try { return (bool)shouldSkip.Invoke(null, new object[] { item, quickSlots.Invoke(null, null) }); }
            catch (Exception error)
            {
                // Reflection wraps the callee's exception; the inner one is the one reported.
                Exception recorded = error is TargetInvocationException && error.InnerException != null ? error.InnerException : error;
                // HashSet.Add is false for a type already seen, so each exception type is logged
                // once.
                if (skipFailures.Add(recorded.GetType().Name))
                    log?.LogWarning("AzuAutoStore's ShouldSkip failed (" + recorded.GetType().Name + ": " + recorded.Message + "); explanations may say where a stack would go that AzuAutoStore keeps in your inventory.");
                return false;
            }
        }

        /// <summary>
        /// The vanilla containers Boxes.GetNearbyContainers finds around the player.
        /// </summary>
        internal static List<Container> Nearby(Player player)
        {
            List<Container> boxes = new List<Container>();
            if (!Active) return boxes;
            foreach (object box in (IList)getNearby.Invoke(null, new object[] { player, Range }))
            {
                // Containers that are not vanilla ones are not returned.
                if (box == null || !vanillaType.IsInstanceOfType(box)) continue;
                Container container = boxedContainer.GetValue(box) as Container;
                if (container != null && container) boxes.Add(container);
            }
            return boxes;
        }

        /// <summary>
        /// The range is read from the config on each use, so a changed setting applies to the next
        /// store.
        /// </summary>
        private static float Range => ((ConfigEntry<float>)playerRange.GetValue(null)).Value;

        /// <summary>The store key: PRILERO's pass replaces AzuAutoStore's when it runs.</summary>
        private static bool StorePrefix()
        {
            // A prefix returning false skips the original, so the original runs only when Run did
            // not take over.
            return !Run(null, null);
        }

        /// <summary>
        /// The single-stack key: PRILERO's pass replaces AzuAutoStore's for exactly this stack
        /// when it runs.
        /// </summary>
        private static bool StoreThisItemPrefix(ItemDrop.ItemData itemData, Inventory m_inventory)
        {
            return !Run(itemData, m_inventory);
        }

        /// <summary>
        /// Runs the store key once (single == null) or the single-stack key for exactly that
        /// stack, which has to come from the player's own inventory. The nearby chests are
        /// first filled in PRILERO's order, then AzuAutoStore's own order stores the rest into
        /// chests no rule governs. Returns whether the original method is replaced; on a
        /// failure the replacement is removed and AzuAutoStore runs as installed.
        /// </summary>
        private static bool Run(ItemDrop.ItemData single, Inventory source)
        {
            Plugin plugin = Plugin.Instance;
            Player player = Player.m_localPlayer;
            if (!Active || plugin == null || !player) return false;
            Inventory own = player.GetInventory();
            // The single-stack key is only taken over for the player's own inventory; any other
            // source runs the original.
            if (single != null && !ReferenceEquals(source, own)) return false;
            ICategoryAnswers answers = plugin.CategoryAnswers;
            // Until categories are ready, no order can be computed, so the original runs
            // unchanged.
            if (answers == null || !answers.CategoriesReady) return false;

            bool pendingCleared = false;
            try
            {
                IList boxes = (IList)getNearby.Invoke(null, new object[] { player, Range });
                ((IList)pingList.GetValue(null)).Clear();
                clearPendingSends.Invoke(null, null);
                // From here on, state has been changed, and the failure message says that stored
                // items stay stored.
                pendingCleared = true;
                // Collecting starts before the first store, so stores from both passes are
                // measured.
                Watch();

                int stored = Ordered(plugin, answers, own, boxes, single);
                // AzuAutoStore's own order for what is left; Refuses keeps ruled chests out of this pass
                restPass = true;
                foreach (object box in boxes)
                {
                    if (single != null && (single.m_stack <= 0 || !own.ContainsItem(single))) break;
                    // For the whole-inventory key, single is null, so StoreToContainer gets null
                    // for both the item and the inventory.
                    stored += Store(box, single, single == null ? null : source);
                }
                restPass = false;
                // The reported total covers both PRILERO's pass and the rest pass.
                storeSuccess.Invoke(null, new object[] { stored });
                Watched();
                return true;
            }
            catch (Exception error)
            {
                // restPass is reset before anything else, so a later Refuses call never sees a
                // stale rest pass.
                restPass = false;
                // Without a watch, a half-measured session is never handed to the waiting list.
                watch = null;
                // AzuAutoStore's own loop runs from here on, for the rest of the session too.
                Disable();
                Exception recorded = error is TargetInvocationException && error.InnerException != null ? error.InnerException : error;
                string partial = pendingCleared
                    ? " Items already stored stay stored; AzuAutoStore stores the rest now."
                    : "";
                log?.LogWarning("AzuAutoStore's store key failed in PRILERO's chest order (" + recorded.GetType().Name + ": " + recorded.Message + "); it keeps its own order from now on." + partial);
                // Returning false lets the original run after a partial pass. The stacks it finds
                // still in the inventory are stored in its own order.
                return false;
            }
        }

        /// <summary>
        /// Stores the inventory's stacks (or only the single one), last stack first, into the
        /// ruled nearby chests in PRILERO's order for each stack. Returns the sum of what the
        /// stores reported.
        /// </summary>
        private static int Ordered(Plugin plugin, ICategoryAnswers answers, Inventory inventory, IList boxes, ItemDrop.ItemData single)
        {
            // keyed by the chest's ZDO uid, so each chest appears once
            Dictionary<string, (object Box, Container Instance)> candidates = new Dictionary<string, (object, Container)>(StringComparer.Ordinal);
            List<KeyValuePair<string, string>> roles = new List<KeyValuePair<string, string>>();
            Dictionary<string, ContainerFilter> filters = new Dictionary<string, ContainerFilter>(StringComparer.Ordinal);
            foreach (object box in boxes)
            {
                if (box == null || !vanillaType.IsInstanceOfType(box)) continue;
                Container instance = boxedContainer.GetValue(box) as Container;
                if (instance == null || !instance) continue;
                (string payload, ContainerFilter filter) = plugin.RuleOf(instance);
                ZNetView view = ChestRuleStore.View(instance);
                // Chests without a rule or a valid network view are left to the rest pass.
                if (payload.Length == 0 || !view || !view.IsValid()) continue;

                string key = view.GetZDO().m_uid.ToString();
                // The same chest can appear twice in the nearby list; the first box wins.
                if (candidates.ContainsKey(key)) continue;
                candidates.Add(key, (box, instance));
                roles.Add(new KeyValuePair<string, string>(key, payload));
                filters[key] = filter;
            }
            // With no ruled chest nearby, everything goes to the rest pass.
            if (candidates.Count == 0) return 0;

            StoreOrder order = new StoreOrder(plugin.RuleTaxonomy, answers, roles, plugin.CategoryMemberCount, plugin.RuleEvaluator,
                id => filters.TryGetValue(id, out ContainerFilter filter) ? filter : null);
            object slots = quickSlots.Invoke(null, null);
            List<ItemDrop.ItemData> stacks = single != null
                ? new List<ItemDrop.ItemData> { single }
                : inventory.GetAllItems().ToList();
            int stored = 0;
            for (int position = stacks.Count - 1; position >= 0; position--)
            {
                ItemDrop.ItemData item = stacks[position];
                if (item == null || item.m_stack <= 0 || !item.m_dropPrefab) continue;
                // Quick slot and equipped stacks are skipped, as AzuAutoStore would skip them.
                if ((bool)shouldSkip.Invoke(null, new object[] { item, slots })) continue;

                string prefab = item.m_dropPrefab.name;
                foreach (string key in order.For(prefab, plugin.InstanceFacets(item, answers)))
                {
                    (object box, Container instance) = candidates[key];
                    // a chest that excludes this prefab is passed over
                    if (AzuExclusions.Allows(instance, prefab) == false) continue;
                    stored += Store(box, item, inventory);
                    if (item.m_stack <= 0) break;
                    // The stack can leave the inventory without its count reaching zero; either
                    // way the next chests are not tried.
                    if (!inventory.ContainsItem(item)) break;
                }
            }
            return stored;
        }

        /// <summary>
        /// Starts collecting what the following stores put where, for the result panel.
        /// </summary>
        private static void Watch()
        {
            watch = new StoreKeyWatch();
            watched = new Dictionary<string, Container>(StringComparer.Ordinal);
            stacks = new Dictionary<object, Guid>();
        }

        /// <summary>
        /// Hands the collected session to the waiting list and takes a first look at it.
        /// </summary>
        private static void Watched()
        {
            if (watch == null || watched == null) return;
            waiting.Add(new Waiting { Watch = watch, Chests = watched, Session = ZNet.instance });
            watch = null;
            watched = null;
            stacks = null;
            // Resetting nextLook makes this first look run immediately.
            nextLook = 0f;
            Look();
        }

        /// <summary>
        /// Lets the still-open sessions observe their chests, a few times a second at most.
        /// A session from another network session is dropped, one that fails is dropped
        /// quietly, and one that has ended publishes its report.
        /// </summary>
        internal static void Look()
        {
            // LookEvery of 0.25 seconds allows at most four looks per second.
            if (waiting.Count == 0 || Time.unscaledTime < nextLook) return;
            nextLook = Time.unscaledTime + LookEvery;
            // Iterating backwards keeps RemoveAt from skipping the next session.
            for (int position = waiting.Count - 1; position >= 0; position--)
            {
                Waiting session = waiting[position];
                // A session started under another ZNet instance belongs to an ended network
                // session and is dropped unpublished.
                if (!ReferenceEquals(session.Session, ZNet.instance))
                {
                    waiting.RemoveAt(position);
                    continue;
                }
                bool ended;
                // Observe asks the current count of an item in a chest through Count. A session
                // reports ended when it returns true.
                try { ended = session.Watch.Observe(Time.unscaledTime, (id, item) => Count(session.Chests, id, item)); }
                catch (Exception error) when (OptionalFailure.Recoverable(error))
                {
                    // stop watching only the session that failed
                    waiting.RemoveAt(position);
                    Quiet(error);
                    continue;
                }
                if (!ended) continue;
                waiting.RemoveAt(position);
                Plugin.Instance?.Results.Publish(session.Watch.Report, session.Chests);
            }
        }

        /// <summary>
        /// How many of the item the chest (or drawer) holds now, or null when it can't be read.
        /// </summary>
        private static int? Count(Dictionary<string, Container> chests, string id, string item)
        {
            if (!chests.TryGetValue(id, out Container chest) || !chest) return null;
            // For a drawer, only its single prefab is counted. Another prefab gives 0, and an
            // unreadable drawer gives null.
            if (RossItemDrawersIntegration.IsDrawer(chest))
                return RossItemDrawersIntegration.TryRead(chest, out string prefab, out int drawn)
                    ? (prefab == item ? drawn : 0) : (int?)null;
            Inventory inventory = chest.GetInventory();
            return inventory == null ? (int?)null : Counts(inventory).TryGetValue(item, out int count) ? count : 0;
        }

        /// <summary>One StoreToContainer call: measured around it while a session collects, its result passed through unchanged.</summary>
        private static int Store(object box, ItemDrop.ItemData item, Inventory source)
        {
            Measure measure = null;
            if (watch != null)
            {
                try { measure = Before(box, item); }
                catch (Exception error) when (OptionalFailure.Recoverable(error))
                {
                    Quiet(error);
                }
            }
            // The store runs and its result is returned whether or not measuring worked.
            int stored = (int)storeToContainer.Invoke(null, new object[] { box, item, source });
            // watch is checked again because Quiet may have cleared it since the measure was
            // taken.
            if (measure != null && watch != null)
            {
                try { After(measure, stored); }
                catch (Exception error) when (OptionalFailure.Recoverable(error))
                {
                    Quiet(error);
                }
            }
            return stored;
        }

        /// <summary>
        /// The chest, the player's counts and the chest's (or drawer's) contents before one take.
        /// </summary>
        private static Measure Before(object box, ItemDrop.ItemData item)
        {
            // A box that is not a vanilla container has no chest. Its id falls back to its
            // identity hash, which is not guaranteed unique.
            Container chest = vanillaType.IsInstanceOfType(box) ? boxedContainer.GetValue(box) as Container : null;
            ZNetView view = chest ? ChestRuleStore.View(chest) : null;
            Measure measure = new Measure
            {
                Chest = chest,
                Item = item,
                Player = Counts(Player.m_localPlayer.GetInventory()),
                Id = view && view.IsValid() ? view.GetZDO().m_uid.ToString() : "box " + RuntimeHelpers.GetHashCode(box),
                Remote = view && view.IsValid() && !view.IsOwner()
            };
            if (chest && RossItemDrawersIntegration.IsDrawer(chest))
            {
                measure.Drawer = true;
                measure.Readable = RossItemDrawersIntegration.TryRead(chest, out measure.DrawerItem, out measure.DrawerCount);
            }
            else if (chest)
            {
                measure.Readable = true;
                measure.InChest = Counts(chest.GetInventory());
            }
            return measure;
        }

        /// <summary>
        /// Records one take: for a drawer, what the store reported; otherwise what left the
        /// player's inventory per prefab, plus any stored amount that never showed there.
        /// </summary>
        private static void After(Measure measure, int stored)
        {
            float now = Time.unscaledTime;
            // the chest is read again whenever the session is observed
            if (measure.Chest) watched[measure.Id] = measure.Chest;
            if (measure.Drawer)
            {
                string prefab = measure.Item?.m_dropPrefab ? measure.Item.m_dropPrefab.name : measure.DrawerItem;
                // A drawer read before as empty is read again after the store to learn the prefab.
                if (string.IsNullOrEmpty(prefab) && measure.Readable && RossItemDrawersIntegration.TryRead(measure.Chest, out string drawerPrefab, out _)) prefab = drawerPrefab;
                if (string.IsNullOrEmpty(prefab)) return;
                // inDrawer is the drawer's count before the take, and 0 when it held another
                // prefab.
                int? inDrawer = !measure.Readable ? (int?)null : measure.DrawerItem == prefab ? measure.DrawerCount : 0;
                watch.Stored(measure.Id, prefab, stored, inDrawer, false, Stack(measure.Item, prefab), now);
                return;
            }
            Dictionary<string, int> after = Counts(Player.m_localPlayer.GetInventory());
            int untaken = 0;
            foreach (KeyValuePair<string, int> before in measure.Player)
            {
                // Taken is the before count minus the after count per prefab, for example 50 Wood
                // before and 20 after gives 30. Prefabs that only appear after are never counted.
                int taken = before.Value - (after.TryGetValue(before.Key, out int left) ? left : 0);
                if (taken <= 0) continue;
                untaken += taken;
                // This is the chest's count before the take, and null when the chest could not be
                // read.
                int? inChest = measure.InChest == null ? (int?)null : measure.InChest.TryGetValue(before.Key, out int count) ? count : 0;
                // the take's own stack is tied to its item, other stacks of a prefab to the name
                ItemDrop.ItemData ofItem = measure.Item?.m_dropPrefab && measure.Item.m_dropPrefab.name == before.Key ? measure.Item : null;
                watch.Stored(measure.Id, before.Key, taken, inChest, measure.Remote, Stack(ofItem, before.Key), now);
            }
            // a placement never seen in the inventory, named by the item itself
            if (stored > untaken && measure.Item?.m_dropPrefab)
                watch.Stored(measure.Id, measure.Item.m_dropPrefab.name, stored - untaken, null, measure.Remote, Stack(measure.Item, measure.Item.m_dropPrefab.name), now);
        }

        /// <summary>A stable id per stack object (or per prefab name when there is no stack) within the session.</summary>
        private static Guid Stack(ItemDrop.ItemData item, string prefab)
        {
            // A stack is keyed by its object, and without one by the prefab name. So all nameless
            // takes of a prefab share one id.
            object key = item == null ? prefab : (object)item;
            if (!stacks.TryGetValue(key, out Guid id)) stacks.Add(key, id = Guid.NewGuid());
            return id;
        }

        /// <summary>Item counts per prefab name in an inventory.</summary>
        private static Dictionary<string, int> Counts(Inventory inventory)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || !item.m_dropPrefab) continue;
                string prefab = item.m_dropPrefab.name;
                // Stacks of one prefab add up; for example, 50 and 30 Wood give 80.
                counts[prefab] = (counts.TryGetValue(prefab, out int n) ? n : 0) + item.m_stack;
            }
            return counts;
        }

        /// <summary>Stops measuring the current session and logs the first failure; the store itself is unaffected.</summary>
        private static void Quiet(Exception error)
        {
            // Nulling watch also drops the whole current session, because Watched then returns
            // early. Nothing from this run reaches the result panel, not just the failed store.
            watch = null;
            // The flag is never reset, so only the first measuring failure of the game run is
            // logged.
            if (quietLogged) return;
            quietLogged = true;
            log?.LogWarning("The store key's result panel couldn't measure a store (" + error.GetType().Name + ": " + error.Message + "); AzuAutoStore stored as usual.");
        }

        /// <summary>
        /// The ground item AzuAutoStore's Functions.CheckItemDropInstanceAndStore is about to
        /// store: starts a fresh decision for it.
        /// </summary>
        private static void PickupPrefix(ItemDrop itemDrop)
        {
            drop = itemDrop;
            dropDecided = false;
            dropBest = null;
        }

        /// <summary>The decision state ends with the original method, with or without an exception.</summary>
        private static Exception PickupFinalizer(Exception __exception)
        {
            drop = null;
            dropDecided = false;
            dropBest = null;
            // State is cleared before the exception is returned. Returning it rethrows the
            // original's exception unchanged, and a throwing pickup leaves no stale decision.
            return __exception;
        }

        /// <summary>
        /// The container a ground pickup goes to: among every owned, unused, accessible,
        /// in-range ruled container that allows the prefab, is not paused and has room for it,
        /// the first in PRILERO's order. Null when none qualifies.
        /// </summary>
        private static Container BestForPickup(ItemDrop item, ItemDrop.ItemData data)
        {
            Plugin plugin = Plugin.Instance;
            Player player = Player.m_localPlayer;
            ICategoryAnswers answers = plugin?.CategoryAnswers;
            // Any missing piece gives null, which makes Refuses refuse nothing.
            if (!PickupActive || plugin == null || !player || answers == null || !answers.CategoriesReady || !data.m_dropPrefab) return null;

            try
            {
                Vector3 point = item.transform.position;
                string prefab = data.m_dropPrefab.name;
                Dictionary<string, Container> candidates = new Dictionary<string, Container>(StringComparer.Ordinal);
                List<KeyValuePair<string, string>> roles = new List<KeyValuePair<string, string>>();
                Dictionary<string, ContainerFilter> filters = new Dictionary<string, ContainerFilter>(StringComparer.Ordinal);
                foreach (Container instance in (List<Container>)registry.GetValue(null))
                {
                    if (!instance) continue;
                    (string payload, ContainerFilter filter) = plugin.RuleOf(instance);
                    ZNetView view = ChestRuleStore.View(instance);
                    // Only chests this client owns are considered.
                    if (payload.Length == 0 || !view || !view.IsValid() || !view.IsOwner()) continue;
                    float range = containerRange(instance);
                    if (range < 0f) continue;
                    // Squared distances are compared; for example, a range of 10 admits a
                    // sqrMagnitude up to 100.
                    if ((instance.transform.position - point).sqrMagnitude > range * range) continue;
                    ZDO zdo = view.GetZDO();
                    // A chest is skipped when it is open here or when its ZDO marks it in use
                    // elsewhere.
                    if (instance.IsInUse() || zdo.GetInt(ZDOVars.s_inUse) != 0) continue;
                    if (!ChestRuleStore.HasAccess(instance, player)) continue;
                    // a paused chest is excluded like an opted-out one
                    if (AzuExclusions.Allows(instance, prefab) == false) continue;
                    // Only an explicit true pauses; null counts as not paused.
                    if (AzuExclusions.Paused(instance) == true) continue;
                    Inventory inventory = instance.GetInventory();
                    // A chest with no room for at least one of the item is skipped.
                    if (inventory == null || howMuchFits(inventory, data) <= 0) continue;
                    string key = zdo.m_uid.ToString();
                    if (candidates.ContainsKey(key)) continue;
                    candidates.Add(key, instance);
                    roles.Add(new KeyValuePair<string, string>(key, payload));
                    filters[key] = filter;
                }
                if (candidates.Count == 0) return null;

                StoreOrder order = new StoreOrder(plugin.RuleTaxonomy, answers, roles, plugin.CategoryMemberCount, plugin.RuleEvaluator,
                    id => filters.TryGetValue(id, out ContainerFilter filter) ? filter : null);
                string best = order.For(prefab, plugin.InstanceFacets(data, answers)).FirstOrDefault();
                return best == null ? null : candidates[best];
            }
            catch (Exception error)
            {
                // stop offering decisions; AzuAutoStore's pickup keeps its own order
                PickupActive = false;
                log?.LogWarning("AzuAutoStore's ground pickup keeps its own chest order from now on: " + error.GetType().Name + ": " + error.Message);
                return null;
            }
        }

        /// <summary>
        /// UnpatchSelf removes only the patches made under this id.
        /// </summary>
        private const string HarmonyId = "com.prisaro.prilero.azustoreorder";
        private static ManualLogSource log;
        private static Harmony harmony;

        private static MethodInfo storeToContainer, storeSuccess, clearPendingSends, getNearby, shouldSkip, quickSlots;
        private static Func<Container, float> containerRange;
        private static Func<Inventory, ItemDrop.ItemData, int> howMuchFits;

        private static FieldInfo pingList, boxedContainer, playerRange;
        private static FieldInfo registry;
        private static Type vanillaType;

        /// <summary>Whether AzuAutoStore's own order is storing what PRILERO's pass left.</summary>
        private static bool restPass;

        private static readonly HashSet<string> skipFailures = new HashSet<string>(StringComparer.Ordinal);

        private sealed class Waiting
        {
            internal StoreKeyWatch Watch;
            internal Dictionary<string, Container> Chests;
            internal ZNet Session;
        }

        /// <summary>The ground item the current pickup decision is about</summary>
        private static ItemDrop drop;
        private static bool dropDecided;
        private static Container dropBest;

        /// <summary>The sessions still waiting to end, in start order</summary>
        private static readonly List<Waiting> waiting = new List<Waiting>();

        private static StoreKeyWatch watch;
        private static Dictionary<string, Container> watched;
        private static Dictionary<object, Guid> stacks;
        private static float nextLook;

        private const float LookEvery = 0.25f;
        private static bool quietLogged;

        private sealed class Measure
        {
            internal Container Chest;
            internal bool Drawer;
            internal bool Readable;
            internal bool Remote;

            internal ItemDrop.ItemData Item;

            internal int DrawerCount;
            internal string Id = "";
            internal string DrawerItem = "";
            internal Dictionary<string, int> Player;
            internal Dictionary<string, int> InChest;
        }
    }
}
