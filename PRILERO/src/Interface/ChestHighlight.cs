using System.Collections.Generic;
using System.Linq;
using PRILERO.Cleanup;
using PRILERO.Core.Transfers;
using PRILERO.Configuration;
using PRILERO.Core.Classification;
using PRILERO.Core.Interface;
using PRILERO.Core.Messages;
using PRILERO.Integrations;
using PRILERO.Transfers;

namespace PRILERO.Interface;

// LIGHTWEIGHT GOLD EMISSION IS CLIENT-SIDE. Valheim already replicates the target chest and
// each item inside it to every client, so this reads the loaded item list and asks Jotunn to
// set an emission property block. It creates no buffer and adds no network RPC.
internal sealed class ChestHighlight
{
    /// <summary>
    /// Repaint interval for lit chests, in unscaled seconds.
    /// </summary>
    internal const float Refresh = 0.5f;
    /// <summary>
    /// After a scan drains, the found chests are re-judged at most once per second.
    /// </summary>
    internal const float RecheckSeconds = 1f;
    /// <summary>
    /// Past 32 glowing chests a match is still listed in Found, only not painted.
    /// </summary>
    internal const int MaximumLit = 32;
    /// <summary>
    /// Drain rate of the queue: a full queue of 256 chests takes 16 frames.
    /// </summary>
    internal const int ChecksPerFrame = 16;
    /// <summary>
    /// Only the first 64 wanted names enter both the request key and the match set.
    /// </summary>
    internal const int MaximumItems = 64;
    /// <summary>
    /// Fallback for every kind when settings are not loaded.
    /// </summary>
    private static readonly UnityEngine.Color Gold = new(1f, 0.78f, 0.25f);
    /// <summary>
    /// Judge in this class only assigns Holds or Takes; any other kind reaches a paint through
    /// PaintArrival's caller.
    /// </summary>
    internal enum Kind { Holds, Takes, Stays, Arrived }
    private readonly BepInEx.Logging.ManualLogSource log;
    private readonly List<Container> queue = new();
    /// <summary>
    /// The wearer is stored beside the chest so it can still be reset after the chest itself is
    /// gone.
    /// </summary>
    private readonly List<(Container Chest, UnityEngine.GameObject Target, Kind Kind)> lit = new();
    /// <summary>
    /// The probe runs once. Fail can later clear supported, and nothing sets it back.
    /// </summary>
    private bool probed, supported;
    /// <summary>
    /// An empty key means no request is active.
    /// </summary>
    private string category = "", key = "", holdsCategory = "", subject = "";
    private readonly List<string> items = new();
    // The prefab names the criterion accepts. Without it the glow only ever lit chests keyed on
    // the category, so dragging a material showed nothing on the containers that hold it, and
    // the only chest that glowed was the one behind the rule panel the drag put in front.
    private readonly HashSet<string> wantedSet = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Membership answers for the current held-by category only; Clear drops them along with it.
    /// </summary>
    private readonly Dictionary<string, bool> inCategory = new(System.StringComparer.Ordinal);
    private readonly Dictionary<string, string> names = new(System.StringComparer.Ordinal);
    /// <summary>
    /// The kind and reason each chest was found with. An unchanged pair lets Judge skip the
    /// repaint.
    /// </summary>
    private readonly Dictionary<Container, (Kind Kind, Message Reason)> why = new();
    private int subjects;
    private bool withTakes;
    private float nextRefresh, nextRecheck;
    private readonly HighlightLinger linger = new();
    // WHICH CHESTS ARE GLOWING, with the criterion each one matched. Lives here because the
    // highlighter owns the material swap; the interface only names what it was asked to find.
    internal readonly List<(Container Chest, Kind Kind)> Found = new();
    // Reused every frame so a heavy chest refresh does not churn a temporary list.
    private readonly List<(Container, Kind)> glowing = new();
    internal ChestHighlight(BepInEx.Logging.ManualLogSource log) { this.log = log; ThroughWalls = new ChestThroughWalls(log); }
    internal ChestThroughWalls ThroughWalls { get; }
    internal bool Supported
    {
        get
        {
            if (probed) return supported;
            probed = true;
            // The game's own assembly answers first, Harmony's lookup across the loaded
            // assemblies the rest; GameObject comes from this assembly's own reference.
            OptionalCapability capability = ChestHighlightCapability.Probe(name => name == ChestHighlightCapability.GameObject
                ? typeof(UnityEngine.GameObject)
                : typeof(WearNTear).Assembly.GetType(name, false) ?? HarmonyLib.AccessTools.TypeByName(name));
            // Cached for the session. The getter never re-probes, so the warning below logs at
            // most once.
            supported = capability.Supported;
            if (!supported) log.LogWarning("Chest highlight turned off; the rule panel still lists matching chests. " + capability.Witness);
            return supported;
        }
    }
    // `holdsOf` took over the category each named: a rule can say holds ingots OF ONE
    // MATERIAL, and the dot has to glow what does the HOLDING, not the whole category the
    // material belongs to. Empty keeps the rule's category, which is what a chest without a
    // held-by clause was always looked up under.
    internal void Request(string focus, IReadOnlyList<string> wanted, bool rescan = false, string holdsOf = "", bool takes = false, string about = "", int named = 0)
    {
        focus ??= ""; wanted ??= System.Array.Empty<string>(); holdsOf ??= "";
        // `wanted` alone is not the identity of the drag. With 32 selected names, changing 8
        // through the middle left the first 32 identical until all 8 changed together, so the
        // left panel could name eight rows while the right glowed the old chests.
        string next = focus + "\n" + holdsOf + "\n" + takes + "\n" + about + "\n" + string.Join("\n", wanted.Take(MaximumItems));
        // `rescan` forces a rebuild even when nothing in the key changed.
        if (!rescan && next == key)
        {
            // An INACTIVE drag over material is certain to produce the same key, so this path
            // must be able to END the linger rather than only ever returning before reaching
            // Release. Once active it owns the dots, and plain re-requests must not extend that:
            // hovering nowhere has to let the drag turn off when the player stops.
            if (Scanning || linger.On(UnityEngine.Time.unscaledTime)) { linger.Hold(); return; }
        }
        // Clear empties the key, so any return below leaves the highlight inactive, and the next
        // identical request rebuilds.
        Clear();
        var (local, settings) = (Player.m_localPlayer, Plugin.Instance?.Settings);
        if (!local || settings == null || (focus.Length == 0 && wanted.Count == 0)) return;
        category = focus; key = next; holdsCategory = holdsOf; withTakes = takes;
        // What the dot is told about: a material being dragged, not the two hundred names it
        // stands for. Held in full so a later `takes it` can still match against them all.
        subject = about ?? ""; subjects = named;
        // Capped to match the key, so requests that differ only past the 64th name count as the
        // same.
        items.AddRange(wanted.Take(MaximumItems));
        wantedSet.UnionWith(items);
        long scene = UiCost.Start();
        // At most 256 chests per request; the rest of the range is not searched.
        queue.AddRange(CleanupRunner.Nearby(local, settings.EffectiveCleanupRange).Take(256));
        UiCost.Stop("highlight scene query", scene);
        // Chests are popped from the end, so reversing keeps the query order while removal stays
        // at the tail.
        queue.Reverse();
        // A FRESH REQUEST RE-ARMS THE GRACE. Otherwise moving the cursor onto the rule panel
        // races the linger, and the dots could end before the player ever reaches the chests.
        linger.Hold();
        Revision++;
    }
    internal void Release(float seconds) => linger.Release(UnityEngine.Time.unscaledTime, seconds);
    // CAUSE-AWARE, unlike Release(). A drag in the PANEL is happening, so the highlight must
    // still follow it around the world afterwards; only letting go of the drag ends it.
    internal void LetGo(float seconds)
    {
        float now = UnityEngine.Time.unscaledTime;
        linger.LetGo(now, seconds);
        // Not holding and nothing was requested at all: nothing to dress down, so the state
        // goes now instead of lingering until something else asks.
        if (!linger.On(now)) Clear();
    }
    internal void Clear()
    {
        // Expire runs first, while lit still holds the targets to reset.
        Expire();
        queue.Clear(); Found.Clear(); items.Clear(); wantedSet.Clear(); inCategory.Clear(); names.Clear(); why.Clear();
        category = key = holdsCategory = subject = "";
        subjects = 0; withTakes = false;
        linger.End();
        Revision++;
    }
    // THE ONE PLACE COLOUR IS RETURNED. Every path that stops glowing funnels through here, so
    // a bug can only ever fail toward restoring the block, never toward colouring a chest that
    // is no longer wanted. The arrival tracker is asked first because a dot that came to find a
    // stock glows over this one, and this routine going dark there turns the wrong colour off.
    private void Expire()
    {
        ChestArrivals arrivals = Plugin.Instance?.Arrivals;
        // `!= true` also resets when no tracker exists. Targets the tracker owns keep its colour.
        for (int i = 0; i < lit.Count; i++) if (arrivals?.Owns(lit[i].Target) != true) Reset(lit[i].Target);
        // Clearing why makes Reason return null. Found is left as it is, so Status can still count
        // the chests.
        why.Clear();
        lit.Clear();
    }
    internal bool Lit => lit.Count != 0;
    internal int Revision { get; private set; }
    internal string Category => category;
    internal bool Active => key.Length != 0;
    internal bool Scanning => queue.Count != 0;
    // EACH SYSTEM RENDERS ITS OWN PASS, so this one pass is no longer 'the' outline. It still
    // owns the chest weight, and reports each of its targets with its own colour so the
    // arrival tracker can tell the outline colouring something else, not the tracker, slept.
    internal void LateUpdate()
    {
        glowing.Clear();
        // Destroyed chests are skipped here but stay in lit until the next refresh drops them.
        foreach ((Container chest, UnityEngine.GameObject target, Kind kind) in lit)
            if (chest) glowing.Add((chest, kind));
        // The tracker is told every frame, including with an empty list, before the idle return.
        Plugin.Instance?.Arrivals?.AddLit(glowing);
        // SLEEPING IS BETTER THAN RUNNING NOTHING. Building the list every frame while the
        // displays are off cost the thing the feature exists to find, for no reader.
        if (glowing.Count == 0 && ThroughWalls.Idle) return;
        ThroughWalls.Frame(glowing, Plugin.Instance?.Settings);
    }
    // One place for "the game torn down, let go of everything": the highlight state and the
    // through-wall pairs.
    internal void EndWorld()
    {
        Clear();
        ThroughWalls.Clear();
    }
    internal void Update()
    {
        // Nothing lit, nothing queued: every arm below needs one of the three, so the whole
        // body has no effect. The common frame is exiting on two reads rather than a clock
        // read, two object bool conversions and a few property loads.
        if (lit.Count == 0 && queue.Count == 0 && !Active) return;
        // Time.time would stop while the player is paused: that could leave the last glow
        // lit above a stopped game.
        float now = UnityEngine.Time.unscaledTime;
        Plugin plugin = Plugin.Instance;
        // The criterion closes when its panel does, but the highlight finishes the scans it
        // already started rather than going dark under a half-built answer. Each keeps its own
        // expiry from the last thing that held it open.
        if (!linger.On(now) || !Player.m_localPlayer || plugin == null) { queue.Clear(); Expire(); Revision++; return; }
        for (int c = 0; c < ChecksPerFrame && queue.Count != 0; c++)
        {
            Container next = queue[^1]; queue.RemoveAt(queue.Count - 1);
            // Bumped as the last chest leaves, so readers see Scanning turn false.
            if (queue.Count == 0) Revision++;
            // A chest destroyed while it was queued is skipped.
            if (next) Judge(plugin, next);
        }
        // The scan finished, so the snapshot is about the past. The newest store contents are
        // promoted before this tick, so writing now judges only the store as it stands; The
        // second clock keeps a large query cost proportional before it becomes per-frame.
        // Reverse removal is only for Judge: if it deletes its own
        // entry the indices below the cursor did not move, and regathering would be discarding
        // exactly what the panel was showing you.
        if (Active && queue.Count == 0 && now >= nextRecheck)
        {
            nextRecheck = now + RecheckSeconds;
            for (int i = Found.Count - 1; i >= 0; i--) if (i < Found.Count && Found[i].Chest) Judge(plugin, Found[i].Chest);
            // Each branch can be disabled while the chest is glowing. The open panel's own
            // subject is still eligible, so re-judge it rather than waiting for the store to
            // change or the player to walk away.
            Container open = plugin.RuleEditor?.Chest;
            // The open chest is judged even if the scan never queued it, still gated by range and
            // access.
            if (open && InRange(open)) Judge(plugin, open);
        }
        // Reads the field, not Supported: until Judge first probes, it is false and no repaint
        // runs.
        if (now < nextRefresh || !supported) return;
        nextRefresh = now + Refresh;
        // Fail clears lit through Expire. Checking supported stops the loop from indexing the
        // emptied list.
        for (int i = lit.Count - 1; i >= 0 && supported; i--)
        {
            // Dropped without a reset call, since a destroyed object has nothing to restore.
            if (!lit[i].Chest || !lit[i].Target) { lit.RemoveAt(i); continue; }
            // A stock tint this chest owns must come back afterwards, or the foreign branch
            // below hands the wearer back still carrying this tint and every later comparison
            // reads OURS. Re-painting the same colour: exactly the write the suppression stops.
            PaintUnlessOwnedByTracker(lit[i].Target, lit[i].Kind);
        }
    }
    internal void Recheck(Container chest)
    {
        // Only while a request is active, once per chest, and only within range and access.
        if (Active && chest && !queue.Contains(chest) && InRange(chest)) queue.Add(chest);
    }
    private bool InRange(Container chest)
    {
        var (local, settings) = (Player.m_localPlayer, Plugin.Instance?.Settings);
        if (!local || settings == null) return false;
        float range = settings.EffectiveCleanupRange;
        // Compared squared to skip a root: a range of 20 compares against 400.
        return (chest.transform.position - local.transform.position).sqrMagnitude <= range * range
            && ChestRuleStore.Eligibility(chest) == RuleEligibility.Eligible
            && ChestRuleStore.HasAccess(chest, local);
    }
    private void Judge(Plugin plugin, Container chest)
    {
        (Kind Kind, Message Reason)? decision = null;
        // Holds wins over Takes. Takes is tried only when the request asked for it.
        if (Holds(plugin, chest) is { } reason)
            decision = (Kind.Holds, reason);
        else if (withTakes && Takes(plugin, chest) is { } takes)
            decision = (Kind.Takes, takes);
        int at = Found.FindIndex(x => x.Chest == chest);
        int litAt = lit.FindIndex(x => x.Chest == chest);
        if (decision is null)
        {
            // Never found and still not matching: no change and no revision.
            if (at < 0) return;
            Found.RemoveAt(at); why.Remove(chest);
            if (litAt >= 0)
            {
                UnityEngine.GameObject target = lit[litAt].Target;
                lit.RemoveAt(litAt);
                // THE ARRIVALS ARE WATCHING THIS WEARER STILL. Resetting it here is the bug that
                // left drag material and the onlooker tint swapped: this turned the drag outline
                // off, the tracker then had to paint it again anyway and recorded THAT colour,
                // so when the arrival audience closed it put MATERIAL back. Asking the tracker
                // first is what lets a colour hand back rather than hand over.
                if (Plugin.Instance?.Arrivals?.Owns(target) != true) Reset(target);
            }
            Revision++;
            return;
        }
        var (kind, message) = decision.Value;
        // Same kind and an equal reason: nothing to repaint and no revision.
        if (at >= 0 && Found[at].Kind == kind && why.TryGetValue(chest, out var kept) && kept.Reason.Equals(message)) return;
        if (at >= 0) Found[at] = (chest, kind); else Found.Add((chest, kind));
        why[chest] = (kind, message);
        if (litAt >= 0)
        {
            // The stored wearer is kept; only the kind changes.
            lit[litAt] = (chest, lit[litAt].Target, kind);
            // CHECKED AT THE PAINT CALL, NOT ONLY ON ADDING. The set can change colour with the
            // chest already lit, and the outline is one right now.
            PaintUnlessOwnedByTracker(lit[litAt].Target, kind);
        }
        else if (lit.Count < MaximumLit && Supported)
        {
            UnityEngine.GameObject target = Target(chest);
            lit.Add((chest, target, kind));
            PaintUnlessOwnedByTracker(target, kind);
        }
        Revision++;
    }
    // ONE CHECK, SO THE THREE WAYS A COLOUR IS RE-WRITTEN CANNOT DISAGREE. Periodic refresh,
    // adding a chest to the set, and recolouring one already lit.
    private void PaintUnlessOwnedByTracker(UnityEngine.GameObject target, Kind kind)
    {
        if (Plugin.Instance?.Arrivals?.Owns(target) == true) return;
        Paint(target, kind);
    }
    // Measures the LOADED INVENTORY only. The contents replicate to clients, but this is
    // client-side visual lookup and not a placement/write authority.
    private Message Holds(Plugin plugin, Container chest)
    {
        var inventory = chest.GetInventory();
        // A chest with no inventory never holds.
        if (inventory == null) return null;
        string prefab = null; int quantity = 0; HashSet<string> extra = null;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            // Items without a drop prefab cannot be matched by name.
            string candidate = item?.m_dropPrefab ? item.m_dropPrefab.name : null;
            if (candidate is null) continue;
            // Direct name first, then the held-by category.
            if (!wantedSet.Contains(candidate) && !Member(plugin, candidate)) continue;
            // The first matching prefab is the one named and counted, and others only add to the
            // distinct-extra count. Example: Copper 20, Tin 5, Copper 10 gives Copper 30 with one
            // extra.
            prefab ??= candidate;
            if (candidate == prefab) quantity += item.m_stack;
            else (extra ??= new HashSet<string>(System.StringComparer.Ordinal)).Add(candidate);
        }
        return prefab is null ? null : HighlightText.Holds(NameOf(prefab), quantity, extra?.Count ?? 0);
    }
    // The display name of a prefab, memoised per name. Escaped because the reason is
    // concatenated rich text; the cached value is then inert in any format.
    private string NameOf(string prefab)
    {
        if (!names.TryGetValue(prefab, out string name)) names[prefab] = name = Texts.Escape(GameText.ItemName(prefab));
        return name;
    }
    // Through the REGISTRY, so a material under a custom specialty still answers. Memoised per name.
    private bool Member(Plugin plugin, string prefab)
    {
        // Without a held-by category only the direct names can match.
        if (holdsCategory.Length == 0) return false;
        if (inCategory.TryGetValue(prefab, out bool known)) return known;
        // With no registry the answer is cached as false until Clear, even if the registry appears
        // later in the same request.
        var result = plugin.CategoryAnswers?.Resolve(prefab);
        return inCategory[prefab] = result?.Memberships.Any(
            x => plugin.RuleTaxonomy.IsAncestorOrSelf(holdsCategory, x.Category)) == true;
    }
    // WHY THIS CHEST GLOWED, memoised at judgement. `holds` deliberately isolates the category
    // answer from spatial and access concerns, so stale-view suppression is the menu's job.
    internal (Kind, Message)? Reason(Container chest) => Active && why.TryGetValue(chest, out var r) ? r : null;
    internal static UnityEngine.Color ColorOf(Kind kind)
    {
        var settings = Plugin.Instance?.Settings;
        // No settings means Gold for every kind. The default arm covers Holds.
        UnityEngine.Color color = settings == null ? Gold : kind switch
        {
            Kind.Takes => settings.TakesColor.Value, Kind.Stays => settings.StaysColor.Value, _ => settings.HoldsColor.Value
        };
        // Configured alpha is ignored, so the tint is always opaque.
        color.a = 1f;
        return color;
    }
    private Message Takes(Plugin plugin, Container chest)
    {
        (string payload, ContainerFilter filter) = plugin.RuleOf(chest);
        // An empty payload is a chest with no rule, which never takes anything.
        if (payload.Length == 0) return null;
        ClassificationTaxonomy taxonomy = plugin.RuleTaxonomy; ICategoryAnswers answers = plugin.CategoryAnswers;
        // With a held-by category the reason names the dragged subject, not individual prefabs.
        Message named = holdsCategory.Length == 0 ? null : HighlightText.Accepts(HighlightText.Names(new[] { subject }, 2));
        if (items.Count != 0 && answers != null)
        {
            // The registry supplies every canonical containing it, so wood still answers 'takes it'
            // while the drag is still enumerating unmaterialised children. The rule's own filter can
            // exclude a prefab the criterion accepts. Show no accurate CHEST match for that rather
            // than the old signature heuristic pointing wood at all metals.
            List<string> accepted = null;
            foreach (string prefab in items)
                if (!ContainerFilter.Refuses(filter, prefab) && plugin.RuleEvaluator.CouldAccept(payload, prefab, taxonomy, answers))
                {
                    // With a subject to name, the first accepted prefab settles the answer.
                    if (named != null) return named;
                    (accepted ??= new()).Add(NameOf(prefab));
                }
            return accepted is null ? null : HighlightText.Accepts(HighlightText.Names(accepted, 2));
        }
        // With no names or no registry, the fallback asks whether the rule's text covers the
        // request category.
        return RuleText.TakesCategory(plugin.RuleEvaluator.Read(payload, taxonomy).Rules, taxonomy, category)
            ? named ?? HighlightText.Accepts(HighlightText.Names(new[] { subject }, 2)) : null;
    }
    // Lets the arrival tracker drive this SAME material swap for a wearer it watches, without
    // duplicating it. Claims the wearer only when Jotunn can paint it, so the caller can fall
    // back to its own tint when it cannot. No range, access or component check, which is the
    // caller's own authority to supply.
    internal bool PaintArrival(UnityEngine.GameObject target, float gain, float tint, Kind kind = Kind.Holds)
    {
        // False means unclaimed, so the caller uses its own tint.
        if (!Supported || !target) return false;
        // Jotunn is present but its material manager has not started yet: the wearer is still
        // claimed, and nothing is painted.
        if (!MaterialMan.instance) return true;
        // `tint` blends white toward the hue: 0 leaves white and 0.5 is halfway. Emission scales
        // by `gain` instead of Paint's fixed 0.4.
        try { UnityEngine.Color hue = ColorOf(kind); MaterialMan.instance.SetValue(target, ShaderProps._EmissionColor, hue * gain, false); MaterialMan.instance.SetValue(target, ShaderProps._Color, UnityEngine.Color.Lerp(UnityEngine.Color.white, hue, tint), false); return true; }
        catch (System.Exception error) when (OptionalFailure.Recoverable(error)) { Fail(error); return false; }
    }
    internal void ResetArrival(UnityEngine.GameObject target)
    {
        if (!target) return;
        // Ownership is per DOT, and the arrival finishes only after the dot's own RPC delay, so
        // the dot may already have claimed this wearer again under a different colour. Ending
        // the tint then must HAND IT BACK instead of resetting it, or the same glow flips
        // between its two colours depending on a timer.
        int own = supported ? lit.FindIndex(x => x.Target == target) : -1;
        // The dot still lights this wearer, so its colour is restored rather than cleared.
        if (own >= 0) { Paint(target, lit[own].Kind); return; }
        Reset(target);
    }
    // The wearer the chest belongs to, or the chest itself when it has none.
    internal static UnityEngine.GameObject Target(Container chest)
    {
        // GetComponentInParent also checks the chest's own object.
        var wear = chest.GetComponentInParent<WearNTear>();
        return wear ? wear.gameObject : chest.gameObject;
    }
    private void Paint(UnityEngine.GameObject target, Kind kind)
    {
        // With no material manager yet, nothing is painted and nothing is reported.
        if (!target || !MaterialMan.instance) return;
        try
        {
            UnityEngine.Color hue = ColorOf(kind);
            // Emission at 40% of the hue: Gold (1, 0.78, 0.25) emits about (0.4, 0.31, 0.1).
            MaterialMan.instance.SetValue(target, ShaderProps._EmissionColor, hue * 0.4f, false);
            MaterialMan.instance.SetValue(target, ShaderProps._Color, hue, false);
        }
        catch (System.Exception error) when (OptionalFailure.Recoverable(error)) { Fail(error); }
    }
    private void Reset(UnityEngine.GameObject target)
    {
        if (!target || !MaterialMan.instance) return;
        try
        {
            // Resets both values that Paint and PaintArrival set.
            MaterialMan.instance.ResetValue(target, ShaderProps._Color);
            MaterialMan.instance.ResetValue(target, ShaderProps._EmissionColor);
        }
        catch (System.Exception error) when (OptionalFailure.Recoverable(error)) { Fail(error); }
    }
    private void Fail(System.Exception error)
    {
        // Only the first failure logs and expires.
        if (!supported) return;
        // Set before Expire: a Reset failing inside it re-enters here and returns at once instead
        // of recursing.
        supported = false;
        log.LogWarning("Chest highlight turned off after " + error.GetType().Name + ": " + error.Message + "; the rule panel still lists matching chests.");
        Expire();
    }
    // THE SENTENCE the panel prints. `Chests(kind, ...)` stays the way to list them.
    internal Message Status() => HighlightText.Status(
        Active, Found.Count(x => x.Kind == Kind.Holds), Found.Count(x => x.Kind == Kind.Takes),
        Scanning, Plugin.Instance?.Settings.EffectiveCleanupRange ?? 0f,
        category.Length != 0 ? 1 : (subjects > 0 ? subjects : items.Count), withTakes);
    // ONE KIND of the glowing chests, by the authored name each wearer carries. The left and
    // right panels are not two copies of a list: each reads only its own kind off this set.
    internal IReadOnlyList<Message> Chests(Kind kind, System.Func<Container, Message> name)
        => Found.Where(x => x.Chest && x.Kind == kind).Select(x => name(x.Chest)).ToList();
}
