/*
 * Keeps the state behind the chest rule panel and drives it once per frame from LateUpdate. It
 * finds the open chest through a field reference into InventoryGui and reloads that chest's rule
 * into editable sets whenever the chest, its stored payload or the taxonomy changes. Actions that
 * change the rule or the picker are not applied at once: Queue parks one closure in pending, the
 * next LateUpdate runs it first, and rule edits go through Apply and then Save, which writes with
 * ChestRules.TryEdit and reloads. Costly views (search, filter choices, item grid, chips, marks,
 * kept-out items) are cached behind string keys built from revisions and fingerprints. Item
 * explanations are enumerators stepped under a time budget, and each optional feature switches
 * itself off after a recoverable failure while rule storage keeps working.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using PRILERO.Cleanup;
using PRILERO.Configuration;
using PRILERO.Core.Catalog;
using PRILERO.Core.Classification;
using PRILERO.Core.Interface;
using PRILERO.Core.Transfers;
using PRILERO.Integrations;
using PRILERO.Transfers;

namespace PRILERO.Interface;

/// <summary>
/// State and actions of the chest rule panel for the chest that is open in the
/// inventory screen, updated from InventoryGui's LateUpdate. The panel itself is
/// drawn by RulePanel with Jotunn's widgets.
/// </summary>
internal sealed class RuleControls
{
    /// <summary>
    /// Master switch for the panel; while false, LateUpdate takes the path it uses when no chest is
    /// open.
    /// </summary>
    private readonly ConfigEntry<bool> enabled;
    private readonly BepInEx.Logging.ManualLogSource log;
    /// <summary>
    /// A single slot: a second Queue before the next LateUpdate replaces the first action, which
    /// then never runs.
    /// </summary>
    private System.Action? pending;
    /// <summary>
    /// The taxonomy object used by the last Load; LateUpdate compares it by reference with the
    /// plugin's current one and reloads when they differ.
    /// </summary>
    private ClassificationTaxonomy? loadedTaxonomy;
    private RulePanel? panel;
    private ResultPanel? resultPanel;
    /// <summary>
    /// Set by the first Probe call, so the Jotunn capability check runs once and later calls only
    /// return capable.
    /// </summary>
    private bool probed;
    /// <summary>
    /// Set after a recoverable failure in Searching or Lighting; nothing in this class sets it
    /// back.
    /// </summary>
    private bool searchOff;
    /// <summary>
    /// Set after a recoverable failure while explaining; from then on Hover, Step, ExplainItem and
    /// TooltipLine do nothing.
    /// </summary>
    private bool explainOff;
    /// <summary>
    /// Taken from the chest store at each Load; while false the panel is hidden and nothing past
    /// that check runs that frame.
    /// </summary>
    private bool eligible;
    private readonly ConfigEntry<bool> showResults;
    private readonly RunResults results;
    private readonly StashRunner stash;
    /// <summary>
    /// Each of these two flags makes Notice say its message once for the lifetime of this object.
    /// </summary>
    private bool noticedChests;
    private bool noticedPanel;
    /// <summary>
    /// Seconds the pointer must stay on one item before Hover explains it.
    /// </summary>
    private const float HoverDelay = 0.5f;
    /// <summary>
    /// Minimum seconds between two hover checks, so grid lookups do not run every frame.
    /// </summary>
    private const float HoverPoll = 0.1f;
    /// <summary>
    /// hovered is the item under the pointer at the last check; subject is the item whose
    /// explanation is current or being computed.
    /// </summary>
    private ItemDrop.ItemData? hovered;
    private ItemDrop.ItemData? subject;
    /// <summary>
    /// Unscaled time at which hovered last changed; nextHover is the earliest time of the next
    /// check.
    /// </summary>
    private float hoveredSince;
    private float nextHover;
    /// <summary>
    /// The result and rule revisions seen when subject was explained; Hover explains it again once
    /// either has moved on.
    /// </summary>
    private int explainedResults;
    private int explainedRevision;
    /// <summary>
    /// Bumped by Load and by the cleanup opt-out toggle; drives re-explaining and relighting,
    /// unlike Revision, which also moves for view-only changes.
    /// </summary>
    private int ruleRevision;

    /// <summary>
    /// Per-frame work runs under a budget so a hover never pays for everything at once.
    /// </summary>
    private const double StepBudget = 2;
    /// <summary>
    /// The running explanation from StashRunner or CleanupRunner, advanced by Step and disposed by
    /// Cancel.
    /// </summary>
    private System.Collections.Generic.IEnumerator<bool>? job;
    /// <summary>
    /// Quiet period, in seconds, shared by the category search, the item search and the row and
    /// grid hover lighting.
    /// </summary>
    private const float SearchDelay = 0.25f;
    /// <summary>
    /// ruleRevision at the last Light call; when it differs, the highlight request asks for a
    /// rescan.
    /// </summary>
    private int litRuleRevision;
    /// <summary>
    /// Counts chest switches in Load; it is part of the lighting key, so opening another chest
    /// relights even with the same text.
    /// </summary>
    private int opened;
    private float typedAt;
    private string typed = "";
    private string searched = "";
    /// <summary>
    /// long.MinValue stands for "no category answers" here and in every other key built in this
    /// class.
    /// </summary>
    private long searchedGeneration = long.MinValue;
    private object? searchedTaxonomy;
    internal CategorySearchResult Search { get; private set; } = CategorySearchResult.None;
    /// <summary>
    /// Catalogue items with their names and categories, rebuilt by Searchable only when
    /// searchableKey changes.
    /// </summary>
    private System.Collections.Generic.List<SearchableItem>? searchable;
    private string searchableKey = "";
    /// <summary>
    /// Every key Lighting builds contains '|', so this initial value can never match and the first
    /// call always lights.
    /// </summary>
    private string litKey = "\0";
    internal string LitSubject { get; private set; } = "";
    /// <summary>
    /// Same rule as litKey: computed choice keys always contain '|', so the first FilterOptions
    /// call always computes.
    /// </summary>
    private string choicesKey = "\0";
    private System.Collections.Generic.IReadOnlyList<FilterChoice> choices = Array.Empty<FilterChoice>();
    /// <summary>
    /// Raw values (gridQuery, gridHover, rowHover) change on every event; the settled copies
    /// (gridLit, hoverLit, rowLit) follow only after SearchDelay of quiet, and only the settled
    /// ones feed the highlight.
    /// </summary>
    private float gridTypedAt;
    private float gridHoverAt;
    private float rowHoverAt;
    private string gridQuery = "";
    private string gridLit = "";
    private string gridHover = "";
    private string hoverLit = "";
    private string rowHover = "";
    private string rowLit = "";
    /// <summary>
    /// Starts at a value no computed grid key can equal, since computed keys contain '|'.
    /// </summary>
    private string gridKey = "\0";
    private string gridSourcesKey = "";
    /// <summary>
    /// Prefabs that an enabled recipe produces; null means not built yet, and FilterOptions sets it
    /// back to null so the next Craftable call rebuilds it.
    /// </summary>
    private System.Collections.Generic.HashSet<string>? craftable;
    private System.Collections.Generic.IReadOnlyList<GridEntry> gridEntries = Array.Empty<GridEntry>();
    private System.Collections.Generic.List<GridSource>? gridSources;
    /// <summary>
    /// Nulls are kept too, so a prefab without an icon is looked up only once.
    /// </summary>
    private readonly Dictionary<string, Sprite?> icons = new(StringComparer.Ordinal);
    /// <summary>
    /// Negative infinity makes the first Marks call compute instead of returning the empty list.
    /// </summary>
    private float marksAt = float.NegativeInfinity;
    /// <summary>
    /// Marks are rebuilt at most this often, in seconds, unless the kept-out line changes.
    /// </summary>
    private const float MarksEvery = 1.0f;
    private System.Collections.Generic.IReadOnlyList<IntegrationMark> marks = Array.Empty<IntegrationMark>();
    private string marksKeptOut = "";
    private string chipsKey = "\0";
    private System.Collections.Generic.IReadOnlyList<RuleChip> chips = Array.Empty<RuleChip>();
    /// <summary>
    /// Empty whenever KeptOutUpdate finds nothing to check; a computed key always contains '|', so
    /// the two never collide.
    /// </summary>
    private string keptOutKey = "";
    private string keptOutLine = "";
    /// <summary>
    /// Prefabs of this rule that AzuAutoStore's exclusions keep out of the open chest's type; read
    /// by KeptOut.
    /// </summary>
    private System.Collections.Generic.HashSet<string> keptOut = new(StringComparer.Ordinal);
    /// <summary>
    /// Where the rule panel is shifted from its usual position: negative moves it left or down.
    /// </summary>
    internal ConfigEntry<float> OffsetX { get; }
    /// <summary>
    /// Vertical counterpart of OffsetX, read by the panel.
    /// </summary>
    internal ConfigEntry<float> OffsetY { get; }
    /// <summary>
    /// The chest whose rules the panel shows, or null.
    /// </summary>
    internal Container? Chest { get; private set; }
    /// <summary>
    /// The chest's own data would not say what its rule is (an entry the game could not
    /// read, or one claiming a version this code does not know). Shown apart from a chest
    /// with no rule at all.
    /// </summary>
    internal bool Unreadable { get; private set; }
    /// <summary>
    /// The loaded rule is in the chest's own data.
    /// </summary>
    internal bool Stored { get; private set; }
    /// <summary>
    /// True while the picker shows categories rather than items or filters.
    /// </summary>
    internal bool PickingCategories { get; private set; }
    /// <summary>
    /// True while the picker shows the item search rather than filters or categories.
    /// </summary>
    internal bool PickingItems { get; private set; }
    /// <summary>
    /// True while the picker shows filters rather than categories or items.
    /// </summary>
    internal bool PickingFilters { get; private set; }
    /// <summary>
    /// The picked filter values, by dimension.
    /// </summary>
    internal readonly SortedDictionary<string, SortedSet<string>> Filters = new(StringComparer.Ordinal);
    /// <summary>
    /// Taken unchanged from the loaded rule and passed back on every save, so a save carries it
    /// through untouched.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyList<string>> editedFilters = new Dictionary<string, IReadOnlyList<string>>();
    /// <summary>
    /// Category ids picked in the rule; Includes and Excludes hold the always and never item
    /// prefabs, and Choose keeps any prefab out of both at once; Unknown holds category ids carried
    /// by the stored rule that the edit reported as unknown.
    /// </summary>
    internal readonly SortedSet<string> Categories = new(StringComparer.Ordinal);
    internal readonly SortedSet<string> Includes = new(StringComparer.Ordinal);
    internal readonly SortedSet<string> Excludes = new(StringComparer.Ordinal);
    internal readonly SortedSet<string> Unknown = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-level overrides of the category tree's default folding, written only by Fold and handed
    /// to CategorySearch.Rows.
    /// </summary>
    private readonly HashSet<string> expanded = new(StringComparer.Ordinal);
    private readonly HashSet<string> collapsed = new(StringComparer.Ordinal);
    /// <summary>
    /// The stored rank, or 0 when the chest has no rule; ChestPriority converts between ranks and
    /// levels.
    /// </summary>
    internal int Priority { get; private set; }
    internal int HiddenParts { get; private set; }
    /// <summary>
    /// Bumped by every load and every view change; the panel and the grid and chip caches use it to
    /// notice that something changed.
    /// </summary>
    internal int Revision { get; private set; }
    internal ChestHighlight Highlight { get; }
    internal CleanupRunner Cleanup { get; }
    internal PanelMessages Messages { get; } = new();
    /// <summary>
    /// These three start true and are only ever set to false: styled by TurnOff or Probe,
    /// resultStyled by TurnOffResults or Probe, capable only by Probe.
    /// </summary>
    private bool styled = true;
    private bool resultStyled = true;
    private bool capable = true;

    /// <summary>
    /// True when the chest already holds a rule; Load uses it to open a ruled chest on the item
    /// picker and an unruled one on categories.
    /// </summary>
    private static bool Readable(Container container) =>
        Plugin.Instance.ChestRules.Read(container).Policy is { HasRule: true };

    /// <summary>
    /// The field reference is created in a static initializer, so it exists by the time this
    /// constructor checks it; when it is null the panel never finds an open chest and only this
    /// warning says why.
    /// </summary>
    internal RuleControls(ConfigEntry<bool> enabled, ConfigEntry<bool> showResults, ConfigEntry<float> offsetX, ConfigEntry<float> offsetY, CleanupRunner cleanup, StashRunner stash, RunResults results, ChestHighlight highlight, BepInEx.Logging.ManualLogSource log)
    {
        this.enabled = enabled;
        this.showResults = showResults;
        OffsetX = offsetX;
        OffsetY = offsetY;
        Cleanup = cleanup;
        this.stash = stash;
        this.results = results;
        Highlight = highlight;
        this.log = log;
        if (CurrentContainer is null)
        {
            log.LogWarning("Chest rule panel turned off: the game's open-chest field (InventoryGui.m_currentContainer) could not be read. Chests open as usual without PRILERO's panel.");
        }
    }

    /// <summary>
    /// A missing or renamed field makes AccessTools throw; any exception here yields null, which
    /// LateUpdate treats as "no chest open".
    /// </summary>
    private static AccessTools.FieldRef<InventoryGui, Container>? Field()
    {
        try
        {
            return AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The chest's stored payload as of the last Load; LateUpdate reloads when it changes, and Save
    /// hands it to TryEdit together with the edit.
    /// </summary>
    internal string Observed { get; private set; } = "";

    /// <summary>
    /// Runs result panel and highlight first, then either the no-chest path (explanations for the
    /// player's own items) or the chest path: queued action, reload check, panel building,
    /// explanations, search and lighting, drawing.
    /// </summary>
    internal void LateUpdate()
    {
        var plugin = Plugin.Instance;
        var gui = InventoryGui.instance;
        // The result panel does not depend on an open chest, so it is updated before any chest
        // check.
        Results();
        var started = UiCost.Start();
        Highlight.Update();
        UiCost.Stop("highlight frame", started);
        // A chest counts as open only when the plugin exists, the field reference was made, and
        // the inventory screen exists and is visible.
        var open = plugin != null && CurrentContainer is not null && gui && InventoryGui.IsVisible() ? CurrentContainer(gui) : null;
        if (open)
        {
            // Notice runs for any open chest, even when the panel is off, so the "chests can't be
            // read" and "panel off" messages still appear.
            Notice();
        }
        // With the panel disabled or styled off, container is null and the closed path runs even
        // though a chest is open.
        var container = enabled.Value && styled ? open : null;
        if (!container)
        {
            // closed is true only on the frame the panel loses its chest, because Chest is cleared
            // just below.
            var closed = Chest != null;
            Chest = null;
            pending = null;
            panel?.Hide();
            if (closed)
            {
                // Keeps the world highlight for the configured number of seconds after closing, or
                // drops it at once when the plugin is gone.
                Highlight.Release(plugin != null ? plugin.Settings.HighlightSecondsAfterClose.Value : 0);
            }
            // On the closing frame, or with explanations or the panel off, or with no visible
            // inventory, all explanation state is dropped; otherwise the inventory is open without
            // a chest and the player's own items can still be explained.
            if (closed || explainOff || !enabled.Value || !styled || plugin == null || !gui || !InventoryGui.IsVisible())
            {
                Forget();
                return;
            }
            try
            {
                // true limits hovering to the player's grid, since there is no chest grid to read.
                Hover(gui, true);
                Step();
            }
            catch (Exception ex) when (OptionalFailure.Recoverable(ex))
            {
                // Turning off explanations is permanent; the fault is listed so the panel marks
                // can name it.
                explainOff = true;
                Forget();
                DisplayFaults.Add("\"where it would go\" in item tooltips");
                log.LogWarning("Item explanations turned off after " + ex.GetType().Name + ": " + ex.Message + "; the rule panel keeps working.");
            }
            return;
        }
        var action = pending;
        // pending is cleared before the action runs, so an action that queues another one keeps it
        // for the next frame.
        pending = null;
        action?.Invoke();
        if (!ReferenceEquals(container, Chest))
        {
            // A different chest is loaded from scratch, which also resets the searches and the
            // picker.
            Load(container!);
        }
        else if (!StringComparer.Ordinal.Equals(Transfers.ChestRuleStore.Payload(Chest), Observed))
        {
            // The stored payload differs from what was loaded, for example after another client
            // wrote a rule, so the sets are reloaded from storage.
            Load(Chest!);
        }
        else if (!ReferenceEquals(loadedTaxonomy, plugin!.RuleTaxonomy))
        {
            // The plugin swapped its taxonomy object; reloading lets the edit be read against the
            // new one.
            Load(Chest!);
        }
        if (!eligible)
        {
            // Rules can't be set on this chest, so no panel is drawn and no explanation or search
            // runs.
            panel?.Hide();
            return;
        }
        // Styled builds the panel on demand; false means it could not be built this frame or the
        // panel is off.
        if (!Styled(gui))
        {
            return;
        }
        if (!explainOff)
        {
            try
            {
                Hover(gui);
                // Step advances a pending explanation within its time budget every frame, not only
                // when Hover starts one.
                Step();
            }
            catch (Exception ex) when (OptionalFailure.Recoverable(ex))
            {
                explainOff = true;
                Forget();
                DisplayFaults.Add("\"where it would go\" in item tooltips");
                log.LogWarning("Item explanations turned off after " + ex.GetType().Name + ": " + ex.Message + "; the rule panel keeps working.");
            }
        }
        if (!searchOff)
        {
            try
            {
                Searching();
                Lighting();
            }
            catch (Exception ex) when (OptionalFailure.Recoverable(ex))
            {
                // Turning off search is permanent; the result is reset and SearchRevision bumped
                // so the panel redraws without matches.
                searchOff = true;
                DisplayFaults.Add("the panel's search");
                Search = CategorySearchResult.None;
                SearchRevision++;
                rowHover = rowLit = "";
                try
                {
                    // A failure while clearing the highlight is ignored so the original error
                    // still gets logged.
                    Highlight.Clear();
                }
                catch (Exception cleared) when (OptionalFailure.Recoverable(cleared))
                {
                }
                log.LogWarning("Category search turned off after " + ex.GetType().Name + ": " + ex.Message + "; the rule panel keeps working.");
            }
        }
        try
        {
            // panel is non-null here because Styled returned true only after finding or building
            // it.
            panel!.Show();
        }
        catch (Exception ex) when (OptionalFailure.Recoverable(ex))
        {
            TurnOff("drawing failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private void Notice()
    {
        // Bound false means the chest store could not attach to the game's chest data, so rules
        // cannot work at all; this is said once.
        if (!Transfers.ChestRuleStore.Bound)
        {
            if (noticedChests)
            {
                return;
            }
            noticedChests = true;
            // The wording depends on whether PRILERO's own stashing or AzuAutoStore does the
            // storing.
            CleanupRunner.Say("Chests can't be read in this game version, so "
                + (StashRunner.Enabled ? "chest rules, stashing and cleanup are off" : "chest rules and cleanup are off; AzuAutoStore keeps storing on its own")
                + " (see the log).", true);
            return;
        }
        if (!styled && enabled.Value && !noticedPanel)
        {
            noticedPanel = true;
            CleanupRunner.Say("The chest rule panel is off (see the log); chest rules, stashing and cleanup still work.", true);
        }
    }

    private void Results()
    {
        // Hidden unless the run results want showing, the setting is on, the panel has not turned
        // itself off and Jotunn passed the probe.
        if (!results.Visible(InventoryGui.IsVisible(), UnityEngine.Time.unscaledDeltaTime) || !showResults.Value || !resultStyled || !Probe())
        {
            resultPanel?.Hide();
            return;
        }
        try
        {
            // A panel that Unity destroyed, or one never built, is rebuilt; if the widgets or the
            // front canvas are not ready yet, nothing is shown and the next frame tries again.
            if (resultPanel is null || !resultPanel.Alive)
            {
                resultPanel = null;
                var widgets = new JotunnWidgets();
                var front = JotunnWidgets.Front;
                if (!widgets.Ready || !front)
                {
                    return;
                }
                resultPanel = new ResultPanel(widgets, front, results);
            }
            resultPanel.Show();
        }
        catch (Exception ex) when (OptionalFailure.Recoverable(ex))
        {
            // Any recoverable failure turns the result panel off for good; Where appends the first
            // stack frames to the log line.
            TurnOffResults(ex.GetType().Name + ": " + ex.Message + Where(ex));
        }
    }

    private bool Styled(InventoryGui gui)
    {
        // Probe runs first, so a failed capability check turns off both panels before anything is
        // built.
        if (!styled || !Probe())
        {
            return false;
        }
        // Alive false means Unity destroyed the panel's objects, for example with the inventory
        // screen, so it is built again.
        if (panel is not null && panel.Alive)
        {
            return true;
        }
        panel = null;
        try
        {
            var widgets = new JotunnWidgets();
            // Widgets not ready is not a failure: false is returned and the next frame tries
            // again.
            if (!widgets.Ready)
            {
                return false;
            }
            // Falls back to the container grid's parent when the inventory root is not a
            // RectTransform.
            var root = gui.m_inventoryRoot as RectTransform ?? (gui.m_container ? gui.m_container.parent as RectTransform : null);
            if (!root)
            {
                // Without a rectangle there is nothing to attach to, so the panel is turned off
                // rather than retried every frame.
                TurnOff("inventory screen has no UI rectangle to attach to");
                return false;
            }
            panel = new RulePanel(widgets, root!, this);
            return true;
        }
        catch (Exception ex) when (OptionalFailure.Recoverable(ex))
        {
            TurnOff("building failed: " + ex.GetType().Name + ": " + ex.Message + Where(ex));
            return false;
        }
    }

    internal bool Probe()
    {
        // The answer is fixed after the first call; capable stays true unless the probe failed.
        if (probed)
        {
            return capable;
        }
        probed = true;
        // JotunnVersion supplies both the version and the type resolver; a null version stands for
        // Jotunn not being loaded.
        var capability = JotunnGuiCapability.Probe(JotunnVersion(out var resolve), resolve);
        if (capability.Supported)
        {
            return true;
        }
        // Both panels go off together; capable false makes every later Probe call return false.
        capable = styled = resultStyled = false;
        log.LogWarning("Chest rule and result panels turned off; rules, stashing and cleanup keep working, results still show as one line. " + capability.Witness);
        return false;
    }

    /// <summary>
    /// The first lines of the error's stack trace, for the log.
    /// </summary>
    internal static string Where(Exception error) =>
        " at " + string.Join(" < ", (error.StackTrace ?? "").Split('\n').Take(3).Select(x => x.Trim()));

    private void TurnOff(string reason)
    {
        // Only the first call does anything, so repeated failures log once.
        if (!styled)
        {
            return;
        }
        styled = false;
        try
        {
            // Destroy failures are ignored: the panel is dropped either way and styled is already
            // false.
            panel?.Destroy();
        }
        catch (Exception ex) when (OptionalFailure.Recoverable(ex))
        {
        }
        panel = null;
        // Clearing Chest and pending means no queued edit runs against a chest the panel no longer
        // shows.
        Chest = null;
        pending = null;
        Forget();
        try
        {
            Highlight.Clear();
        }
        catch (Exception ex) when (OptionalFailure.Recoverable(ex))
        {
        }
        log.LogWarning("Chest rule panel turned off; rules, stashing and cleanup keep working. " + reason);
    }

    private void TurnOffResults(string reason)
    {
        // Only the first call acts; later failures are not logged again.
        if (!resultStyled)
        {
            return;
        }
        resultStyled = false;
        try
        {
            resultPanel?.Destroy();
        }
        catch (Exception ex) when (OptionalFailure.Recoverable(ex))
        {
        }
        resultPanel = null;
        // Listed so the panel marks can say which display part is off.
        DisplayFaults.Add("the result panel (results still show as a message)");
        log.LogWarning("Result panel turned off; results still show as one line. " + reason);
    }

    /// <summary>
    /// Jotunn's version, or null when it is not loaded, and a resolver for the types its
    /// widgets use.
    /// </summary>
    private static string? JotunnVersion(out OptionalTypeResolver? resolve)
    {
        // resolve stays null when Jotunn is absent or its plugin instance is missing.
        resolve = null;
        if (!Chainloader.PluginInfos.TryGetValue("com.jotunn.jotunn", out var info) || info?.Instance == null)
        {
            return null;
        }
        var assembly = info.Instance.GetType().Assembly;
        // Unity types are answered with this code's own loaded types; any other name is looked up
        // in Jotunn's assembly, and GetType with false returns null instead of throwing for an
        // unknown name.
        resolve = name => name switch
        {
            "UnityEngine.Transform" => typeof(Transform),
            "UnityEngine.Vector2" => typeof(Vector2),
            "UnityEngine.GameObject" => typeof(GameObject),
            "UnityEngine.Color" => typeof(Color),
            "UnityEngine.UI.Text" => typeof(Text),
            "UnityEngine.UI.ScrollRect" => typeof(ScrollRect),
            "UnityEngine.UI.InputField+ContentType" => typeof(InputField.ContentType),
            "UnityEngine.UI.DefaultControls+Resources" => typeof(DefaultControls.Resources),
            _ => assembly.GetType(name, false),
        };
        // An empty string means Jotunn is loaded without a readable version, which is kept apart
        // from null (not loaded).
        return info.Metadata.Version?.ToString() ?? "";
    }

    /// <summary>
    /// Runs the action at the start of the next LateUpdate, outside the UI's own callbacks.
    /// </summary>
    internal void Queue(System.Action action) => pending = () =>
    {
        // Messages.Action is called before each queued action, whether it is an edit, a picker
        // switch or a fold.
        Messages.Action();
        action();
    };

    private void Load(Container container)
    {
        // other is true on the first load of a chest and whenever the chest changes; reloads of
        // the same chest keep searches and the picker.
        var other = !ReferenceEquals(container, Chest);
        if (other)
        {
            // The previous chest's explanation and job are dropped so no result lands on the new
            // chest.
            Forget();
            Messages.Action();
            typed = "";
            typedAt = float.NegativeInfinity;
            gridQuery = "";
            gridLit = "";
            rowHover = rowLit = "";
            // Bumps the chest count used by the lighting key, so the new chest is relit.
            opened++;
        }
        Chest = container;
        Observed = Transfers.ChestRuleStore.Payload(container);
        Unreadable = false;
        Stored = false;
        // Read again on every load, so a chest that becomes ineligible hides its panel at the next
        // reload.
        eligible = Transfers.ChestRuleStore.Eligibility(container) == RuleEligibility.Eligible;
        loadedTaxonomy = Plugin.Instance.RuleTaxonomy;
        // Both revisions move on every load, including a reload after the rule was saved.
        Revision++;
        ruleRevision++;
        // The picker page is chosen only on a chest switch, so saving from a page does not jump to
        // another one.
        if (other)
        {
            PickingItems = Readable(container);
            PickingCategories = !PickingItems;
            PickingFilters = false;
        }
        // All sets are emptied before reading, so a chest with no rule or an unreadable one shows
        // empty sets.
        Categories.Clear();
        Includes.Clear();
        Excludes.Clear();
        Unknown.Clear();
        Filters.Clear();
        Priority = 0;
        HiddenParts = 0;
        editedFilters = new Dictionary<string, IReadOnlyList<string>>();
        var policy = Plugin.Instance.ChestRules.Read(container).Policy;
        // No policy means nothing to show; Stored and Unreadable both stay false.
        if (policy is null)
        {
            return;
        }
        if (policy.State == ContainerPolicyReadState.Unreadable)
        {
            // Unreadable is kept apart from "no rule" so the panel can say the stored data
            // couldn't be read.
            Unreadable = true;
            return;
        }
        if (!policy.HasRule)
        {
            return;
        }
        Stored = true;
        var edit = ChestRuleEdit.From(policy.Rules, true);
        Categories.UnionWith(edit.Categories);
        Includes.UnionWith(edit.Includes);
        Excludes.UnionWith(edit.Excludes);
        foreach (var filter in edit.Filters)
        {
            // Each dimension's values are copied into an ordinal sorted set, so later toggles
            // never touch the edit's own lists.
            Filters.Add(filter.Key, new SortedSet<string>(filter.Value, StringComparer.Ordinal));
        }
        // Older rules name upgraded items; they are shown as the quality levels they stand for.
        if (Filters.TryGetValue("upgraded", out var upgraded))
        {
            // Example: a stored "upgraded" value becomes the quality levels LevelsFor gives for
            // it; with no levels the quality entry is dropped again, and since Apply saves from
            // Filters, the next save stores quality instead of upgraded.
            Filters.Remove("upgraded");
            if (!Filters.TryGetValue("quality", out var quality))
            {
                Filters.Add("quality", quality = new SortedSet<string>(StringComparer.Ordinal));
            }
            quality.UnionWith(ClassificationFilters.LevelsFor(upgraded));
            if (quality.Count is 0)
            {
                Filters.Remove("quality");
            }
        }
        editedFilters = edit.EditedFilters;
        // A rule without a priority shows as 0.
        Priority = edit.Priority ?? 0;
        HiddenParts = edit.HiddenParts;
        // Unknown categories are kept so saving does not drop them; RemoveUnknown is the only way
        // to take one out.
        Unknown.UnionWith(edit.UnknownCategories);
    }

    /// <summary>
    /// Checked in this order: ineligible chest, unreadable rule, not owner (read-only), then
    /// editable.
    /// </summary>
    internal RulePanelMode Mode => Transfers.ChestRuleStore.Eligibility(Chest) != RuleEligibility.Eligible ? RulePanelMode.Ineligible
        : Unreadable ? RulePanelMode.Unreadable
        : !Owner() ? RulePanelMode.ReadOnly : RulePanelMode.Edit;

    /// <summary>
    /// Whether this client owns the chest's network object, and so may write its rule.
    /// </summary>
    internal bool Owner() =>
        Chest != null && Transfers.ChestRuleStore.View(Chest)?.IsOwner() == true;

    /// <summary>
    /// Picker switches are queued like edits and only bump Revision; nothing is saved.
    /// </summary>
    internal void ShowCategories() => Queue(() =>
    {
        PickingCategories = true;
        PickingItems = PickingFilters = false;
        Revision++;
    });

    internal void ShowItems() => Queue(() =>
    {
        PickingItems = true;
        PickingCategories = PickingFilters = false;
        Revision++;
    });

    internal void ShowFilters() => Queue(() =>
    {
        PickingFilters = true;
        PickingCategories = PickingItems = false;
        Revision++;
    });

    /// <summary>
    /// Adds the value when absent and removes it when present; a dimension left empty is removed,
    /// so the saved rule never holds an empty filter list.
    /// </summary>
    internal void ToggleFilter(string dimension, string value) => Apply(() =>
    {
        if (!Filters.TryGetValue(dimension, out var values))
        {
            Filters.Add(dimension, values = new SortedSet<string>(StringComparer.Ordinal));
        }
        if (!values.Remove(value))
        {
            values.Add(value);
        }
        if (values.Count is 0)
        {
            Filters.Remove(dimension);
        }
    });

    /// <summary>
    /// A null edit asks the store to remove the rule; the result message shows at the control line.
    /// </summary>
    internal void ClearRule() => Queue(() => Save(null, MessageSpot.ControlLine));

    /// <summary>
    /// Removing an id that is not in Unknown still saves the unchanged rule.
    /// </summary>
    internal void RemoveUnknown(string id) => Apply(() => Unknown.Remove(id));

    /// <summary>
    /// Filter keys that are not recognised: chips offer the ones this build recognises,
    /// and these names are shown instead so that clearing the rule is not the only way to
    /// tidy up after a version change.
    /// </summary>
    internal IReadOnlyList<string> UnknownFilters =>
        Filters.Keys.Where(x => !ClassificationFilters.IsKnown(x)).ToArray();

    internal void RemoveFilter(string dimension) => Apply(() => Filters.Remove(dimension));

    /// <summary>
    /// Values on a recognised dimension that the current game no longer has an instance for
    /// (upgrade levels always; enchantment levels and rarities only while their sources are
    /// installed). Such a value could not be removed through the buttons, because the
    /// buttons are drawn from that same set.
    /// </summary>
    internal IReadOnlyList<(string dimension, string value)> UnknownFilterValues =>
        Filters.Where(x => ClassificationFilters.IsKnown(x.Key))
            .SelectMany(x => x.Value.Where(v => !ClassificationFilters.IsKnownRuleValue(x.Key, v))
                .Select(v => (x.Key, v))).ToArray();

    /// <summary>
    /// The dimension is removed only when this call took out its last value.
    /// </summary>
    internal void RemoveFilterValue(string dimension, string value) => Apply(() =>
    {
        if (Filters.TryGetValue(dimension, out var values) && values.Remove(value) && values.Count is 0)
        {
            Filters.Remove(dimension);
        }
    });

    /// <summary>
    /// Toggle returns the whole new selection, which replaces the set rather than being merged into
    /// it.
    /// </summary>
    internal void ToggleCategory(ClassificationTaxonomy taxonomy, string id) => Apply(() =>
    {
        var selection = CategorySelection.Toggle(taxonomy, Categories, id);
        Categories.Clear();
        Categories.UnionWith(selection);
    });

    /// <summary>
    /// Opens or closes one level of the category tree. The choice is the opposite of the
    /// level's default rather than its new state, so toggling changes nothing about the
    /// rule and therefore needs no save. The set that is not consulted for a given level
    /// is cleared as well, which is what makes every level individually addressable.
    /// </summary>
    internal void Fold(string id, bool open) => Queue(() =>
    {
        // Only the fold sets and Revision change; the rule is not saved.
        if (open)
        {
            collapsed.Add(id);
            expanded.Remove(id);
        }
        else
        {
            expanded.Add(id);
            collapsed.Remove(id);
        }
        Revision++;
    });

    /// <summary>
    /// Marks the item as always or never stored here, or takes the mark off again.
    /// </summary>
    internal void Choose(string prefab, bool always)
    {
        // Whether the mark is on is read now, when the click happens, not when the queued action
        // runs.
        var list = always ? Includes : Excludes;
        var other = always ? Excludes : Includes;
        var on = list.Contains(prefab);
        Apply(() =>
        {
            // Pressing the mark an item already has takes it off; setting one mark removes the
            // opposite one, so an item is never both always and never.
            if (on)
            {
                list.Remove(prefab);
                return;
            }
            list.Add(prefab);
            other.Remove(prefab);
        });
    }

    internal void ChangeLevel(int step)
    {
        // Step returns null when the priority can't move further that way, and then nothing is
        // queued.
        if (ChestPriority.Step(Priority, step) is not { } next)
        {
            return;
        }
        Apply(() => Priority = next, MessageSpot.Priority);
    }

    internal void SetLevel(int level)
    {
        var rank = ChestPriority.Rank(level);
        // Levels, not ranks, are compared: choosing the level the chest already has keeps its
        // exact rank and saves nothing; without a stored rule nothing happens.
        if (!Stored || ChestPriority.Level(Priority) == ChestPriority.Level(rank))
        {
            return;
        }
        Apply(() => Priority = rank, MessageSpot.Priority);
    }

    internal void ToggleCleanupOptOut()
    {
        // The chest and the new value are captured at click time, so the queued write goes to the
        // chest that was open then.
        var target = Chest;
        var value = !Transfers.ChestRuleStore.CleanupOptOut(target);
        Queue(() =>
        {
            var result = Plugin.Instance.ChestRules.TrySetCleanupOptOut(target, value);
            // A failed write is reported under the actions; the revisions move either way so the
            // panel and explanations refresh.
            if (!result.Succeeded)
            {
                Messages.Say(MessageSpot.Actions, result.Message, MessageKind.Error);
            }
            Revision++;
            ruleRevision++;
        });
    }

    internal void CleanUpNearby() => Queue(() =>
    {
        // Null asks for cleanup with no radius override.
        var said = Cleanup.Start((float?)null);
        if (said != "Cleanup started.")
        {
            // The start message itself is not shown; a returned text that is the very LastSummary
            // object is info, any other text an error.
            Messages.Say(MessageSpot.Actions, said, ReferenceEquals(said, Cleanup.LastSummary) ? MessageKind.Info : MessageKind.Error);
        }
        Revision++;
    });

    /// <summary>
    /// Changes the rule and saves it in the next LateUpdate.
    /// </summary>
    private void Apply(System.Action change, MessageSpot spot = MessageSpot.Rule) => Queue(() =>
    {
        // The change runs first, then the whole rule is rebuilt from the current sets and saved in
        // the same step.
        change();
        Save(new ChestRuleEdit(Categories, Includes, Excludes, Unknown, Priority,
            Filters.Select(x => new KeyValuePair<string, IEnumerable<string>>(x.Key, x.Value)).ToArray(),
            editedFilters.Select(x => new KeyValuePair<string, IEnumerable<string>>(x.Key, x.Value)).ToArray()), spot);
    });

    private void Save(ChestRuleEdit? edit, MessageSpot spot)
    {
        // The payload seen at the last load goes along with the edit to TryEdit.
        var result = Plugin.Instance.ChestRules.TryEdit(Chest, Observed, edit);
        // Reloading after every attempt means a failed save puts the stored rule back into the
        // sets, discarding the change just made.
        Load(Chest!);
        if (!result.Succeeded)
        {
            Messages.Say(spot, result.Message, MessageKind.Error);
        }
    }

    internal IReadOnlyList<CategoryTreeRow> CategoryRows(ClassificationTaxonomy taxonomy)
    {
        var plugin = Plugin.Instance;
        // Once classification evidence is ready, categories with no members are hidden; before
        // that every category is listed.
        var shown = plugin.ClassificationEvidenceReady
            ? (Func<string, bool>)(id => plugin.CategoryMemberCount(id) > 0)
            : _ => true;
        return CategorySearch.Rows(taxonomy, Categories, shown, expanded, collapsed, Search);
    }

    internal int SearchRevision { get; private set; }

    internal void ExplainItem(string prefab) => Queue(() =>
    {
        if (explainOff)
        {
            return;
        }
        // Looks for the first item with this prefab in the player's inventory, then in the open
        // chest; if neither has one, nothing is explained.
        var player = Player.m_localPlayer;
        var held = player
            ? player.GetInventory().GetAllItems().FirstOrDefault(x => x.m_dropPrefab is not null && x.m_dropPrefab.name == prefab)
            : null;
        held ??= Chest?.GetInventory()?.GetAllItems().FirstOrDefault(x => x.m_dropPrefab is not null && x.m_dropPrefab.name == prefab);
        if (held is not null)
        {
            Explain(held);
        }
    });

    /// <summary>
    /// The text typed into the category search box.
    /// </summary>
    internal string Typed => typed;

    /// <summary>
    /// Records what is being typed and restarts the quiet period: results follow a burst
    /// of typing rather than each character in it.
    /// </summary>
    internal void SearchFor(string text)
    {
        // Only records the text and time; Searching runs the search once SearchDelay has passed.
        typed = text ?? "";
        typedAt = UnityEngine.Time.unscaledTime;
    }

    /// <summary>
    /// Re-runs the search once typing has been quiet for a moment, and only when the box,
    /// the category answers or the taxonomy changed since the last run.
    /// </summary>
    private void Searching()
    {
        var plugin = Plugin.Instance;
        var answers = plugin.CategoryAnswers;
        var taxonomy = plugin.RuleTaxonomy;
        var generation = answers?.Generation ?? long.MinValue;
        // Example: typing at t = 10.0 runs the search on the first frame with t at least 10.25,
        // and not again until the text, the answer generation or the taxonomy changes.
        if ((typed == searched && generation == searchedGeneration && ReferenceEquals(taxonomy, searchedTaxonomy))
            || UnityEngine.Time.unscaledTime - typedAt < SearchDelay)
        {
            return;
        }
        searched = typed;
        searchedGeneration = generation;
        searchedTaxonomy = taxonomy;
        var started = UiCost.Start();
        // The result stays None until category answers exist and report their categories ready.
        Search = answers is null || !answers.CategoriesReady
            ? CategorySearchResult.None
            : CategorySearch.Find(taxonomy, typed, Searchable(plugin, answers), plugin.CategoryMemberCount);
        UiCost.Stop("search", started);
        // Bumped on every run, even when the result is unchanged, so the panel and lighting key
        // pick it up.
        SearchRevision++;
    }

    internal string RowHovered => rowHover;

    internal void RowPointer(string id, bool on)
    {
        // Leaving a row clears the hover only if that row is the hovered one, so a late exit from
        // row A after entering row B keeps B.
        var next = on ? id : rowHover == id ? "" : rowHover;
        // The time is reset only when the hovered row really changes, which is what lets Lighting
        // wait for the pointer to settle.
        if (next != rowHover)
        {
            rowHover = next;
            rowHoverAt = UnityEngine.Time.unscaledTime;
        }
    }

    internal void GridPointer(GridEntry? entry)
    {
        // Null, meaning no entry under the pointer, is recorded as an empty prefab.
        var next = entry?.Prefab ?? "";
        if (next != gridHover)
        {
            gridHover = next;
            gridHoverAt = UnityEngine.Time.unscaledTime;
        }
    }

    /// <summary>
    /// Keeps the items of the hovered or first matching category, or the item search's
    /// results, lit in the world, and nothing when neither is shown. Runs in LateUpdate
    /// after <see cref="Searching"/>.
    /// </summary>
    private void Lighting()
    {
        // Settle long enough that typing a search or moving across the grid lights once
        // rather than per event.
        var t = UnityEngine.Time.unscaledTime;
        // Example: a grid query typed at t = 5.0 becomes gridLit at the first call with t at least
        // 5.25.
        if (gridQuery != gridLit && t - gridTypedAt >= SearchDelay)
        {
            gridLit = gridQuery;
        }
        if (gridHover != hoverLit && t - gridHoverAt >= SearchDelay)
        {
            hoverLit = gridHover;
        }
        if (rowHover != rowLit && t - rowHoverAt >= SearchDelay)
        {
            // A hovered row lights only while a category search is active; otherwise the settled
            // row is empty.
            rowLit = Search.Active ? rowHover : "";
        }
        var answers = Plugin.Instance?.CategoryAnswers;
        // Only an editable panel lights anything; other modes build the "-" key and clear.
        var edit = Mode == RulePanelMode.Edit;
        // The key holds only what the current page's lighting depends on; "-" stands for nothing
        // to light.
        var key = !edit ? "-"
            : PickingCategories ? $"c|{SearchRevision}|{rowLit}"
            : PickingItems && gridLit.Trim().Length is not 0 ? $"i|{gridLit}|{hoverLit}|{answers?.Generation ?? long.MinValue}" : "-";
        // The rule revision and chest count are appended, so a rule change or a new chest relights
        // even when the page key is the same.
        key += $"|{ruleRevision}|{opened}";
        if (key == litKey)
        {
            return;
        }
        litKey = key;
        Light(edit);
    }

    private void Light(bool edit)
    {
        // changed is true only on the first lighting after a rule change and asks the highlight to
        // rescan.
        var changed = litRuleRevision != ruleRevision;
        litRuleRevision = ruleRevision;
        var taxonomy = Plugin.Instance.RuleTaxonomy;
        // With a search active, the hovered row wins, then the first matching item, then the first
        // matching category; with no match the highlight is cleared.
        if (edit && PickingCategories && Search.Active)
        {
            var items = Search.Items;
            var categories = Search.Categories;
            if (rowLit.Length is not 0)
            {
                LightCategory(taxonomy, rowLit, changed);
            }
            else if (items.Count is not 0)
            {
                LitSubject = items[0].Name;
                Highlight.Request(items[0].Category, new[] { items[0].Prefab }, changed);
            }
            else if (categories.Count is not 0)
            {
                LightCategory(taxonomy, categories[0], changed);
            }
            else
            {
                Highlight.Clear();
            }
        }
        else if (edit && PickingItems && gridLit.Trim().Length is not 0)
        {
            // Either the hovered grid entry's copies or every listed entry's copies, at most 64.
            var members = GridLit();
            // One member names it; otherwise the hovered prefab's name; otherwise a general
            // phrase.
            LitSubject = members.Count is 1 ? ItemName(members[0])
                : hoverLit.Length is not 0 ? ItemName(hoverLit) : "these items";
            Highlight.Request("", members, changed);
        }
        else
        {
            // Any other page or mode lights nothing.
            Highlight.Clear();
        }
    }

    private void LightCategory(ClassificationTaxonomy taxonomy, string category, bool rescan)
    {
        LitSubject = CategoryName(taxonomy, category);
        var listed = Search.Items.Select(x => x.Prefab);
        // Members come from the searchable list, which is empty until a search has built it; at
        // most 64 prefabs are requested.
        Highlight.Request(category, CategorySearch.Members(searchable ?? new(), category, listed, 64), rescan);
    }

    // Member prefabs of the hovered grid entry, or of all listed entries, capped at 64.
    private List<string> GridLit()
    {
        var entries = GridEntries();
        var members = new List<string>();
        // The hovered entry counts only while it is still among the grid's entries; otherwise all
        // entries are used.
        var group = hoverLit.Length is 0 ? null : entries.FirstOrDefault(x => x.Prefab == hoverLit);
        foreach (var row in group is not null ? (IReadOnlyList<GridEntry>)new[] { group } : entries)
        {
            foreach (var copy in row.Copies)
            {
                // Stops at 64 even in the middle of an entry's copies.
                if (members.Count is 64)
                {
                    return members;
                }
                members.Add(copy);
            }
        }
        return members;
    }

    private System.Collections.Generic.List<SearchableItem> Searchable(Plugin plugin, ICategoryAnswers answers)
    {
        var snapshot = plugin.LoadedCatalog;
        // Keyed by catalogue fingerprint and answer generation, so the list is rebuilt only when
        // either changes.
        var key = snapshot?.Fingerprint + "|" + answers.Generation;
        if (searchable is not null && key == searchableKey)
        {
            return searchable;
        }
        searchableKey = key;
        searchable = new List<SearchableItem>();
        // No loaded catalogue caches an empty list under this key.
        if (snapshot is null)
        {
            return searchable;
        }
        foreach (var prefab in snapshot.Items.Keys)
        {
            var result = answers.Resolve(prefab);
            // Prefabs the answers can't resolve are left out of the search.
            if (result is not null)
            {
                searchable.Add(new SearchableItem(prefab, ItemName(prefab), result.Memberships.Select(x => x.Category)));
            }
        }
        return searchable;
    }

    internal IReadOnlyList<FilterChoice> FilterOptions()
    {
        var plugin = Plugin.Instance;
        var answers = plugin.CategoryAnswers;
        var snapshot = plugin.LoadedCatalog;
        // Classified means a catalogue and ready category answers; without it resolved is null.
        var classified = snapshot is not null && answers is { CategoriesReady: true };
        var rarity = plugin.EpicLootRarityOffered;
        var teleport = TeleportAll();
        // The key includes the picked categories and filters, so the choices follow the current
        // selection as well as the catalogue, answers, rarity offer and teleport setting.
        var key = $"{snapshot?.Fingerprint}|{answers?.Generation ?? long.MinValue}|{classified}|{plugin.EpicLootRarityOffered}|{teleport}|{string.Join(",", Categories)}|{string.Join(";", Filters.Select(x => x.Key + "=" + string.Join(",", x.Value)))}";
        if (key == choicesKey)
        {
            return choices;
        }
        choicesKey = key;
        var rules = Filters.ToDictionary(x => x.Key, x => (IReadOnlyList<string>)x.Value.ToList(), StringComparer.Ordinal);
        var resolved = classified ? snapshot!.Items.Keys.Select(answers!.Resolve).Where(x => x is not null).Select(x => x!) : null;
        // Clearing craftable here makes Craftable rebuild its recipe set the next time it is
        // needed.
        craftable = null;
        var computed = UiCost.Start();
        var me = Player.m_localPlayer;
        // Two crafter values for the local player, built with true and false; with no local player
        // there are none.
        var crafters = me ? new[] { ClassificationFilters.CrafterValue(true, me.GetPlayerID(), me.GetPlayerName()), ClassificationFilters.CrafterValue(false, me.GetPlayerID(), me.GetPlayerName()) } : null;
        // "teleportable" is offered as an extra choice only while Teleport all is set for the
        // world.
        choices = FilterChoices.Compute(resolved, Categories, (item, dimension) => InstanceApplies(item.Prefab, dimension, rarity), rules, crafters, teleport ? new[] { "teleportable" } : null);
        UiCost.Stop("filter choices", computed);
        return choices;
    }

    /// <summary>
    /// True while "Teleport all" is set for the world.
    /// </summary>
    internal static bool TeleportAll() =>
        ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll);

    private HashSet<string> Craftable()
    {
        if (craftable is not null)
        {
            return craftable;
        }
        // When ObjectDB is not up, the empty set is cached until FilterOptions clears it.
        craftable = new HashSet<string>(StringComparer.Ordinal);
        var db = ObjectDB.instance;
        if (db)
        {
            foreach (var recipe in db.m_recipes)
            {
                // Only enabled recipes with a result item count; the result's GameObject name is
                // the prefab name.
                if (recipe && recipe.m_enabled && recipe.m_item)
                {
                    craftable.Add(recipe.m_item.gameObject.name);
                }
            }
        }
        return craftable;
    }

    private bool InstanceApplies(string prefab, string dimension, bool rarity)
    {
        // Rarity depends only on the flag the caller passes, not on the item.
        if (dimension is "rarity")
        {
            return rarity;
        }
        // Other dimensions need the item's shared data; an unknown prefab or one without ItemDrop
        // data applies to none of them.
        var shared = ObjectDB.instance is { } db && db.GetItemPrefab(prefab) is { } item
            && item.GetComponent<ItemDrop>() is { m_itemData: { } data } drop
            ? drop.m_itemData.m_shared : null;
        if (shared is null)
        {
            return false;
        }
        switch (dimension)
        {
            // Upgrade-related dimensions apply to items with an upgrade recipe, damaged to items
            // that use durability, crafter to craftable items; any other dimension applies to no
            // item.
            case "upgraded" or "upgradable" or "quality":
                return UpgradeRecipes.Can(prefab);
            case "damaged":
                return shared.m_useDurability;
            case "crafter":
                return Craftable().Contains(prefab);
            default:
                return false;
        }
    }

    internal string HighlightStatus() => Highlight.Status();

    /// <summary>
    /// The open chest is called "This chest"; others get their localized name plus the distance to
    /// the local player, e.g. 12.6 units shows as "13 m".
    /// </summary>
    internal (string title, string body)? HighlightTooltip() => HighlightText.Tooltip(
        LitSubject, Highlight.Chests(chest => ReferenceEquals(chest, Chest)
            ? "This chest"
            : CleanupRunner.Localize(chest.m_name)
                + (Player.m_localPlayer ? $" {Vector3.Distance(Player.m_localPlayer.transform.position, chest.transform.position):0} m" : "")));

    internal int GridRevision { get; private set; }

    internal string GridQuery => gridQuery;


    internal void SearchItems(string text)
    {
        // Only records text and time; Lighting settles it after SearchDelay, and the grid key uses
        // the raw text at once.
        gridQuery = text ?? "";
        gridTypedAt = UnityEngine.Time.unscaledTime;
    }

    internal void CycleMark(GridEntry entry)
    {
        // The next mark is worked out from the entry's current mark at click time and then set on
        // every copy alike.
        var next = ItemGrid.Next(entry.Mark);
        Apply(() =>
        {
            foreach (var copy in entry.Copies)
            {
                // Each copy is first taken out of both sets, so the result is exactly the new
                // mark: always, never, or none.
                Includes.Remove(copy);
                Excludes.Remove(copy);
                if (next is GridMark.Always)
                {
                    Includes.Add(copy);
                }
                else if (next is GridMark.Never)
                {
                    Excludes.Add(copy);
                }
            }
        });
    }

    internal IReadOnlyList<GridEntry> GridEntries()
    {
        var plugin = Plugin.Instance;
        var answers = plugin.CategoryAnswers;
        var snapshot = plugin.LoadedCatalog;
        var here = Here();
        // Runs first because keptOutKey is part of the grid key, so a change in exclusions
        // rebuilds the grid.
        KeptOutUpdate();
        // Covers rule revision, exclusions, query, catalogue, answers and the sorted prefabs at
        // hand, so a changed inventory also rebuilds the grid.
        var key = $"{Revision}|{keptOutKey}|{gridQuery}|{snapshot?.Fingerprint}|{answers?.Generation ?? long.MinValue}|{string.Join(",", here)}";
        if (key == gridKey)
        {
            return gridEntries;
        }
        gridKey = key;
        var computed = UiCost.Start();
        var rarity = plugin.EpicLootRarityOffered;
        gridEntries = ItemGrid.Build(GridSources(plugin, answers), Categories, GridFilters(), Includes, Excludes,
            here, gridQuery, (item, dimension) => InstanceApplies(item.Prefab, dimension, rarity && item.InstanceRarity));
        UiCost.Stop("item grid", computed);
        // Bumped only when the grid is really rebuilt.
        GridRevision++;
        return gridEntries;
    }

    private Dictionary<string, IReadOnlyList<string>> GridFilters() =>
        Filters.ToDictionary(x => x.Key, x => (IReadOnlyList<string>)x.Value.ToList(), StringComparer.Ordinal);

    internal static string GridTitle(GridSection section, int count)
    {
        var label = section switch
        {
            GridSection.Here => "In this chest or your inventory",
            GridSection.Marked => "Always or Never, outside the categories",
            GridSection.Taken => "Taken by this rule",
            _ => "Other items",
        };
        // Example: the Taken section with 3 entries gives "Taken by this rule (3)".
        return $"{label} ({count})";
    }


    /// <summary>
    /// The item's icon, read once per prefab and remembered. Null when the prefab has no
    /// icon.
    /// </summary>
    internal Sprite? GridIcon(string prefab)
    {
        if (icons.TryGetValue(prefab, out var cached))
        {
            return cached;
        }
        // No ObjectDB, no prefab or no ItemDrop leaves the icon null.
        var item = ObjectDB.instance is { } db ? db.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
        Sprite? sprite = null;
        try
        {
            sprite = item ? item!.m_itemData.GetIcon() : null;
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or NullReferenceException)
        {
            // A dead sprite handle; the cell's placeholder stays.
        }
        // Null is cached as well, so a failed or missing icon is not read again.
        icons[prefab] = sprite;
        return sprite;
    }

    /// <summary>
    /// The item's own tooltip as the game writes it; the panel adds a closing line in its
    /// own words (the mark, and what a copy means when the row stands for several). Only
    /// that line when the item is no longer in the game.
    /// </summary>
    internal (string title, string body) GridTooltip(GridEntry entry)
    {
        var item = ObjectDB.instance is { } db ? db.GetItemPrefab(entry.Prefab)?.GetComponent<ItemDrop>() : null;
        var plugin = Plugin.Instance;
        var rarity = plugin.EpicLootRarityOffered;
        // Asks ItemGrid.Takes whether the current categories and filters take this item; MarkText
        // words the mark with that answer.
        var overridden = plugin.CategoryAnswers?.Resolve(entry.Prefab) is { } result
            && ItemGrid.Takes(result, Categories, GridFilters(), (row, dimension) => InstanceApplies(row.Prefab, dimension, rarity && row.InstanceRarity));
        // The copies line appears only when the entry stands for two or more prefabs; the amber
        // line only when AzuAutoStore's config keeps this taken item out.
        var note = $"\n\n<color=orange>{ItemGrid.MarkText(entry.Mark, overridden)}</color>"
            + (entry.Copies.Count < 2 ? "" : $"\n<color=#A0957F>{entry.Copies.Count} copies in the game ({string.Join(", ", entry.Copies)}), for example NPC gear; a mark applies to all.</color>")
            + (KeptOut(entry) ? "\n<color=#F0C050>AzuAutoStore's config keeps this out of this chest type, so it won't store it here.</color>" : "");
        if (!item)
        {
            // A prefab no longer in the game still gets the closing lines under its grid name.
            return (entry.Name, "Not in this game any more." + note);
        }
        try
        {
            return (item!.m_itemData.m_shared.m_name, item.m_itemData.GetTooltip() + note);
        }
        catch (Exception ex) when (OptionalFailure.Recoverable(ex))
        {
            // A prefab that fails to describe itself still keeps its place in the grid.
            return (entry.Name, note.TrimStart('\n'));
        }
    }

    // The catalogue's items with their names, categories and icons, cached per catalogue
    // and category answers.
    private List<GridSource> GridSources(Plugin plugin, ICategoryAnswers? answers)
    {
        var snapshot = plugin.LoadedCatalog;
        // Same key shape as Searchable, so a new catalogue or answer generation rebuilds the
        // sources.
        var key = snapshot?.Fingerprint + "|" + (answers?.Generation ?? long.MinValue);
        if (gridSources is not null && key == gridSourcesKey)
        {
            return gridSources;
        }
        gridSourcesKey = key;
        gridSources = new List<GridSource>();
        if (snapshot is null)
        {
            return gridSources;
        }
        foreach (var prefab in snapshot.Items.Keys)
        {
            var icon = GridIcon(prefab);
            // Categories are resolved only when answers are ready; the icon's instance id stands
            // for the icon as a string, null without an icon.
            gridSources.Add(new GridSource(prefab, ItemName(prefab), answers is { CategoriesReady: true } ? answers.Resolve(prefab) : null,
                icon != null, icon ? icon!.GetInstanceID().ToString(CultureInfo.InvariantCulture) : null, Craftable().Contains(prefab)));
        }
        return gridSources;
    }

    // Prefabs in the player's inventory or the open chest, sorted.
    private List<string> Here()
    {
        var player = Player.m_localPlayer;
        // Items without a drop prefab are skipped; duplicates are merged and the list sorted
        // ordinally, so the grid key is stable for the same contents.
        return (player ? player.GetInventory().GetAllItems() : new List<ItemDrop.ItemData>())
            .Concat(Chest?.GetInventory()?.GetAllItems() ?? new List<ItemDrop.ItemData>())
            .Select(x => x?.m_dropPrefab ? x.m_dropPrefab.name : null)
            .Where(x => x is not null)
            .Select(x => x!)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// What stores items into chests: PRILERO's own stashing, or AzuAutoStore.
    /// </summary>
    internal static string Stasher => StashRunner.Enabled ? "stashing" : "AzuAutoStore";

    internal IReadOnlyList<IntegrationMark> Marks()
    {
        var now = UnityEngine.Time.unscaledTime;
        var kept = KeptOutLine();
        // Within a second of the last build and with the same kept-out line, the cached marks are
        // returned.
        if (now - marksAt < MarksEvery && StringComparer.Ordinal.Equals(kept, marksKeptOut))
        {
            return marks;
        }
        marksAt = now;
        marksKeptOut = kept;
        var search = Plugin.Instance;
        var settings = search.Settings;
        // azu is null when AzuAutoStore is not installed, and an empty string when it is installed
        // without a readable version.
        var azu = Chainloader.PluginInfos.TryGetValue("Azumatt.AzuAutoStore", out var info) ? info?.Metadata?.Version?.ToString() ?? "" : null;
        // Relaxed while the native inventory probe passed or has not been checked yet.
        var relaxed = NativeInventoryProbe.Supported || !NativeInventoryProbe.Checked;
        var multi = MucRoute.Available(out var multiReason);
        var epic = search.EpicLootState;
        // The list may hold nulls, such as the stashing mark while AzuAutoStore is installed;
        // PanelMarks.Shown receives them as they are.
        marks = PanelMarks.Shown(new[]
        {
            PanelMarks.Azu(
                azu,
                AzuAutoStoreIntegration.State == AzuIntegrationState.Active,
                AzuStoreOrder.Active, AzuStoreOrder.PickupActive,
                AzuExclusions.State != AzuExclusionState.Unavailable,
                AzuExclusions.PauseState != AzuExclusionState.Unavailable,
                kept,
                AzuExclusions.State is AzuExclusionState.Limited ? "AzuAutoStore changed how it checks exclusions, so clean up moves items only into chest types with no exclusions in its config."
                    : AzuExclusions.RecentErrors ? $"reading its exclusion list failed in the last few minutes ({AzuExclusions.Errors} time{(AzuExclusions.Errors is 1 ? "" : "s")} this session, see the log); each check is tried again, and meanwhile clean up moves items only into chest types with no exclusions in its config." : null),
            azu is null ? PanelMarks.Stashing(settings.AllowStashing.Value, relaxed,
                settings.StashShortcut.Value.ToString(), settings.StashItemShortcut.Value.ToString(), Transfers.ChestRuleStore.Bound) : null,
            PanelMarks.Cleanup(settings.AllowCleanup.Value, relaxed,
                azu is not null && AzuExclusions.State == AzuExclusionState.Unavailable, Transfers.ChestRuleStore.Bound),
            PanelMarks.Server(search.ServerWithoutPrilero),
            PanelMarks.Categories(search.ClassificationEvidenceReady, search.LoadedCatalog?.Items.Count ?? 0, search.PolicyFromServer, search.CategoriesGaveUp is not null, search.ServerPolicyRejected),
            PanelMarks.MultiUserChest(multiReason, multi),
            PanelMarks.EpicLoot(epic != OptionalCapabilityState.Inactive, epic is OptionalCapabilityState.Present),
            PanelMarks.Drawers(Chainloader.PluginInfos.ContainsKey("com.rossdwest.itemdrawers"), AzuAutoStoreIntegration.ReservedDrawerWants is not null, AzuAutoStoreIntegration.State == AzuIntegrationState.Active),
            PanelMarks.Display(DisplayFaults.Off),
        });
        return marks;
    }

    /// <summary>
    /// The rule's parts as chips: categories, filters, always and never items, and the
    /// count of unknown categories.
    /// </summary>
    internal IReadOnlyList<RuleChip> Chips(ClassificationTaxonomy taxonomy)
    {
        // The fallback wording is part of the key because it depends on which stasher is active
        // and what AzuAutoStore reports.
        var fallback = NoRule();
        // The taxonomy's identity hash ties the cache to the taxonomy object passed in.
        var key = $"{Revision}|{fallback}|{RuntimeHelpers.GetHashCode(taxonomy)}";
        if (key == chipsKey)
        {
            return chips;
        }
        chipsKey = key;
        if (!Stored)
        {
            // A chest without a stored rule gets one chip saying what the stasher does with it.
            return chips = new[] { RuleChips.NoRule(fallback) };
        }

        // Ids missing from the taxonomy are dropped, the rest normalized and ordered by display
        // rank, then by name in the current culture.
        var names = CategorySelection.Normalize(taxonomy, Categories.Where(taxonomy.Categories.ContainsKey))
            .OrderBy(x => taxonomy.Categories[x].DisplayRank)
            .ThenBy(x => taxonomy.Categories[x].Name, StringComparer.CurrentCulture)
            .Select(x => taxonomy.Categories[x].Name);
        // Only recognised dimensions and values become chips; the others appear through
        // UnknownFilters and UnknownFilterValues.
        var filters = RuleText.Short(Filters.Where(x => ClassificationFilters.IsKnown(x.Key)).ToDictionary(x => x.Key,
            x => (IReadOnlyList<string>)x.Value.Where(v => ClassificationFilters.IsKnownRuleValue(x.Key, v)).ToList(), StringComparer.Ordinal), OpenValueName);
        return chips = RuleChips.Build(names, filters,
            Includes.Select(ItemName).OrderBy(x => x, StringComparer.CurrentCulture), Excludes.Select(ItemName).OrderBy(x => x, StringComparer.CurrentCulture), Unknown.Count, Stasher);
    }

    /// <summary>What stashing does with a chest that has no rule.</summary>
    private static NoRuleStash NoRule() => StashRunner.Enabled ? NoRuleStash.ExistingItems
        : AzuAutoStoreIntegration.ExistingItemOnly is { } existing ? existing ? NoRuleStash.ExistingItems : NoRuleStash.NewItems
        : NoRuleStash.UndeterminedAzuExisting;

    internal string KeptOutLine()
    {
        // Refreshes the cached line first, so callers always see it for the current chest and
        // rule.
        KeptOutUpdate();
        return keptOutLine;
    }

    /// <summary>The item is one of this rule's items that AzuAutoStore's config keeps out of this chest type.</summary>
    internal bool KeptOut(GridEntry entry) => entry.Taken && keptOut.Count is not 0 && entry.Copies.Any(keptOut.Contains);

    private void KeptOutUpdate()
    {
        var plugin = Plugin.Instance;
        var answers = plugin.CategoryAnswers;
        var snapshot = plugin.LoadedCatalog;
        // Nothing to check without a stored rule, a chest, answers or a catalogue, while picked
        // categories wait for answers, or when AzuAutoStore has no exclusions for this chest; all
        // cached results are cleared.
        if (!Stored || Chest == null || answers is null || snapshot is null
            || (Categories.Count is not 0 && !answers.CategoriesReady)
            || !AzuExclusions.HasExclusions(Chest))
        {
            keptOutKey = ""; keptOutLine = "";
            if (keptOut.Count is not 0)
            {
                keptOut = new HashSet<string>(StringComparer.Ordinal);
            }
            return;
        }
        // Recomputed only when the rule payload, answers, catalogue or chest type changes.
        var key = $"{Observed}|{answers.Generation}|{snapshot.Fingerprint}|{AzuExclusions.ChestType(Chest)}";
        if (StringComparer.Ordinal.Equals(key, keptOutKey))
        {
            return;
        }
        keptOutKey = key;
        var chest = Chest; var rule = Observed; var taxonomy = plugin.RuleTaxonomy;
        // Checks catalogue items that have an icon and that the stored rule matches; an item
        // counts as kept out only when Allows returns false, so an unknown answer counts as
        // allowed.
        var found = StasherExclusionConflicts.Find(snapshot.Items.Keys.Where(prefab => GridIcon(prefab) != null),
            prefab => plugin.RuleEvaluator.Evaluate(rule, prefab, taxonomy, answers) is ChestRuleDecision.Match,
            prefab => AzuExclusions.Allows(chest, prefab) is not false);
        keptOut = new HashSet<string>(found.Items, StringComparer.Ordinal);
        var names = found.Examples.Select(ItemName).Distinct(StringComparer.CurrentCulture);
        // No conflicts give an empty line; one conflict with one example names the item; otherwise
        // the count is given with examples and "…" when there are more than the examples.
        keptOutLine = found.Count switch
        {
            0 => "",
            1 when found.Examples.Count is 1 => $"its config keeps {names.First()} out of this chest type, so it won't store it here. It has an amber slot under Items. Use another chest type or change its config.",
            _ => $"its config keeps {found.Count} of this rule's items out of this chest type "
                + $"({string.Join(", ", names)}{(found.Count > found.Examples.Count ? ", …" : "")}), so it won't store them here. They have amber slots under Items. Use another chest type or change its config.",
        };
    }

    /// <summary>The picked filters, grouped by dimension, for the ruleset's text rendering.</summary>
    internal string FilterSummary() => RuleText.Filters(Filters.ToDictionary(x => x.Key,
        x => (IReadOnlyList<string>)x.Value.ToList(), StringComparer.Ordinal), OpenValueName);

    internal static string OpenValueName(string dimension, string value)
    {
        // eaten-by values are localized when the game's localization exists, otherwise shown raw.
        if (dimension is "eaten-by")
        {
            return Localization.instance is null ? value : Localization.instance.Localize(value);
        }
        if (dimension is "mod" && value is not "vanilla")
        {
            // A mod value is shown as the installed plugin's name when its id is loaded and named,
            // otherwise as the id itself.
            return Chainloader.PluginInfos.TryGetValue(value, out var plugin) && !string.IsNullOrEmpty(plugin?.Metadata?.Name) ? plugin.Metadata.Name : value;
        }
        if (dimension is "mod")
        {
            return RuleText.ValueName(dimension, value);
        }
        // "me" for the local player; otherwise the name the value carries.
        if (dimension is "crafter" && ClassificationFilters.TryParseCrafter(value, out var mine, out var id, out var name))
        {
            // Example: a crafter value carrying the local player's id is shown as "me"; another id
            // shows the stored name, or a general phrase when the name is empty.
            var local = Player.m_localPlayer && Player.m_localPlayer.GetPlayerID() == id;
            return RuleText.CrafterName(mine, local ? "me" : name.Length is not 0 ? name : "the player who set it");
        }
        // Any other dimension, or a crafter value that does not parse, is shown unchanged.
        return value;
    }

    internal static string CategoryName(ClassificationTaxonomy taxonomy, string id) =>
        taxonomy.Categories.TryGetValue(id, out var category) ? category.Name : id;

    /// <summary>
    /// The item's display name in the game's language, or its prefab name.
    /// </summary>
    internal static string ItemName(ItemDrop.ItemData item) =>
        Localization.instance is not null && !string.IsNullOrEmpty(item.m_shared?.m_name)
            ? Localization.instance.Localize(item.m_shared!.m_name)
            : item.m_dropPrefab?.name ?? "";

    /// <summary>
    /// The prefab's display name in the game's language, or the prefab name.
    /// </summary>
    internal static string ItemName(string prefab)
    {
        var item = ObjectDB.instance is { } db ? db.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
        // The prefab name is returned when there is no item, no token or no localization.
        var key = item ? item!.m_itemData?.m_shared?.m_name : null;
        if (!string.IsNullOrEmpty(key) && Localization.instance is not null)
        {
            return Localization.instance.Localize(key);
        }
        return prefab;
    }

    // The game's open-chest field, or null when it could not be found.
    private static readonly AccessTools.FieldRef<InventoryGui, Container>? CurrentContainer = Field();

    /// <summary>
    /// Explains the item under the pointer once it has stayed there a moment.
    /// </summary>
    private void Hover(InventoryGui gui, bool inventoryOnly = false)
    {
        var now = UnityEngine.Time.unscaledTime;
        // Checks run at most every HoverPoll seconds; nextHover is set before the mode check, so a
        // skipped check also waits.
        if (now < nextHover)
        {
            return;
        }
        nextHover = now + HoverPoll;
        // With a chest open, explanations run only in read-only or edit mode.
        if (!inventoryOnly && Mode is not (RulePanelMode.ReadOnly or RulePanelMode.Edit))
        {
            return;
        }
        // The player's grid is checked before the chest's grid.
        var item = inventoryOnly
            ? GridHover.Item(gui.m_playerGrid)
            : GridHover.Item(gui.m_playerGrid) ?? GridHover.Item(gui.ContainerGrid);
        if (!ReferenceEquals(item, hovered))
        {
            hovered = item;
            hoveredSince = now;
        }
        // Example: an item under the pointer from t = 3.0 is explained at the first check with t
        // at least 3.5; otherwise the current subject is explained again after the results or the
        // rule changed.
        if (item is not null && !ReferenceEquals(item, subject) && now - hoveredSince >= HoverDelay)
        {
            Explain(item);
        }
        else if (subject is not null && (explainedResults != results.Revision || explainedRevision != ruleRevision))
        {
            Explain(subject);
        }
    }

    private void Explain(ItemDrop.ItemData item)
    {
        // Any running job is dropped first, so at most one explanation runs at a time.
        Cancel();
        subject = item;
        explainedResults = results.Revision;
        explainedRevision = ruleRevision;
        ExplanationRevision++;
        // Old text is cleared and the revision bumped right away, so the tooltip does not show the
        // previous item's explanation.
        Explanation = null;
        ExplanationContext = "";
        var player = Player.m_localPlayer;
        if (player && player.GetInventory().ContainsItem(item))
        {
            // An item in the player's inventory gets the stashing explanation for the open chest,
            // which may be null when no chest is open.
            job = stash.Explain(item, Chest, Done);
        }
        else if (Chest && Chest!.GetInventory()?.ContainsItem(item) is true)
        {
            // An item in the chest gets the cleanup explanation instead.
            job = Cleanup.Explain(Chest, item, Done);
        }
        else
        {
            // An item in neither inventory is not explained, and the subject is cleared.
            subject = null;
            return;
        }
        // The first step runs right away, so a short explanation can finish in the same frame.
        Step();
    }

    private void Step()
    {
        if (job is null)
        {
            return;
        }
        var started = UiCost.Start();
        var clock = Stopwatch.StartNew();
        try
        {
            var running = true;
            // Advances the job until it finishes or 2 ms have passed; what remains continues next
            // frame.
            while (job is not null && (running = job.MoveNext()) && clock.Elapsed.TotalMilliseconds < StepBudget)
            {
            }
            if (!running)
            {
                // A finished job is disposed and cleared.
                Cancel();
            }
        }
        catch (Exception ex) when (OptionalFailure.Recoverable(ex))
        {
            Cancel();
            // A failed job leaves a short note in place of the explanation and bumps the revision
            // so the tooltip shows it.
            ExplanationContext = $"{ItemName(subject!)} can't be explained right now.";
            ExplanationRevision++;
            log.LogWarning($"Explanation failed for {subject?.m_dropPrefab?.name}: {ex.GetType().Name}: {ex.Message}");
        }
        UiCost.Stop("explanation", started);
    }

    internal string? Explanation { get; private set; }
    internal int ExplanationRevision { get; private set; }

    /// <summary>
    /// Passed to the explanation jobs as their result callback; the revision bump makes TooltipLine
    /// rebuild.
    /// </summary>
    private void Done(string sentence, string note)
    {
        Explanation = sentence;
        ExplanationContext = note;
        ExplanationRevision++;
    }

    /// <summary>
    /// A note shown under the explanation.
    /// </summary>
    internal string ExplanationContext { get; private set; } = "";

    /// <summary>
    /// -1 never equals ExplanationRevision, which starts at 0 and only grows, so the first call
    /// always builds the line.
    /// </summary>
    private int tooltipShown = -1;
    private string tooltipLine = "";
    internal string TooltipLine(ItemDrop.ItemData item)
    {
        // Only the item currently explained gets a line; any other item gets an empty string.
        if (explainOff || !ReferenceEquals(item, subject))
        {
            return "";
        }
        // The line is rebuilt only when the explanation revision changed.
        if (tooltipShown == ExplanationRevision)
        {
            return tooltipLine;
        }
        tooltipShown = ExplanationRevision;
        // Tooltips are markup: angle brackets in the text are replaced here, or the
        // item's own tooltip breaks.
        static string Plain(string text) => text.Replace("<", "‹").Replace(">", "›");
        var sentence = "";
        if (Explanation is not null)
        {
            // The part up to the first colon carries the accent colour.
            var colon = Explanation.IndexOf(": ", StringComparison.Ordinal);
            // Example: "Goes here: matches the rule" gets "Goes here:" coloured and the rest
            // plain; text without ": " is plain, and any "<b>" in it becomes "‹b›".
            sentence = colon < 0 ? Plain(Explanation)
                : "<color=#F0A64A>" + Plain(Explanation[..(colon + 1)]) + "</color>" + Plain(Explanation[(colon + 1)..]);
        }
        if (ExplanationContext.Length is not 0)
        {
            // The context note follows on its own line in a muted colour, or stands alone when
            // there is no sentence.
            sentence += (sentence.Length is 0 ? "" : "\n") + "<color=#A0957F>" + Plain(ExplanationContext) + "</color>";
        }
        return tooltipLine = sentence;
    }

    private void Cancel()
    {
        var finishing = job;
        // The field is cleared before Dispose, so nothing that runs during disposal sees the old
        // job.
        job = null;
        finishing?.Dispose();
    }

    private void Forget()
    {
        Cancel();
        // When there is nothing to clear, the revision is not bumped, so the panel has no reason
        // to redraw.
        if (subject is null && hovered is null && Explanation is null)
        {
            return;
        }
        subject = hovered = null;
        Explanation = null;
        ExplanationContext = "";
        ExplanationRevision++;
    }
}
