/*
 * Turns the game's live object database, prefab registrations and store currency into a stream of
 * loaded-source facts: item uses, machine conversions, cultivation outputs, producer readings and
 * coverage gaps. Update runs once per refresh. It stores the catalog, invalidates the cache when
 * any watched game singleton or prefab list has been replaced, and then ticks the cache with
 * OpenOrdinaryCapture. The cache enumerates CaptureOrdinary, whose Fence throws as soon as the
 * session, the catalog or any of those references changes partway through. Malformed single
 * definitions become gap facts, while changes during capture abort the whole stream. Optional
 * integrations are probed at the end of each capture, and their state feeds the rarity filtering
 * and the log reports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using PRILERO.Core.Catalog;
using PRILERO.Core.Classification;
using PRILERO.Integrations;

namespace PRILERO.Sources
{
    /// <summary>
    /// Owns the cache and the optional-integration work, and disposes both. The other reference
    /// fields mirror game singletons, which are compared by reference and never copied.
    /// </summary>
    internal sealed class LoadedSourceHost : IDisposable
    {
        /// <summary>
        /// Upper bound on the length of ZNetScene.m_prefabs. Above it, the capture throws
        /// InvalidDataException before any prefab is read.
        /// </summary>
        private const int MaxRoots = 32768;
        /// <summary>
        /// Shared bound for every per-definition list (piece resources, fireworks, creature foods,
        /// trader handovers, catapult includes and conversions). Exceeding it raises
        /// MalformedDefinitionException, so only that prefab becomes a gap.
        /// </summary>
        private const int MaxNestedEntries = 256;
        private readonly LoadedSourceCache cache;
        /// <summary>
        /// Passed to every optional capture. Its retired work is reaped at the start of each Update
        /// and it is disposed with the host.
        /// </summary>
        private readonly OptionalDefinitionWork optionalWork = new(null);
        private ObjectDB ordinaryDb;
        private CatalogSnapshot catalog;
        private readonly ManualLogSource log;
        /// <summary>
        /// Set once in the constructor to OpenOrdinaryCapture, so each Tick reopens a capture that
        /// reads the current fields.
        /// </summary>
        private readonly Func<IEnumerable<LoadedSourceFact>> open;
        private ZNetScene scene;
        private List<GameObject> prefabs;
        private StoreGui store;
        private ItemDrop currency;
        /// <summary>
        /// Count of the prefab list recorded when it was last seen. A list that grows or shrinks in
        /// place keeps the same reference, so Update compares this count as well.
        /// </summary>
        private int prefabCount;
        private OptionalIntegrations optional;
        private bool active;
        /// <summary>
        /// Last cache state that was logged. Update logs only when the state differs from it.
        /// </summary>
        private LoadedSourceState reported;
        /// <summary>
        /// Joined witnesses of the optional adapters last reported as incompatible. An unchanged
        /// set is not logged again.
        /// </summary>
        private string reportedOff = "";
        /// <summary>
        /// Retry count seen at the previous Update. A larger count now means a fresh rejection to
        /// warn about.
        /// </summary>
        private int reportedRetries;
        /// <summary>
        /// Witnesses of optional capture problems already logged, so each one warns only once per
        /// host.
        /// </summary>
        private readonly HashSet<string> captureReported =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Shared by two reports: prefab names with malformed definitions, and coverage messages
        /// ending in "; skipped". Either one is logged once per host.
        /// </summary>
        private readonly HashSet<string> malformedReported =
            new HashSet<string>(StringComparer.Ordinal);

        internal LoadedSourceHost(ManualLogSource log)
        {
            this.log = log;
            var limits = new LoadedSourceLimits(
                65536,
                8388608,
                32,
                1, 30);
            // The receipt builder runs LoadedSourceReceipt.Build on a thread-pool task with the
            // same limits and cancellation token. The numeric cache arguments are passed as they
            // stand.
            cache = new LoadedSourceCache(limits, (loaded, facts, token) =>
                System.Threading.Tasks.Task.Run(() =>
                    LoadedSourceReceipt.Build(loaded, facts, limits, token), token), null, 3, 3d);
            open = OpenOrdinaryCapture;
        }

        /// <summary>
        /// Null until the cache holds a receipt.
        /// </summary>
        internal ClassificationSourceSnapshot Current => cache.Current?.Snapshot;
        internal LoadedSourceReceipt Receipt => cache.Current;
        internal long Revision => cache.Revision;

        /// <summary>
        /// Starts a new session. Clearing every mirrored reference means the next active Update
        /// sees live singletons as new and invalidates, unless those singletons are null too.
        /// </summary>
        internal void BeginSession(bool isActive)
        {
            active = isActive;
            ordinaryDb = null;
            catalog = null;
            scene = null;
            prefabs = null;
            // Clearing optional makes the EpicLoot properties report Absent, and makes
            // FilterEquipmentRarity return an unreadable row, until a capture probes the
            // integrations again.
            optional = null;
            store = null;
            currency = null;
            cache.BeginSession(isActive);
            // Records the state the cache starts in, so the first Update does not log it as a
            // transition.
            reported = cache.State;
        }

        internal void Invalidate() => cache.Invalidate();
        /// <summary>
        /// True only after a capture has probed the integrations and found EpicLoot supported.
        /// </summary>
        internal bool EpicLootRarityOffered =>
            optional != null &&
            optional.EpicLoot.State == OptionalCapabilityState.Supported;

        internal OptionalCapabilityState EpicLootState =>
            optional?.EpicLoot.State ?? OptionalCapabilityState.Absent;

        internal string GaveUp
        {
            get
            {
                // Gives a diagnostic only while the session is active and the cache has failed.
                // Otherwise it gives null, so a non-null value means the capture stopped.
                if (!active || cache.State != LoadedSourceState.Failed) return null;
                return cache.Diagnostic;
            }
        }

        internal double RetryInSeconds => cache.RetryInSeconds;

        /// <summary>
        /// Returns the evidence for an item's instance rarity.
        /// </summary>
        internal IReadOnlyList<FacetEvidence> FilterEquipmentRarity(
            ClassificationResult item, ItemDrop.ItemData data)
        {
            // Items without instance rarity contribute no rarity evidence at all.
            if (!item.InstanceRarity)
                return Array.Empty<FacetEvidence>();
            // A completed probe that found EpicLoot absent means rarity simply does not exist,
            // which is not a gap.
            if (optional != null &&
                optional.EpicLoot.State == OptionalCapabilityState.Absent)
                return Array.Empty<FacetEvidence>();
            // The integration is asked to filter only when a receipt exists and the integrations
            // were probed.
            if (cache.Current != null && optional != null)
                return optional.FilterEquipmentRarity(item, data);
            // Any other case, such as before the first capture (optional null), yields one
            // unreadable "rarity" row so the gap stays visible.
            return new[] { ClassificationFilters.UnreadableRow("rarity") };
        }

        /// <summary>
        /// Called repeatedly with the latest catalog. The catalog is always forwarded to the cache,
        /// even while inactive.
        /// </summary>
        internal void Update(CatalogSnapshot loaded)
        {
            // Reaping runs before any new capture can start, so retired optional work is released
            // first.
            optionalWork.ReapRetired();
            catalog = loaded;
            cache.SetCatalog(loaded);
            // The singletons are read only while active. An inactive host keeps its old references
            // and never invalidates here.
            if (active)
            {
                var db = ObjectDB.instance;
                var net = ZNetScene.instance;
                var definitions = net ? net.m_prefabs : null;
                var expectedStore = StoreGui.instance;
                var expectedCurrency = expectedStore
                    ? expectedStore.m_coinPrefab : null;
                // Any replaced singleton, prefab list or store coin, or a change in the prefab
                // count, means the previous facts may be stale. The references are updated before
                // invalidating, so the next capture reads the new ones.
                if (!ReferenceEquals(ordinaryDb, db) ||
                    !ReferenceEquals(scene, net) ||
                    !ReferenceEquals(prefabs, definitions) ||
                    prefabCount != (definitions?.Count ?? 0) ||
                    !ReferenceEquals(store, expectedStore) ||
                    !ReferenceEquals(currency, expectedCurrency))
                {
                    ordinaryDb = db;
                    scene = net;
                    prefabs = definitions;
                    prefabCount = definitions?.Count ?? 0;
                    store = expectedStore;
                    currency = expectedCurrency;
                    cache.Invalidate();
                }
            }
            // Tick receives the open delegate, which either returns a fresh capture stream or
            // returns null while prerequisites are missing.
            cache.Tick(open);
            // Warns once per increase in retries. Example: if Retries goes from 2 to 3, one
            // warning is logged and reportedRetries becomes 3. The assignment below also follows a
            // drop in the count.
            if (cache.Retries > reportedRetries)
                log.LogWarning("Fresh loaded sources rejected: " +
                               cache.Diagnostic);
            reportedRetries = cache.Retries;
            // Everything below runs only on a state transition. A host that stays Ready logs its
            // summary once.
            if (reported == cache.State) return;
            reported = cache.State;
            if (reported == LoadedSourceState.Ready)
            {
                var receipt = cache.Current;
                log.LogInfo($"Fresh loaded sources: {receipt.Facts.Count} detached facts, " +
                            $"{receipt.Snapshot.Routes.Count} routes, " +
                            $"{receipt.ScalarBytes} UTF-8 scalar bytes, " +
                            $"maximum capture step {cache.MaximumStepMilliseconds:F3} ms, " +
                            $"SHA-256 {receipt.Snapshot.Fingerprint}.");
                // Skipped coverage entries are warned about once per distinct message, across all
                // later receipts as well.
                foreach (var message in receipt.Coverage)
                    if (message.EndsWith("; skipped", StringComparison.Ordinal) &&
                        malformedReported.Add(message))
                        log.LogWarning("Loaded sources: " + message + ". Only this " +
                                       "evidence is missing; report it to the mod " +
                                       "that adds the item.");
                // Capture problems are reported only when the cache becomes Ready, using the
                // integrations probed during that capture.
                ReportCapture(optional);
            }
            else if (reported == LoadedSourceState.Failed)
            {
                log.LogWarning("Fresh loaded sources rejected: " +
                               cache.Diagnostic);
            }
        }

        /// <summary>
        /// Returns null, and no stream, until a catalog, a live ObjectDB, a live scene and a prefab
        /// list are all known.
        /// </summary>
        private IEnumerable<LoadedSourceFact> OpenOrdinaryCapture()
        {
            if (catalog == null || !ordinaryDb || !scene || prefabs == null)
                return null;
            return CaptureOrdinary(catalog, ordinaryDb, scene, prefabs);
        }

        /// <summary>
        /// An iterator, so nothing here, including the root limit check, runs until the consumer
        /// starts enumerating. The store and coin captured below are the ones Update recorded, and
        /// Fence compares against them.
        /// </summary>
        private IEnumerable<LoadedSourceFact> CaptureOrdinary(
            CatalogSnapshot loaded, ObjectDB db, ZNetScene net,
            List<GameObject> definitions)
        {
            var count = definitions.Count;
            var expectedStore = store;
            var expectedCurrency = currency;
            if (count > MaxRoots)
                throw new InvalidDataException("Ordinary definition root limit exceeded.");
            // Throws InvalidDataException, which aborts the whole stream, if the session ended,
            // the catalog was replaced, or any singleton, prefab list, prefab count, store or
            // store coin differs from its value at the start. Two null stores still compare equal.
            void Fence()
            {
                if (!active || !ReferenceEquals(catalog, loaded) || !db || !net ||
                    !ReferenceEquals(ObjectDB.instance, db) ||
                    !ReferenceEquals(ZNetScene.instance, net) ||
                    !ReferenceEquals(net.m_prefabs, definitions) ||
                    definitions.Count != count ||
                    !ReferenceEquals(StoreGui.instance, expectedStore) ||
                    !ReferenceEquals(expectedStore ? expectedStore.m_coinPrefab : null,
                                     expectedCurrency))
                    throw new InvalidDataException("Ordinary category registrations changed during capture.");
            }

            // This check runs before any fact is produced. The first fact records the game version
            // string as capability coverage.
            Fence();
            yield return Coverage("ordinary:capability",
                $"game={Version.GetVersionString(false)}; ordinary-loaded-consumers");
            // The store coin counts only if ObjectDB resolves its name back to the very same
            // GameObject, which rules out an unregistered or shadowed coin.
            var coinPrefab = expectedCurrency ? expectedCurrency.gameObject : null;
            var resolvedCoin = coinPrefab ? db.GetItemPrefab(coinPrefab.name) : null;
            // With a store, a resolved coin and shared item data, an eligible payment use with
            // amount 1 is emitted. Otherwise a gap records that payment is unknown.
            if (expectedStore && resolvedCoin && resolvedCoin == coinPrefab &&
                expectedCurrency.m_itemData?.m_shared != null)
                yield return new LoadedSourceFact(
                    LoadedSourceFactKind.ItemUse, "payment:store", resolvedCoin.name,
                    "", "payment:store", "payment-currency", "", 1, true);
            else
                yield return Coverage("payment:store",
                    "gap: current registered payment definition unavailable");
            // The fence is checked before each prefab, so a change between prefabs stops the
            // capture at the next root.
            for (int i = 0; i < count; i++)
            {
                Fence();
                var prefab = definitions[i];
                // A destroyed registration aborts the whole capture rather than just that prefab.
                if (!prefab) throw new InvalidDataException("Null/destroyed loaded prefab registration.");
                // The registration index keeps ids distinct when two prefabs share a name. For
                // example, index 12 named "Forge" gives "prefab:12:Forge".
                var id = "prefab:" + i + ":" + prefab.name;
                // Definition fills its list before returning, so all of that prefab's fence checks
                // happen inside this call.
                foreach (var fact in Definition(prefab, id, Fence))
                    yield return fact;
                // A null element follows every prefab, so consumers of the stream must accept null
                // entries.
                yield return null;
            }
            // The probe runs only after all ordinary prefabs were read without an abort, and the
            // result replaces optional for the rarity properties as well.
            optional = OptionalIntegrations.Probe();
            Report(optional);
            // The optional capture receives the same Fence, so registration changes also abort it.
            foreach (var fact in optional.Capture(
                loaded, db, definitions, Fence, optionalWork))
                yield return fact;
            // A final check confirms that nothing changed while the optional facts were produced.
            Fence();
        }

        /// <summary>
        /// Logs the optional adapters found incompatible.
        /// </summary>
        private void Report(OptionalIntegrations found)
        {
            // Only Incompatible adapters are collected. Supported and absent ones produce no
            // warning.
            var active = new[] { found.Jotunn, found.EpicLoot,
                found.EpicLootSemantics }
                .Where(x => x.State == OptionalCapabilityState.Incompatible).ToList();
            // The key is the witnesses joined with "|". An empty set gives an empty key, which
            // also resets the record, so a later incompatibility is reported afresh.
            var key = string.Join("|", active.Select(x => x.Witness));
            if (key == reportedOff) return;
            reportedOff = key;
            foreach (var item in active)
                log.LogWarning(item.Adapter + " turned off for version " +
                               item.ObservedVersion + ": its code differs " +
                               "from what PRILERO checked (" + item.Diagnostic +
                               "). The rest of PRILERO keeps working.");
        }

        /// <summary>
        /// Logs each optional capture problem once.
        /// </summary>
        private void ReportCapture(OptionalIntegrations found)
        {
            if (found == null) return;
            foreach (var problem in found.CaptureProblems)
            {
                var capability = problem.Item1;
                var consequence = problem.Item2;
                // HashSet.Add returns false for a witness already logged, so repeated captures
                // stay quiet.
                if (!captureReported.Add(capability.Witness)) continue;
                // A capability that is still marked Supported only lost part of its input. An
                // unsupported one failed while reading.
                var failure = capability.Supported
                    ? "skipped part of its input" : "failed while reading";
                log.LogWarning("Loaded sources: " + capability.Adapter + " " +
                               failure + " (" + capability.Diagnostic + "). " +
                               consequence + ". Everything else keeps working; it is read again when mods or settings change.");
            }
        }

        /// <summary>
        /// Collects one prefab's facts eagerly, so a malformed exception discards anything already
        /// gathered for that prefab.
        /// </summary>
        private IReadOnlyList<LoadedSourceFact> Definition(GameObject prefab, string id, Action check)
        {
            var result = new List<LoadedSourceFact>();
            try
            {
                result.AddRange(ItemUses(prefab, id, check));
                result.AddRange(Machine(prefab, id, check));
                var piece = prefab.GetComponent<Piece>();
                // Producer readers get the same placement flag used elsewhere: a prefab without a
                // Piece, or with an enabled Piece, counts as placeable.
                result.AddRange(LoadedProducerReaders.Read(
                    prefab, id, !piece || piece.m_enabled, check));
            }
            catch (MalformedDefinitionException exception)
            {
                // The partial facts are dropped, so a malformed prefab contributes only this gap.
                // InvalidDataException is not caught here and still aborts the whole capture.
                result.Clear();
                result.Add(Coverage(id + ":malformed", "gap: " + exception.Message +
                    " Its recipes, uses and products give no evidence."));
                // The prefab name is warned about once per host.
                if (malformedReported.Add(prefab.name))
                    log.LogWarning("Loaded sources: " + prefab.name +
                        " has a malformed definition (" + exception.Message +
                        "); only its own evidence is skipped. Report it to the mod that adds it.");
            }
            return result;
        }

        /// <summary>
        /// Yields item-use facts for each consumer component on the prefab, and checks before and
        /// after every list that the list was not replaced or resized.
        /// </summary>
        private static IEnumerable<LoadedSourceFact> ItemUses(
            GameObject prefab, string id, Action check)
        {
            check();
            var piece = prefab.GetComponent<Piece>();
            var plant = prefab.GetComponent<Plant>();
            var feast = prefab.GetComponent<Feast>();
            // A feast's food item falls back to the prefab's own ItemDrop when none is assigned.
            var food = feast ? (feast.m_foodItem ? feast.m_foodItem : prefab.GetComponent<ItemDrop>()) : null;
            var foodData = food ? food.m_itemData?.m_shared : null;
            var piecePlaces = !piece || piece.m_enabled;
            // Items count as feast ingredients only if the feast can be placed and eaten (positive
            // eat stacks) and its food has finite positive burn time and food value.
            var ingredient = piecePlaces && feast && feast.enabled &&
                feast.m_eatStacks > 0 && foodData != null &&
                FinitePositive(foodData.m_foodBurnTime) && FinitePositive(foodData.m_food);
            if (piece)
            {
                var resources = piece.m_resources;
                // A Piece with a null or oversized resource array makes the whole prefab
                // malformed.
                if (resources == null || resources.Length > MaxNestedEntries)
                    throw new MalformedDefinitionException("Piece resource bound exceeded.");
                for (int i = 0; i < resources.Length; i++)
                {
                    check();
                    // Reference inequality means the resources array was replaced during capture,
                    // which aborts everything.
                    if (!piece || piece.m_resources != resources)
                        throw new InvalidDataException("Piece resources changed during capture.");
                    var requirement = resources[i];
                    if (requirement == null)
                        throw new MalformedDefinitionException("Null piece resource.");
                    // Upgrade-only resources are still recorded, but they are never eligible.
                    var eligible = piecePlaces && !requirement.m_upgraderResource;
                    yield return Use(id + ":build:" + i, requirement.m_resItem, id,
                        "building", eligible, requirement.m_amount);
                    // Each building requirement is also recorded as a planting use and a
                    // feast-ingredient use when those components exist, with their own
                    // eligibility.
                    if (plant)
                        yield return Use(id + ":plant-use:" + i, requirement.m_resItem,
                            id, "planting", eligible && plant.enabled,
                            requirement.m_amount);
                    if (feast)
                        yield return Use(id + ":feast-use:" + i, requirement.m_resItem,
                            id, "feast-ingredient", eligible && ingredient,
                            requirement.m_amount);
                }
                check();
                if (!piece || piece.m_resources != resources)
                    throw new InvalidDataException("Piece resources changed during capture.");
            }

            var smelter = prefab.GetComponent<Smelter>();
            // Fuel uses always have amount 1. A smelter needs positive maximum fuel and positive
            // fuel per product to be eligible.
            if (smelter && smelter.m_fuelItem)
                yield return Use(id + ":smelter-fuel", smelter.m_fuelItem, id, "fuel",
                    piecePlaces && smelter.enabled && smelter.m_maxFuel > 0 && smelter.m_fuelPerProduct > 0, 1);
            var cooking = prefab.GetComponent<CookingStation>();
            if (cooking && cooking.m_fuelItem)
                yield return Use(id + ":cooking-fuel", cooking.m_fuelItem, id, "fuel",
                    piecePlaces && cooking.enabled && cooking.m_useFuel && cooking.m_maxFuel > 0, 1);
            var fire = prefab.GetComponent<Fireplace>();
            // A fireplace fuel is eligible only when fuel is finite, refillable and its maximum is
            // above zero.
            if (fire && fire.m_fuelItem)
                yield return Use(id + ":fire-fuel", fire.m_fuelItem, id, "fuel",
                    piecePlaces && fire.enabled && !fire.m_infiniteFuel &&
                    fire.m_canRefill && fire.m_maxFuel > 0f, 1);
            if (fire && fire.m_fireworkItemList != null)
            {
                var list = fire.m_fireworkItemList;
                if (list.Length > MaxNestedEntries)
                    throw new MalformedDefinitionException("Fireworks consumer bound exceeded.");
                var fuelData = fire.m_fuelItem ? fire.m_fuelItem.m_itemData?.m_shared : null;
                // Tracks firework item names so a repeated name is recorded but not eligible.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 0; i < list.Length; i++)
                {
                    check();
                    if (!fire || fire.m_fireworkItemList != list)
                        throw new InvalidDataException("Fireworks consumers changed during capture.");
                    var entry = list[i];
                    var firework = entry.m_fireworkItem ? entry.m_fireworkItem.m_itemData?.m_shared : null;
                    // A malformed entry stops the loop, because later entries could not be
                    // trusted. One gap replaces all the remaining fireworks.
                    if (firework == null || string.IsNullOrEmpty(firework.m_name))
                    {
                        yield return Coverage(id + ":fireworks:gap", "gap: malformed entry prevents later fireworks consumers");
                        break;
                    }
                    // A firework is distinct only the first time its name appears, and only if it
                    // differs from the fuel name, unless fuel is infinite.
                    var distinct = seen.Add(firework.m_name) &&
                        (fire.m_infiniteFuel || fuelData?.m_name != firework.m_name);
                    yield return Use(id + ":fireworks:" + i, entry.m_fireworkItem, id, "fireworks",
                        piecePlaces && fire.enabled && fire.m_canRefill && fuelData != null && distinct,
                        entry.m_fireworkItemCount);
                }
                check();
                if (!fire || fire.m_fireworkItemList != list)
                    throw new InvalidDataException("Fireworks consumers changed during capture.");
            }
            // Door keys and saddles are single-item uses with amount 1.
            var door = prefab.GetComponent<Door>();
            if (door && door.m_keyItem)
                yield return Use(id + ":key", door.m_keyItem, id, "door-key", piecePlaces && door.enabled, 1);
            var tameable = prefab.GetComponent<Tameable>();
            if (tameable && tameable.m_saddleItem)
                yield return Use(id + ":saddle", tameable.m_saddleItem, id, "saddle", piecePlaces && tameable.enabled, 1);
            var monster = prefab.GetComponent<MonsterAI>();
            if (monster && monster.m_consumeItems != null)
            {
                var character = prefab.GetComponent<Character>();
                // A taming cause exists only for creatures that are tameable but not tame at
                // start. It is the character name, falling back to the prefab id, and empty
                // otherwise.
                var cause = tameable && !tameable.m_startsTamed
                    ? (character && !string.IsNullOrEmpty(character.m_name) ? character.m_name : id) : "";
                var foods = monster.m_consumeItems;
                var foodCount = foods.Count;
                if (foodCount > MaxNestedEntries)
                    throw new MalformedDefinitionException("Creature food bound exceeded.");
                for (int i = 0; i < foodCount; i++)
                {
                    check();
                    if (!monster || !ReferenceEquals(monster.m_consumeItems, foods) ||
                        foods.Count != foodCount)
                        throw new InvalidDataException("Creature foods changed during capture.");
                    // The use fact is produced even for a null food, and Use turns it into a gap.
                    // The eaten-by fact below is skipped for null or unresolved foods.
                    yield return Use(id + ":feed:" + i, foods[i], id, "creature-food",
                        piecePlaces && monster.enabled, 1);
                    // An empty cause means the creature is not tameable, so no eaten-by fact. A
                    // non-empty cause also proves that tameable is non-null below.
                    if (cause.Length == 0 || !foods[i]) continue;
                    var foodSource = Item(foods[i].gameObject);
                    if (string.IsNullOrEmpty(foodSource)) continue;
                    // An owner-use fact that links the food item to the creature id, with the
                    // cause stored as the detail.
                    yield return new LoadedSourceFact(LoadedSourceFactKind.OwnerUse,
                        id + ":tame-food:" + i, foodSource, "",
                        id, "eaten-by", cause, 1,
                        piecePlaces && monster.enabled && tameable.enabled);
                }
                check();
                if (!monster || !ReferenceEquals(monster.m_consumeItems, foods) ||
                    foods.Count != foodCount)
                    throw new InvalidDataException("Creature foods changed during capture.");
            }
            // Each trader handover item becomes a single-item use. A null entry makes the prefab
            // malformed.
            var trader = prefab.GetComponent<Trader>();
            if (trader)
            {
                var useItems = trader.m_useItems;
                if (useItems == null || useItems.Count > MaxNestedEntries)
                    throw new MalformedDefinitionException("Trader handover bound exceeded.");
                var handoverCount = useItems.Count;
                for (int i = 0; i < handoverCount; i++)
                {
                    check();
                    if (!trader || !ReferenceEquals(trader.m_useItems, useItems) ||
                        useItems.Count != handoverCount)
                        throw new InvalidDataException("Trader handovers changed during capture.");
                    var entry = useItems[i];
                    if (entry == null)
                        throw new MalformedDefinitionException("Null trader handover.");
                    yield return Use(id + ":handover:" + i, entry.m_prefab, id, "trader-handover",
                        piecePlaces && trader.enabled, 1);
                }
                check();
                if (!trader || !ReferenceEquals(trader.m_useItems, useItems) ||
                    useItems.Count != handoverCount)
                    throw new InvalidDataException("Trader handovers changed during capture.");
            }
            // An offering bowl that uses item stands is recorded but not eligible. Its amount is
            // the configured boss item count.
            var bowl = prefab.GetComponent<OfferingBowl>();
            if (bowl && bowl.m_bossItem)
                yield return Use(id + ":offering", bowl.m_bossItem, id, "offering",
                    piecePlaces && bowl.enabled && !bowl.m_useItemStands, bowl.m_bossItems);
            var catapult = prefab.GetComponent<Catapult>();
            // A catapult must have a non-null include list. An empty list produces no siege facts.
            if (catapult)
            {
                var includes = catapult.m_includeItemsOverride;
                if (includes == null || includes.Count > MaxNestedEntries)
                    throw new MalformedDefinitionException("Catapult include bound exceeded.");
                var includeCount = includes.Count;
                for (int i = 0; i < includeCount; i++)
                {
                    check();
                    if (!catapult || !ReferenceEquals(
                        catapult.m_includeItemsOverride, includes) ||
                        includes.Count != includeCount)
                        throw new InvalidDataException("Catapult includes changed during capture.");
                    var include = includes[i];
                    // Like fireworks, the first include without item data ends the loop with one
                    // gap covering itself and all later entries.
                    if (!include || include.m_itemData?.m_shared == null)
                    {
                        yield return new LoadedSourceFact(LoadedSourceFactKind.Coverage,
                            id + ":siege:gap", "", "", "", "",
                            "gap: malformed include faults Any before later entries", 1, true);
                        break;
                    }
                    yield return Use(id + ":siege:" + i, include, id, "siege-ammunition",
                        piecePlaces && catapult.enabled, 1);
                }
                check();
                if (!catapult || !ReferenceEquals(
                    catapult.m_includeItemsOverride, includes) ||
                    includes.Count != includeCount)
                    throw new InvalidDataException("Catapult includes changed during capture.");
            }
            // A last check runs after every consumer component has been read.
            check();
        }

        /// <summary>
        /// Builds one item-use fact. A target without a resolvable inventory identity becomes a
        /// coverage gap named after the method, for example "gap: unresolved fuel inventory
        /// identity".
        /// </summary>
        private static LoadedSourceFact Use(string id, ItemDrop target,
            string consumer, string method, bool eligible, int amount = 1)
        {
            var input = target ? Item(target.gameObject) : "";
            return input.Length == 0
                ? Coverage(id, "gap: unresolved " + method + " inventory identity")
                : new LoadedSourceFact(LoadedSourceFactKind.ItemUse, id, input, "",
                    consumer, method, "", amount, eligible);
        }

        /// <summary>
        /// Yields conversion facts for smelters, cooking stations, fermenters and plants. The
        /// list-stability checks follow the same pattern as ItemUses.
        /// </summary>
        private static IEnumerable<LoadedSourceFact> Machine(
            GameObject prefab, string id, Action check)
        {
            check();
            var piece = prefab.GetComponent<Piece>();
            var piecePlaces = !piece || piece.m_enabled;
            var smelter = prefab.GetComponent<Smelter>();
            if (smelter)
            {
                // A null or oversized conversion list makes the prefab malformed before any
                // conversion is produced.
                if (smelter.m_conversion == null || smelter.m_conversion.Count > MaxNestedEntries)
                    throw new MalformedDefinitionException("Smelter conversion bound exceeded.");
                var conversions = smelter.m_conversion;
                var conversionCount = conversions.Count;
                for (int i = 0; i < conversionCount; i++)
                {
                    check();
                    if (!smelter || !ReferenceEquals(smelter.m_conversion, conversions) ||
                        conversions.Count != conversionCount)
                        throw new InvalidDataException("Smelter registrations changed during capture.");
                    var conversion = conversions[i];
                    if (conversion == null)
                        throw new MalformedDefinitionException("Null smelter conversion.");
                    yield return Conversion(id + ":smelt:" + i, conversion.m_from, conversion.m_to, "smelt", piecePlaces && smelter.enabled);
                }
                check();
                if (!smelter || !ReferenceEquals(
                    smelter.m_conversion, conversions) ||
                    conversions.Count != conversionCount)
                    throw new InvalidDataException("Smelter registrations changed during capture.");
            }
            var cooking = prefab.GetComponent<CookingStation>();
            if (cooking)
            {
                if (cooking.m_conversion == null || cooking.m_conversion.Count > MaxNestedEntries)
                    throw new MalformedDefinitionException("Cooking conversion bound exceeded.");
                var conversions = cooking.m_conversion;
                var conversionCount = conversions.Count;
                for (int i = 0; i < conversionCount; i++)
                {
                    check();
                    if (!cooking || !ReferenceEquals(
                        cooking.m_conversion, conversions) ||
                        conversions.Count != conversionCount)
                        throw new InvalidDataException("Cooking registrations changed during capture.");
                    var conversion = conversions[i];
                    if (conversion == null)
                        throw new MalformedDefinitionException("Null cooking conversion.");
                    yield return Conversion(id + ":cook:" + i, conversion.m_from, conversion.m_to, "cook", piecePlaces && cooking.enabled);
                }
                check();
                if (!cooking || !ReferenceEquals(
                    cooking.m_conversion, conversions) ||
                    conversions.Count != conversionCount)
                    throw new InvalidDataException("Cooking registrations changed during capture.");
            }
            var fermenter = prefab.GetComponent<Fermenter>();
            if (fermenter)
            {
                if (fermenter.m_conversion == null || fermenter.m_conversion.Count > MaxNestedEntries)
                    throw new MalformedDefinitionException("Fermenter conversion bound exceeded.");
                var conversions = fermenter.m_conversion;
                var conversionCount = conversions.Count;
                for (int i = 0; i < conversionCount; i++)
                {
                    check();
                    if (!fermenter || !ReferenceEquals(
                        fermenter.m_conversion, conversions) ||
                        conversions.Count != conversionCount)
                        throw new InvalidDataException("Fermentation registrations changed during capture.");
                    var conversion = conversions[i];
                    if (conversion == null)
                        throw new MalformedDefinitionException("Null fermentation conversion.");
                    // Fermentation is eligible only when the conversion produces at least one
                    // item.
                    yield return Conversion(id + ":ferment:" + i, conversion.m_from, conversion.m_to,
                        "ferment", piecePlaces && fermenter.enabled && conversion.m_producedItems > 0);
                }
                check();
                if (!fermenter || !ReferenceEquals(
                    fermenter.m_conversion, conversions) ||
                    conversions.Count != conversionCount)
                    throw new InvalidDataException("Fermentation registrations changed during capture.");
            }
            var plant = prefab.GetComponent<Plant>();
            // Cultivation facts need a Plant. Without one the method ends here.
            if (!plant) yield break;
            // A plant with no Piece or no resources has no recorded inputs, so it yields a single
            // gap.
            if (!piece || piece.m_resources == null || piece.m_resources.Length == 0)
            {
                yield return Coverage(id + ":plant", "gap: missing planting materials");
                yield break;
            }
            // Grown prefabs are capped at 64 entries, separately from the shared bound on
            // resources.
            if (piece.m_resources.Length > MaxNestedEntries ||
                plant.m_grownPrefabs == null || plant.m_grownPrefabs.Length > 64)
                throw new MalformedDefinitionException(
                    "Cultivation input/output bound exceeded.");
            var grownPrefabs = plant.m_grownPrefabs;
            var resources = piece.m_resources;
            // Wraps the outer check and also aborts if the plant, the piece or either captured
            // array was replaced.
            void Fence()
            {
                check();
                if (!plant || !piece || plant.m_grownPrefabs != grownPrefabs ||
                    piece.m_resources != resources)
                    throw new InvalidDataException("Cultivation registrations changed during capture.");
            }

            for (int i = 0; i < grownPrefabs.Length; i++)
            {
                Fence();
                var root = grownPrefabs[i];
                var grown = root ? root.GetComponent<Pickable>() : null;
                var factId = id + ":cultivate:" + i;
                // A grown prefab must carry a Pickable with an item prefab. Anything else is a gap
                // for that index only, and the loop continues.
                if (!grown || !grown.m_itemPrefab)
                {
                    yield return Coverage(factId, "gap: grown root is not a direct output Pickable");
                    continue;
                }
                // A plant that starts already picked is eligible only if its Pickable is enabled,
                // respawns after a positive time and has no spawn check.
                var eligible = piece.m_enabled && plant.enabled && grown.m_amount > 0 &&
                    (!grown.m_defaultPicked || (grown.enabled && grown.m_respawnTimeMinutes > 0f && grown.m_spawnCheck == null));
                var output = Item(grown.m_itemPrefab);
                if (output.Length == 0)
                {
                    yield return Coverage(factId, "gap: unresolved cultivation output inventory identity");
                    continue;
                }
                for (int j = 0; j < resources.Length; j++)
                {
                    Fence();
                    var requirement = resources[j];
                    // Upgrade-only and non-positive requirements produce a null element rather
                    // than a fact. A null requirement falls through and is recorded with a missing
                    // input.
                    if (requirement != null && (requirement.m_upgraderResource || requirement.m_amount <= 0))
                    {
                        yield return null;
                        continue;
                    }
                    var input = requirement?.m_resItem ? Item(requirement.m_resItem.gameObject) : "";
                    // An unresolved input gets a placeholder name. For example, factId
                    // "prefab:7:Beech:cultivate:0" with j=1 gives
                    // "prilero:missing-source:prefab:7:Beech:cultivate:0:1".
                    if (input.Length == 0) input = Missing(factId + ":" + j);
                    // Each resource becomes one conversion to the grown output. A null requirement
                    // counts with amount 1.
                    yield return new LoadedSourceFact(LoadedSourceFactKind.Conversion,
                        factId + ":" + j, output, input, factId, "cultivate",
                        "natural-material-origin; planting/growth biome is not an output source",
                        requirement?.m_amount ?? 1, eligible);
                }
            }
            Fence();
        }

        /// <summary>
        /// Builds one machine conversion with amount 1. The same id also serves as the consumer.
        /// </summary>
        private static LoadedSourceFact Conversion(string id, ItemDrop from, ItemDrop to, string kind, bool eligible)
        {
            var output = to ? Item(to.gameObject) : "";
            // Without a resolvable output the conversion says nothing about an origin, so it
            // becomes a gap.
            if (output.Length == 0) return Coverage(id, "gap: missing/unresolved conversion output");
            // An unresolved input keeps the conversion, using the placeholder from Missing.
            var input = from ? Item(from.gameObject) : "";
            return new LoadedSourceFact(LoadedSourceFactKind.Conversion, id, output,
                input.Length == 0 ? Missing(id) : input, id, kind,
                "machine/fuel equipment never relabels material origin", 1, eligible);
        }

        /// <summary>
        /// Resolves a prefab to the name of its registered inventory item, or to "" when there is
        /// no ItemDrop, no ObjectDB or no registered match.
        /// </summary>
        private static string Item(GameObject prefab)
        {
            var item = prefab.GetComponent<ItemDrop>();
            if (!item) return "";
            var explicitDrop = item.m_itemData?.m_dropPrefab;
            var db = ObjectDB.instance;
            if (!db) return "";
            // The item data's explicit drop prefab is tried first, then the prefab's own name.
            var resolved = explicitDrop ? db.GetItemPrefab(explicitDrop.name) : null;
            if (!resolved) resolved = db.GetItemPrefab(prefab.name);
            if (!resolved)
            {
                // The last attempt uses the clone base name, and only when CloneBaseName gives
                // one.
                var baseName = LoadedSourceSemantics.CloneBaseName(prefab.name);
                if (baseName != null) resolved = db.GetItemPrefab(baseName);
            }
            // The match must itself carry an ItemDrop. Otherwise the result is "", which callers
            // turn into gaps or placeholders.
            return resolved && resolved.GetComponent<ItemDrop>() ? resolved.name : "";
        }

        /// <summary>
        /// Coverage facts leave input, output, consumer and method empty, always use amount 1, and
        /// are always eligible.
        /// </summary>
        private static LoadedSourceFact Coverage(string id, string detail) =>
            new LoadedSourceFact(LoadedSourceFactKind.Coverage, id, "", "", "", "", detail, 1, true);
        private static string Missing(string id) => "prilero:missing-source:" + id;
        /// <summary>
        /// NaN compares false with 0f, but the explicit checks also reject positive infinity.
        /// </summary>
        private static bool FinitePositive(float value) =>
            value > 0f && !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// Disposing ends the session first.
        /// </summary>
        public void Dispose()
        {
            // Clearing active makes any Fence still running throw on its next check.
            active = false;
            cache.Dispose();
            optionalWork.Dispose();
        }
    }
}
