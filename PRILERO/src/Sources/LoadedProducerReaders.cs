/*
 * Turns a loaded producer prefab into a stream of LoadedSourceFact records describing what items
 * it can yield: trader purchases, incinerator exchanges, wisp lure output, sap collection and
 * breeding offspring. Read looks up each producer component and hands off to one reader per
 * component found. Each reader emits Acquisition facts for obtainable items, RecipeEdge facts for
 * exchange inputs, and Coverage facts for cases it cannot model. Every reader is an iterator, so
 * nothing runs until enumeration. Between steps the caller's check action runs, and the Alive and
 * Io helpers throw InvalidDataException if the component or its lists were destroyed, replaced or
 * resized while the iterator was suspended.
 */
using System;
using System.Collections.Generic;
using PRILERO.Core.Classification;

namespace PRILERO.Sources;

internal static class LoadedProducerReaders
{
    /// <summary>
    /// Caps trader stock entries, incinerator conversions and summed incinerator requirements.
    /// Exceeding it throws MalformedDefinitionException for stock and conversions, but only
    /// degrades to Coverage gaps for the requirement total.
    /// </summary>
    private const int MaxNestedEntries = 256;

    /// <summary>
    /// Lazy iterator: the first check and the null test run on the first MoveNext, not at call
    /// time. The final check runs only if the caller enumerates to the end.
    /// </summary>
    internal static IEnumerable<LoadedSourceFact> Read(UnityEngine.GameObject? prefab, string id, bool active, Action check)
    {
        check();
        // Unity's overloaded bool conversion treats a destroyed object as false, so both null and
        // destroyed prefabs throw here.
        if (!prefab) throw new System.IO.InvalidDataException("Null/destroyed loaded producer definition.");
        var trader = prefab!.GetComponent<Trader>();
        var incinerator = prefab.GetComponent<Incinerator>();
        var lure = prefab.GetComponent<WispSpawner>();
        var collector = prefab.GetComponent<SapCollector>();
        var breeding = prefab.GetComponent<Procreation>();
        // Readers run in trader, incinerator, lure, collector, breeding order, so a prefab with
        // several components yields all their facts in that sequence.
        if (trader != null) foreach (var fact in Purchases(trader, id, active, check)) yield return fact;
        if (incinerator != null) foreach (var fact in Exchanges(incinerator, id, active, check)) yield return fact;
        if (lure != null) foreach (var fact in Wisps(lure, id, active, check)) yield return fact;
        if (collector != null) foreach (var fact in Sap(collector, id, active, check)) yield return fact;
        if (breeding != null) foreach (var fact in Breeding(breeding, id, active, check)) yield return fact;
        check();
    }

    /// <summary>
    /// Emits facts indexed id:trade:i, one stock entry at a time. An entry without a prefab becomes
    /// Coverage, worded as a player-key purchase when m_buyKey is non-empty, otherwise as a missing
    /// item.
    /// </summary>
    private static IEnumerable<LoadedSourceFact> Purchases(Trader trader, string id, bool active, Action check)
    {
        Alive(trader, check);
        // A null stock list is reported as one gap rather than thrown, and ends this reader.
        if (trader.m_items is not { } entries) { yield return Coverage(id + ":trade", "gap: missing trader stock list; store faults"); yield break; }
        if (entries.Count > MaxNestedEntries) throw new MalformedDefinitionException("Trader stock bound exceeded.");
        // Count is captured once so Io can detect the list growing or shrinking while the iterator
        // is suspended at a yield.
        int count = entries.Count;
        for (int i = 0; i < count; i++)
        {
            // Re-verified before each read because caller code can run between yields and mutate
            // the trader.
            Io(trader, entries, count, check);
            var item = entries[i];
            string tradeId = id + ":trade:" + i;
            if (item is null) throw new MalformedDefinitionException("Null trader stock entry.");
            string detail = "price=" + item.m_price + "; currency=StoreGui.m_coinPrefab (client store UI; not read, no currency biome); worldKey=" + Clean(item.m_requiredGlobalKey) + " (recorded, ignored for origin); playerBuyKey=" + Clean(item.m_buyKey) + "; playerIncrementKey=" + Clean(item.m_incrementKey);
            if (!item.m_prefab) { yield return Coverage(tradeId, (string.IsNullOrEmpty(item.m_buyKey) ? "gap: missing purchase item; " : "player-key purchase without inventory output; ") + detail); continue; }
            var shared = item.m_prefab.m_itemData?.m_shared;
            // With no shared item data the amount is 0, which later forces the Acquisition to be
            // ineligible.
            int amount = shared == null ? 0 : LoadedProducerSemantics.PurchaseAmount(item.m_stack, shared.m_maxStackSize, item.m_price);
            // The name must resolve through ObjectDB to a prefab carrying ItemDrop. Otherwise it
            // stays empty and Acquisition turns the row into a Coverage gap.
            var named = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item.m_prefab.name) : null;
            string result = named && named.GetComponent<ItemDrop>() ? named.name : "";
            yield return Acquisition(tradeId, result, id, "purchase", detail + "; stack=" + item.m_stack + " capped by maxStack=" + (shared?.m_maxStackSize ?? 0), amount, active && trader.enabled && amount > 0);
        }
        // A last check confirms the stock was unchanged after the final yield.
        Io(trader, entries, count, check);
    }

    /// <summary>
    /// Runs two passes. The first snapshots each conversion and its requirement list into tracked,
    /// builds a shape for each fully valid conversion, and decides whether priority reachability
    /// can be computed at all. The second emits per-conversion input edges, shadow gaps and an
    /// Acquisition, then handles the default result.
    /// </summary>
    private static IEnumerable<LoadedSourceFact> Exchanges(Incinerator machine, string id, bool active, Action check)
    {
        Alive(machine, check);
        string idBase = id + ":incinerate";
        var conversions = machine.m_conversions;
        // Awake requires non-null; the sort also dereferences ignored switch/container/effect/lever/view references.
        bool awakeSafe = machine.m_incinerateSwitch && machine.m_container && machine.m_lightingAOEs && machine.m_leverAnim && machine.GetComponent<ZNetView>();
        bool completeExchanges = active && machine.enabled && awakeSafe && conversions != null;
        if (!awakeSafe) yield return Coverage(idBase + ":wiring", "gap: missing switch/container/effect/lever/view reference; incineration faults");
        if (conversions == null) yield return Coverage(idBase, "gap: missing conversion list; Awake sort faults");
        else if (conversions.Count > MaxNestedEntries) throw new MalformedDefinitionException("Incinerator conversion bound exceeded.");
        // A null list gives count 0, so both loops are skipped and only the gaps above and the
        // default result remain.
        int count = conversions?.Count ?? 0;
        // The snapshot lets Io detect a swapped conversion, a replaced requirement list or a
        // changed requirement count between yields.
        var tracked = new (Incinerator.IncineratorConversion? c, System.Collections.Generic.List<Incinerator.Requirement>? r, int n)[count];
        var shapes = new IncineratorConversionShape?[count];
        // Stays true only if the machine is complete and every conversion is non-null, has a
        // requirement list, keeps the running total within the bound and yields a safe shape.
        bool priorityRaceSafe = completeExchanges;
        long totalRequirements = 0;
        for (int i = 0; i < count; i++)
        {
            // Passing i checks only the entries already snapshotted, since later slots of tracked
            // are still empty.
            Io(machine, conversions, count, tracked, i, check);
            var conversion = conversions![i];
            if (conversion == null) { tracked[i] = (null, null, 0); priorityRaceSafe = false; yield return Coverage(idBase + ":" + i, "gap: null conversion; Awake sort faults"); continue; }
            var requirements = conversion.m_requirements;
            tracked[i] = (conversion, requirements, requirements?.Count ?? 0);
            totalRequirements += tracked[i].n;
            // Once the running total passes 256, this and every later conversion skip shape
            // building. For example, three lists of 100 pass at 100 and 200 but stop at 300. The
            // null yield hands control back without a fact.
            if (requirements == null || totalRequirements > MaxNestedEntries) { priorityRaceSafe = false; yield return null; continue; }
            // This is a plain reference test on m_result. Each requirement also needs named shared
            // data and a positive amount, or the whole conversion is unsafe.
            bool safeShape = conversion.m_result != null;
            var pairs = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>(requirements.Count);
            foreach (var requirement in requirements)
            {
                var shared = requirement != null && requirement.m_resItem ? requirement.m_resItem.m_itemData?.m_shared : null;
                if (shared == null || string.IsNullOrEmpty(shared.m_name) || requirement!.m_amount <= 0) safeShape = false;
                else pairs.Add(new System.Collections.Generic.KeyValuePair<string, int>(shared.m_name, requirement.m_amount));
            }
            // Unsafe conversions leave a null slot. The short-circuit on the next line keeps Safe
            // from being read on null.
            shapes[i] = safeShape ? new IncineratorConversionShape(conversion.m_priority, conversion.m_requireOnlyOneIngredient, pairs) : null;
            priorityRaceSafe &= safeShape && shapes[i]!.Safe;
            yield return null;
        }
        // The bound gap takes precedence, so at most one of these two gaps is emitted.
        if (totalRequirements > MaxNestedEntries) yield return Coverage(idBase + ":bound", "gap: more than " + MaxNestedEntries + " total requirements; reachability unsupported");
        else if (completeExchanges && !priorityRaceSafe) yield return Coverage(idBase + ":unsafe", "gap: a conversion can fault or discard items (null/non-positive/empty AND); every conversion unsupported");
        // Non-null only when priorityRaceSafe holds, which implies every slot was filled.
        // Otherwise every reachability test below is false.
        var reachabilityShapes = priorityRaceSafe ? Array.ConvertAll(shapes, x => x!) : null;
        for (int i = 0; i < count; i++)
        {
            // Passing count checks every snapshot entry, since the first pass has filled them all.
            Io(machine, conversions, count, tracked, count, check);
            var conversion = tracked[i].c;
            // Null conversions were already reported in the first pass.
            if (conversion == null) continue;
            var requirements = tracked[i].r; int requirementCount = tracked[i].n;
            string conversionId = idBase + ":" + i;
            string result = Name(conversion.m_result ? conversion.m_result.gameObject : null);
            // An unresolved result emits neither input edges nor an Acquisition for this
            // conversion.
            if (result.Length == 0) { yield return Coverage(conversionId, "gap: missing/unresolved incinerator result"); continue; }
            bool safeShape = reachabilityShapes != null && conversion.m_resultAmount > 0;
            string producerDetail = "priority=" + conversion.m_priority + " (descending; equal order unspecified); mode=" + (conversion.m_requireOnlyOneIngredient ? "one-of" : "all") + "; resultAmount=" + conversion.m_resultAmount + "; inputs match shared item names; aggregate default result separate";
            bool completedAcquisition = false;
            // One list over the bound also pushes the total over it, so reachability is already
            // off. The Acquisition is emitted ineligible without scanning inputs.
            if (requirementCount > MaxNestedEntries) { yield return Coverage(conversionId + ":inputs", "gap: single conversion exceeds requirement bound; no input scan"); yield return Acquisition(conversionId + ":acquire", result, id, "exchange", producerDetail, conversion.m_resultAmount, false); continue; }
            // With no inputs, completedAcquisition stays false, so the Acquisition emitted below
            // is ineligible.
            if (requirements == null || requirementCount == 0) { yield return Coverage(conversionId + ":inputs", "gap: no requirement inputs"); }
            else if (!conversion.m_requireOnlyOneIngredient)
            {
                // In all-of mode one query with alternative -1 covers the whole conversion. Every
                // input edge shares conversionId as its route, so they form a single AND route.
                bool reachable = safeShape && LoadedProducerSemantics.IncineratorAlternativeReachable(reachabilityShapes!, i, -1);
                for (int r = 0; r < requirementCount; r++) { Io(machine, conversions, count, tracked, count, check); yield return Exchange(conversionId + ":" + r, result, requirements[r], conversionId, producerDetail, reachable); }
                if (safeShape && !reachable) yield return Coverage(conversionId + ":shadow", "gap: an equal/higher-priority conversion may consume the minimal inputs");
                completedAcquisition = reachable;
            }
            else for (int r = 0; r < requirementCount; r++)
            {
                Io(machine, conversions, count, tracked, count, check);
                // In one-of mode each input gets its own route id and its own reachability query.
                // The Acquisition becomes eligible if any single alternative is reachable.
                string routeId = conversionId + ":alt:" + r;
                bool reachable = safeShape && LoadedProducerSemantics.IncineratorAlternativeReachable(reachabilityShapes!, i, r);
                yield return Exchange(routeId, result, requirements[r], routeId, producerDetail, reachable);
                if (safeShape && !reachable) yield return Coverage(routeId + ":shadow", "gap: an equal/higher-priority conversion may consume the minimal input");
                completedAcquisition |= reachable;
            }
            Io(machine, conversions, count, tracked, count, check);
            yield return Acquisition(conversionId + ":acquire", result, id, "exchange", producerDetail, conversion.m_resultAmount, completedAcquisition);
            yield return null;
        }
        Io(machine, conversions, count, tracked, count, check);
        if (machine.m_defaultResult)
        {
            // Emits one item per m_defaultCost leftover units. It is eligible only when the
            // machine is complete, every conversion is safe and the cost is positive, so a
            // defaultCost of 0 keeps it ineligible.
            yield return Acquisition(idBase + ":default", Name(machine.m_defaultResult.gameObject), id, "exchange", "aggregate residue: one result per " + machine.m_defaultCost + " remaining units after conversions; no input recipe", 1, completeExchanges && priorityRaceSafe && machine.m_defaultCost > 0);
            yield return Coverage(idBase + ":default-domain", "gap: aggregate residue input domain is not a material route");
        }
    }

    /// <summary>
    /// An unresolved input gets a synthetic name from Missing so the edge still exists. A null
    /// requirement counts as amount 1.
    /// </summary>
    private static LoadedSourceFact Exchange(string id, string output, Incinerator.Requirement? input, string route, string detail, bool eligible)
    {
        string input_name = input is not null && input.m_resItem ? Item(input.m_resItem.gameObject) : "";
        return new LoadedSourceFact(LoadedSourceFactKind.RecipeEdge, id, output, input_name.Length == 0 ? Missing(id) : input_name, route, "exchange", detail, input?.m_amount ?? 1, eligible);
    }

    private static IEnumerable<LoadedSourceFact> Wisps(WispSpawner lure, string id, bool active, Action check)
    {
        Alive(lure, check);
        string row = id + ":wisp";
        var wisp = lure.m_wispPrefab;
        string detail = "night=" + lure.m_onlySpawnAtNight + "; maxCover=" + F(lure.m_maxCover) + "; chance=" + F(lure.m_spawnChance) + "; maxSpawned=" + lure.m_maxSpawned + "; interval=" + F(lure.m_spawnInterval) + "; lured wisp must be picked; no biome gate in definition";
        UnityEngine.GameObject? output = null; int amount = 0; bool deterministic = false;
        if (wisp)
        {
            var pickable = wisp.GetComponent<Pickable>();
            var drop = wisp.GetComponent<ItemDrop>();
            // A Pickable's item prefab wins. It counts as deterministic when not picked by
            // default, or when enabled with a positive respawn time and no spawn check. Otherwise
            // a bare ItemDrop that is not a Character is the output itself, with its stack as the
            // amount.
            if (pickable && pickable.m_itemPrefab) { output = pickable.m_itemPrefab; amount = pickable.m_amount; deterministic = !pickable.m_defaultPicked || (pickable.enabled && pickable.m_respawnTimeMinutes > 0f && pickable.m_spawnCheck == null); }
            else if (drop && !wisp.GetComponent<Character>()) { output = wisp; amount = drop.m_itemData?.m_stack ?? 0; deterministic = true; }
        }
        if (!output) { yield return Coverage(row, "gap: lure output is not a root Pickable/ItemDrop; " + detail); yield break; }
        // Eligibility also needs a finite positive spawn chance, at least one allowed spawn, and
        // both spawn and cover points set.
        yield return Acquisition(row, Name(output), id, "production", detail, amount, active && lure.enabled && deterministic && amount > 0 && FinitePositive(lure.m_spawnChance) && lure.m_maxSpawned > 0 && lure.m_spawnPoint && lure.m_coverPoint);
        yield return Coverage(row + ":origin", "gap: no environment source; lure site, build cost and night are conditions, not natural origin");
    }

    private static IEnumerable<LoadedSourceFact> Sap(SapCollector collector, string id, bool active, Action check)
    {
        Alive(collector, check);
        string row = id + ":sap";
        string detail = "overlapping ResourceRoot with level>1 (any root; mustConnectTo=" + Clean(collector.m_mustConnectTo ? collector.m_mustConnectTo.name : null) + " is a non-null gate); secPerUnit=" + F(collector.m_secPerUnit) + "; maxLevel=" + collector.m_maxLevel + "; one scaled item per stored level";
        if (!collector.m_spawnItem) { yield return Coverage(row, "gap: missing sap output; " + detail); yield break; }
        // Emits one item per stored level, so the amount is 1. Eligibility needs the connect
        // target, a spawn point, a positive max level and a finite positive seconds-per-unit.
        yield return Acquisition(row, Name(collector.m_spawnItem.gameObject), id, "production", detail, 1, active && collector.enabled && collector.m_mustConnectTo && collector.m_spawnPoint && collector.m_maxLevel > 0 && FinitePositive(collector.m_secPerUnit));
        yield return Coverage(row + ":origin", "natural ResourceRoot origin must be established independently by rooted world traversal; any overlapping root, not mustConnectTo identity; collector site/cost is not origin");
    }

    /// <summary>
    /// All rows are built into a list before the first yield, so lookups and eligibility are
    /// evaluated together.
    /// </summary>
    private static IEnumerable<LoadedSourceFact> Breeding(Procreation breeding, string id, bool active, Action check)
    {
        Alive(breeding, check);
        var parent = breeding.gameObject;
        string row = id + ":breed";
        var parentTame = parent.GetComponent<Tameable>();
        var parentCharacter = parent.GetComponent<Character>();
        var parentAi = parent.GetComponent<MonsterAI>();
        int consume = parentAi && parentAi.m_consumeItems != null ? parentAi.m_consumeItems.Count : 0;
        // A non-Character parent needs no food. A Character parent needs at least one MonsterAI
        // consume item.
        bool petProgression = !parentCharacter || consume > 0;
        bool parentCanBreed = parentTame && (parentTame.m_startsTamed || (parentAi && parentAi.m_consumeItems != null && parentAi.m_consumeItems.Count > 0 && parentCharacter));

        var scene = ZNetScene.instance;
        // The offspring is resolved through ZNetScene by its stripped prefab name. Without a scene
        // it stays null.
        var childPrefab = breeding.m_offspring && scene ? scene.GetPrefab(Utils.GetPrefabName(breeding.m_offspring.name)) : null;
        var partner = breeding.m_seperatePartner; var noPartnerChild = breeding.m_noPartnerOffspring;
        bool hasPartner = partner != null;
        var partnerPrefab = hasPartner && scene ? scene.GetPrefab(Utils.GetPrefabName(partner!.name)) : null;
        // A declared partner must resolve to a prefab with exactly its name that could itself be
        // ready to breed.
        bool named = !hasPartner || (partnerPrefab != null && partnerPrefab.name == partner!.name && CanBeReadyPartner(partnerPrefab!));
        // These two matches tell ProcreationCapacity whether the child counts toward the parent or
        // partner population.
        bool hasChild = childPrefab != null && childPrefab.name == parent.name;
        bool pairChild = childPrefab != null && hasPartner && childPrefab.name == partner!.name;
        bool eligibleNow = active && breeding.enabled && parentCanBreed && petProgression && childPrefab && LoadedProducerSemantics.ProcreationInitiates(breeding.m_pregnancyChance) && LoadedProducerSemantics.ProcreationCompletes(breeding.m_pregnancyDuration);
        string commonDetail = "parent=" + Clean(parent.name) + "; tamed (startsTamed=" + (parentTame && parentTame.m_startsTamed) + "); fed by " + consume + " MonsterAI foods; not alerted; initiation needs Random.value>" + F(breeding.m_pregnancyChance) + "; population<" + breeding.m_maxCreatures + " within " + F(breeding.m_totalCheckRange) + "; partner=" + (hasPartner ? Clean(partner!.name) + " x1" : "same prefab x2 including parent") + " ready within " + F(breeding.m_partnerCheckRange) + "; lovePoints=" + breeding.m_requiredLovePoints + "; duration=" + F(breeding.m_pregnancyDuration) + "s; no biome/environment gate; origin anchor is the parent's natural source";
        var rows = new System.Collections.Generic.List<LoadedSourceFact>(4);
        if (!breeding.m_offspring) rows.Add(Coverage(row + ":registration", "gap: missing offspring; Procreate faults"));
        else
        {
            if (!childPrefab) rows.Add(Coverage(row + ":registration", "gap: offspring is not a registered prefab; Procreate faults"));
            // Falls back to the raw offspring reference when it is not registered. The
            // partner-count argument is true only when there is no separate no-partner child.
            rows.Add(Offspring(row, childPrefab ? childPrefab! : breeding.m_offspring, id, commonDetail + (noPartnerChild ? "; partner present at birth" : "; partner present at initiation"), eligibleNow && named && LoadedProducerSemantics.ProcreationCapacity(breeding.m_maxCreatures, noPartnerChild == null, hasPartner, hasChild, pairChild)));
        }
        // This row omits the named-partner requirement because it describes birth with no partner
        // present.
        if (noPartnerChild) rows.Add(Offspring(row + ":alone", noPartnerChild, id, commonDetail + "; no partner present at birth", eligibleNow && LoadedProducerSemantics.ProcreationCapacity(breeding.m_maxCreatures, false, hasPartner, hasChild, pairChild)));
        rows.Add(Coverage(row + ":origin", "gap: breeding needs an external parent anchor; parent natural-source join unsupported; no biome"));
        foreach (var fact in rows) yield return fact;
    }
    /// <summary>
    /// Mirrors the parent's breeding test, and additionally requires an enabled Procreation
    /// component.
    /// </summary>
    private static bool CanBeReadyPartner(UnityEngine.GameObject partner)
    {
        var procreation = partner.GetComponent<Procreation>();
        var tame = partner.GetComponent<Tameable>();
        var character = partner.GetComponent<Character>();
        var ai = partner.GetComponent<MonsterAI>();
        bool eligibleFoods = ai && ai.m_consumeItems != null && ai.m_consumeItems.Count > 0;
        return procreation && procreation.enabled && tame && (!character || eligibleFoods) && (tame.m_startsTamed || (ai && character && eligibleFoods));
    }
    /// <summary>
    /// A Character offspring is a creature rather than an inventory item, so it is reported as
    /// Coverage.
    /// </summary>
    private static LoadedSourceFact Offspring(string id, UnityEngine.GameObject output, string producer, string conditions, bool eligible)
    {
        return output.GetComponent<Character>() ? Coverage(id, "creature offspring " + Clean(output.name) + " is not an inventory item; growth/drops unsupported here; " + conditions)
            : Acquisition(id, Name(output), producer, "breeding", conditions, 1, eligible);
    }
    /// <summary>
    /// An empty name turns the row into a Coverage gap. Eligibility is also forced false when the
    /// amount is 0 or less.
    /// </summary>
    private static LoadedSourceFact Acquisition(string id, string name, string producer, string method, string detail, int amount, bool eligible)
    { return name.Length == 0 ? Coverage(id, "gap: unresolved " + method + " inventory output; " + detail) : new(LoadedSourceFactKind.Acquisition, id, name, "", producer, method, detail, amount, eligible && amount > 0); }
    private static string Name(UnityEngine.GameObject? output) => output ? Item(output!) : "";
    /// <summary>
    /// Tries the drop prefab's name, then the prefab's own name, then its clone base name in
    /// ObjectDB. The final match must carry ItemDrop, or the result is empty.
    /// </summary>
    private static string Item(UnityEngine.GameObject prefab) { var item = prefab.GetComponent<ItemDrop>(); if (!item) return ""; var material = item.m_itemData?.m_dropPrefab; var db = ObjectDB.instance; if (!db) return ""; var named = material ? db.GetItemPrefab(material.name) : null; if (!named) named = db.GetItemPrefab(prefab.name); if (!named) { var baseId = LoadedSourceSemantics.CloneBaseName(prefab.name); if (baseId != null) named = db.GetItemPrefab(baseId); } return named && named.GetComponent<ItemDrop>() ? named.name : ""; }
    /// <summary>
    /// Truncates to 128 characters and replaces control and surrogate characters with '?', so
    /// "a\nb" becomes "a?b". Null or empty values become "none".
    /// </summary>
    private static string Clean(string? value) { if (string.IsNullOrEmpty(value)) return "none"; var builder = new System.Text.StringBuilder(Math.Min(value!.Length, 128)); foreach (char character in value!) { if (builder.Length == 128) break; builder.Append(char.IsControl(character) || char.IsSurrogate(character) ? '?' : character); } return builder.ToString(); }
    private static void Alive(UnityEngine.Component component, Action check) { check(); if (!component) throw new System.IO.InvalidDataException("Loaded producer destroyed during capture."); }
    private static LoadedSourceFact Coverage(string id, string detail) => new(LoadedSourceFactKind.Coverage, id, "", "", "", "", detail, 1, true);
    private static string Missing(string id) => "prilero:missing-source:" + id;
    /// <summary>
    /// Round-trip format in the invariant culture, so 0.5f prints "0.5" even under a decimal-comma
    /// locale.
    /// </summary>
    private static string F(float value) => value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Rejects 0, negatives, NaN and positive infinity.
    /// </summary>
    private static bool FinitePositive(float value) => value > 0f && !float.IsNaN(value) && !float.IsInfinity(value);
    /// <summary>
    /// Throws if the trader was destroyed, its list replaced, or the entry count changed since
    /// capture.
    /// </summary>
    private static void Io(Trader trader, List<Trader.TradeItem> entries, int count, Action check) { check(); if (!trader || !ReferenceEquals(trader.m_items, entries) || entries.Count != count) throw new System.IO.InvalidDataException("Trader stock changed during capture."); }
    /// <summary>
    /// Besides list identity and count, this compares the first read snapshot entries by conversion
    /// reference, requirement list reference and requirement count.
    /// </summary>
    private static void Io(Incinerator machine, List<Incinerator.IncineratorConversion>? conversions, int count, (Incinerator.IncineratorConversion? c, List<Incinerator.Requirement>? r, int n)[] tracked, int read, Action check) { check(); if (!machine || !ReferenceEquals(machine.m_conversions, conversions) || (conversions?.Count ?? 0) != count) throw new System.IO.InvalidDataException("Incinerator conversions changed during capture."); for (int i = 0; i < read; i++) { var (conversion, requirements, requirementCount) = tracked[i]; if (!ReferenceEquals(conversions![i], conversion) || (conversion != null && (!ReferenceEquals(conversion.m_requirements, requirements) || (requirements?.Count ?? 0) != requirementCount))) throw new System.IO.InvalidDataException("Incinerator requirements changed during capture."); } }
}
