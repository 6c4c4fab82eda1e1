/*
 * Watches the live ObjectDB and feeds a lazily evaluated stream of catalog facts about its items
 * and recipes to a CatalogCache, logging progress and rejections. Each Update compares the
 * database, its item and recipe lists and their counts with the last snapshot. Any difference
 * records a restart reason and invalidates the cache, and then the cache is ticked with
 * OpenCapture. Capture is an iterator that re-verifies that snapshot before each item, recipe and
 * requirement, and throws rather than continue over a changed registry. BeginSession sets whether
 * capture runs at all, and Dispose turns it off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Logging;
using UnityEngine;
using PRILERO.Core;
using PRILERO.Core.Catalog;

namespace PRILERO.Catalog;

/// <summary>Bounded, mechanism-gated adapter from loaded Valheim identities to
/// the privileged .NET cache. Captured JSON remains immutable.</summary>
internal sealed class LoadedCatalogHost : IDisposable
{
    private readonly ManualLogSource log;
    private readonly CatalogCache cache = new(null, null, null, 3, 3d);
    /// <summary>
    /// One delegate instance, created in the constructor and passed to every cache Tick.
    /// </summary>
    private readonly Func<IEnumerable<CatalogFact>> open;
    /// <summary>
    /// Snapshot of the registry as last seen by Update: the database, both list references and
    /// their counts. Any mismatch on the next Update invalidates the cache.
    /// </summary>
    private ObjectDB database;
    private List<GameObject> itemList;
    private List<Recipe> recipeList;
    private int itemCount;
    private int recipeCount;
    private bool active;
    /// <summary>
    /// Retry count as of the last Update, so a rejection warning is logged only when the count
    /// moves.
    /// </summary>
    private int reportedRetries;
    private readonly RestartWatch restarts = new("The item catalog");
    /// <summary>
    /// Cache state as of the last Update. Completion and failure are logged only on a change from
    /// this value.
    /// </summary>
    private CatalogState reported;

    internal LoadedCatalogHost(ManualLogSource log)
    {
        this.log = log;
        open = OpenCapture;
    }

    /// <summary>The cached catalog, or why there is none — held long enough to say once
    /// when it can never be had, in place of retrying and warning every second forever.</summary>
    internal string GaveUp => active && cache.GaveUp ? cache.Diagnostic : null;

    internal double RetryInSeconds => cache.RetryInSeconds;
    internal CatalogSnapshot Current => cache.Current;

    /// <summary>Attack's nullable members demand explicit absence. Storage and
    /// intervals are captured regardless of mutable enabled/activeSelf state.</summary>
    private static void CaptureAttack(List<KeyValuePair<string, string>> values, string prefix, Attack attack)
    {
        // Non-projectile attacks, attacks that don't consume the item, and projectiles without a
        // Projectile component add no keys at all.
        if (attack == null || attack.m_attackType != Attack.AttackType.Projectile ||
            !attack.m_consumeItem) return;
        Projectile projectile = attack.m_attackProjectile
            ? attack.m_attackProjectile.GetComponent<Projectile>() : null;
        if (!projectile) return;
        GameObject impact = projectile.m_spawnOnHit;
        Aoe aoe = impact ? impact.GetComponent<Aoe>() : null;
        SmokeSpawner smoke = impact ? impact.GetComponent<SmokeSpawner>() : null;
        // Keys are prefix plus name, e.g. "primary" + "Projectiles" gives "primaryProjectiles".
        // Values use invariant culture, so 0.5 is always written as "0.5".
        void add(string key, object value) => values.Add(new KeyValuePair<string, string>(
            prefix + key, Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""));
        add("AttackType", attack.m_attackType); add("ConsumesItem", attack.m_consumeItem);
        add("Projectiles", attack.m_projectiles);
        add("ProjectileBursts", attack.m_projectileBursts);
        add("RecoversItem", projectile.m_respawnItemOnHit);
        add("ProjectileArea", projectile.m_aoe);
        add("ImpactChance", projectile.m_spawnOnHitChance);
        add("ImpactCount", projectile.m_spawnCount);
        add("ImpactTerrain", projectile.m_spawnOnTerrain);
        add("ImpactCharacters", projectile.m_spawnOnCharacters);
        add("ImpactObjects", projectile.m_spawnOnWearNTear);
        // Zero when there is no Aoe, when it is disabled, or when the impact object is inactive.
        add("ImpactArea", aoe && aoe.enabled && impact.activeSelf ? aoe.m_radius : 0f);
        add("ImpactSmoke", smoke && smoke.enabled && impact.activeSelf && smoke.m_smokePrefab
            ? smoke.m_smokePrefab.name : "");
        add("SmokeInterval", smoke ? smoke.m_interval : 0f);
    }

    /// <summary>
    /// Gives an empty string when the item reference is missing or destroyed.
    /// </summary>
    private static string ItemName(ItemDrop item) => item ? item.gameObject.name : "";

    /// <summary>
    /// Values alternate key, value, key, value. Each key must be a string, so ("a", 1, "b", true)
    /// gives the pairs a=1 and b=True.
    /// </summary>
    private static CatalogFact Fact(CatalogFactKind kind, string identity, params object[] values)
    {
        List<KeyValuePair<string, string>> text = new(values.Length / 2);
        for (int i = 0; i < values.Length; i += 2)
            text.Add(new KeyValuePair<string, string>((string)values[i],
                Convert.ToString(values[i + 1], CultureInfo.InvariantCulture) ?? ""));
        return new CatalogFact(kind, identity, text);
    }

    internal void BeginSession(bool isActive)
    {
        // Capture references are cleared while the counts are kept. A null database always differs
        // from a live one, so the next active Update invalidates and restarts capture.
        active = isActive;
        database = null; itemList = null; recipeList = null;
        cache.BeginSession(isActive);
        // Taking the fresh state as already reported keeps the reset itself from being logged.
        reported = cache.State;
        restarts.Reset();
    }

    internal void Invalidate()
    {
        // The reason is noted before cache.Invalidate, so NoteRestart reads the state the
        // interrupted work was in.
        NoteRestart("the item registry was updated");
        cache.Invalidate();
    }

    private void NoteRestart(string why)
    {
        // Only an invalidation that lands mid-capture or mid-build counts as a restart.
        // Invalidating an idle, finished or failed cache is not recorded.
        switch (cache.State)
        {
            case CatalogState.Capturing:
            case CatalogState.Building:
                restarts.Restarted(Time.realtimeSinceStartupAsDouble, why);
                break;
        }
    }

    internal void Update()
    {
        // While inactive, database stays null after BeginSession, so OpenCapture returns null.
        if (!active) { cache.Tick(open); return; }
        ObjectDB db = ObjectDB.instance;
        List<GameObject> items = db ? db.m_items : null;
        List<Recipe> recipes = db ? db.m_recipes : null;
        if (!ReferenceEquals(database, db) || !ReferenceEquals(itemList, items) ||
            !ReferenceEquals(recipeList, recipes) || itemCount != (items?.Count ?? 0) ||
            recipeCount != (recipes?.Count ?? 0))
        {
            // Reasons are checked in order: database, item count, recipe count, then list
            // identity. With 100 items stored and 120 now present, the reason reads "the item
            // count changed (100 → 120)".
            NoteRestart(!ReferenceEquals(database, db) ? "the item database was replaced"
                : itemCount != (items?.Count ?? 0)
                    ? $"the item count changed ({itemCount} → {items?.Count ?? 0})"
                : recipeCount != (recipes?.Count ?? 0)
                    ? $"the recipe count changed ({recipeCount} → {recipes?.Count ?? 0})"
                : "the item or recipe list was replaced");
            database = db;
            itemList = items;
            recipeList = recipes;
            itemCount = items?.Count ?? 0;
            recipeCount = recipes?.Count ?? 0;
            cache.Invalidate();
        }
        cache.Tick(open);
        string restarted = restarts.Poll(Time.realtimeSinceStartupAsDouble);
        if (restarted != null) log.LogWarning(restarted);

        // A warning is logged whenever the retry count changes to a nonzero value.
        bool rejected = cache.Retries != reportedRetries && cache.Retries > 0;
        if (rejected) log.LogWarning($"Loaded catalog rejected: {cache.Diagnostic}");
        reportedRetries = cache.Retries;

        if (reported == cache.State) return;
        reported = cache.State;
        // On reaching FactsReady, the counts, size, fingerprint and timings are logged, followed
        // by any message restarts.Finished returns.
        if (reported == CatalogState.FactsReady)
        {
            log.LogInfo($"Loaded catalog: {cache.Current.Items.Count} items, {cache.Current.Recipes.Count} recipes, " +
                $"{cache.Current.ScalarBytes} UTF-8 scalar bytes, SHA-256 {cache.Current.Fingerprint}. " +
                $"Capture {cache.LastCaptureWorkMilliseconds:F0} ms of work over " +
                $"{cache.LastCaptureElapsedMilliseconds / 1000d:F1} s, build {cache.LastBuildMilliseconds:F0} ms. Classification pending.");
            string restored = restarts.Finished(Time.realtimeSinceStartupAsDouble);
            if (restored != null) log.LogInfo(restored);
        }
        else if (reported == CatalogState.Failed && !rejected)
            log.LogWarning($"Loaded catalog rejected: {cache.Diagnostic}");
    }

    private IEnumerable<CatalogFact> OpenCapture()
    {
        // Returns null, giving no capture, until Update has snapshotted a live database with at
        // least one item.
        if (!database || itemList == null || recipeList == null || itemCount <= 0) return null;
        return Capture(database, itemList, recipeList);
    }

    private IEnumerable<CatalogFact> Capture(ObjectDB db, List<GameObject> items, List<Recipe> recipes)
    {
        // Recheck every iteration: registration is explicitly post-startup and
        // may complete while low-rate work waits for its slice.
        if (itemCount > 16384 || recipeCount > 32768)
            throw new InvalidDataException("Loaded registry exceeds catalog caps.");
        int expectedItems = items.Count;
        int expectedRecipes = recipes.Count;
        // Throws if the database was destroyed or replaced, either list was swapped, or either
        // count moved since capture began.
        void check()
        {
            if (!db || !ReferenceEquals(ObjectDB.instance, db) || !ReferenceEquals(db.m_items, items) ||
                !ReferenceEquals(db.m_recipes, recipes) ||
                items.Count != expectedItems || recipes.Count != expectedRecipes)
                throw new InvalidDataException("Loaded registry changed during capture.");
        }
        // The first fact is always the game version definition.
        yield return Fact(CatalogFactKind.Definition, "game", "version", Version.GetVersionString(false));
        for (int i = 0; i < expectedItems; i++)
        {
            check();
            GameObject prefab = items[i];
            if (!prefab) throw new InvalidDataException("Null/destroyed item registration.");
            ItemDrop item = prefab.GetComponent<ItemDrop>();
            if (!item)
            {
                // A prefab registered without an ItemDrop is recorded as omitted
                // rather than aborting capture.
                yield return Fact(CatalogFactKind.RegistrationOmitted, prefab.name,
                    "reason", "registered-without-itemdrop");
                continue;
            }
            ItemDrop.ItemData.SharedData shared = item.m_itemData?.m_shared
                ?? throw new InvalidDataException("Registered ItemDrop lacks shared facts.");
            Sprite[] icons = shared.m_icons;
            bool has = false;
            if (icons != null)
            {
                // Icon arrays over 64 entries abort capture. Otherwise hasIcon is true if any
                // entry is a live sprite.
                if (icons.Length > 64) throw new InvalidDataException("Item icon array exceeds bounded adapter work.");
                for (int j = 0; j < icons.Length; j++)
                    if (icons[j]) { has = true; break; }
            }
            // The pairs of an Item fact are copied into a list so both attack blocks can be
            // appended before the final Item fact is emitted.
            List<KeyValuePair<string, string>> values = new(Fact(CatalogFactKind.Item, prefab.name,
                "nameKey", shared.m_name, "type", shared.m_itemType, "skill", shared.m_skillType,
                "hasIcon", has, "maxStack", shared.m_maxStackSize, "maxQuality", shared.m_maxQuality,
                "quest", shared.m_questItem, "teleportable", shared.m_teleportable,
                "value", shared.m_value, "weight", shared.m_weight, "ammoType", shared.m_ammoType,
                "foodHealth", shared.m_food, "foodStamina", shared.m_foodStamina,
                "foodEitr", shared.m_foodEitr, "foodBurnTime", shared.m_foodBurnTime,
                "isDrink", shared.m_isDrink,
                "consumeEffect", shared.m_consumeStatusEffect
                    ? shared.m_consumeStatusEffect.name : "",
                "buildTable", shared.m_buildPieces ? shared.m_buildPieces.name : ""
            ).Values);
            CaptureAttack(values, "primary", shared.m_attack);
            CaptureAttack(values, "secondary", shared.m_secondaryAttack);
            yield return new CatalogFact(CatalogFactKind.Item, prefab.name, values);
        }
        CatalogRecipeIdentity tracker = new();
        for (int i = 0; i < expectedRecipes; i++)
        {
            check();
            Recipe recipe = recipes[i];
            if (!recipe) throw new InvalidDataException("Null/destroyed recipe registration.");
            string recipeName = recipe.name;
            Piece.Requirement[] requirements = recipe.m_resources;
            if (requirements == null || requirements.Length > 256)
                throw new InvalidDataException("Missing/bounded recipe resources.");
            // stationUpgrader is false when the recipe has no crafting station.
            CatalogFact recipeFact = Fact(CatalogFactKind.Recipe, recipeName,
                "output", ItemName(recipe.m_item), "enabled", recipe.m_enabled,
                "outputAmount", recipe.m_amount,
                "upgradeOnly", recipe.m_noCraftOnlyUpgrade,
                "station", recipe.m_craftingStation
                    ? recipe.m_craftingStation.gameObject.name : "",
                "stationUpgrader",
                recipe.m_craftingStation && recipe.m_craftingStation.m_upgrader,
                "anyIngredient", recipe.m_requireOnlyOneIngredient);
            List<CatalogFact> requirementsList = new(requirements.Length);
            // Yields a null step with no fact, here and after each requirement, so a recipe with n
            // requirements takes n + 1 steps before its facts appear.
            yield return null;
            for (int j = 0; j < requirements.Length; j++)
            {
                check();
                // Also aborts if the recipe was destroyed or its resource array replaced while
                // capture waited between steps.
                if (!recipe || !ReferenceEquals(recipe.m_resources, requirements))
                    throw new InvalidDataException("Recipe changed during capture.");
                Piece.Requirement requirement = requirements[j];
                if (requirement == null) throw new InvalidDataException(
                    "Null recipe requirement; complete recipe cannot be established.");
                // A requirement's identity is its index in the recipe, as "0", "1" and so on. The
                // owning recipe's name goes into the "recipe" value.
                requirementsList.Add(Fact(CatalogFactKind.Requirement, j.ToString(CultureInfo.InvariantCulture),
                    "recipe", recipeName, "input", ItemName(requirement.m_resItem),
                    "amount", requirement.m_amount,
                    "upgradeAmount", requirement.m_amountPerLevel,
                    "upgraderResource", requirement.m_upgraderResource));
                yield return null;
            }
            check();
            // Recipe facts are emitted only after all their requirements are gathered. The recipe
            // and its requirements go to the identity tracker, and whatever facts it returns are
            // emitted.
            foreach (CatalogFact fact in tracker.Add(recipeFact, requirementsList))
                yield return fact;
        }
        // A last check after the final recipe catches a change made while the tracker's facts were
        // being emitted.
        check();
    }

    public void Dispose()
    {
        // GaveUp reports null from now on, since it requires active.
        active = false;
        cache.Dispose();
    }
}
