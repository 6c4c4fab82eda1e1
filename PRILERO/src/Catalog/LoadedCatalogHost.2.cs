/*
 * Builds a catalog of item, recipe and requirement facts from the game's loaded object database
 * and feeds it to a CatalogCache. Update must be called repeatedly. While active, it watches the
 * live ObjectDB, its item and recipe lists and their counts, invalidates the cache on any change,
 * then ticks the cache with the OpenCapture delegate. OpenCapture hands back a lazy iterator,
 * Capture, whose every step rechecks that the registry is unchanged and throws
 * InvalidDataException otherwise. Update also logs each new retry and each state transition once,
 * and BeginSession resets the tracking for a new session.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Logging;
using PRILERO.Core.Catalog;
using Object = UnityEngine.Object;

namespace PRILERO.Catalog;
internal sealed class LoadedCatalogHost : System.IDisposable
{
    private readonly ManualLogSource log;
    private readonly CatalogCache cache = new();
    private readonly System.Func<IEnumerable<CatalogFact>> open;
    private ObjectDB database;
    private List<UnityEngine.GameObject> itemList;
    private List<Recipe> recipeList;
    private int itemCount;
    private int recipeCount;
    private bool active;
    private int reportedRetries;
    private CatalogState reported;
    /// <summary>
    /// Non-null only while the host is active and the cache has given up, in which case it carries
    /// the cache's diagnostic.
    /// </summary>
    internal string GaveUp => active && cache.GaveUp ? cache.Diagnostic : null;

    internal CatalogSnapshot Current => cache.Current;

    /// <summary>
    /// The capture delegate is created once here and handed to every cache Tick; it reads the
    /// tracked fields that Update sets, not ObjectDB directly.
    /// </summary>
    internal LoadedCatalogHost(ManualLogSource log) { this.log = log; open = OpenCapture; }
    /// <summary>
    /// Forgets the tracked database and lists so the next active Update sees a change and
    /// invalidates; reported is synced to the cache's new state so the session start itself is not
    /// logged as a transition.
    /// </summary>
    internal void BeginSession(bool isActive)
    {
        active = isActive;
        database = null;
        itemList = null;
        recipeList = null;
        cache.BeginSession(isActive);
        reported = cache.State;
    }
    internal void Invalidate() => cache.Invalidate();
    internal void Update()
    {
        // Inactive sessions still tick the cache, but skip ObjectDB tracking and all logging.
        if (!active)
        {
            cache.Tick(open);
            return;
        }
        var db = ObjectDB.instance;
        var items = db ? db.m_items : null;
        var recipes = db ? db.m_recipes : null;
        // Change detection uses reference identity plus counts, so an item appended to the same
        // list, say growing from 400 to 401 entries, still invalidates the cache even though the
        // list object is unchanged.
        if (!ReferenceEquals(database, db)
            || !ReferenceEquals(itemList, items)
            || !ReferenceEquals(recipeList, recipes)
            || itemCount != (items?.Count ?? 0)
            || recipeCount != (recipes?.Count ?? 0))
        {
            database = db;
            itemList = items;
            recipeList = recipes;
            itemCount = items?.Count ?? 0;
            recipeCount = recipes?.Count ?? 0;
            cache.Invalidate();
        }
        cache.Tick(open);
        // Warns once per increase of the cache's retry counter, then records the new count so the
        // same retry is not reported again.
        if (cache.Retries > reportedRetries)
            log.LogWarning("Loaded catalog rejected: " + cache.Diagnostic);
        reportedRetries = cache.Retries;
        // State logging fires only on transitions: a Loaded transition reports sizes and
        // fingerprint, a Rejected one the diagnostic.
        if (reported == cache.State) return;
        reported = cache.State;
        if (reported == CatalogState.Loaded)
            log.LogInfo($"Loaded catalog: {cache.Current.Items.Count} items, {cache.Current.Recipes.Count} recipes, "
                + $"{cache.Current.ScalarBytes} UTF-8 scalar bytes, SHA-256 {cache.Current.Fingerprint}. Classification pending.");
        else if (reported == CatalogState.Rejected)
            log.LogWarning("Loaded catalog rejected: " + cache.Diagnostic);
    }
    /// <summary>
    /// Returns null when there is no live database, when either list is missing, or when the item
    /// list is empty; otherwise the iterator is returned unstarted, so none of Capture runs until
    /// the cache enumerates it.
    /// </summary>
    private IEnumerable<CatalogFact> OpenCapture()
    {
        return database && itemList != null && recipeList != null && itemCount > 0
            ? Capture(database, itemList, recipeList) : null;
    }
    private IEnumerable<CatalogFact> Capture(ObjectDB db, List<UnityEngine.GameObject> items,
                                             List<Recipe> recipes)
    {
        // The caps use the counts recorded by Update and are checked on the first MoveNext, not
        // when OpenCapture returns.
        if (itemCount > 16384 || recipeCount > 32768)
            throw new InvalidDataException("Loaded registry exceeds catalog caps.");
        // Counts are fixed here; because the iterator can resume after other code has run, each
        // step below rechecks that the same ObjectDB is still the singleton, holds the same list
        // objects and that neither count moved, and aborts the whole capture otherwise.
        int expectedItems = items.Count, expectedRecipes = recipes.Count;
        yield return Fact(CatalogFactKind.Game, "game", "version",
            Version.GetVersionString());
        for (int index = 0; index < expectedItems; index++)
        {
            if (!db || !ReferenceEquals(ObjectDB.instance, db) || !ReferenceEquals(db.m_items, items)
                || !ReferenceEquals(db.m_recipes, recipes) || items.Count != expectedItems
                || recipes.Count != expectedRecipes)
                throw new InvalidDataException("Loaded registry changed during capture.");
            var item = items[index];
            // Unity's bool conversion treats destroyed objects as false, so a destroyed entry is
            // rejected like a null one.
            if (!item)
                throw new InvalidDataException("Null/destroyed item registration.");
            var drop = item.GetComponent<ItemDrop>();
            // An item without an ItemDrop does not fail the capture; it becomes a Diagnostic fact
            // and its item facts are skipped.
            if (!drop)
            {
                yield return Fact(CatalogFactKind.Diagnostic, item.name,
                    "reason", "registered-without-itemdrop");
                continue;
            }
            var shared = drop.m_itemData?.m_shared ?? throw new InvalidDataException(
                "Registered ItemDrop lacks shared facts.");
            bool hasIcon = false;
            // More than 64 icons aborts the capture; otherwise hasIcon is true when any entry is a
            // live object, so [null, icon] gives true.
            var icons = shared.m_icons;
            if (icons != null)
            {
                if (icons.Length > 64)
                    throw new InvalidDataException("Item icon array exceeds bounded adapter work.");
                for (int i = 0; i < icons.Length; i++)
                    if (icons[i]) { hasIcon = true; break; }
            }
            // The pairs are copied into a mutable list so CaptureAttack can append attack keys
            // before the item fact is built.
            var values = new List<KeyValuePair<string, string>>(Fact(CatalogFactKind.Item, item.name,
                "nameKey", shared.m_name,
                "type", shared.m_itemType,
                "skill", shared.m_skillType,
                "hasIcon", hasIcon,
                "maxStack", shared.m_maxStackSize,
                "maxQuality", shared.m_maxQuality,
                "quest", shared.m_questItem,
                "teleportable", shared.m_teleportable,
                "value", shared.m_value,
                "weight", shared.m_weight,
                "ammoType", shared.m_ammoType,
                "foodHealth", shared.m_food,
                "foodStamina", shared.m_foodStamina,
                "foodEitr", shared.m_foodEitr,
                "foodBurnTime", shared.m_foodBurnTime,
                "isDrink", shared.m_isDrink,
                "consumeEffect", shared.m_consumeStatusEffect
                    ? shared.m_consumeStatusEffect.name : "",
                "buildTable", shared.m_buildPieces ? shared.m_buildPieces.name : "").Values);
            CaptureAttack(values, "primary", shared.m_attack);
            CaptureAttack(values, "secondary", shared.m_secondaryAttack);
            yield return new CatalogFact(CatalogFactKind.Item, item.name, values);
        }
        var identity = new CatalogRecipeIdentity();
        for (int index = 0; index < expectedRecipes; index++)
        {
            if (!db || !ReferenceEquals(ObjectDB.instance, db) || !ReferenceEquals(db.m_items, items)
                || !ReferenceEquals(db.m_recipes, recipes) || items.Count != expectedItems
                || recipes.Count != expectedRecipes)
                throw new InvalidDataException("Loaded registry changed during capture.");
            var recipe = recipes[index];
            if (!recipe)
                throw new InvalidDataException("Null/destroyed recipe registration.");
            string recipeId = recipe.name;
            var resources = recipe.m_resources;
            // A recipe with no resource array or with more than 256 entries aborts the capture
            // rather than producing a partial recipe.
            if (resources == null || resources.Length > 256)
                throw new InvalidDataException("Missing/bounded recipe resources.");
            // The recipe fact is built but not yielded yet; with no crafting station, station is
            // an empty string and stationUpgrader is false through the short-circuit.
            var recipeFact = Fact(CatalogFactKind.Recipe, recipeId,
                "output", ItemName(recipe.m_item),
                "enabled", recipe.m_enabled,
                "outputAmount", recipe.m_amount,
                "upgradeOnly", recipe.m_noCraftOnlyUpgrade,
                "station", recipe.m_craftingStation
                    ? recipe.m_craftingStation.gameObject.name : "",
                "stationUpgrader", recipe.m_craftingStation
                    && recipe.m_craftingStation.m_upgrader,
                "anyIngredient", recipe.m_requireOnlyOneIngredient);
            // Build complete recipe group before yielding its first fact.
            var requirements = new List<CatalogFact>(resources.Length);
            yield return null;
            for (int j = 0; j < resources.Length; j++)
            {
                if (!db || !ReferenceEquals(ObjectDB.instance, db) || !ReferenceEquals(db.m_items, items)
                    || !ReferenceEquals(db.m_recipes, recipes) || items.Count != expectedItems
                    || recipes.Count != expectedRecipes)
                    throw new InvalidDataException("Loaded registry changed during capture.");
                // Besides the registry, the recipe itself must stay alive and keep the same
                // resource array while its requirements are read.
                if (!recipe || !ReferenceEquals(recipe.m_resources, resources))
                    throw new InvalidDataException("Recipe changed during capture.");
                var req = resources[j];
                if (req == null)
                    throw new InvalidDataException("Null recipe requirement; complete recipe cannot be established.");
                // Requirement identities are their positions as invariant strings, "0", "1" and so
                // on, tied to their recipe through the recipe field.
                requirements.Add(Fact(CatalogFactKind.Requirement, j.ToString(CultureInfo.InvariantCulture),
                    "recipe", recipeId,
                    "input", ItemName(req.m_resItem),
                    "amount", req.m_amount,
                    "upgradeAmount", req.m_amountPerLevel,
                    "upgraderResource", req.m_upgraderResource));
                yield return null;
            }
            // A final check after the last requirement, before CatalogRecipeIdentity receives the
            // recipe fact and its full requirement list together.
            if (!db || !ReferenceEquals(ObjectDB.instance, db) || !ReferenceEquals(db.m_items, items)
                || !ReferenceEquals(db.m_recipes, recipes) || items.Count != expectedItems
                || recipes.Count != expectedRecipes)
                throw new InvalidDataException("Loaded registry changed during capture.");
            foreach (var fact in identity.Add(recipeFact, requirements)) yield return fact;
        }
        // Rechecks once more after the last recipe, so a change made after the final resumed step
        // still fails the capture before enumeration completes.
        if (!db || !ReferenceEquals(ObjectDB.instance, db) || !ReferenceEquals(db.m_items, items)
            || !ReferenceEquals(db.m_recipes, recipes) || items.Count != expectedItems
            || recipes.Count != expectedRecipes)
            throw new InvalidDataException("Loaded registry changed during capture.");
    }
    private static void CaptureAttack(List<KeyValuePair<string, string>> values, string prefix,
                                      Attack attack)
    {
        // Only projectile attacks that consume the item are recorded; any other attack adds no
        // keys.
        if (attack == null || attack.m_attackType != Attack.AttackType.Projectile || !attack.m_consumeItem)
            return;
        var projectile = attack.m_attackProjectile ? attack.m_attackProjectile.GetComponent<Projectile>() : null;
        if (!projectile) return;
        var onHit = projectile.m_spawnOnHit;
        var area = onHit ? onHit.GetComponent<Aoe>() : null;
        var smoke = onHit ? onHit.GetComponent<SmokeSpawner>() : null;
        void Add(string key, object value)
        {
            // Keys get the prefix, so the primary attack's projectile count is stored as
            // primaryProjectiles.
            values.Add(new(prefix + key,
                System.Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""));
        }
        Add("AttackType", attack.m_attackType);
        Add("ConsumesItem", attack.m_consumeItem);
        Add("Projectiles", attack.m_projectiles);
        Add("ProjectileBursts", attack.m_projectileBursts);
        Add("RecoversItem", projectile.m_respawnItemOnHit);
        Add("ProjectileArea", projectile.m_aoe);
        Add("ImpactChance", projectile.m_spawnOnHitChance);
        Add("ImpactCount", projectile.m_spawnCount);
        Add("ImpactTerrain", projectile.m_spawnOnTerrain);
        Add("ImpactCharacters", projectile.m_spawnOnCharacters);
        Add("ImpactObjects", projectile.m_spawnOnWearNTear);
        // The area radius counts only when the Aoe is enabled and the spawn-on-hit object is
        // itself active; otherwise 0 is stored.
        Add("ImpactArea", area && area.enabled && onHit.activeSelf ? area.m_radius : 0f);
        Add("ImpactSmoke", smoke && smoke.enabled && onHit.activeSelf && smoke.m_smokePrefab
            ? smoke.m_smokePrefab.name : "");
        Add("SmokeInterval", smoke ? smoke.m_interval : 0f);
    }
    /// <summary>
    /// Missing or destroyed items map to an empty string.
    /// </summary>
    private static string ItemName(ItemDrop item) => item ? item.gameObject.name : "";
    /// <summary>
    /// Arguments must alternate key and value, in an even count; each value is formatted with the
    /// invariant culture and null becomes empty, so Fact(kind, id, "maxStack", 50, "weight", 0.5f)
    /// gives (maxStack, 50) and (weight, 0.5) on any locale.
    /// </summary>
    private static CatalogFact Fact(CatalogFactKind kind, string identity, params object[] values)
    {
        var pairs = new List<KeyValuePair<string, string>>(values.Length / 2);
        for (int index = 0; index < values.Length; index += 2)
            pairs.Add(new((string)values[index], System.Convert.ToString(values[index + 1],
                CultureInfo.InvariantCulture) ?? ""));
        return new(kind, identity, pairs);
    }
    /// <summary>
    /// Clears active before disposing the cache, so GaveUp reads null afterwards.
    /// </summary>
    public void Dispose() { active = false; cache.Dispose(); }
}
