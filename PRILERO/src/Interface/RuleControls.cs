/*
 * Runs the rule panel that sits beside the open chest. Each frame, LateUpdate reads the open
 * container through a Harmony field accessor, loads that chest's rule into a shared edit state,
 * and builds, shows or hides the rule panel and the result panel. Panel clicks do not change state
 * straight away. They go through Queue, which keeps only the latest action and runs it on the next
 * LateUpdate. There, Apply changes the edit state and Save writes it through the plugin's chest
 * rule store, either recording undo history at once or waiting for a remote write to settle.
 * Revision counters tell the panel when to redraw, and the derived lists (grid, chips, filter
 * choices, suggestions, search, kept-out items) are cached under string keys built from their
 * inputs. Hover explanations gather their context over several frames within a small time budget,
 * and a failure in drawing, search or explanations turns off only that part and logs it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using PRILERO.Cleanup;
using PRILERO.Configuration;
using PRILERO.Core.Catalog;
using PRILERO.Core.Classification;
using PRILERO.Core.Interface;
using PRILERO.Core.Messages;
using PRILERO.Core.Templates;
using PRILERO.Core.Transfers;
using PRILERO.Integrations;
using PRILERO.Networking;
using PRILERO.Transfers;
using CategorySearch = PRILERO.Core.Interface.CategorySearch;
using ExclusionState = PRILERO.Integrations.AzuExclusionState;
using PanelMarks = PRILERO.Core.Interface.PanelMarks;

namespace PRILERO.Interface
{
/// <summary>
/// One instance holds all panel state for the chest currently open. It assumes a single open chest
/// at a time and is driven entirely from LateUpdate, which must run once per frame for queued
/// actions, hover and debounces to advance.
/// </summary>
internal sealed class RuleControls
{
    // The container the player is looking at, turned off with a reason if the game's
    // field for it cannot be read.
    internal static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer = Field();

    // What the undo tooltip spells out for the key.
    private static readonly MessageList UndoKeyName = KeyNames.Format("Z", new[] { "LeftControl" });

    /// <summary>
    /// These settings are passed in from config, so the panel's position and folded state persist
    /// between sessions. ToggleFold flips Folded, and Strip reads it.
    /// </summary>
    internal ConfigEntry<float> OffsetX { get; }
    internal ConfigEntry<float> OffsetY { get; }
    internal ConfigEntry<bool> Folded { get; }
    /// <summary>
    /// This controls whether the panel body is shown, not whether rules load. When false,
    /// LateUpdate still loads the chest but hides the panel and skips undo and search. TogglePanel
    /// flips it.
    /// </summary>
    private readonly ConfigEntry<bool> enabled;
    private readonly BepInEx.Logging.ManualLogSource log;
    /// <summary>
    /// Holds at most one queued panel action. Queue overwrites it, so two clicks before the next
    /// LateUpdate keep only the second. LateUpdate clears it when no chest is shown, and it drops
    /// the action when a write for this chest is still blocking.
    /// </summary>
    private Action pending;
    /// <summary>
    /// The taxonomy object the current rule was loaded under. LateUpdate compares it by reference
    /// with the plugin's taxonomy and reloads the chest when a new object is installed.
    /// </summary>
    private ClassificationTaxonomy loadedTaxonomy;
    private RulePanel panel;
    private ResultPanel resultPanel;
    /// <summary>
    /// Probe runs the capability check only once. This flag records that it ran, and capable keeps
    /// the answer.
    /// </summary>
    private bool probed;
    /// <summary>
    /// Each of these is set when that feature throws. Nothing in this class clears them again, so
    /// the feature stays off for the rest of the session.
    /// </summary>
    private bool searchOff;
    private bool explainOff;
    /// <summary>
    /// Set by Load from the chest's eligibility. While it is false, LateUpdate keeps the panel
    /// hidden but still reloads and runs queued actions.
    /// </summary>
    private bool eligible;
    private readonly ConfigEntry<bool> showResults;
    private readonly ConfigEntry<bool> holdResults;
    private readonly ConfigEntry<int> resultSeconds;
    private readonly RunResults results;
    private readonly StashRunner stash;
    /// <summary>
    /// Each one-time notice is shown at most once per session, guarded by these flags.
    /// </summary>
    private bool noticedChests;
    private bool noticedPanel;
    /// <summary>
    /// Cache for Label: the payload and taxonomy it was computed from, plus the result.
    /// LanguageChanged nulls labelPayload to force the next call to recompute.
    /// </summary>
    private string labelPayload;
    private string label;
    private object labelTaxonomy;
    /// <summary>
    /// Set once the rule-write and template events are hooked, so Subscribe adds each handler a
    /// single time.
    /// </summary>
    private bool subscribed;
    /// <summary>
    /// A hovered item must rest this many seconds before its first explanation, unless a gathered
    /// context is already ready.
    /// </summary>
    private const float HoverDelay = 0.5f;
    /// <summary>
    /// Hover checks run at most this often (seconds), not every frame.
    /// </summary>
    private const float HoverPoll = 0.1f;
    /// <summary>
    /// Compared with a squared distance, so 1 means the player must move at least one unit before
    /// Follow recomputes the line.
    /// </summary>
    private const float FollowStep = 1f;
    /// <summary>
    /// Follow recomputes the explanation line at most once per this many seconds.
    /// </summary>
    private const float FollowEvery = 1f;
    /// <summary>
    /// hovered is what the pointer is over now; subject is the item whose explanation is shown or
    /// awaited. The two differ while the hover delay runs.
    /// </summary>
    private ItemDrop.ItemData hovered;
    private ItemDrop.ItemData subject;
    /// <summary>
    /// Time the current hovered item was first seen, used for the HoverDelay check.
    /// </summary>
    private float hoveredSince;
    private float nextHover;
    /// <summary>
    /// Bumped with Revision whenever the rule or opt-out changes. It is fed into the tooltip
    /// context stamp and into the highlight key, so those refresh on rule changes but not on plain
    /// panel redraws.
    /// </summary>
    private int ruleRevision;
    /// <summary>
    /// context is the finished context that explanations read; building is the one being gathered.
    /// gather steps building a little each frame. Ready swaps building into context and disposes
    /// the old one.
    /// </summary>
    private TooltipContext context;
    private TooltipContext building;
    private IEnumerator<bool> gather;
    /// <summary>
    /// Milliseconds of gathering work added up across frames, and the start timestamp for the
    /// wall-clock figure, both recorded by Ready.
    /// </summary>
    private double gatherWork;
    private long gatherStarted;
    /// <summary>
    /// Time and player position when the explanation line was last computed. Follow uses them to
    /// decide when to recompute.
    /// </summary>
    private float lineAt;
    private Vector3 lineFrom;
    /// <summary>
    /// Per-frame budget in milliseconds for stepping the context gather. Step stops after the first
    /// MoveNext that passes it.
    /// </summary>
    private const double StepBudget = 2d;
    internal Container Chest { get; private set; }
    internal bool Automatic { get; private set; }

    // The filter loaded for the open chest.
    internal ContainerFilter Filter { get; private set; }

    /// <summary>
    /// These forward to the shared edit state, so panel reads and Apply changes see the same sets.
    /// </summary>
    internal SortedSet<string> Categories => edit.Categories;

    // Items always taken here, and items never taken.
    internal SortedSet<string> Includes => edit.Includes;
    internal SortedSet<string> Excludes => edit.Excludes;

    internal SortedSet<string> Unknown => edit.Unknown;
    /// <summary>
    /// True when the chest's stored policy reads as unsupported. Load then leaves the edit state
    /// empty, and Mode reports Unreadable.
    /// </summary>
    internal bool Unreadable { get; private set; }
    internal bool Stored => edit.Stored;
    /// <summary>
    /// Exactly one of the four Picking flags (with PickingTemplates) is set by each Show method.
    /// When the chest changes, Load chooses Items or Categories.
    /// </summary>
    internal bool PickingCategories { get; private set; }
    internal bool PickingItems { get; private set; }
    internal bool PickingFilters { get; private set; }

    // Picked from the catalog's own vocabulary, one set of values per dimension.
    internal SortedDictionary<string, SortedSet<string>> Filters => edit.Filters;

    internal int Priority => edit.Priority;

    // Bumped whenever the loaded rule changes, so the panel knows to redraw.
    internal int Revision { get; private set; }

    /// <summary>
    /// Highlight, cleanup runner and the stash and result objects are shared with the plugin. This
    /// class only drives them from panel state.
    /// </summary>
    internal ChestHighlight Highlight { get; }
    internal CleanupRunner Cleanup { get; }
    /// <summary>
    /// Observed is the payload stored on the chest itself. ShownPayload is what the plugin resolves
    /// as the chest's rule. When they differ and no rule is stored, Load shows the resolved rule as
    /// Automatic.
    /// </summary>
    internal string Observed { get; private set; } = "";
    internal string ShownPayload { get; private set; } = "";

    /// <summary>
    /// The one edit state that every tab, paste, template and suggestion writes into before Save
    /// sends it out.
    /// </summary>
    private readonly RuleEditState edit = new();
    /// <summary>
    /// Fold keeps each category id in at most one of these sets. Fold(id, true) moves it to
    /// collapsed, and Fold(id, false) moves it to expanded.
    /// </summary>
    private readonly HashSet<string> expanded = new(StringComparer.Ordinal);
    private readonly HashSet<string> collapsed = new(StringComparer.Ordinal);

    internal PanelMessages Messages { get; } = new();
    private bool styled = true;
    private bool resultStyled = true;

    // Whether this UI layer could draw at all.
    private bool capable = true;
    /// <summary>
    /// Undo records keyed by the chest's world object id. Save and Remote add to it, Undo reads it,
    /// and LeftWorld clears it.
    /// </summary>
    private readonly RuleHistory<ZDOID> history = new();
    /// <summary>
    /// Maps a chest to the signature of the suggestions dismissed there. Suggestions hides them
    /// only while the current signature still matches, so new contents can bring suggestions back.
    /// </summary>
    private readonly Dictionary<ZDOID, string> dismissed = new();
    /// <summary>
    /// Every key built for suggestions contains "|", so this start value cannot match it and the
    /// first call always computes.
    /// </summary>
    private string suggestedKey = "\0";
    private RuleSuggestions suggested = RuleSuggestions.None;

    /// <summary>
    /// ExplanationRevision starts at 0 and only grows, so -1 forces TooltipLine to build on its
    /// first call.
    /// </summary>
    private int tooltipShown = -1;
    private int tooltipLanguage = -1;
    private string tooltipLine = "";
    private string heldKey = "\0";
    /// <summary>
    /// Categories reachable from the filter's members, ancestors included. It is rebuilt by
    /// CannotHold when heldKey changes.
    /// </summary>
    private HashSet<string> held = new(StringComparer.Ordinal);
    /// <summary>
    /// typed is the live search text; searched is the text last searched. The generation, taxonomy
    /// and language fields record what else the last search was run under.
    /// </summary>
    private string typed = "";
    private string searched = "";
    private long searchedGeneration = long.MinValue;
    private int searchedLanguage = -1;
    private string searchableKey = "";

    // What the search found for the typed text.
    internal CategorySearchResult Search { get; private set; } = CategorySearchResult.None;

    // The lighting currently asked for, so a still frame asks nothing again.
    private string litKey = "\0";
    /// <summary>
    /// gridLit, hoverLit and rowLit are the debounced copies of gridQuery, gridHover and rowHover
    /// that lighting actually uses.
    /// </summary>
    private string gridLit = "";
    private string rowHover = "";
    private string choicesKey = "\0";
    /// <summary>
    /// Cached results with their keys: filter choices, grid entries and the grid sources they are
    /// built from.
    /// </summary>
    private IReadOnlyList<FilterChoice> choices = Array.Empty<FilterChoice>();
    private string gridQuery = "";
    private string gridKey = "\0";
    private string gridSourcesKey = "";
    private IReadOnlyList<GridEntry> gridEntries = Array.Empty<GridEntry>();
    /// <summary>
    /// Icon per prefab, holding null as well when an item has no icon, so a missing icon is looked
    /// up only once.
    /// </summary>
    private readonly Dictionary<string, Sprite> icons = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts at negative infinity so the first Marks call always builds.
    /// </summary>
    private float marksAt = float.NegativeInfinity;
    private IReadOnlyList<IntegrationMark> marks = Array.Empty<IntegrationMark>();
    private string chipsKey = "\0";
    private IReadOnlyList<RuleChip> chips = Array.Empty<RuleChip>();
    /// <summary>
    /// Prefabs the rule takes but the chest's exclusions keep out, with the key they were computed
    /// for. An empty key means the last check found nothing to test.
    /// </summary>
    private string keptOutKey = "";
    private HashSet<string> keptOut = new(StringComparer.Ordinal);
    /// <summary>
    /// Random source handed to the template list to draw ids for new personal templates.
    /// </summary>
    private readonly System.Random templateIds = new();
    /// <summary>
    /// The new name waiting for the server rename confirmation. AnswerTemplateNow reads it.
    /// </summary>
    private string askedName = "";
    internal string NameDraft { get; private set; } = "";

    internal string GridQuery => gridQuery;
    internal int GridRevision { get; private set; }

    /// <summary>
    /// Queued, so the explanation starts on the next LateUpdate. It takes the first item with this
    /// prefab name from the player's inventory, then from the open chest, and does nothing if
    /// neither holds one or explanations are off.
    /// </summary>
    internal void ExplainItem(string prefab)
    {
        Queue(() =>
        {
            if (explainOff)
                return;
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData item = player
                ? player.GetInventory().GetAllItems()
                    .FirstOrDefault(x => x?.m_dropPrefab && x.m_dropPrefab.name == prefab)
                : null;
            item ??= Chest?.GetInventory()?.GetAllItems()
                .FirstOrDefault(x => x?.m_dropPrefab && x.m_dropPrefab.name == prefab);
            if (item != null)
                Explain(item);
        });
    }

    /// <summary>
    /// Pause in seconds after the last change before the category search, grid highlight or row
    /// highlight catches up.
    /// </summary>
    private const float SearchDelay = 0.25f;
    private float typedAt;
    private object searchedTaxonomy;
    private List<SearchableItem> searchable;
    private string hoverLit = "";
    /// <summary>
    /// litRuleRevision and litOpened record what Light last saw. opened is bumped each time a
    /// different chest loads, so Light can clear the highlight at once for a new chest instead of
    /// letting it fade.
    /// </summary>
    private int litRuleRevision;
    private int opened;
    private int litOpened;

    // When the query last changed: the same pause as CategorySearch gives the row search,
    // so the highlight does not redraw on every typed letter. The hovered prefab settles
    // the same way - the game reports hover changes as fast as it re-renders.
    private float gridTypedAt;
    private float gridHoverAt;

    /// <summary>
    /// When the hovered category row last changed, for the same pause.
    /// </summary>
    private float rowHoverAt;

    /// <summary>
    /// Recipe outputs from the game database. FilterOptions sets this to null on each recompute,
    /// and Craftable rebuilds it on demand.
    /// </summary>
    private HashSet<string> craftable;
    /// <summary>
    /// Stack places for lit chests, rebuilt only when the highlight's revision moves on.
    /// </summary>
    private Dictionary<Container, StackPlace> litStacks;
    private int litStacksRevision;
    private List<GridSource> gridSources;
    private string rowLit = "";

    internal string RowHovered => rowHover;

    /// <summary>
    /// Seconds between rebuilds of the integration marks.
    /// </summary>
    private const float MarksEvery = 1;
    private string gridHover = "";
    /// <summary>
    /// The kept-out line the marks were last built with. A change forces a rebuild before the
    /// second is up.
    /// </summary>
    private Message marksKeptOut;

    private Message keptOutLine;
    /// <summary>
    /// The selected template as list kind, id and the revision seen when it was selected. That
    /// revision goes with server update, rename and delete requests.
    /// </summary>
    private (TemplateListKind, string, ulong)? templateSelected;

    /// <summary>
    /// Only stores its inputs and hooks language changes. When the open-chest field could not be
    /// read, it logs one warning, and LateUpdate then never finds a chest.
    /// </summary>
    internal RuleControls(ConfigEntry<bool> enabled, ConfigEntry<bool> showResults, ConfigEntry<int> resultSeconds, ConfigEntry<bool> holdResults, ConfigEntry<float> offsetX, ConfigEntry<float> offsetY, ConfigEntry<bool> folded, CleanupRunner cleanup, StashRunner stash, RunResults results, ChestHighlight highlight, BepInEx.Logging.ManualLogSource log)
    {
        this.enabled = enabled;
        this.showResults = showResults;
        this.resultSeconds = resultSeconds;
        this.holdResults = holdResults;
        OffsetX = offsetX;
        OffsetY = offsetY;
        Folded = folded;
        Cleanup = cleanup;
        this.stash = stash;
        this.results = results;
        Highlight = highlight;
        this.log = log;
        Texts.Changed += LanguageChanged;
        if (CurrentContainer == null)
            log.LogWarning("Chest rule panel turned off: the game's open-chest field (InventoryGui.m_currentContainer) could not be read. Chests open as usual without PRILERO's panel.");
    }

    /// <summary>
    /// Drops both panels rather than relabelling them. Styled and Results build fresh ones on the
    /// next frame with the new texts. Destroy failures are ignored because the references are
    /// cleared either way. The label cache is reset and both revisions bumped so everything cached
    /// redraws.
    /// </summary>
    private void LanguageChanged()
    {
        try
        {
            panel?.Destroy();
        }
        catch (Exception e) when (OptionalFailure.Recoverable(e))
        {
        }
        try
        {
            resultPanel?.Destroy();
        }
        catch (Exception e) when (OptionalFailure.Recoverable(e))
        {
        }
        panel = null;
        resultPanel = null;
        labelPayload = null;
        Revision++;
        ruleRevision++;
    }

    /// <summary>
    /// Returns null if the field cannot be bound. LateUpdate checks for null before each use, so
    /// the panel simply never appears.
    /// </summary>
    private static AccessTools.FieldRef<InventoryGui, Container> Field()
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
    /// Turns the search off for the session. It clears the result, the row lighting and the
    /// highlight, and bumps SearchRevision so the panel drops the shown hits.
    /// </summary>
    private void SearchFailed(Exception error)
    {
        searchOff = true;
        DisplayFaults.Add(DisplayPart.Search);
        Search = CategorySearchResult.None;
        SearchRevision++;
        rowHover = rowLit = "";
        try
        {
            Highlight.Clear();
        }
        catch (Exception e) when (OptionalFailure.Recoverable(e))
        {
        }
        log.LogWarning("Category search turned off after " + error.GetType().Name + ": " + error.Message + "; the rule panel keeps working.");
    }

    /// <summary>
    /// Frame driver. It handles results and highlight first, then either inventory-only
    /// explanations when no chest is shown, or the full path for an open chest: run the queued
    /// action, reload if needed, build the panel, undo, hover, search and lighting, then show or
    /// hide.
    /// </summary>
    internal void LateUpdate()
    {
        Plugin plugin = Plugin.Instance;
        InventoryGui gui = InventoryGui.instance;
        // While no network instance exists, this clears world-bound state on every frame. Each
        // clear is skipped when its collection is already empty.
        if (!ZNet.instance)
            LeftWorld();
        Results();
        // The highlight updates even with no chest open, so a highlight released on close can
        // still run out its time.
        if (!searchOff)
        {
            try
            {
                long started = UiCost.Start();
                Highlight.Update();
                UiCost.Stop("highlight frame", started);
            }
            catch (Exception e) when (OptionalFailure.Recoverable(e))
            {
                SearchFailed(e);
            }
        }
        // The open container is read only when the plugin is loaded, the field accessor exists and
        // the inventory screen is visible.
        Container open = plugin != null && CurrentContainer != null && gui && InventoryGui.IsVisible() ? CurrentContainer(gui) : null;
        if (open)
            Notice();
        // With the panel style turned off, an open chest is treated as no chest, and only the
        // paths below still run.
        Container shown = styled ? open : null;
        if (!shown)
        {
            bool wasOpen = Chest != null;
            Chest = null;
            pending = null;
            panel?.Hide();
            // The highlight is released for the configured seconds after a chest closes, or at
            // once when the plugin is missing.
            if (wasOpen)
                Highlight.Release(plugin != null ? plugin.Settings.HighlightSecondsAfterClose.Value : 0);
            // On the frame a chest closes, everything is forgotten. From the next frame, an
            // inventory opened with no chest gets explanations for player items only.
            if (wasOpen || explainOff || !styled || plugin == null || !gui || !InventoryGui.IsVisible())
            {
                Forget();
                return;
            }
            try
            {
                Hover(gui, true);
                Step();
            }
            catch (Exception e) when (OptionalFailure.Recoverable(e))
            {
                explainOff = true;
                Forget();
                DisplayFaults.Add(DisplayPart.Explanations);
                log.LogWarning("Item explanations turned off after " + e.GetType().Name + ": " + e.Message + "; the rule panel keeps working.");
            }
            return;
        }
        Subscribe();
        // The action is taken out before running, so an action that queues another keeps it for
        // the next frame.
        Action action = pending;
        pending = null;
        // The action is skipped, and lost, when the same chest still has a write awaiting the
        // server. On a chest change it runs before the new chest loads.
        if (!ReferenceEquals(shown, Chest) || !Blocked())
            action?.Invoke();
        // The chest is reloaded when a different chest is open, when its stored payload or
        // resolved rule changed, or when a new taxonomy object was installed.
        if (!ReferenceEquals(shown, Chest))
            Load(shown);
        else if (!StringComparer.Ordinal.Equals(ChestRuleStore.Payload(Chest), Observed) || !StringComparer.Ordinal.Equals(plugin.RuleOf(Chest).Item1, ShownPayload))
            Load(Chest);
        else if (!ReferenceEquals(loadedTaxonomy, plugin.RuleTaxonomy))
            Load(Chest);
        if (!eligible)
        {
            panel?.Hide();
            return;
        }
        if (!Styled(gui))
            return;
        // The undo shortcut is checked only while the panel is shown.
        bool hidden = !enabled.Value;
        if (!hidden && UndoKey())
            Undo();
        if (!explainOff)
        {
            try
            {
                Hover(gui, false);
                Step();
            }
            catch (Exception e) when (OptionalFailure.Recoverable(e))
            {
                explainOff = true;
                Forget();
                DisplayFaults.Add(DisplayPart.Explanations);
                log.LogWarning("Item explanations turned off after " + e.GetType().Name + ": " + e.Message + "; the rule panel keeps working.");
            }
        }
        if (!searchOff && !hidden)
        {
            try
            {
                Searching();
                Lighting();
            }
            catch (Exception e) when (OptionalFailure.Recoverable(e))
            {
                SearchFailed(e);
            }
        }
        // A drawing failure turns the whole panel off through TurnOff, which is a no-op if it is
        // already off.
        try
        {
            if (hidden)
                panel.HidePanel();
            else
                panel.Show();
            PluginSettings settings = plugin.Settings;
            panel.ShowToggle(!hidden, settings.ToggleButtonPlace.Value, settings.ToggleButtonOffsetX.Value, settings.ToggleButtonOffsetY.Value);
        }
        catch (Exception e) when (OptionalFailure.Recoverable(e))
        {
            TurnOff("drawing failed: " + e.GetType().Name + ": " + e.Message + Where(e));
        }
    }

    /// <summary>
    /// Mirrors the enabled setting that hides or shows the panel body.
    /// </summary>
    internal bool PanelShown => enabled.Value;

    internal void TogglePanel()
    {
        enabled.Value = !enabled.Value;
    }

    /// <summary>
    /// Warns once when chest data cannot be bound, with text that depends on which stasher runs.
    /// Otherwise it warns once when the panel is off but meant to be shown.
    /// </summary>
    private void Notice()
    {
        if (!ChestRuleStore.Bound)
        {
            if (noticedChests)
                return;
            noticedChests = true;
            GameText.Say(Message.Of(StashRunner.Enabled ? "prilero_notice_chests_unreadable" : "prilero_notice_chests_unreadable_azu"), true);
            return;
        }
        if (!styled && enabled.Value && !noticedPanel)
        {
            noticedPanel = true;
            GameText.Say(Message.Of("prilero_notice_panel_off"), true);
        }
    }

    /// <summary>
    /// results.Visible is called first on every frame so its timer advances with unscaled delta
    /// time. The panel is built lazily and only when the widget library is ready and a front layer
    /// exists.
    /// </summary>
    private void Results()
    {
        if (!results.Visible(Time.unscaledDeltaTime, resultSeconds.Value, InventoryGui.IsVisible(), holdResults.Value) || !showResults.Value || !resultStyled || !Probe())
        {
            resultPanel?.Hide();
            return;
        }
        try
        {
            if (resultPanel == null || !resultPanel.Alive)
            {
                resultPanel = null;
                JotunnWidgets widgets = new JotunnWidgets();
                Transform front = JotunnWidgets.Front;
                if (!widgets.Ready || !front)
                    return;
                resultPanel = new ResultPanel(widgets, front, results);
            }
            resultPanel.Show();
        }
        catch (Exception e) when (OptionalFailure.Recoverable(e))
        {
            TurnOffResults(e.GetType().Name + ": " + e.Message + Where(e));
        }
    }

    /// <summary>
    /// Builds the panel on first use or after it died. It returns false, without turning off, while
    /// the widgets are not ready yet, so a later frame retries.
    /// </summary>
    private bool Styled(InventoryGui gui)
    {
        if (!styled || !Probe())
            return false;
        if (panel != null && panel.Alive)
            return true;
        panel = null;
        try
        {
            JotunnWidgets widgets = new JotunnWidgets();
            if (!widgets.Ready)
                return false;
            // Attaches to the inventory root, or falls back to the parent of the container grid.
            RectTransform root = gui.m_inventoryRoot as RectTransform ?? (gui.m_container ? gui.m_container.parent as RectTransform : null);
            if (!root)
            {
                TurnOff("inventory screen has no UI rectangle to attach to");
                return false;
            }
            panel = new RulePanel(widgets, root, this);
            return true;
        }
        catch (Exception e) when (OptionalFailure.Recoverable(e))
        {
            TurnOff("building failed: " + e.GetType().Name + ": " + e.Message + Where(e));
            return false;
        }
    }

    /// <summary>
    /// The capability check runs once. On failure it turns both panels off for good, and results
    /// fall back to a single line.
    /// </summary>
    internal bool Probe()
    {
        if (probed)
            return capable;
        probed = true;
        OptionalCapability capability = JotunnGuiCapability.Probe(JotunnVersion(out OptionalTypeResolver resolve), resolve);
        if (capability.Supported)
            return true;
        capable = styled = resultStyled = false;
        log.LogWarning("Chest rule and result panels turned off; rules, stashing and cleanup keep working, results still show as one line. " + capability.Witness);
        return false;
    }

    /// <summary>
    /// Adds up to the first three stack frames, trimmed and joined with " &lt; ". A null trace
    /// yields " at " followed by one empty entry.
    /// </summary>
    internal static string Where(Exception error)
    {
        return " at " + string.Join(" < ", (error.StackTrace ?? "").Split('\n').Take(3).Select(x => x.Trim()));
    }

    /// <summary>
    /// Runs only the first time. Later calls return early, so the log gets one line.
    /// </summary>
    private void TurnOff(string reason)
    {
        if (!styled)
            return;
        styled = false;
        try
        {
            panel?.Destroy();
        }
        catch (Exception e) when (OptionalFailure.Recoverable(e))
        {
        }
        panel = null;
        Chest = null;
        pending = null;
        Forget();
        try
        {
            Highlight.Clear();
        }
        catch (Exception e) when (OptionalFailure.Recoverable(e))
        {
        }
        log.LogWarning("Chest rule panel turned off; rules, stashing and cleanup keep working. " + reason);
    }

    /// <summary>
    /// Like TurnOff, but only for the result panel, and it also marks results as faulted in the
    /// display marks.
    /// </summary>
    private void TurnOffResults(string reason)
    {
        if (!resultStyled)
            return;
        resultStyled = false;
        try
        {
            resultPanel?.Destroy();
        }
        catch (Exception e) when (OptionalFailure.Recoverable(e))
        {
        }
        resultPanel = null;
        DisplayFaults.Add(DisplayPart.Results);
        log.LogWarning("Result panel turned off; results still show as one line. " + reason);
    }

    /// <summary>
    /// Returns null, with no resolver, when the widget library plugin is not loaded. The resolver
    /// maps the listed Unity type names to this assembly's types and looks up every other name in
    /// the library's assembly. A missing version gives "".
    /// </summary>
    private static string JotunnVersion(out OptionalTypeResolver resolve)
    {
        resolve = null;
        if (!Chainloader.PluginInfos.TryGetValue("com.jotunn.jotunn", out BepInEx.PluginInfo info) || info?.Instance == null)
            return null;
        System.Reflection.Assembly assembly = info.Instance.GetType().Assembly;
        resolve = name =>
        {
            switch (name)
            {
                case "UnityEngine.Transform":
                    return typeof(Transform);
                case "UnityEngine.Vector2":
                    return typeof(Vector2);
                case "UnityEngine.GameObject":
                    return typeof(GameObject);
                case "UnityEngine.Color":
                    return typeof(Color);
                case "UnityEngine.UI.Text":
                    return typeof(UnityEngine.UI.Text);
                case "UnityEngine.UI.ScrollRect":
                    return typeof(ScrollRect);
                case "UnityEngine.UI.InputField+ContentType":
                    return typeof(InputField.ContentType);
                case "UnityEngine.UI.DefaultControls+Resources":
                    return typeof(DefaultControls.Resources);
                default:
                    return assembly.GetType(name, false);
            }
        };
        return info.Metadata.Version?.ToString() ?? "";
    }

    /// <summary>
    /// Wraps the action so the panel's last message is cleared first, then replaces any action
    /// already waiting.
    /// </summary>
    internal void Queue(Action action)
    {
        pending = () =>
        {
            Messages.Action();
            action();
        };
    }

    /// <summary>
    /// Reloads the chest's rule into the edit state. On a new chest it also resets the explanation,
    /// the search text, the grid query, the row hover and the template prompts, and picks a
    /// starting tab. The edit state is cleared before every read, so a chest with no policy shows
    /// an empty rule.
    /// </summary>
    private void Load(Container container)
    {
        bool changed = !ReferenceEquals(container, Chest);
        if (changed)
        {
            Forget();
            Messages.Action();
            typed = "";
            typedAt = float.NegativeInfinity;
            gridQuery = "";
            gridLit = "";
            rowHover = rowLit = "";
            opened++;
        }
        Chest = container;
        Observed = ChestRuleStore.Payload(container);
        Unreadable = false;
        Plugin plugin = Plugin.Instance;
        (string payload, ContainerFilter filter) = plugin.RuleOf(container);
        ShownPayload = payload;
        Filter = filter;
        Automatic = false;
        eligible = ChestRuleStore.Eligibility(container) == RuleEligibility.Eligible;
        loadedTaxonomy = plugin.RuleTaxonomy;
        Revision++;
        ruleRevision++;
        if (changed)
        {
            PickingItems = Readable(container);
            PickingCategories = !PickingItems;
            PickingFilters = PickingTemplates = false;
            TemplateChestChanged();
        }
        edit.Clear();
        ContainerPolicyRead policy = Plugin.Instance.ChestRules.Read(container).Policy;
        if (policy == null)
            return;
        if (policy.State == ContainerPolicyReadState.Unsupported)
        {
            Unreadable = true;
            return;
        }
        // With no stored rule, the rule the plugin resolves (if it differs from the stored payload
        // and reads as configured) is loaded and marked Automatic, so it shows but has not been
        // saved on this chest.
        if (!policy.HasRule)
        {
            if (!StringComparer.Ordinal.Equals(ShownPayload, Observed))
            {
                ChestRules rules = plugin.RuleEvaluator.Read(ShownPayload, plugin.RuleTaxonomy).Rules;
                if (rules != null && rules.State == ChestRuleState.Configured)
                {
                    edit.Load(rules);
                    Automatic = true;
                }
            }
            return;
        }
        edit.Load(policy.Rules);
    }

    /// <summary>
    /// True when a rule is stored or a different rule resolves for the chest. Load then opens the
    /// Items tab, and otherwise opens Categories. The &amp;&amp; binds before ||.
    /// </summary>
    private static bool Readable(Container container)
    {
        ContainerPolicyRead policy = Plugin.Instance.ChestRules.Read(container).Policy;
        return policy != null && policy.HasRule || !StringComparer.Ordinal.Equals(Plugin.Instance.RuleOf(container).Item1, ChestRuleStore.Payload(container));
    }

    /// <summary>
    /// Checked in order: ineligible chests first, then unreadable policies. Non-owners get
    /// read-only only when no remote write path is offered.
    /// </summary>
    internal RulePanelMode Mode
    {
        get
        {
            if (ChestRuleStore.Eligibility(Chest) != RuleEligibility.Eligible)
                return RulePanelMode.Ineligible;
            if (Unreadable)
                return RulePanelMode.Unreadable;
            if (!Owner() && !(Plugin.Instance?.ChestRules.RemoteAvailable ?? false))
                return RulePanelMode.ReadOnly;
            return RulePanelMode.Edit;
        }
    }

    /// <summary>
    /// False for no chest or when the chest has no view. Ownership is taken from the chest's world
    /// object.
    /// </summary>
    internal bool Owner()
    {
        return Chest != null && (ChestRuleStore.View(Chest)?.IsOwner() ?? false);
    }

    /// <summary>
    /// Tab switches are queued like edits, so they also clear the last message.
    /// </summary>
    internal void ShowCategories()
    {
        Queue(() =>
        {
            PickingCategories = true;
            PickingItems = PickingFilters = PickingTemplates = false;
            Revision++;
        });
    }

    internal void ShowItems()
    {
        Queue(() =>
        {
            PickingItems = true;
            PickingCategories = PickingFilters = PickingTemplates = false;
            Revision++;
        });
    }

    internal void ShowFilters()
    {
        Queue(() =>
        {
            PickingFilters = true;
            PickingCategories = PickingItems = PickingTemplates = false;
            Revision++;
        });
    }

    /// <summary>
    /// This and the other small edit methods change the shared edit state inside Apply, so each one
    /// is saved as its own write.
    /// </summary>
    internal void ToggleFilter(string dimension, string value)
    {
        Apply(() => edit.ToggleFilter(dimension, value), PanelControl.Rule);
    }

    /// <summary>
    /// Saving a null edit removes the chest's rule.
    /// </summary>
    internal void ClearRule()
    {
        Queue(() => Save(null, PanelControl.Clear));
    }

    internal RuleCopy Copied { get; private set; }

    internal bool CanCopy => RuleCopy.CanCopy(edit);

    /// <summary>
    /// Copies the current edit with the escaped label. It does nothing when RuleCopy refuses the
    /// edit.
    /// </summary>
    internal void CopyRule()
    {
        Queue(() =>
        {
            string shown = Label();
            RuleCopy copy = RuleCopy.Of(edit, shown != null ? Texts.Escape(shown) : null);
            if (copy == null)
                return;
            Copied = copy;
            Revision++;
        });
    }

    /// <summary>
    /// Mode is checked when the action runs, not when clicked, so a paste after the chest turned
    /// read-only does nothing.
    /// </summary>
    internal void PasteRule()
    {
        Queue(() =>
        {
            if (Copied == null || Mode != RulePanelMode.Edit)
                return;
            edit.Paste(Copied, Plugin.Instance.RuleTaxonomy);
            Save(edit.Edit(), PanelControl.Paste);
        });
    }

    internal void ToggleFold()
    {
        Queue(() =>
        {
            Folded.Value = !Folded.Value;
            Revision++;
        });
    }

    /// <summary>
    /// Recomputed only when the stored payload or the taxonomy object changes. A chest with a
    /// zero-length payload has no label (null).
    /// </summary>
    internal string Label()
    {
        Plugin plugin = Plugin.Instance;
        ClassificationTaxonomy taxonomy = plugin.RuleTaxonomy;
        if (labelPayload != null && ReferenceEquals(labelTaxonomy, taxonomy) && StringComparer.Ordinal.Equals(labelPayload, Observed))
            return label;
        labelPayload = Observed;
        labelTaxonomy = taxonomy;
        return label = Observed.Length == 0 ? null : ChestLabels.Label(plugin, Observed, taxonomy);
    }

    internal Tooltip LabelTooltip()
    {
        string shown = Label();
        return ChestLabelPreview.Of(shown != null ? Texts.Escape(shown) : null, Plugin.Instance?.Settings.ShowChestLabels.Value ?? true);
    }

    internal void RemoveUnknown(string id)
    {
        Apply(() => edit.RemoveUnknown(id), PanelControl.Rule);
    }

    internal IReadOnlyList<string> UnknownFilters => edit.UnknownFilters;

    internal void RemoveFilter(string dimension)
    {
        Apply(() => edit.RemoveFilter(dimension), PanelControl.Rule);
    }

    internal IReadOnlyList<(string, string)> UnknownFilterValues => edit.UnknownFilterValues;

    internal void RemoveFilterValue(string dimension, string value)
    {
        Apply(() => edit.RemoveFilterValue(dimension, value), PanelControl.Rule);
    }

    internal int HiddenParts => edit.HiddenParts;

    /// <summary>
    /// The taxonomy is passed in by the panel rather than read from the plugin.
    /// </summary>
    internal void ToggleCategory(ClassificationTaxonomy taxonomy, string id)
    {
        Apply(() => edit.ToggleCategory(taxonomy, id), PanelControl.Rule);
    }

    /// <summary>
    /// open tells whether the row was open when clicked; the action moves it to the other set.
    /// </summary>
    internal void Fold(string id, bool open)
    {
        Queue(() =>
        {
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
    }

    internal void Choose(string prefab, bool always)
    {
        Apply(() => edit.Choose(prefab, always), PanelControl.Rule);
    }

    /// <summary>
    /// Step returns no level at the end of the range, and then nothing is queued.
    /// </summary>
    internal void ChangeLevel(int step)
    {
        if (ChestPriority.Step(Priority, step) is not int next)
            return;
        Apply(() => edit.Priority = next, PanelControl.Priority);
    }

    /// <summary>
    /// Ignored when no rule is stored or the rank maps to the level already set.
    /// </summary>
    internal void SetLevel(int level)
    {
        int rank = ChestPriority.Rank(level);
        if (!Stored || ChestPriority.Level(Priority) == ChestPriority.Level(rank))
            return;
        Apply(() => edit.Priority = rank, PanelControl.Priority);
    }

    /// <summary>
    /// The chest and new value are read at click time, so the queued write toggles the chest that
    /// was clicked. An error shows only when the write neither succeeded nor went to the server.
    /// </summary>
    internal void ToggleCleanupOptOut()
    {
        Container target = Chest;
        bool value = !ChestRuleStore.CleanupOptOut(target);
        Queue(() =>
        {
            ChestRuleResult result = Plugin.Instance.ChestRules.TrySetCleanupOptOut(target, value, (int)PanelControl.CleanupOptOut);
            if (!result.Succeeded && !result.Sent)
                Messages.Say(PanelControl.CleanupOptOut, result.Message, MessageKind.Error);
            Revision++;
            ruleRevision++;
        });
    }

    /// <summary>
    /// A default outcome means there is nothing to report. A summary shows as info and anything
    /// else as an error.
    /// </summary>
    internal void CleanUpNearby()
    {
        Queue(() =>
        {
            RunStart start = Cleanup.Start(null);
            if (start.Outcome != default(RunOutcome))
                Messages.Say(PanelControl.Cleanup, start.Message, start.Outcome == RunOutcome.Summary ? MessageKind.Info : MessageKind.Error);
            Revision++;
        });
    }

    /// <summary>
    /// Runs the change and saves the resulting edit in one queued action, so the change and its
    /// write happen on the same frame.
    /// </summary>
    private void Apply(Action change, PanelControl control = PanelControl.Rule)
    {
        Queue(() =>
        {
            change();
            Save(edit.Edit(), control);
        });
    }

    /// <summary>
    /// When the write went to the server, only a redraw is asked for, and Remote records history
    /// once it settles. Otherwise the chest is reloaded and a success records before and after.
    /// Returns true for sent or succeeded.
    /// </summary>
    private bool Save(ChestRuleEdit edit, PanelControl control)
    {
        string before = Observed;
        ChestRuleResult result = Plugin.Instance.ChestRules.TryEdit(Chest, before, edit, (int)control);
        if (result.Sent)
        {
            Revision++;
            return true;
        }
        Load(Chest);
        if (result.Succeeded && ChestKey() is ZDOID key)
            history.Changed(key, before, Observed);
        if (!result.Succeeded)
            Messages.Say(control, result.Message, MessageKind.Error);
        return result.Succeeded;
    }

    /// <summary>
    /// Usable decides whether the section may be marked. When it may not, the limit message cites
    /// 512. A done message shows when nothing was marked, or the save succeeded and no server write
    /// is still blocking.
    /// </summary>
    internal void MarkSection(IReadOnlyList<GridEntry> section, GridButton button)
    {
        Queue(() =>
        {
            int toMark = ItemGrid.ToMark(section, button);
            if (!ItemGrid.Usable(button, toMark))
            {
                Messages.Say(PanelControl.Rule, Message.Of("prilero_grid_never_all_limit").With("never", ItemGrid.Never).With("limit", 512L).Count(toMark), MessageKind.Info);
                return;
            }
            int marked = ItemGrid.MarkSection(section, button, Includes, Excludes);
            if (marked == 0 || Save(edit.Edit(), PanelControl.Rule) && !Blocked())
                Messages.Say(PanelControl.Rule, ItemGrid.ButtonDone(button, marked), MessageKind.Info);
        });
    }

    /// <summary>
    /// The query counts as active only if it has non-blank text.
    /// </summary>
    internal (string, string)? SectionTip(IReadOnlyList<GridEntry> section, GridButton button)
    {
        return Texts.Get(ItemGrid.ButtonTip(button, section.Count, gridQuery.Trim().Length != 0, ItemGrid.ToMark(section, button)));
    }

    internal bool SectionsPerCategory => Plugin.Instance?.Settings.SectionsPerCategory.Value ?? true;

    /// <summary>
    /// Flips the stored setting. The grid key includes it, so the grid rebuilds.
    /// </summary>
    internal void ToggleSectionView()
    {
        Queue(() =>
        {
            PluginSettings settings = Plugin.Instance?.Settings;
            if (settings != null)
                settings.SectionsPerCategory.Value = !settings.SectionsPerCategory.Value;
            Revision++;
        });
    }

    /// <summary>
    /// Null when there is no chest or it has no world object.
    /// </summary>
    internal RuleUndo UndoRecord => ChestKey() is ZDOID key ? history.For(key) : null;

    /// <summary>
    /// The before label is shown only for a non-empty earlier payload. Undo counts as usable in
    /// Edit mode, or in Unreadable mode for the owner.
    /// </summary>
    internal Tooltip UndoTooltip()
    {
        RuleUndo record = UndoRecord;
        string before = record == null || record.Before.Length == 0 ? null : ChestLabels.Label(Plugin.Instance, record.Before, Plugin.Instance.RuleTaxonomy);
        return UndoButton.Tip(record, Mode == RulePanelMode.Edit || Mode == RulePanelMode.Unreadable && Owner(), before == null ? null : Texts.Escape(before), UndoKeyName);
    }

    /// <summary>
    /// Restores the recorded before payload. A remote write leaves history to Remote. A success
    /// marks the record restored. A PolicyChanged refusal drops the record, since it no longer
    /// applies.
    /// </summary>
    internal void Undo()
    {
        Queue(() =>
        {
            if (Chest == null || ChestKey() is not ZDOID key)
                return;
            RuleUndo record = history.For(key);
            if (record == null)
                return;
            ChestRuleResult result = Plugin.Instance.ChestRules.TryRestore(Chest, record.After, record.Before, record.Redo, (int)PanelControl.Undo);
            if (result.Sent)
            {
                Revision++;
                return;
            }
            Load(Chest);
            if (result.Succeeded)
            {
                history.Restored(key, Observed);
                Revision++;
                return;
            }
            if (result.Reason == TransferRefusal.PolicyChanged)
                history.Drop(key);
            Messages.Say(PanelControl.Undo, result.Message, MessageKind.Error);
        });
    }

    /// <summary>
    /// Ctrl+Z with either control key. It is ignored while any text entry, console or chat has
    /// focus, or while a focused input field is selected.
    /// </summary>
    private static bool UndoKey()
    {
        IInputSystem input = UnityInput.Current;
        if (!input.GetKeyDown(KeyCode.Z) || !input.GetKey(KeyCode.LeftControl) && !input.GetKey(KeyCode.RightControl))
            return false;
        if (TypingBlock.Active || Console.IsVisible() || TextInput.IsVisible() || Chat.instance && Chat.instance.HasFocus())
            return false;
        EventSystem events = EventSystem.current;
        GameObject selected = events ? events.currentSelectedGameObject : null;
        if (selected)
        {
            InputField field = selected.GetComponent<InputField>();
            return !(field is not null && field.isFocused);
        }
        return true;
    }

    /// <summary>
    /// The chest's world object id, used as the key for undo, dismissals and pending writes. Null
    /// when not resolvable.
    /// </summary>
    private ZDOID? ChestKey()
    {
        if (Chest == null)
            return null;
        ZDO zdo = ChestRuleStore.View(Chest)?.GetZDO();
        if (zdo == null)
            return null;
        return zdo.m_uid;
    }

    /// <summary>
    /// Copied rules, templates, undo history and dismissals belong to one world and are dropped on
    /// leaving.
    /// </summary>
    private void LeftWorld()
    {
        Copied = null;
        TemplatesLeftWorld();
        if (history.Count != 0)
            history.Clear();
        if (dismissed.Count != 0)
            dismissed.Clear();
    }

    /// <summary>
    /// Subscribes only once rule writes exist. The template handler is hooked in the same pass, so
    /// it is never added if templates were missing then.
    /// </summary>
    private void Subscribe()
    {
        if (subscribed)
            return;
        RuleWriteChannel writes = Plugin.Instance?.RuleWrites;
        if (writes == null)
            return;
        writes.Settled += Remote;
        subscribed = true;
        TemplateHost templates = Plugin.Instance.Templates;
        if (templates != null)
            templates.Answered += TemplateAnswered;
    }

    /// <summary>
    /// True while the rule-write channel says a write for this chest is still pending.
    /// </summary>
    internal bool Blocked()
    {
        if (ChestKey() is ZDOID key)
        {
            RuleWriteChannel writes = Plugin.Instance?.RuleWrites;
            if (writes != null)
                return writes.Blocking(key);
        }
        return false;
    }

    /// <summary>
    /// Chooses the server-saving banner when the server owns the chest's world object.
    /// </summary>
    private StripBanner SavingBanner()
    {
        if (Chest != null)
        {
            ZDO zdo = ChestRuleStore.View(Chest)?.GetZDO();
            if (zdo != null && RuleWriteChannel.ServerOwns(zdo))
                return StripBanner.ServerSaving;
        }
        return StripBanner.Saving;
    }

    /// <summary>
    /// History updates for any chest the write touched, even one not open. Reload and messages
    /// apply only when the write is for the open chest.
    /// </summary>
    private void Remote(RuleWriteSettled<ZDOID> settled)
    {
        RuleWritePending<ZDOID> write = settled.Write;
        RuleWriteEffect effect = RuleWriteEffect.Of(settled);
        if (effect.Record)
        {
            if (write.Kind == RuleWriteKind.Edit)
                history.Changed(write.Chest, write.Before, write.Value);
            else
                history.Restored(write.Chest, write.Value);
        }
        if (effect.DropRecord)
            history.Drop(write.Chest);
        if (ChestKey() is not ZDOID key || key != write.Chest)
            return;
        if (effect.ClearMessage)
            Messages.Action();
        Load(Chest);
        Revision++;
        ruleRevision++;
        if (effect.MessageKey != null)
            Messages.Say((PanelControl)write.Control, Message.Of(effect.MessageKey), MessageKind.Error);
    }

    /// <summary>
    /// A pending write's banner takes precedence; otherwise the banner follows the mode.
    /// </summary>
    internal StripLine Strip(RulePanelMode mode)
    {
        string shown = Label();
        StripBanner banner = Blocked()
            ? SavingBanner()
            : mode == RulePanelMode.Unreadable
                ? StripBanner.Unreadable
                : mode == RulePanelMode.ReadOnly ? StripBanner.ReadOnly : StripBanner.None;
        return PanelStrip.Of(Messages, banner, Stasher, shown == null ? null : Texts.Escape(shown), Folded.Value);
    }

    /// <summary>
    /// Suggestions exist only for editable chests once categories are ready. The key covers the
    /// rule, the contents, the answer generation and the taxonomy's identity hash, so they are
    /// found again only when one of these changes.
    /// </summary>
    internal RuleSuggestions Suggestions()
    {
        Plugin plugin = Plugin.Instance;
        ICategoryAnswers answers = plugin.CategoryAnswers;
        ClassificationTaxonomy taxonomy = plugin.RuleTaxonomy;
        if (Chest == null || Mode != RulePanelMode.Edit || answers == null || !answers.CategoriesReady)
            return RuleSuggestions.None;
        Inventory inventory = Chest.GetInventory();
        string key = ShownPayload + "|" + TooltipContext.Contents(inventory) + "|" + answers.Generation + "|" + RuntimeHelpers.GetHashCode(taxonomy);
        if (key != suggestedKey)
        {
            suggestedKey = key;
            long started = UiCost.Start();
            suggested = RuleSuggestion.Find(taxonomy, ChestStacks(plugin, answers, taxonomy, inventory), Stored, plugin.CategoryMemberCount);
            UiCost.Stop("suggestions", started);
        }
        if (ChestKey() is ZDOID chest && dismissed.TryGetValue(chest, out string signature) && signature == suggested.Signature)
            return RuleSuggestions.None;
        return suggested;
    }

    /// <summary>
    /// One stack per item slot. Whether the rule takes a prefab is evaluated once per prefab and
    /// then narrowed by the chest's own filter. Category membership comes from the base answers
    /// when the plugin has them.
    /// </summary>
    private List<SuggestionStack> ChestStacks(Plugin plugin, ICategoryAnswers answers, ClassificationTaxonomy taxonomy, Inventory inventory)
    {
        List<SuggestionStack> stacks = new();
        if (inventory == null)
            return stacks;
        Dictionary<string, bool> taken = new(StringComparer.Ordinal);
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            string prefab = item?.m_dropPrefab ? item.m_dropPrefab.name : null;
            if (prefab == null)
                continue;
            if (!taken.TryGetValue(prefab, out bool takes))
            {
                takes = Stored && ContainerFilter.Narrow(plugin.RuleEvaluator.Evaluate(ShownPayload, prefab, taxonomy, answers, null), Filter, prefab) == ChestRuleDecision.Accept;
                taken[prefab] = takes;
            }
            ClassificationResult result = (plugin.BaseCategoryAnswers ?? answers).Resolve(prefab);
            stacks.Add(new SuggestionStack(prefab, result?.Memberships.Select(x => x.Category), takes, Excludes.Contains(prefab)));
        }
        return stacks;
    }

    /// <summary>
    /// Adds the category only while no rule is stored and the taxonomy knows the id; otherwise the
    /// Apply saves the edit unchanged.
    /// </summary>
    internal void SuggestCategory(string category)
    {
        Apply(() =>
        {
            if (!Stored && Plugin.Instance.RuleTaxonomy.Categories.ContainsKey(category))
                edit.ToggleCategory(Plugin.Instance.RuleTaxonomy, category);
        }, PanelControl.Suggestions);
    }

    /// <summary>
    /// AcceptAll on the edit state does the work; this only queues it and saves under the
    /// suggestions control.
    /// </summary>
    internal void AcceptContents(IReadOnlyList<string> items)
    {
        Apply(() => edit.AcceptAll(items), PanelControl.Suggestions);
    }

    /// <summary>
    /// Stores the signature of the suggestions being dismissed for this chest.
    /// </summary>
    internal void DismissSuggestions(string signature)
    {
        Queue(() =>
        {
            if (ChestKey() is ZDOID key)
                dismissed[key] = signature;
            Revision++;
        });
    }

    internal ExplanationAnswer Answer { get; private set; }
    internal WhereLine Explanation { get; private set; }
    internal Message ExplanationContext { get; private set; }
    internal int ExplanationRevision { get; private set; }

    /// <summary>
    /// Polled every HoverPoll seconds. With inventoryOnly, only the player grid counts; otherwise
    /// the chest grid is tried after it, and only read-only or edit chests get explanations.
    /// Example: hovering from t=10.0 explains at the first check at or after t=10.5, or at once if
    /// a context is ready.
    /// </summary>
    private void Hover(InventoryGui gui, bool inventoryOnly = false)
    {
        float now = Time.unscaledTime;
        if (now < nextHover)
            return;
        nextHover = now + HoverPoll;
        if (!inventoryOnly && Mode is not (RulePanelMode.ReadOnly or RulePanelMode.Edit))
            return;
        Freshen(now);
        ItemDrop.ItemData item = inventoryOnly
            ? GridHover.Item(gui.m_playerGrid)
            : GridHover.Item(gui.m_playerGrid) ?? GridHover.Item(gui.ContainerGrid);
        if (item != hovered)
        {
            hovered = item;
            hoveredSince = now;
        }
        if (item != null && item != subject && (context != null || now - hoveredSince >= HoverDelay))
            Explain(item);
        Follow(now);
    }

    /// <summary>
    /// Clears the shown answer for the new subject. It answers at once only when a finished context
    /// exists and none is being gathered; otherwise Ready answers when gathering ends.
    /// </summary>
    private void Explain(ItemDrop.ItemData item)
    {
        subject = item;
        ExplanationRevision++;
        Answer = null;
        Explanation = null;
        ExplanationContext = null;
        if (gather == null && context != null)
            Answered(context);
    }

    /// <summary>
    /// Items in the player's inventory get a stash answer. Items in the open chest get a cleanup
    /// answer, but only if the context was built for that chest. Any other item clears the
    /// explanation. A failure yields a failed answer and a log line, not an exception.
    /// </summary>
    private void Answered(TooltipContext ctx)
    {
        ItemDrop.ItemData item = subject;
        Player player = Player.m_localPlayer;
        ExplanationAnswer answer;
        try
        {
            if (player && player.GetInventory().ContainsItem(item))
            {
                answer = ctx.Stash(stash, item);
            }
            else if (Chest && ReferenceEquals(ctx.Open, Chest) && (Chest.GetInventory()?.ContainsItem(item) ?? false))
            {
                answer = ctx.Cleanup(Cleanup, item);
            }
            else
            {
                subject = null;
                Answer = null;
                Explanation = null;
                ExplanationContext = null;
                ExplanationRevision++;
                return;
            }
        }
        catch (Exception e) when (OptionalFailure.Recoverable(e))
        {
            answer = ExplanationAnswer.Without(TooltipContext.Failed(item));
            log.LogWarning("Explanation failed for " + item.m_dropPrefab?.name + ": " + e.GetType().Name + ": " + e.Message);
        }
        WhereLine line = answer.Line;
        lineAt = Time.unscaledTime;
        lineFrom = player ? player.transform.position : lineFrom;
        // When the line and note are unchanged, only the answer object is swapped and the revision
        // is left as is, so the tooltip is not rebuilt.
        if (Answer != null && object.Equals(line, Explanation) && object.Equals(answer.Note, ExplanationContext))
        {
            Answer = answer;
            return;
        }
        Answer = answer;
        Explanation = line;
        ExplanationContext = answer.Note;
        ExplanationRevision++;
    }

    /// <summary>
    /// While an explanation exists, the line is re-read at most once a second and only after the
    /// player moved at least one unit. The revision is bumped only if the line changed.
    /// </summary>
    private void Follow(float now)
    {
        Player player = Player.m_localPlayer;
        if (Answer?.Explanation == null || !player || now - lineAt < FollowEvery)
            return;
        Vector3 position = player.transform.position;
        if ((position - lineFrom).sqrMagnitude < FollowStep)
            return;
        lineAt = now;
        lineFrom = position;
        WhereLine line = Answer.Line;
        if (object.Equals(line, Explanation))
            return;
        Explanation = line;
        ExplanationRevision++;
    }

    /// <summary>
    /// Starts a new gather when the context stamp (player, chest, results and rule revisions, time)
    /// says the current one is stale. Nothing starts while a gather runs or without a player.
    /// </summary>
    private void Freshen(float now)
    {
        if (gather != null)
            return;
        Plugin plugin = Plugin.Instance;
        Player player = Player.m_localPlayer;
        if (plugin == null || !player)
            return;
        TooltipContext.Key key = TooltipContext.Stamp(player, Chest, results.Revision, ruleRevision, plugin, now);
        if (context != null && !context.Stale(key))
            return;
        building = new TooltipContext(key);
        gather = building.Gather(stash, Cleanup);
        gatherWork = 0d;
        gatherStarted = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Steps the gather until it ends or the frame's 2 ms budget is spent. A failure fails the
    /// context and logs through the cleanup log limiter. A failed gather still counts as finished,
    /// so Ready installs it.
    /// </summary>
    private void Step()
    {
        if (gather == null)
            return;
        long started = UiCost.Start();
        Stopwatch watch = Stopwatch.StartNew();
        bool finished = false;
        try
        {
            bool more = true;
            while (gather != null && (more = gather.MoveNext()))
            {
                if (watch.Elapsed.TotalMilliseconds >= StepBudget)
                    break;
            }
            finished = !more;
        }
        catch (Exception e) when (OptionalFailure.Recoverable(e))
        {
            StopGather();
            building.Fail();
            finished = true;
            string limit = CleanupRunner.LogLimit("explanation context|" + e.GetType().Name);
            if (limit != null)
                log.LogWarning("Explanations could not gather the chests nearby: " + e.GetType().Name + ": " + e.Message + limit);
        }
        gatherWork += watch.Elapsed.TotalMilliseconds;
        if (finished)
            Ready();
        UiCost.Stop("explanation", started);
    }

    /// <summary>
    /// Records the work and wall time, installs the new context, disposes the previous one, and
    /// answers the waiting subject.
    /// </summary>
    private void Ready()
    {
        UiCost.Record("explain context", gatherWork);
        UiCost.Record("explain context wall", (Stopwatch.GetTimestamp() - gatherStarted) * 1000d / Stopwatch.Frequency);
        TooltipContext previous = context;
        context = building;
        building = null;
        gather = null;
        previous?.Dispose();
        if (subject != null)
            Answered(context);
    }

    /// <summary>
    /// Clears the field before disposing, so the enumerator is disposed once.
    /// </summary>
    private void StopGather()
    {
        IEnumerator<bool> running = gather;
        gather = null;
        running?.Dispose();
    }

    /// <summary>
    /// Empty for any item but the current subject. It is rebuilt only when the explanation revision
    /// or language generation changes. The note is appended on its own line in the muted tone.
    /// </summary>
    internal string TooltipLine(ItemDrop.ItemData item)
    {
        if (explainOff || item != subject)
            return "";
        if (tooltipShown == ExplanationRevision && tooltipLanguage == Texts.Generation)
            return tooltipLine;
        tooltipShown = ExplanationRevision;
        tooltipLanguage = Texts.Generation;
        string line = Explanation == null ? "" : Texts.Get(Explanation.Fit(Texts.Plain, Texts.Escape, 160));
        if (ExplanationContext != null)
            line = line + (line.Length == 0 ? "" : "\n") + "<color=" + Texts.Color(Tone.Muted) + ">" + Texts.Escape(Texts.Plain(ExplanationContext)) + "</color>";
        return tooltipLine = line;
    }

    /// <summary>
    /// Disposes both contexts and stops gathering. It bumps the revision only when something was
    /// actually shown or pending.
    /// </summary>
    private void Forget()
    {
        StopGather();
        building?.Dispose();
        context?.Dispose();
        building = context = null;
        if (subject == null && hovered == null && Explanation == null && Answer == null)
            return;
        subject = hovered = null;
        Answer = null;
        Explanation = null;
        ExplanationContext = null;
        ExplanationRevision++;
    }

    /// <summary>
    /// Localized and escaped chest name, or "" with no chest.
    /// </summary>
    internal string ContainerName()
    {
        if (!Chest)
            return "";
        return Texts.Escape(GameText.Localize(Chest.m_name));
    }

    /// <summary>
    /// Without a filter every category can be held. Otherwise it collects each member's categories
    /// and walks up their parents, stopping at the root or at an id already added. Example: a
    /// member in a child category adds the child and its parent, and a second member in the same
    /// child stops at once.
    /// </summary>
    internal bool CannotHold(string category)
    {
        if (Filter == null)
            return false;
        Plugin plugin = Plugin.Instance;
        ICategoryAnswers answers = plugin.CategoryAnswers;
        ClassificationTaxonomy taxonomy = plugin.RuleTaxonomy;
        if (answers == null || !answers.CategoriesReady)
            return false;
        string key = Filter.Category + "|" + answers.Generation + "|" + RuntimeHelpers.GetHashCode(taxonomy);
        if (key != heldKey)
        {
            heldKey = key;
            held = new HashSet<string>(StringComparer.Ordinal);
            foreach (string member in Filter.Members)
            {
                foreach (MembershipEvidence evidence in answers.Resolve(member)?.Memberships ?? Array.Empty<MembershipEvidence>())
                {
                    string id = evidence.Category;
                    while (id != null && held.Add(id))
                        id = taxonomy.ParentOf(id);
                }
            }
        }
        return !held.Contains(category);
    }

    /// <summary>
    /// True only when none of the entry's prefab copies pass the chest filter.
    /// </summary>
    internal bool CannotHold(GridEntry entry)
    {
        return Filter != null && entry.Copies.All(x => !Filter.Takes(x));
    }

    /// <summary>
    /// Once classification evidence is ready, only categories with members are offered; before
    /// that, every category is.
    /// </summary>
    internal IReadOnlyList<CategoryTreeRow> CategoryRows(ClassificationTaxonomy taxonomy)
    {
        Plugin plugin = Plugin.Instance;
        Func<string, bool> offered = plugin.ClassificationEvidenceReady
            ? new Func<string, bool>(id => plugin.CategoryMemberCount(id) > 0)
            : _ => true;
        return CategorySearch.Rows(CategoryText.For(taxonomy), Categories, offered, expanded, collapsed, Search, plugin.StoreFilters?.Current.Grouping);
    }

    internal int SearchRevision { get; private set; }

    /// <summary>
    /// Only records the text and time. Searching runs the search once the pause has passed.
    /// </summary>
    internal void SearchFor(string text)
    {
        typed = text ?? "";
        typedAt = Time.unscaledTime;
    }

    internal string Typed => typed;

    /// <summary>
    /// Runs when the text, answer generation, taxonomy or language changed, and only after
    /// SearchDelay since the last keystroke. Before categories are ready the result is empty.
    /// </summary>
    private void Searching()
    {
        Plugin plugin = Plugin.Instance;
        ICategoryAnswers answers = plugin.CategoryAnswers;
        ClassificationTaxonomy taxonomy = plugin.RuleTaxonomy;
        long generation = answers != null ? answers.Generation : long.MinValue;
        if (typed == searched && generation == searchedGeneration && ReferenceEquals(taxonomy, searchedTaxonomy) && searchedLanguage == Texts.Generation || Time.unscaledTime - typedAt < SearchDelay)
            return;
        searched = typed;
        searchedGeneration = generation;
        searchedTaxonomy = taxonomy;
        searchedLanguage = Texts.Generation;
        long started = UiCost.Start();
        Search = answers == null || !answers.CategoriesReady
            ? CategorySearchResult.None
            : CategorySearch.Find(CategoryText.For(taxonomy), typed, Searchable(plugin, answers), plugin.CategoryMemberCount);
        UiCost.Stop("search", started);
        SearchRevision++;
    }

    internal MessageList LitSubject { get; private set; }

    /// <summary>
    /// Turning off clears the hover only if it was on this row, so leaving an old row after
    /// entering a new one keeps the new one.
    /// </summary>
    internal void RowPointer(string id, bool on)
    {
        string next = on ? id : rowHover == id ? "" : rowHover;
        if (next != rowHover)
        {
            rowHover = next;
            rowHoverAt = Time.unscaledTime;
        }
    }

    /// <summary>
    /// A null entry clears the grid hover.
    /// </summary>
    internal void GridPointer(GridEntry entry)
    {
        string prefab = entry?.Prefab ?? "";
        if (prefab != gridHover)
        {
            gridHover = prefab;
            gridHoverAt = Time.unscaledTime;
        }
    }

    /// <summary>
    /// Debounces the query, grid hover and row hover, then builds a key of what would be lit.
    /// Example: in the categories tab the key is "c|" with the search revision and lit row; outside
    /// editing it is "-". Light runs only when the key changes.
    /// </summary>
    private void Lighting()
    {
        float now = Time.unscaledTime;
        if (gridQuery != gridLit && now - gridTypedAt >= SearchDelay)
            gridLit = gridQuery;
        if (gridHover != hoverLit && now - gridHoverAt >= SearchDelay)
            hoverLit = gridHover;
        if (rowHover != rowLit && now - rowHoverAt >= SearchDelay)
            rowLit = Search.Active ? rowHover : "";
        ICategoryAnswers answers = Plugin.Instance?.CategoryAnswers;
        bool editing = Mode == RulePanelMode.Edit;
        string key = !editing
            ? "-"
            : PickingCategories
                ? "c|" + SearchRevision + "|" + rowLit
                : PickingItems && gridLit.Trim().Length != 0
                    ? "i|" + gridLit + "|" + hoverLit + "|" + (answers != null ? answers.Generation : long.MinValue)
                    : "-";
        key = key + "|" + ruleRevision + "|" + opened + "|" + ShowsTakers;
        if (key == litKey)
            return;
        litKey = key;
        Light(editing);
    }

    /// <summary>
    /// Category search lights the hovered row first, then the first item hit, then the first
    /// category hit. The items tab with a query lights the grid. Otherwise, or with no hits, the
    /// highlight is cleared or let go.
    /// </summary>
    private void Light(bool edit)
    {
        bool rescan = litRuleRevision != ruleRevision;
        litRuleRevision = ruleRevision;
        bool fresh = litOpened != opened;
        litOpened = opened;
        ClassificationTaxonomy taxonomy = Plugin.Instance.RuleTaxonomy;
        if (edit && PickingCategories && Search.Active)
        {
            IReadOnlyList<ItemSearchHit> items = Search.Items;
            IReadOnlyList<string> categories = Search.Categories;
            if (rowLit.Length != 0)
            {
                LightCategory(taxonomy, rowLit, rescan);
                return;
            }
            if (items.Count != 0)
            {
                string name = Texts.Escape(items[0].Name);
                LitSubject = HighlightText.Names(new[] { name }, 2);
                Highlight.Request(items[0].Category, new[] { items[0].Prefab }, rescan, "", ShowsTakers, name, 0);
                return;
            }
            if (categories.Count != 0)
            {
                LightCategory(taxonomy, categories[0], rescan);
                return;
            }
            Unlight(fresh);
            return;
        }
        if (edit && PickingItems && gridLit.Trim().Length != 0)
        {
            List<string> prefabs = GridLit();
            List<string> names = prefabs.Select(x => Texts.Escape(ItemName(x))).ToList();
            LitSubject = HighlightText.Names(names, 2);
            Highlight.Request("", prefabs, rescan, "", ShowsTakers, "", names.Distinct(StringComparer.Ordinal).Count());
            return;
        }
        Unlight(fresh);
    }

    /// <summary>
    /// A chest opened since the last light clears the highlight at once; otherwise it fades over
    /// the configured seconds.
    /// </summary>
    private void Unlight(bool fresh)
    {
        if (fresh)
        {
            Highlight.Clear();
            return;
        }
        Highlight.LetGo(Plugin.Instance != null ? Plugin.Instance.Settings.HighlightSecondsAfterClose.Value : 0);
    }

    /// <summary>
    /// Lights at most 64 member prefabs of the category, drawn from the search index and current
    /// hits.
    /// </summary>
    private void LightCategory(ClassificationTaxonomy taxonomy, string category, bool rescan)
    {
        string name = Texts.Escape(CategoryName(taxonomy, category));
        LitSubject = HighlightText.Names(new[] { name }, 2);
        IEnumerable<string> hits = Search.Items.Select(x => x.Prefab);
        Highlight.Request(category, CategorySearch.Members(searchable ?? new List<SearchableItem>(), category, hits, 64), rescan, category, ShowsTakers, name, 0);
    }

    /// <summary>
    /// Uses only the hovered entry when it is in the grid, else all entries. Each entry's prefab
    /// copies are added until 64 are collected.
    /// </summary>
    private List<string> GridLit()
    {
        IReadOnlyList<GridEntry> entries = GridEntries();
        List<string> prefabs = new();
        GridEntry pointed = hoverLit.Length == 0 ? null : entries.FirstOrDefault(x => x.Prefab == hoverLit);
        IReadOnlyList<GridEntry> lit = pointed == null ? entries : new[] { pointed };
        foreach (GridEntry entry in lit)
        {
            foreach (string copy in entry.Copies)
            {
                if (prefabs.Count == 64)
                    return prefabs;
                prefabs.Add(copy);
            }
        }
        return prefabs;
    }

    /// <summary>
    /// Rebuilt when the catalog fingerprint or answer generation changes. Prefabs with no
    /// classification are left out.
    /// </summary>
    private List<SearchableItem> Searchable(Plugin plugin, ICategoryAnswers answers)
    {
        CatalogSnapshot catalog = plugin.LoadedCatalog;
        string key = catalog?.Fingerprint + "|" + answers.Generation;
        if (searchable != null && key == searchableKey)
            return searchable;
        searchableKey = key;
        searchable = new List<SearchableItem>();
        if (catalog == null)
            return searchable;
        foreach (string prefab in catalog.Items.Keys)
        {
            ClassificationResult result = answers.Resolve(prefab);
            if (result != null)
                searchable.Add(new SearchableItem(prefab, ItemName(prefab), result.Memberships.Select(x => x.Category)));
        }
        return searchable;
    }

    /// <summary>
    /// Keyed on the catalog, answers, readiness, rarity offer, the teleport-all world key and the
    /// picked categories and filters. A recompute also resets the craftable cache. The player's own
    /// crafter values are passed when a player exists.
    /// </summary>
    internal IReadOnlyList<FilterChoice> FilterOptions()
    {
        Plugin plugin = Plugin.Instance;
        ICategoryAnswers answers = plugin.CategoryAnswers;
        CatalogSnapshot catalog = plugin.LoadedCatalog;
        bool ready = catalog != null && answers != null && answers.CategoriesReady;
        bool teleportAll = TeleportAll();
        string key = catalog?.Fingerprint + "|" + (answers != null ? answers.Generation : long.MinValue) + "|" + ready + "|" + plugin.EpicLootRarityOffered + "|" + teleportAll + "|" + string.Join(",", Categories) + "|" + string.Join(";", Filters.Select(x => x.Key + "=" + string.Join(",", x.Value)));
        if (key == choicesKey)
            return choices;
        choicesKey = key;
        Dictionary<string, IReadOnlyList<string>> picked = GridFilters();
        IEnumerable<ClassificationResult> items = ready
            ? catalog.Items.Keys.Select(prefab => answers.Resolve(prefab)).Where(x => x != null)
            : null;
        bool rarity = plugin.EpicLootRarityOffered;
        craftable = null;
        long started = UiCost.Start();
        Player player = Player.m_localPlayer;
        string[] mine = player
            ? new[] { ClassificationFilters.CrafterValue(true, player.GetPlayerID(), player.GetPlayerName()), ClassificationFilters.CrafterValue(false, player.GetPlayerID(), player.GetPlayerName()) }
            : null;
        choices = FilterChoices.Compute(items, Categories, (item, dimension) => InstanceApplies(item.Prefab, dimension, rarity), picked, mine, teleportAll ? new[] { "teleportable" } : null);
        UiCost.Stop("filter choices", started);
        return choices;
    }

    /// <summary>
    /// False when no zone system exists yet.
    /// </summary>
    internal static bool TeleportAll()
    {
        return ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll);
    }

    /// <summary>
    /// Built from enabled recipes that produce an item. It is kept until FilterOptions clears it.
    /// </summary>
    private HashSet<string> Craftable()
    {
        if (craftable != null)
            return craftable;
        craftable = new HashSet<string>(StringComparer.Ordinal);
        ObjectDB db = ObjectDB.instance;
        if (db)
        {
            foreach (Recipe recipe in db.m_recipes)
            {
                if (recipe && recipe.m_enabled && recipe.m_item)
                    craftable.Add(recipe.m_item.gameObject.name);
            }
        }
        return craftable;
    }

    /// <summary>
    /// Rarity depends only on the flag passed in. Upgrade dimensions use upgrade recipes, damage
    /// uses durability, and crafter uses recipe outputs. Unknown dimensions and missing prefabs are
    /// false.
    /// </summary>
    private bool InstanceApplies(string prefab, string dimension, bool rarity)
    {
        if (dimension == "rarity")
            return rarity;
        ObjectDB db = ObjectDB.instance;
        ItemDrop.ItemData.SharedData shared = db ? db.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
        if (shared == null)
            return false;
        switch (dimension)
        {
            case "upgraded":
            case "upgradable":
            case "quality":
                return UpgradeRecipes.Can(prefab);
            case "damaged":
                return shared.m_useDurability;
            case "crafter":
                return Craftable().Contains(prefab);
            default:
                return false;
        }
    }

    internal Message HighlightStatus()
    {
        return Highlight.Status();
    }

    internal Tooltip HighlightTooltip()
    {
        return HighlightText.Tooltip(LitSubject, Highlight.Chests(ChestHighlight.Kind.Holds, LitChestName), Highlight.Chests(ChestHighlight.Kind.Takes, LitChestName));
    }

    /// <summary>
    /// The open chest gets its own phrase. Other chests get their name, the distance measure from
    /// the player (0 without one) and their stack place.
    /// </summary>
    private Message LitChestName(Container chest)
    {
        if (ReferenceEquals(chest, Chest))
            return Message.Of("prilero_search_tip_this_chest");
        Player player = Player.m_localPlayer;
        long across = player ? ChestStackPlaces.Across(player.transform.position, chest.transform.position) : 0L;
        if (litStacks == null || litStacksRevision != Highlight.Revision)
        {
            litStacks = ChestStackPlaces.Of(Highlight.Found.Select(x => x.Item1));
            litStacksRevision = Highlight.Revision;
        }
        litStacks.TryGetValue(chest, out StackPlace place);
        return HighlightText.TipChest(Texts.Escape(GameText.Localize(chest.m_name)), across, place);
    }

    internal bool ShowsTakers => Plugin.Instance?.Settings.SearchShowsTakers.Value ?? false;

    /// <summary>
    /// Flips the stored setting. The lighting key includes it, so the highlight refreshes.
    /// </summary>
    internal void ToggleTakers()
    {
        Queue(() =>
        {
            PluginSettings settings = Plugin.Instance?.Settings;
            if (settings != null)
                settings.SearchShowsTakers.Value = !settings.SearchShowsTakers.Value;
            Revision++;
        });
    }

    /// <summary>
    /// Recorded with its time; Lighting picks it up after the pause and GridEntries uses it right
    /// away.
    /// </summary>
    internal void SearchItems(string text)
    {
        gridQuery = text ?? "";
        gridTypedAt = Time.unscaledTime;
    }

    /// <summary>
    /// The next mark is computed from the entry at click time. Every prefab copy of the entry is
    /// cleared from both sets and then added to the one the mark calls for.
    /// </summary>
    internal void CycleMark(GridEntry entry, bool backwards = false)
    {
        GridMark next = ItemGrid.Step(entry.Mark, backwards);
        Apply(() =>
        {
            foreach (string copy in entry.Copies)
            {
                Includes.Remove(copy);
                Excludes.Remove(copy);
                if (next == GridMark.Always)
                    Includes.Add(copy);
                else if (next == GridMark.Never)
                    Excludes.Add(copy);
            }
        }, PanelControl.Rule);
    }

    /// <summary>
    /// The key covers the panel revision, kept-out state, query, catalog, answers, the items held
    /// nearby, section view and filter category. Building bumps GridRevision, which the panel can
    /// compare.
    /// </summary>
    internal IReadOnlyList<GridEntry> GridEntries()
    {
        Plugin plugin = Plugin.Instance;
        ICategoryAnswers answers = plugin.CategoryAnswers;
        CatalogSnapshot catalog = plugin.LoadedCatalog;
        List<string> here = Here();
        KeptOutUpdate();
        string key = Revision + "|" + keptOutKey + "|" + gridQuery + "|" + catalog?.Fingerprint + "|" + (answers != null ? answers.Generation : long.MinValue) + "|" + string.Join(",", here) + "|" + SectionsPerCategory + "|" + Filter?.Category;
        if (key == gridKey)
            return gridEntries;
        gridKey = key;
        long started = UiCost.Start();
        bool rarity = plugin.EpicLootRarityOffered;
        gridEntries = ItemGrid.Build(GridSources(plugin, answers), Categories, GridFilters(), Includes, Excludes, here, gridQuery, (item, dimension) => InstanceApplies(item.Prefab, dimension, rarity && item.InstanceRarity), ItemGrid.Groups(SectionsPerCategory, GridGroups(plugin.RuleTaxonomy)));
        UiCost.Stop("item grid", started);
        GridRevision++;
        return gridEntries;
    }

    /// <summary>
    /// A plain copy of the picked filters for callers that take read-only lists.
    /// </summary>
    private Dictionary<string, IReadOnlyList<string>> GridFilters()
    {
        return Filters.ToDictionary(x => x.Key, x => (IReadOnlyList<string>)x.Value.ToList(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Known picked categories, normalized, ordered by display rank and then by shown name in the
    /// current culture. Chips and the default template name sort the same way.
    /// </summary>
    private List<string> GridGroups(ClassificationTaxonomy taxonomy)
    {
        CategoryNames names = CategoryText.For(taxonomy);
        return CategorySelection.Normalize(taxonomy, Categories.Where(taxonomy.Categories.ContainsKey))
            .OrderBy(x => taxonomy.Categories[x].DisplayRank)
            .ThenBy(x => names.Shown(x), StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>
    /// The category name is used only when the group id is in the current taxonomy.
    /// </summary>
    internal static string GridTitle(GridEntry first, int count)
    {
        string group = first.Group;
        ClassificationTaxonomy taxonomy = group != null ? Plugin.Instance?.RuleTaxonomy : null;
        string name = taxonomy != null && taxonomy.Categories.ContainsKey(group) ? CategoryText.For(taxonomy).Shown(group) : null;
        return Texts.Get(ItemGrid.Title(first.Section, name, count));
    }

    /// <summary>
    /// A failed icon lookup with one of the two caught exceptions caches null like a missing item.
    /// </summary>
    internal Sprite GridIcon(string prefab)
    {
        if (icons.TryGetValue(prefab, out Sprite cached))
            return cached;
        ItemDrop drop = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
        Sprite icon = null;
        try
        {
            icon = drop ? drop.m_itemData.GetIcon() : null;
        }
        catch (Exception e) when (e is IndexOutOfRangeException || e is NullReferenceException)
        {
        }
        icons[prefab] = icon;
        return icon;
    }

    /// <summary>
    /// Lines are the mark text, the two click hints, then copies, kept-out and cannot-hold notes
    /// when they apply. A prefab missing from the game gets a missing notice, and a tooltip that
    /// throws falls back to the notes alone.
    /// </summary>
    internal (string, string) GridTooltip(GridEntry entry)
    {
        ItemDrop drop = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(entry.Prefab)?.GetComponent<ItemDrop>() : null;
        Plugin plugin = Plugin.Instance;
        bool rarity = plugin.EpicLootRarityOffered;
        ClassificationResult result = plugin.CategoryAnswers?.Resolve(entry.Prefab);
        bool takes = result != null && ItemGrid.Takes(result, Categories, GridFilters(), (row, dimension) => InstanceApplies(row.Prefab, dimension, rarity && row.InstanceRarity));
        List<object> lines = new()
        {
            Tinted.Of(ItemGrid.MarkText(entry.Mark, takes), Tone.Hint),
            Tinted.Of(ItemGrid.ClickHint, Tone.Hint),
            Tinted.Of(ItemGrid.RightClickHint, Tone.Hint),
        };
        if (entry.Copies.Count >= 2)
            lines.Add(Tinted.Of(Message.Of("prilero_grid_copies").With("prefabs", MessageList.Of(ListKind.And, entry.Copies.Select(Texts.Escape))).Count(entry.Copies.Count), Tone.Muted));
        if (KeptOut(entry))
            lines.Add(Tinted.Of(Message.Of("prilero_grid_kept_out"), Tone.Warning));
        if (CannotHold(entry))
            lines.Add(Tinted.Of(Message.Of("prilero_grid_cannot_hold").With("container", ContainerName()), Tone.Warning));
        string notes = Texts.Get(MessageList.Of(ListKind.Lines, lines));
        if (!drop)
            return (entry.Name, Texts.Get("prilero_grid_missing") + "\n\n" + notes);
        try
        {
            return (drop.m_itemData.m_shared.m_name, drop.m_itemData.GetTooltip(-1) + "\n\n" + notes);
        }
        catch (Exception e) when (OptionalFailure.Recoverable(e))
        {
            return (entry.Name, notes);
        }
    }

    /// <summary>
    /// One source per catalog prefab with its name, classification (only when ready), icon presence
    /// and icon id, and whether it is craftable.
    /// </summary>
    private List<GridSource> GridSources(Plugin plugin, ICategoryAnswers answers)
    {
        CatalogSnapshot catalog = plugin.LoadedCatalog;
        string key = catalog?.Fingerprint + "|" + (answers != null ? answers.Generation : long.MinValue);
        if (gridSources != null && key == gridSourcesKey)
            return gridSources;
        gridSourcesKey = key;
        gridSources = new List<GridSource>();
        if (catalog == null)
            return gridSources;
        foreach (string prefab in catalog.Items.Keys)
        {
            Sprite icon = GridIcon(prefab);
            gridSources.Add(new GridSource(prefab, ItemName(prefab), answers != null && answers.CategoriesReady ? answers.Resolve(prefab) : null, icon != null, icon ? icon.GetInstanceID().ToString(CultureInfo.InvariantCulture) : null, Craftable().Contains(prefab)));
        }
        return gridSources;
    }

    /// <summary>
    /// Distinct prefab names in the player's inventory and the open chest, sorted ordinally so the
    /// grid key stays stable.
    /// </summary>
    private List<string> Here()
    {
        Player player = Player.m_localPlayer;
        return (player ? player.GetInventory().GetAllItems() : new List<ItemDrop.ItemData>())
            .Concat(Chest?.GetInventory()?.GetAllItems() ?? new List<ItemDrop.ItemData>())
            .Select(x => x?.m_dropPrefab ? x.m_dropPrefab.name : null)
            .Where(x => x != null)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Which stasher the panel names: this mod when its runner is enabled, otherwise the other
    /// stasher.
    /// </summary>
    internal static Stasher Stasher => StashRunner.Enabled ? Stasher.Prilero : Stasher.AzuAutoStore;

    /// <summary>
    /// Rebuilt at most once per MarksEvery second, unless the kept-out line changed. Stashing marks
    /// appear only when the other stasher is not installed.
    /// </summary>
    internal IReadOnlyList<IntegrationMark> Marks()
    {
        float now = Time.unscaledTime;
        Message keptOutNow = KeptOutLine();
        if (now - marksAt < MarksEvery && object.Equals(keptOutNow, marksKeptOut))
            return marks;
        marksAt = now;
        marksKeptOut = keptOutNow;
        Plugin plugin = Plugin.Instance;
        PluginSettings settings = plugin.Settings;
        string azu = Chainloader.PluginInfos.TryGetValue("Azumatt.AzuAutoStore", out BepInEx.PluginInfo info) ? Texts.Escape(info?.Metadata?.Version?.ToString() ?? "") : null;
        bool native = NativeInventoryProbe.Supported || !NativeInventoryProbe.Checked;
        bool mucInUse = MucRoute.InUse(out MultiUserChestCopy muc);
        OptionalCapabilityState epicLoot = plugin.EpicLootState;
        marks = PanelMarks.Shown(new IntegrationMark[]
        {
            PanelMarks.Azu(azu, AzuAutoStoreIntegration.State == AzuIntegrationState.Active, AzuStoreOrder.Active, AzuStoreOrder.PickupActive, AzuExclusions.State != ExclusionState.Unavailable, AzuExclusions.PauseState != ExclusionState.Unavailable, keptOutNow,
                AzuExclusions.State == ExclusionState.Limited
                    ? Message.Of("prilero_mark_azu_exclusions_changed")
                    : AzuExclusions.RecentErrors ? Message.Of("prilero_mark_azu_exclusions_errors").Count(AzuExclusions.Errors) : null),
            azu == null ? PanelMarks.Stashing(settings.AllowStashing.Value, native, MarkKey(settings.StashShortcut.Value), MarkKey(settings.StashItemShortcut.Value), ChestRuleStore.Bound) : null,
            PanelMarks.Cleanup(settings.AllowCleanup.Value, native, azu != null && AzuExclusions.State == ExclusionState.Unavailable, ChestRuleStore.Bound),
            PanelMarks.Server(plugin.ServerWithoutPrilero),
            PanelMarks.Categories(plugin.ClassificationEvidenceReady, plugin.LoadedCatalog?.Items.Count ?? 0, plugin.PolicyFromServer, plugin.CategoriesGaveUp != null, plugin.ServerPolicyRejected, plugin.CategoriesServerFailed, plugin.CategoriesServerRebuildFailed),
            PanelMarks.MultiUserChest(muc, mucInUse),
            PanelMarks.EpicLoot(epicLoot != OptionalCapabilityState.Absent, epicLoot == OptionalCapabilityState.Supported),
            PanelMarks.Drawers(Chainloader.PluginInfos.ContainsKey("com.rossdwest.itemdrawers"), AzuAutoStoreIntegration.ReservedDrawerWants != null, AzuAutoStoreIntegration.State == AzuIntegrationState.Active),
            PanelMarks.Display(DisplayFaults.Off),
        });
        return marks;
    }

    /// <summary>
    /// Formats the shortcut's key names, or "" when none can be formatted.
    /// </summary>
    private static string MarkKey(KeyboardShortcut key)
    {
        MessageList name = KeyNames.Format(key.MainKey.ToString(), key.Modifiers.Select(x => x.ToString()));
        if (name == null)
            return "";
        return Texts.Escape(Texts.Get(name));
    }

    /// <summary>
    /// Without a stored rule there is one no-rule chip. Otherwise chips list the categories, known
    /// filter values, included and excluded names, the unknown count and names the filter cannot
    /// hold. An automatic rule adds a leading chip with its level.
    /// </summary>
    internal IReadOnlyList<RuleChip> Chips(ClassificationTaxonomy taxonomy)
    {
        NoRuleStash noRule = NoRule();
        string key = Revision + "|" + noRule + "|" + RuntimeHelpers.GetHashCode(taxonomy) + "|" + Automatic + "|" + Filter?.Category;
        if (key == chipsKey)
            return chips;
        chipsKey = key;
        if (!Stored)
            return chips = new[] { RuleChips.NoRule(noRule) };
        CategoryNames names = CategoryText.For(taxonomy);
        List<string> picked = CategorySelection.Normalize(taxonomy, Categories.Where(taxonomy.Categories.ContainsKey))
            .OrderBy(x => taxonomy.Categories[x].DisplayRank)
            .ThenBy(x => names.Shown(x), StringComparer.CurrentCulture)
            .ToList();
        MessageList filters = RuleText.Short(
            Filters.Where(x => ClassificationFilters.IsKnown(x.Key))
                .ToDictionary(x => x.Key, x => (IReadOnlyList<string>)x.Value.Where(v => ClassificationFilters.IsKnownRuleValue(x.Key, v)).ToList(), StringComparer.Ordinal),
            OpenValueName);
        HashSet<string> cannotHold = Filter == null
            ? null
            : new HashSet<string>(picked.Where(CannotHold).Select(x => names.Shown(x)).Concat(Includes.Where(x => !Filter.Takes(x)).Select(x => ItemName(x))), StringComparer.CurrentCulture);
        IReadOnlyList<RuleChip> built = RuleChips.Build(
            picked.Select(x => names.Shown(x)),
            filters,
            Includes.Select(x => ItemName(x)).OrderBy(x => x, StringComparer.CurrentCulture),
            Excludes.Select(x => ItemName(x)).OrderBy(x => x, StringComparer.CurrentCulture),
            Unknown.Count,
            Stasher,
            cannotHold,
            ContainerName());
        if (!Automatic)
            return chips = built;
        int level = ChestPriority.Level(Priority);
        return chips = new[] { RuleChips.Automatic(ContainerName(), level, ChestPriority.Name(level)) }.Concat(built).ToList();
    }

    /// <summary>
    /// This mod's stasher stores only existing items. For the other stasher, the setting read from
    /// it decides, or Unknown when it cannot be read.
    /// </summary>
    private static NoRuleStash NoRule()
    {
        if (StashRunner.Enabled)
            return NoRuleStash.ExistingOnly;
        bool? existingOnly = AzuAutoStoreIntegration.ExistingItemOnly;
        if (!existingOnly.HasValue)
            return NoRuleStash.Unknown;
        return existingOnly.Value ? NoRuleStash.ExistingOnly : NoRuleStash.Anything;
    }

    internal Message KeptOutLine()
    {
        KeptOutUpdate();
        return keptOutLine;
    }

    /// <summary>
    /// Only for entries the rule takes, and only if any of their prefab copies is kept out.
    /// </summary>
    internal bool KeptOut(GridEntry entry)
    {
        return entry.Taken && keptOut.Count != 0 && entry.Copies.Any(keptOut.Contains);
    }

    /// <summary>
    /// Cleared when there is no rule, chest, answers or catalog, when categories are used but not
    /// ready, or when the chest has no exclusions. Otherwise it finds catalog items with icons that
    /// the resolved rule accepts but the exclusions refuse, and builds a line naming one item or a
    /// count with examples.
    /// </summary>
    private void KeptOutUpdate()
    {
        Plugin plugin = Plugin.Instance;
        ICategoryAnswers answers = plugin.CategoryAnswers;
        CatalogSnapshot catalog = plugin.LoadedCatalog;
        if (!Stored || Chest == null || answers == null || catalog == null || Categories.Count != 0 && !answers.CategoriesReady || !AzuExclusions.HasExclusions(Chest))
        {
            keptOutKey = "";
            keptOutLine = null;
            if (keptOut.Count != 0)
                keptOut = new HashSet<string>(StringComparer.Ordinal);
            return;
        }
        string key = ShownPayload + "|" + answers.Generation + "|" + catalog.Fingerprint + "|" + AzuExclusions.ChestType(Chest);
        if (StringComparer.Ordinal.Equals(key, keptOutKey))
            return;
        keptOutKey = key;
        Container container = Chest;
        string observed = ShownPayload;
        ClassificationTaxonomy taxonomy = plugin.RuleTaxonomy;
        StasherExclusionConflicts conflicts = StasherExclusionConflicts.Find(
            catalog.Items.Keys.Where(prefab => GridIcon(prefab) != null),
            prefab => plugin.RuleEvaluator.Evaluate(observed, prefab, taxonomy, answers, null) == ChestRuleDecision.Accept,
            prefab => AzuExclusions.Allows(container, prefab) != false);
        keptOut = new HashSet<string>(conflicts.Items, StringComparer.Ordinal);
        List<string> examples = conflicts.Examples.Select(x => ItemName(x)).Distinct(StringComparer.CurrentCulture).Select(Texts.Escape).ToList();
        keptOutLine = conflicts.Count == 0
            ? null
            : conflicts.Count == 1 && conflicts.Examples.Count == 1
                ? Message.Of("prilero_mark_azu_kept_out_item").With("item", examples[0]).With("tab", Message.Of("prilero_tab_items"))
                : Message.Of("prilero_mark_azu_kept_out").Count(conflicts.Count).With("items", MessageList.Of(ListKind.And, examples).WithMore(Math.Max(0, conflicts.Count - conflicts.Examples.Count))).With("tab", Message.Of("prilero_tab_items"));
    }

    /// <summary>
    /// Eaten-by values are localized. Mod values show the plugin's name, with a fixed name for
    /// vanilla and the raw value when unknown. Crafter values show the crafter's name, marked when
    /// it is the local player.
    /// </summary>
    internal static string OpenValueName(string dimension, string value)
    {
        if (dimension == "eaten-by")
            return Localization.instance == null ? value : Localization.instance.Localize(value);
        if (dimension == "mod")
        {
            if (value == "vanilla")
                return Shown(RuleText.ValueName(dimension, value));
            if (!Chainloader.PluginInfos.TryGetValue(value, out BepInEx.PluginInfo info) || string.IsNullOrEmpty(info?.Metadata?.Name))
                return value;
            return info.Metadata.Name;
        }
        if (dimension == "crafter" && ClassificationFilters.TryParseCrafter(value, out bool own, out long playerId, out string name))
            return Shown(RuleText.CrafterName(own, name, Player.m_localPlayer && Player.m_localPlayer.GetPlayerID() == playerId));
        return value;
    }

    /// <summary>
    /// Closed dimensions and the unknown value use fixed texts; open ones go through OpenValueName.
    /// </summary>
    internal static string ValueText(string dimension, string value)
    {
        if (value == "unknown" || ClassificationFilters.Values(dimension) != null)
            return Shown(RuleText.ValueName(dimension, value));
        return OpenValueName(dimension, value);
    }

    internal static string FilterNameText(string dimension)
    {
        Message name = RuleText.FilterName(dimension);
        if (name == null)
            return dimension;
        return Texts.Get(name);
    }

    /// <summary>
    /// Turns a message into text; strings pass through and anything else becomes "".
    /// </summary>
    private static string Shown(object value)
    {
        if (value is Message message)
            return Texts.Get(message);
        return value as string ?? "";
    }

    internal static string CategoryName(ClassificationTaxonomy taxonomy, string id)
    {
        return CategoryText.Name(taxonomy, id);
    }

    /// <summary>
    /// Falls back to the prefab name, or "", when localization or the shared name is missing.
    /// </summary>
    internal static string ItemName(ItemDrop.ItemData item)
    {
        if (Localization.instance == null || string.IsNullOrEmpty(item.m_shared?.m_name))
            return item.m_dropPrefab?.name ?? "";
        return Localization.instance.Localize(item.m_shared.m_name);
    }

    /// <summary>
    /// Falls back to the prefab id when the game database, the item or localization is missing.
    /// </summary>
    internal static string ItemName(string prefab)
    {
        ItemDrop drop = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
        string name = drop ? drop.m_itemData?.m_shared?.m_name : null;
        if (!string.IsNullOrEmpty(name) && Localization.instance != null)
            return Localization.instance.Localize(name);
        return prefab;
    }

    internal bool PickingTemplates { get; private set; }

    /// <summary>
    /// Opens the templates tab; like the other tab switches it is queued.
    /// </summary>
    internal void ShowTemplates()
    {
        Queue(() =>
        {
            PickingTemplates = true;
            PickingCategories = PickingItems = PickingFilters = false;
            Revision++;
        });
    }

    internal TemplateNaming Naming { get; private set; }

    internal TemplateAsk? Asking { get; private set; }

    internal TemplateListRead PersonalList => Plugin.Instance?.PersonalTemplates.Read();

    /// <summary>
    /// Single player has no server list, so server template actions stay unavailable there.
    /// </summary>
    internal TemplateListRead ServerList
    {
        get
        {
            if (ZNet.IsSinglePlayer)
                return null;
            return Plugin.Instance?.Templates?.List;
        }
    }

    internal bool TemplateAdmin => Plugin.Instance?.Templates?.LooksAdmin() ?? false;

    internal bool TemplateWaiting => Plugin.Instance?.Templates?.Waiting ?? false;

    /// <summary>
    /// Looks the id up afresh in the chosen list, so a template removed since selection returns
    /// null. kind is still set from the selection.
    /// </summary>
    internal RuleTemplate SelectedTemplate(out TemplateListKind kind)
    {
        kind = TemplateListKind.Personal;
        if (!templateSelected.HasValue)
            return null;
        var (listKind, id, _) = templateSelected.Value;
        kind = listKind;
        TemplateList list = listKind == TemplateListKind.Server ? ServerList?.List : PersonalList?.List;
        return list?.Find(id);
    }

    internal bool IsSelected(TemplateListKind kind, string id)
    {
        return templateSelected.HasValue && templateSelected.Value.Item1 == kind && templateSelected.Value.Item2 == id;
    }

    /// <summary>
    /// Items are checked only when the game database exists; categories are checked against the
    /// current taxonomy; values are checked only where CanCheck allows.
    /// </summary>
    internal TemplateMissing MissingParts(RuleTemplate template)
    {
        ClassificationTaxonomy taxonomy = Plugin.Instance.RuleTaxonomy;
        ObjectDB db = ObjectDB.instance;
        Func<string, bool> known = db ? new Func<string, bool>(prefab => db.GetItemPrefab(prefab) != null) : null;
        return TemplateMissing.Find(template, taxonomy.Categories.ContainsKey, known, CanCheck);
    }

    /// <summary>
    /// Rarity can be checked only with its mod loaded, and mod values only for vanilla or a loaded
    /// plugin id. Other dimensions are always checkable.
    /// </summary>
    private static bool CanCheck(string dimension, string value)
    {
        switch (dimension)
        {
            case "rarity":
                return Chainloader.PluginInfos.ContainsKey("randyknapp.mods.epicloot");
            case "mod":
            case "related-mod":
            case "construction-mod":
                return value == "vanilla" || Chainloader.PluginInfos.ContainsKey(value);
            default:
                return true;
        }
    }

    internal static string TemplateCategoryName(string id)
    {
        ClassificationTaxonomy taxonomy = Plugin.Instance.RuleTaxonomy;
        return Texts.Escape(taxonomy.Categories.ContainsKey(id) ? CategoryName(taxonomy, id) : id);
    }

    internal static string TemplateItemName(string prefab)
    {
        return Texts.Escape(ItemName(prefab));
    }

    internal static MessageList TemplateFilters(RuleTemplate template)
    {
        return RuleText.Short(
            template.Filters.Where(x => ClassificationFilters.IsKnown(x.Key))
                .ToDictionary(x => x.Key, x => (IReadOnlyList<string>)x.Value.Where(v => ClassificationFilters.IsKnownRuleValue(x.Key, v)).ToList(), StringComparer.Ordinal),
            OpenValueName);
    }

    /// <summary>
    /// Clicking the selected template deselects it. Selecting also cancels naming and any pending
    /// question and stores the template's current revision.
    /// </summary>
    internal void SelectTemplate(TemplateListKind kind, string id)
    {
        Queue(() =>
        {
            Naming = TemplateNaming.None;
            Asking = null;
            if (IsSelected(kind, id))
            {
                templateSelected = null;
            }
            else
            {
                TemplateList list = kind == TemplateListKind.Server ? ServerList?.List : PersonalList?.List;
                RuleTemplate template = list?.Find(id);
                if (template == null)
                    templateSelected = null;
                else
                    templateSelected = (kind, id, template.Revision);
            }
            Revision++;
        });
    }

    internal void BeginSaveTemplate()
    {
        Queue(BeginSaveTemplateNow);
    }

    /// <summary>
    /// Refuses when the edit cannot be copied. Otherwise it opens naming with a free default name
    /// and clears the selection.
    /// </summary>
    internal void BeginSaveTemplateNow()
    {
        Asking = null;
        if (!RuleCopy.CanCopy(edit))
        {
            SayTemplate(TemplateText.PersonalRefusal(TemplateOutcome.NoRule, ""), MessageKind.Error);
            return;
        }
        Naming = TemplateNaming.Save;
        NameDraft = DefaultTemplateName(PersonalList?.List);
        templateSelected = null;
        Revision++;
    }

    internal void BeginRenameTemplate()
    {
        Queue(BeginRenameTemplateNow);
    }

    /// <summary>
    /// Starts from the selected template's current name; nothing happens without a selection.
    /// </summary>
    internal void BeginRenameTemplateNow()
    {
        RuleTemplate template = SelectedTemplate(out _);
        if (template == null)
            return;
        Asking = null;
        Naming = TemplateNaming.Rename;
        NameDraft = template.Name;
        Revision++;
    }

    internal void NameTyped(string text)
    {
        NameDraft = text ?? "";
    }

    internal void CancelName()
    {
        Queue(() =>
        {
            Naming = TemplateNaming.None;
            Revision++;
        });
    }

    internal void SubmitName()
    {
        Queue(SubmitNameNow);
    }

    /// <summary>
    /// Save and rename are told apart by the naming mode in effect when submitted.
    /// </summary>
    internal void SubmitNameNow()
    {
        TemplateNaming naming = Naming;
        string draft = NameDraft;
        if (naming == TemplateNaming.Save)
            SaveTemplate(draft);
        else if (naming == TemplateNaming.Rename)
            RenameTemplate(draft);
        Revision++;
    }

    internal void ApplyTemplate()
    {
        Queue(ApplyTemplateNow);
    }

    /// <summary>
    /// Pastes the selected template into the edit and saves it as one write, only in Edit mode.
    /// </summary>
    internal void ApplyTemplateNow()
    {
        if (Mode != RulePanelMode.Edit)
            return;
        RuleTemplate template = SelectedTemplate(out _);
        if (template == null)
            return;
        edit.Paste(template.ToCopy(), Plugin.Instance.RuleTaxonomy);
        Save(edit.Edit(), PanelControl.Templates);
    }

    internal void UpdateTemplate()
    {
        Queue(UpdateTemplateNow);
    }

    /// <summary>
    /// Personal templates are replaced in place, keeping id and name. Server templates need a
    /// confirmation first.
    /// </summary>
    internal void UpdateTemplateNow()
    {
        RuleTemplate template = SelectedTemplate(out TemplateListKind kind);
        if (template == null)
            return;
        if (!RuleCopy.CanCopy(edit))
        {
            SayTemplate(TemplateText.PersonalRefusal(TemplateOutcome.NoRule, ""), MessageKind.Error);
            return;
        }
        if (kind == TemplateListKind.Server)
        {
            Ask(TemplateAsk.UpdateServer);
            return;
        }
        ChangePersonal(list => list.Replace(template.Id, RuleTemplate.Of(edit, template.Id, template.Name, 1ul, ""), null), template.Name);
    }

    internal void DeleteTemplate()
    {
        Queue(DeleteTemplateNow);
    }

    /// <summary>
    /// Deleting from either list asks for confirmation; AnswerTemplateNow carries it out.
    /// </summary>
    internal void DeleteTemplateNow()
    {
        if (SelectedTemplate(out TemplateListKind kind) == null)
            return;
        Ask(kind == TemplateListKind.Server ? TemplateAsk.DeleteServer : TemplateAsk.DeletePersonal);
    }

    internal void ShareTemplate()
    {
        Queue(ShareTemplateNow);
    }

    /// <summary>
    /// Only personal templates are shared. Missing parts ask for confirmation before sending.
    /// </summary>
    internal void ShareTemplateNow()
    {
        RuleTemplate template = SelectedTemplate(out TemplateListKind kind);
        if (template == null || kind != TemplateListKind.Personal)
            return;
        if (MissingParts(template).Count != 0)
        {
            Ask(TemplateAsk.ShareMissing);
            return;
        }
        SendServer(id => TemplateChangeRequest.Share(id, template));
    }

    internal void KeepTemplateCopy()
    {
        Queue(KeepTemplateCopyNow);
    }

    /// <summary>
    /// Copies a server template into the personal list with a new id and a free name, then selects
    /// the copy.
    /// </summary>
    internal void KeepTemplateCopyNow()
    {
        RuleTemplate template = SelectedTemplate(out TemplateListKind kind);
        if (template == null || kind != TemplateListKind.Server)
            return;
        TemplateListRead read = Plugin.Instance.PersonalTemplates.Read();
        TemplateList list = read.List;
        if (list == null || !read.Writable)
        {
            SayTemplate(TemplateText.PersonalRefusal(TemplateOutcome.Unavailable, ""), MessageKind.Error);
            return;
        }
        RuleTemplate copy = template.With(list.NewId(templateIds.Next), TemplateNames.Free(template.Name, n => list.HasName(n, null)), 1ul, "");
        RuleTemplate added = ChangePersonal(current => current.Add(copy), copy.Name);
        if (added != null)
            templateSelected = (TemplateListKind.Personal, added.Id, added.Revision);
    }

    internal void AnswerTemplate(bool yes)
    {
        Queue(() => AnswerTemplateNow(yes));
    }

    /// <summary>
    /// The question is cleared first, so any answer closes it. For a personal delete,
    /// ChangePersonal returns null even on success, so the selection is kept only if the template
    /// still exists, that is, the delete failed. Server actions send the revision seen at
    /// selection.
    /// </summary>
    internal void AnswerTemplateNow(bool yes)
    {
        TemplateAsk? asked = Asking;
        Asking = null;
        Revision++;
        if (!yes || !asked.HasValue)
            return;
        RuleTemplate template = SelectedTemplate(out _);
        if (template == null)
            return;
        ulong seen = templateSelected.Value.Item3;
        switch (asked.Value)
        {
            case TemplateAsk.DeletePersonal:
                if (ChangePersonal(list => list.Delete(template.Id, null), template.Name, true) == null && PersonalList?.List?.Find(template.Id) != null)
                    break;
                templateSelected = null;
                return;
            case TemplateAsk.UpdateServer:
                if (!RuleCopy.CanCopy(edit))
                {
                    SayTemplate(TemplateText.PersonalRefusal(TemplateOutcome.NoRule, ""), MessageKind.Error);
                    return;
                }
                SendServer(id => TemplateChangeRequest.Update(id, template.Id, seen, RuleTemplate.Of(edit, template.Id, template.Name, 1ul, "")));
                return;
            case TemplateAsk.RenameServer:
                string name = askedName;
                SendServer(id => TemplateChangeRequest.Rename(id, template.Id, seen, name));
                return;
            case TemplateAsk.DeleteServer:
                SendServer(id => TemplateChangeRequest.Delete(id, template.Id, seen));
                return;
            case TemplateAsk.ShareMissing:
                SendServer(id => TemplateChangeRequest.Share(id, template));
                break;
        }
    }

    /// <summary>
    /// A question replaces any naming in progress.
    /// </summary>
    private void Ask(TemplateAsk ask)
    {
        Naming = TemplateNaming.None;
        Asking = ask;
        Revision++;
    }

    /// <summary>
    /// Null when nothing is asked or the selection is gone.
    /// </summary>
    internal Message AskingText()
    {
        if (Asking is not TemplateAsk ask)
            return null;
        RuleTemplate template = SelectedTemplate(out _);
        if (template == null)
            return null;
        return TemplateText.Confirm(ask, Texts.Escape(template.Name), Texts.Escape(askedName), MissingParts(template).Count);
    }

    /// <summary>
    /// Refuses when the list cannot be written or the name cleans to nothing. Building a template
    /// from a rule with nothing to copy counts as no rule. On success it ends naming and selects
    /// the new template.
    /// </summary>
    private void SaveTemplate(string typed)
    {
        TemplateListRead read = Plugin.Instance.PersonalTemplates.Read();
        TemplateList list = read.List;
        if (list == null || !read.Writable)
        {
            SayTemplate(TemplateText.PersonalRefusal(TemplateOutcome.Unavailable, ""), MessageKind.Error);
            return;
        }
        string name = TemplateNames.Clean(typed);
        if (name == null)
        {
            SayTemplate(TemplateText.PersonalRefusal(TemplateOutcome.NameInvalid, ""), MessageKind.Error);
            return;
        }
        RuleTemplate template;
        try
        {
            template = RuleTemplate.Of(edit, list.NewId(templateIds.Next), name, 1ul, "");
        }
        catch (ArgumentException)
        {
            template = null;
        }
        if (template == null)
        {
            SayTemplate(TemplateText.PersonalRefusal(TemplateOutcome.NoRule, ""), MessageKind.Error);
            return;
        }
        RuleTemplate added = ChangePersonal(current => current.Add(template), name);
        if (added != null)
        {
            Naming = TemplateNaming.None;
            templateSelected = (TemplateListKind.Personal, added.Id, added.Revision);
        }
    }

    /// <summary>
    /// An unchanged name just ends naming. Server renames wait for confirmation with the name kept
    /// in askedName; personal renames write at once.
    /// </summary>
    private void RenameTemplate(string typed)
    {
        RuleTemplate template = SelectedTemplate(out TemplateListKind kind);
        if (template == null)
        {
            Naming = TemplateNaming.None;
            return;
        }
        string name = TemplateNames.Clean(typed);
        if (name == null)
        {
            SayTemplate(TemplateText.PersonalRefusal(TemplateOutcome.NameInvalid, ""), MessageKind.Error);
            return;
        }
        if (StringComparer.Ordinal.Equals(name, template.Name))
        {
            Naming = TemplateNaming.None;
            return;
        }
        if (kind == TemplateListKind.Server)
        {
            askedName = name;
            Ask(TemplateAsk.RenameServer);
            return;
        }
        if (ChangePersonal(list => list.Rename(template.Id, name, null), name) != null)
            Naming = TemplateNaming.None;
    }

    /// <summary>
    /// Reads, changes and writes the personal list, reporting any refusal with the template name.
    /// It returns the changed template, or null on failure and for deletes, so callers of a delete
    /// must check the list themselves.
    /// </summary>
    private RuleTemplate ChangePersonal(Func<TemplateList, TemplateEdit> change, string name, bool deleted = false)
    {
        PersonalTemplates store = Plugin.Instance.PersonalTemplates;
        TemplateListRead read = store.Read();
        TemplateList list = read.List;
        if (list == null || !read.Writable)
        {
            SayTemplate(TemplateText.PersonalRefusal(TemplateOutcome.Unavailable, ""), MessageKind.Error);
            return null;
        }
        TemplateEdit result;
        try
        {
            result = change(list);
        }
        catch (ArgumentException)
        {
            SayTemplate(TemplateText.PersonalRefusal(TemplateOutcome.Invalid, ""), MessageKind.Error);
            return null;
        }
        if (!result.Done)
        {
            SayTemplate(TemplateText.PersonalRefusal(result.Outcome, Texts.Escape(name)), MessageKind.Error);
            return null;
        }
        TemplateOutcome written = store.Write(result.List);
        if (written != TemplateOutcome.Done)
        {
            SayTemplate(TemplateText.PersonalRefusal(written, Texts.Escape(name)), MessageKind.Error);
            return null;
        }
        Revision++;
        return deleted ? null : result.Template;
    }

    /// <summary>
    /// Template messages share one control, and each one redraws the panel.
    /// </summary>
    private void SayTemplate(Message message, MessageKind kind = MessageKind.Error)
    {
        Messages.Say(PanelControl.Templates, message, kind);
        Revision++;
    }

    /// <summary>
    /// Nothing is sent without a server list. A null outcome means no answer yet, with a waiting
    /// notice if the host is waiting. An immediate outcome is reported right away.
    /// </summary>
    private void SendServer(Func<ulong, TemplateChangeRequest> make)
    {
        TemplateHost host = Plugin.Instance?.Templates;
        if (host == null || ServerList == null)
            return;
        TemplateOutcome? outcome;
        try
        {
            outcome = host.Send(make);
        }
        catch (ArgumentException)
        {
            outcome = TemplateOutcome.Invalid;
        }
        if (!outcome.HasValue)
        {
            if (host.Waiting)
                SayTemplate(Message.Of("prilero_template_waiting"), MessageKind.Info);
            return;
        }
        string name = SelectedTemplate(out _)?.Name ?? "";
        (Message message, MessageKind kind) = TemplateText.ServerAnswer(TemplateOperation.Share, outcome.Value, Texts.Escape(name), false);
        SayTemplate(message, kind);
    }

    /// <summary>
    /// The name is taken from the request for shares and successful renames, else from the current
    /// server entry. On success the selection follows the shared, deleted or updated template. A
    /// Changed reply re-syncs the selection to the server's current revision.
    /// </summary>
    private void TemplateAnswered(TemplateChangeRequest request, TemplateChangeReply reply)
    {
        TemplateList list = ServerList?.List;
        RuleTemplate current = request.Id.Length != 0 ? list?.Find(request.Id) : null;
        string name;
        if (request.Operation == TemplateOperation.Share)
            name = request.Template.Name;
        else if (request.Operation == TemplateOperation.Rename && reply.Outcome == TemplateOutcome.Done)
            name = request.Name;
        else
            name = current?.Name ?? request.Template?.Name ?? "";
        if (reply.Outcome == TemplateOutcome.Done)
        {
            if (request.Operation == TemplateOperation.Share)
            {
                templateSelected = (TemplateListKind.Server, reply.Id, reply.Revision);
            }
            else if (request.Operation == TemplateOperation.Delete)
            {
                if (IsSelected(TemplateListKind.Server, request.Id))
                    templateSelected = null;
            }
            else if (IsSelected(TemplateListKind.Server, request.Id))
            {
                templateSelected = (TemplateListKind.Server, request.Id, reply.Revision);
            }
        }
        else if (reply.Outcome == TemplateOutcome.Changed && current != null && IsSelected(TemplateListKind.Server, request.Id))
        {
            templateSelected = (TemplateListKind.Server, request.Id, current.Revision);
        }
        (Message message, MessageKind kind) = TemplateText.ServerAnswer(request.Operation, reply.Outcome, Texts.Escape(name), reply.Outcome == TemplateOutcome.Changed && current == null);
        SayTemplate(message, kind);
    }

    /// <summary>
    /// Uses the first picked category by display rank and name, else the first included item name.
    /// If the whole name does not clean, its first 64 characters are tried, then a default text.
    /// The result is made unique within the list.
    /// </summary>
    private string DefaultTemplateName(TemplateList list)
    {
        ClassificationTaxonomy taxonomy = Plugin.Instance.RuleTaxonomy;
        CategoryNames names = CategoryText.For(taxonomy);
        string first = CategorySelection.Normalize(taxonomy, Categories.Where(taxonomy.Categories.ContainsKey))
                .OrderBy(x => taxonomy.Categories[x].DisplayRank)
                .ThenBy(x => names.Shown(x), StringComparer.CurrentCulture)
                .Select(x => names.Shown(x))
                .FirstOrDefault()
            ?? Includes.Select(x => ItemName(x)).OrderBy(x => x, StringComparer.CurrentCulture).FirstOrDefault();
        string name = TemplateNames.Clean(first)
            ?? TemplateNames.Clean(first?.Substring(0, Math.Min(first.Length, 64)))
            ?? Texts.Get("prilero_template_default_name");
        return list != null ? TemplateNames.Free(name, n => list.HasName(n, null)) : name;
    }

    /// <summary>
    /// A new chest ends any naming or question but keeps the selected template.
    /// </summary>
    private void TemplateChestChanged()
    {
        Naming = TemplateNaming.None;
        Asking = null;
    }

    /// <summary>
    /// Selections refer to the world's lists, so leaving clears them along with any naming or
    /// question.
    /// </summary>
    private void TemplatesLeftWorld()
    {
        templateSelected = null;
        Naming = TemplateNaming.None;
        Asking = null;
    }
}
}
