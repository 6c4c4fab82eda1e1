using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using BepInEx.Logging;
using PRILERO.Core;
using PRILERO.Core.Classification;
using PRILERO.Core.Messages;
using PRILERO.Interface;

namespace PRILERO.Transfers;

// Per-container-type item filters: for every buildable piece with a container, the game's own
// answer to whether that container takes each item in the database. The build is resumable and
// spread over frames within a time budget; if the game's check fails, filters turn off.
internal sealed class StoreFilters(ManualLogSource log)
{
    // The time the build may spend in one frame.
    internal const double FrameBudgetMs = 2.0;

    private readonly ManualLogSource log = log;
    /// <summary>
    /// off outlives a session until the game's check is usable again; loggedOff keeps the warning
    /// to one per spell of being off.
    /// </summary>
    private bool ready, off, loggedOff;
    private object catalogRead;
    private ContainerFilterSet current = ContainerFilterSet.Empty;
    private Work work;
    private bool dirty = true;

    internal ContainerFilterSet Current => current;
    internal bool Pending => !ready && !off;
    internal bool Ready => ready;
    internal bool Off => off;
    /// <summary>
    /// off takes precedence over ready.
    /// </summary>
    internal string Status => off ? "off (" + (GameTakes.Fault ?? "check failed") + ")"
        : ready ? "ready" : work is null ? "waiting" : "reading";
    // The last completed read: time spent, frames it ran in, asks made and groups built.
    internal (double Ms, int Frames, long Asks, int Groups) LastRead { get; private set; }

    internal void BeginSession()
    {
        current = ContainerFilterSet.Empty;
        ready = false;
        work = null;
        dirty = true;
        catalogRead = null;
        // Filters that turned off come back in a later session once the game's check is usable.
        if (off && GameTakes.Usable)
        {
            off = false;
            loggedOff = false;
        }
    }

    internal void Invalidate() => dirty = true;

    internal void Update(bool categoriesReady, object catalog)
    {
        // Nothing to do until categories exist and the game world with its databases is up.
        if (off || !categoriesReady || !ZNet.instance || ZNet.instance.IsDedicated() ||
            !ObjectDB.instance || !ZNetScene.instance) return;
        // A catalog change restarts only when no build is running; a change during a build is
        // caught after it ends, because catalogRead then holds the old catalog.
        if (catalog != catalogRead && work is null) dirty = true;
        // Invalidate restarts even a running build and throws its progress away.
        if (dirty)
        {
            dirty = false;
            work = new() { Catalog = catalog };
        }

        if (work is null) return;
        var probe = UiCost.Start();
        try { Step(work); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { TurnOff(ex.GetType().Name + ": " + ex.Message); }
        UiCost.Stop("store filters", probe);
    }

    private void Step(Work run)
    {
        var budget = Stopwatch.StartNew();
        // Checked before each unit of work, so a stage that starts after the budget is used up
        // does nothing that frame.
        bool Room() => budget.Elapsed.TotalMilliseconds < FrameBudgetMs;
        run.Frames++;
        run.Clock.Start();
        try
        {
            // Checked every frame, so a failure seen by any caller of GameTakes stops the build.
            if (!GameTakes.Usable) { TurnOff(GameTakes.Fault ?? "the game's check is off"); return; }
            // Separate ifs, not else-ifs, so a stage that finishes goes straight on to the next in
            // the same frame.
            if (run.Stage == 0) Types(run, Room);
            if (run.Stage == 1) Items(run, Room);
            if (run.Stage == 2) Ask(run, Room);
        }
        finally { run.Clock.Stop(); }
    }

    // Every piece prefab with a container, keyed by the container's name and size.
    private static void Types(Work run, Func<bool> more)
    {
        var prefabs = ZNetScene.instance.m_prefabs;
        while (run.Index < prefabs.Count && more())
        {
            // The index advances before the checks, so a prefab that is skipped is not read again
            // next frame.
            var prefab = prefabs[run.Index++];
            // Passing true also finds containers on inactive children.
            if (prefab && prefab.GetComponent<Piece>() is var piece && piece &&
                prefab.GetComponentInChildren<Container>(true) is var container && container &&
                container.m_width > 0 && container.m_height > 0)
            {
                var display = Name(prefab.name, piece.m_name, container.m_name);
                // The key joins the container name and size with a control character, so the same
                // name at 5x2 and at 6x4 forms two groups.
                run.Types.Add(new(prefab.name, display.Display, container.m_name + "\u0001" +
                    container.m_width + "x" + container.m_height, display.Mod, display.Name));
                // Shapes stays index-aligned with Types, because the build names types by index.
                run.Shapes.Add((container.m_name, container.m_width, container.m_height));
            }
        }

        if (run.Index < prefabs.Count) return;
        run.Stage = 1;
        run.Index = 0;
    }

    // A single-item copy of every item in the database; once all are read, the build is set up
    // to ask an inventory of each container type, made when first needed.
    private static void Items(Work run, Func<bool> more)
    {
        var all = ObjectDB.instance.m_items;
        while (run.Index < all.Count && more())
        {
            var prefab = all[run.Index++];
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (drop && drop.m_itemData?.m_shared is not null)
            {
                var item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                // A single unit, so the answer is about whether one item fits.
                item.m_stack = 1;
                run.Items.Add(item);
                // Names stays index-aligned with Items.
                run.Names.Add(prefab.name);
            }
        }

        if (run.Index < all.Count) return;
        run.Stage = 2;
        run.Index = 0;
        // Inventories are made on a type's first ask, so a type that is never asked never gets
        // one.
        run.Inventories = new Inventory[run.Types.Count];
        run.Build = new(run.Types, run.Names, (type, item) =>
        {
            if (run.Inventories[type] is not { } bag)
            {
                var (display, width, height) = run.Shapes[type];
                run.Inventories[type] = bag = new(display, null, width, height);
            }
            return GameTakes.Takes(bag, run.Items[item]);
        });
    }

    // Runs the build until it finishes, then applies its result or turns filters off.
    private void Ask(Work run, Func<bool> more)
    {
        var build = run.Build;
        if (!build.Step(more)) return;
        // Cleared before the result is checked, so a failed build is not resumed.
        work = null;
        // Recorded even on failure, so the same catalog does not start another build by itself.
        catalogRead = run.Catalog;
        LastRead = (run.Clock.Elapsed.TotalMilliseconds, run.Frames, build.Asks, build.Groups);
        if (build.Failed || build.Result is null)
        {
            // The game's check failed partway through: nothing read so far is applied.
            TurnOff(GameTakes.Fault ?? "an answer was missing");
            return;
        }

        current = build.Result;
        ready = true;
        log.LogInfo($"Container filters read: {current.Filters.Count} of {current.Types} container types " +
                    $"filter their items ({run.Items.Count} items, {build.Groups} name-and-size groups, " +
                    $"{build.Asks} asks, {run.Clock.Elapsed.TotalMilliseconds:0.0} ms over " +
                    $"{run.Frames} frames)." +
                    (current.Dropped != 0
                        ? $" {current.Dropped} filters got no category: the category list is full."
                        : ""));
    }

    private void TurnOff(string why)
    {
        off = true;
        ready = false;
        // Drop the running build together with the inventories it made.
        work = null;
        current = ContainerFilterSet.Empty;
        if (loggedOff) return;
        loggedOff = true;
        log.LogWarning("Container filters turned off (" + why +
                       "): Storehouse-style stores get no categories or automatic rules this session, and " +
                       "rule parts naming one wait. Everything else works as before.");
    }

    internal ContainerFilter For(Container container)
    {
        if (!ready || current.Filters.Count == 0 || !container ||
            ChestRuleStore.View(container)?.GetZDO() is not { } zdo || !ZNetScene.instance) return null;
        // The filter is looked up by the name of the prefab that the container's saved object
        // records.
        return ZNetScene.instance.GetPrefab(zdo.GetPrefab()) is var prefab && prefab
            ? current.ForPrefab(prefab.name)
            : null;
    }

    // A container type's display name: the localized piece or container name, or the prefab name
    // where that is missing, prefixed by the owning mod unless the name already starts with it.
    private static (string Display, string Mod, string Name) Name(string prefab, string pieceToken, string containerToken)
    {
        var name = GameText.Localize(string.IsNullOrEmpty(pieceToken) ? containerToken : pieceToken);
        // A blank name or a token that did not resolve (still starting with $) falls back to the
        // prefab name.
        if (string.IsNullOrWhiteSpace(name) || name.StartsWith("$", StringComparison.Ordinal)) name = prefab;
        var mod = ((Func<string>)(() =>
        {
            // A lookup that throws is treated as having no owning mod.
            try { return PieceManager.Instance.GetPiece(prefab)?.SourceMod?.Name; }
            catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
        }))();
        if (string.IsNullOrWhiteSpace(mod)) return (name, null, name);
        // Case-insensitive, so a name that already begins with the mod's name isn't prefixed
        // twice.
        if (name.StartsWith(mod, StringComparison.OrdinalIgnoreCase)) return (name, mod, name);
        var prefixed = Texts.Get(Message.Of("prilero_category_container").With("mod", mod)
            .With("container", name));
        return (prefixed, mod, name);
    }

    private sealed class Work
    {
        internal int Stage;
        internal int Index;
        internal ContainerFilterBuild Build;
        internal int Frames;
        internal object Catalog;
        internal readonly List<ContainerTypeInfo> Types = new();
        internal readonly List<(string Display, int Width, int Height)> Shapes = new();
        internal readonly List<ItemDrop.ItemData> Items = new();
        internal readonly List<string> Names = new();
        internal Inventory[] Inventories = [];
        internal readonly Stopwatch Clock = new();
    }
}
