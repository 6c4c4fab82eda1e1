/*
 * Sets up the mod's policy, catalog, source, classification, assignment and stage hosts in Awake,
 * and wires each later host to the earlier ones through getter lambdas so it always reads their
 * newest snapshot. Each Update drives those hosts in a fixed order, then the cleanup and stash
 * runners, the keyboard triggers and shared-settings publication. StartWorld, EndWorld and
 * StartConnection reset every host's session and choose the policy mode for offline, hosting or
 * client play. The peer gate and the active server peer limit which connection counts as the
 * server for handshakes, version adverts and settings updates. Instance is published only after
 * the settings broadcast is bound, and is cleared again if a core patch fails or the component is
 * destroyed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using ServerSync;
using UnityEngine;
using PRILERO.Catalog;
using PRILERO.Core;
using PRILERO.Core.Catalog;
using PRILERO.Core.Classification;
using PRILERO.Core.Interface;
using PRILERO.Core.Messages;
using PRILERO.Core.Policy;
using PRILERO.Configuration;
using PRILERO.Interface;
using PRILERO.Networking;
using PRILERO.Transfers;
using PRILERO.Cleanup;
using PRILERO.Classification;
using PRILERO.Integrations;
using PRILERO.Sources;
using PRILERO.Vendor.MultiUserChest;

namespace PRILERO;

/// <summary>
/// Soft dependencies only make BepInEx load this plugin after those plugins when they are
/// installed; without them it still loads.
/// </summary>
[BepInPlugin("com.prisaro.prilero", "Yet Another Valheim Storage Organization System", "1.3.0")]
[NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("randyknapp.mods.epicloot",  BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Azumatt.AzuAutoStore",       BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.rossdwest.itemdrawers",  BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Single ServerSync channel shared by the policy, assignment, stage and template hosts and the
    /// settings; its ModRequired flag is switched on and off per world.
    /// </summary>
    private ConfigSync sync;
    private PluginSettings settings;
    private PolicyHost policy;
    private Harmony harmony;
    /// <summary>
    /// ZNet of the current world, or null between worlds; the network-dependent Update steps and
    /// every server identity check need it to be non-null.
    /// </summary>
    private ZNet activeNet;
    /// <summary>
    /// Peer this client treats as the server; it stays null while hosting and is replaced only when
    /// StartConnection sees a different peer object.
    /// </summary>
    private ZNetPeer activeServerPeer;
    /// <summary>
    /// Bound by reflection in Awake to ConfigSync.Broadcast; publishSettings calls it with target 0
    /// and the sharedEntries array.
    /// </summary>
    private Action<long, ConfigEntryBase[]> broadcastSettings;
    private Action publishSettings;
    /// <summary>
    /// Captured once in Awake; both the publish delegate and the request-length check in
    /// CaptureSettingsUpdate rely on this same array.
    /// </summary>
    private ConfigEntryBase[] sharedEntries;
    private LoadedCatalogHost catalog;
    private ClassificationHost classification;
    private LoadedSourceHost sources;
    private AssignmentHost assignments;
    private StageStateHost stages;
    private RuleControls ruleControls;

    internal static Plugin Instance { get; private set; }
    internal RunResults Results { get; } = new RunResults();
    internal ChestRuleStore ChestRules { get; private set; }
    internal RuleWriteChannel RuleWrites { get; private set; }
    internal TemplateHost Templates { get; private set; }
    internal PersonalTemplates PersonalTemplates { get; private set; }
    internal StoreFilters StoreFilters { get; private set; }
    internal RuleControls RuleEditor => ruleControls;
    internal CleanupRunner Cleanup { get; private set; }
    internal StashRunner Stash { get; private set; }
    internal ChestHighlight Highlight { get; private set; }
    internal ChestArrivals Arrivals { get; private set; }

    /// <summary>
    /// Holds the rpc of the accepted server connection; StartConnection replaces it and EndWorld
    /// clears it.
    /// </summary>
    private readonly PeerIdentityGate peerGate = new PeerIdentityGate();
    private readonly ServerSyncSettingsBridge settingsBridge = new ServerSyncSettingsBridge();
    internal PluginSettings Settings => settings;
    private void Awake()
    {
        Texts.Load(Logger);
        sync = new ConfigSync("com.prisaro.prilero") { DisplayName = "Yet Another Valheim Storage Organization System", CurrentVersion = "1.3.0", MinimumRequiredVersion = "1.3.0", ModRequired = false };
        policy = new PolicyHost(sync, Paths.ConfigPath, Logger);
        policy.Published += ServerPolicyPublished;
        catalog = new LoadedCatalogHost(Logger);
        sources = new LoadedSourceHost(Logger);
        // The catalog and source getters are read at use time, so classification follows their
        // newest snapshots instead of values fixed here.
        classification = new ClassificationHost(detail => Logger.LogInfo(detail), detail => Logger.LogWarning(detail), policy.State, () => catalog.Current, null, () => sources.Current, true);
        assignments = new AssignmentHost(sync, policy.State, Logger, () => catalog.Current, () => classification.Current, () => sources.Current);
        stages = new StageStateHost(sync, policy.State, Logger, () => assignments.ServerSession, () => assignments.ReceivedSession, ServerStages);
        // RuleTaxonomy reads StoreFilters, which is assigned further down in Awake; the lambda
        // defers that read until a rule is evaluated.
        ChestRules = new ChestRuleStore(() => RuleTaxonomy, () => policy.State.PolicyReady);
        RuleWrites = new RuleWriteChannel(Logger);
        ChestRules.Remote = RuleWrites;
        Templates = new TemplateHost(sync, Paths.ConfigPath, Logger);
        PersonalTemplates = new PersonalTemplates(Paths.ConfigPath, Logger);
        // Needs policy.State to exist already, because the settings hook its shared-settings
        // change callback.
        settings = new PluginSettings(Config, sync, policy.State.SharedSettingsChanged);
        if (settings.StackKeyMoved)
        {
            Logger.LogInfo("The stack key (Stash.SingleItemShortcut) moved once from middle mouse to its new default, Shift + middle mouse (D162). Set it back in the settings to keep middle mouse.");
        }
        sharedEntries = settings.SharedEntries;
        GameTakes.Initialize(Logger);
        StoreFilters = new StoreFilters(Logger);
        Cleanup = new CleanupRunner(settings, Logger, Results);
        Stash = new StashRunner(settings, Logger, Results);
        Highlight = new ChestHighlight(Logger);
        Arrivals = new ChestArrivals(Logger, Highlight, settings);
        ruleControls = new RuleControls(settings.ShowRuleControls, settings.ShowResultPanel, settings.ResultPanelSeconds, settings.ResultPanelHoldInInventory, settings.RulePanelOffsetX, settings.RulePanelOffsetY, settings.RulePanelFolded, Cleanup, Stash, Results, Highlight, Logger);
        // A missing Broadcast(long, ConfigEntryBase[]) or one that returns a value throws here, so
        // Awake stops before Instance is set or any patch attaches.
        MethodInfo broadcast = AccessTools.DeclaredMethod(typeof(ConfigSync), "Broadcast", new[] { typeof(long), typeof(ConfigEntryBase[]) });
        if (broadcast == null || broadcast.ReturnType != typeof(void))
            throw new NotSupportedException("Pinned ServerSync settings-publication contract is unavailable.");
        // Binds the delegate to this sync instance so that later calls need no reflection.
        broadcastSettings = (Action<long, ConfigEntryBase[]>)Delegate.CreateDelegate(typeof(Action<long, ConfigEntryBase[]>), sync, broadcast);
        publishSettings = () => broadcastSettings(0L, sharedEntries);
        // Instance is set before the patches attach and is reset to null below if a core patch
        // fails.
        Instance = this;
        harmony = new Harmony("com.prisaro.prilero.policy-lifecycle");
        // Each core patch is required: the first failure removes every patch made by this Harmony
        // instance, clears Instance and disables the component so Update and LateUpdate stop
        // running, and the return skips the optional patches and integrations.
        foreach (Type patch in new[] { typeof(NetPolicyPatches), typeof(ServerPolicyRpcGuard), typeof(ServerPolicyRoutedGuard), typeof(ServerSettingsAcceptedPatch), typeof(LocalSharedSettingsSavePatch) })
        {
            try { harmony.PatchAll(patch); }
            catch (Exception exception)
            {
                harmony.UnpatchSelf(); Instance = null; enabled = false;
                Logger.LogError("PRILERO is off: its core hook " + patch.Name + " could not attach to the game (" + exception.GetType().Name + ": " + exception.Message + "). Chests and items work as without PRILERO. Check for a PRILERO update for this game version.");
                return;
            }
        }
        // Optional patches go through PatchView, where a recoverable failure turns only that
        // feature off and loading continues.
        PatchView(typeof(CatalogRegistryPatches), "Catalog refresh on ObjectDB.UpdateRegisters");
        PatchView(typeof(CleanupConsoleCommand), "The \"prilero cleanup\" console command");
        PatchView(typeof(ClientVersions), "The server's warning about players whose PRILERO can't read the categories file");
        ContainerRegistry.Initialize(harmony, Logger);
        ChestLabels.Log = Logger;
        // Patches passed a DisplayPart also record that part in DisplayFaults when they fail.
        PatchView(typeof(ChestLabels), "Chest labels", DisplayPart.Labels);
        ItemTooltips.Log = Logger;
        PatchView(typeof(ItemTooltips), "Item category tooltips", DisplayPart.Categories);
        PatchView(typeof(WhereTooltip), "\"Where would it go?\" in item tooltips", DisplayPart.Where);
        GridHover.Log = Logger;
        PatchView(typeof(ItemOrigins), "Base-game item origin");
        PatchView(typeof(BaseGameCopy), "Base-game item origin (menu copy)");
        // Reports a binding failure that ChestRuleStore recorded, once the patches are in place.
        if (ChestRuleStore.BindingFailure.Length > 0) Logger.LogWarning(ChestRuleStore.BindingFailure);
        AzuAutoStoreIntegration.Initialize(Logger);
        RossItemDrawersIntegration.Initialize(Logger);
        Logger.LogInfo("Yet Another Valheim Storage Organization System 1.3.0 loaded. Policy synchronization enabled; chest rules: " + AzuAutoStoreIntegration.Status);
    }

    private void Start()
    {
        Texts.Listen();
        MucRoute.Initialize(Logger);
        Favorites.Initialize(Logger);
        ZenSignSearchGuard.Initialize(Logger);
        if (!ServerPrileroProbe.Supported)
            Logger.LogWarning("Server detection turned off: the bundled ServerSync changed. On a server without PRILERO chest rules stay off.");
        // Null-conditional because ruleControls is never created when Awake throws at the
        // reflection check.
        ruleControls?.Probe();
        // When joining the event fails, filters are only invalidated through
        // StoreFilters.BeginSession at session changes; OutOfMemoryException still propagates.
        try { SynchronizationManager.OnConfigurationSynchronized += (_, _) => StoreFilters?.Invalidate(); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { Logger.LogWarning("Container filters are read once per session only: Jotunn's settings-sync event couldn't be joined (" + exception.GetType().Name + ": " + exception.Message + ")."); }
        // Reading the property runs its getter now; the value is discarded.
        _ = Highlight.Supported;
    }

    private void Update()
    {
        // UiCost wraps the whole frame's plugin work under a single label.
        long cost = UiCost.Start();
        UpdateCore();
        UiCost.Stop("plugin update", cost);
    }

    /// <summary>
    /// Each stage is fed by the one before it: sources get the catalog's snapshot, classification
    /// and assignments read both through their getters, and store filters wait until classification
    /// evidence is ready. Steps that talk to the network run only while a world is active.
    /// </summary>
    private void UpdateCore()
    {
        policy?.Update(Time.unscaledTime);
        catalog?.Update();
        sources?.Update(catalog?.Current);
        classification?.Update();
        assignments?.Update();
        StoreFilters?.Update(ClassificationEvidenceReady, catalog?.Current);
        stages?.Update(Time.realtimeSinceStartupAsDouble);
        if (activeNet != null) NativeInventoryProbe.Update(detail => Logger.LogInfo(detail), detail => Logger.LogWarning(detail));
        MucRoute.Update();
        if (activeNet != null) RuleWrites?.Update();
        if (activeNet != null) Templates?.Update(Time.unscaledTime);
        AzuStoreOrder.Look();
        Cleanup?.Update();
        Cleanup?.WarmUp();
        Stash?.Update();
        Arrivals?.Update();
        ZenSignSearchGuard.Update(settings.StashItemShortcut.Value.MainKey);
        // Only one trigger acts per frame: an idle cleanup starts on its shortcut; otherwise the
        // shortcut pressed inside the inventory shows a hint; otherwise, when stash is idle, stash
        // shortcuts are polled.
        if (Cleanup != null && !Cleanup.Running && CleanupTriggers.Pressed(settings.CleanupShortcut)) Cleanup.Start();
        else if (Cleanup != null && CleanupTriggers.PressedInInventory(settings.CleanupShortcut))
            GameText.Say(Message.Of("prilero_cleanup_inventory_open").With("button", Texts.Get("prilero_cleanup_button")), true);
        else if (Stash != null && !Stash.Running) StashTriggers.Poll(settings, Stash);
        // Runs every frame; the bridge decides from the hosting flag and ServerSync's processing
        // state whether to call publishSettings.
        settingsBridge.Publish(IsManagedServer, ConfigSync.ProcessingServerUpdate, publishSettings);
    }

    /// <summary>
    /// Only exceptions that OptionalFailure.Recoverable accepts are caught; any other exception
    /// leaves PatchView and so aborts Awake.
    /// </summary>
    private void PatchView(Type patch, string name, DisplayPart? display = null)
    {
        try { harmony.PatchAll(patch); }
        catch (Exception exception) when (OptionalFailure.Recoverable(exception))
        {
            if (display is DisplayPart part) DisplayFaults.Add(part);
            Logger.LogWarning(name + " turned off: " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    /// <summary>
    /// UiCost.Frame runs first, and the rule panel and the highlight are then timed under separate
    /// labels.
    /// </summary>
    private void LateUpdate()
    {
        UiCost.Frame();
        long cost = UiCost.Start();
        ruleControls?.LateUpdate();
        UiCost.Stop("panel frame", cost);
        cost = UiCost.Start();
        Highlight?.LateUpdate();
        UiCost.Stop("through walls", cost);
    }

    /// <summary>
    /// Repeated calls with the same ZNet do nothing, so StartConnection can call this on every
    /// connection. Every host starts a live session, ModRequired is set only when hosting outside
    /// single player, and the policy begins as ManagedServer when hosting and AwaitingServer
    /// otherwise.
    /// </summary>
    internal void StartWorld(ZNet net)
    {
        if (ReferenceEquals(activeNet, net)) return;
        activeNet = net;
        catalog.BeginSession(true); classification.BeginSession(true); sources.BeginSession(true); assignments.BeginSession(true); stages.BeginSession(); settingsBridge.BeginSession(); StoreFilters.BeginSession(); NativeInventoryProbe.BeginSession();
        sync.ModRequired = net.IsServer() && !ZNet.IsSinglePlayer;
        PolicyMode mode = net.IsServer() ? PolicyMode.ManagedServer : PolicyMode.AwaitingServer;
        policy.BeginSession(mode);
        RuleWrites?.StartWorld();
        Templates?.StartWorld(net);
    }

    /// <summary>
    /// A ZNet other than the active one is ignored. Runners, results and highlights are cleared
    /// first; then the hosts restart with a non-live session, the server peer and gate are dropped,
    /// and the policy goes Offline.
    /// </summary>
    internal void EndWorld(ZNet net)
    {
        if (!ReferenceEquals(activeNet, net)) return;
        activeNet = null;
        Cleanup?.EndWorld(); Stash?.EndWorld(); RuleWrites?.EndWorld(); Templates?.EndWorld(); Results.Dismiss(); Arrivals?.Clear(); Highlight?.EndWorld();
        catalog.BeginSession(false); classification.BeginSession(false); sources.BeginSession(false); assignments.BeginSession(false); stages.BeginSession(); settingsBridge.BeginSession(); StoreFilters.BeginSession();
        activeServerPeer = null; peerGate.Clear(); policy.BeginSession(PolicyMode.Offline); sync.ModRequired = false;
    }
    /// <summary>
    /// Templates hear about every connection. On a server, or for the peer already accepted,
    /// nothing else changes; a new server peer resets every category host, moves the gate to that
    /// peer's rpc and returns the policy to AwaitingServer, even when StartWorld returned early.
    /// </summary>
    internal void StartConnection(ZNet net, ZNetPeer peer) { StartWorld(net); Templates?.Connected(net, peer); if (net.IsServer() || ReferenceEquals(activeServerPeer, peer)) return; activeServerPeer = peer; catalog.BeginSession(true); classification.BeginSession(true); sources.BeginSession(true); assignments.BeginSession(true); stages.BeginSession(); StoreFilters.BeginSession(); peerGate.Replace(peer.m_rpc); policy.BeginSession(PolicyMode.AwaitingServer); }

    /// <summary>
    /// While hosting, it only forwards a joining client's information to ClientVersions under a
    /// managed policy. On a client it acts only for the active server peer whose rpc passes the
    /// gate.
    /// </summary>
    internal void ServerPeerInfo(ZNet net, ZRpc rpc)
    {
        if (ReferenceEquals(activeNet, net) && net.IsServer()) { if (policy.State.Mode == PolicyMode.ManagedServer) ClientVersions.Joined(net, rpc, policy.State.Local, Logger); return; }
        if (!ReferenceEquals(activeNet, net) || net.IsServer() || activeServerPeer == null || !peerGate.Accepts(rpc)) return;
        if (policy.State.Mode == PolicyMode.ManagedClient)
        {
            Logger.LogInfo("Server has PRILERO: its category settings already arrived.");
            return;
        }
        if (policy.State.Mode != PolicyMode.AwaitingServer) return;
        // Detection combines the probe's result, whether a version arrived, and whether this side
        // is not the source of truth.
        switch (ServerDetection.AtHandshake(ServerPrileroProbe.TryVersionReceived(out bool present), present, !sync.IsSourceOfTruth))
        {
            case ServerPrilero.Present:
                Logger.LogInfo("Server has PRILERO: waiting for its category settings.");
                break;
            case ServerPrilero.Absent:
                // This logs only when ServerLacksPrilero accepts the switch for the current session
                // stamp.
                if (policy.State.ServerLacksPrilero(policy.State.Stamp.Session))
                    Logger.LogInfo("Server without PRILERO: this game's own categories and settings apply (D044).");
                break;
            // Any other detection result leaves the policy in AwaitingServer, so chest rules wait.
            default:
                Logger.LogWarning("Cannot tell whether the server has PRILERO (ServerSync changed); chest rules wait for server settings.");
                break;
        }
    }

    /// <summary>
    /// Raised by PolicyHost.Published; it acts only while hosting with a managed policy.
    /// </summary>
    private void ServerPolicyPublished(CategoryPolicy served)
    {
        if (activeNet != null && activeNet.IsServer() && policy.State.Mode == PolicyMode.ManagedServer) ClientVersions.Changed(activeNet, served, Logger);
    }

    /// <summary>
    /// Only the current server peer, confirmed through the gate, gets the advert; TrySend decides
    /// whether to send and wraps the payload in a ZPackage on that peer's rpc.
    /// </summary>
    internal void AdvertiseClientVersion(ZNet net, ZNetPeer peer)
    {
        if (!ReferenceEquals(activeNet, net) || !ReferenceEquals(activeServerPeer, peer) || !peerGate.Accepts(peer.m_rpc)) return;
        if (ServerSyncVersionAdvertisement.TrySend(net.IsServer(), sync.ModRequired, "1.3.0", "1.3.0", (rpcName, payload) => peer.m_rpc.Invoke(rpcName, new object[] { new ZPackage(payload) })))
            Logger.LogInfo("Advertising PRILERO version 1.3.0, minimum 1.3.0 to the server; unmanaged-server use remains optional.");
    }
    internal bool IsServerConnection(ZRpc rpc) => activeNet != null && !activeNet.IsServer() && peerGate.Accepts(rpc);
    /// <summary>
    /// Both the sender id and the rpc now being handled must match: the active server peer's uid
    /// must be non-zero and equal to sender, and the policy's incoming rpc must pass the gate.
    /// </summary>
    internal bool IsServerSender(long sender) => activeNet != null && !activeNet.IsServer() && activeServerPeer != null && activeServerPeer.m_uid != 0 && activeServerPeer.m_uid == sender && policy.IncomingRpc != null && peerGate.Accepts(policy.IncomingRpc);
    internal bool IsManagedServer => activeNet != null && activeNet.IsServer();
    internal bool ServerWithoutPrilero => policy.State.Mode == PolicyMode.UnmanagedLocal;
    internal bool IsActiveServerPeer(ZNetPeer peer) => ReferenceEquals(activeServerPeer, peer);
    /// <summary>
    /// Invalidates from the catalog down to the assignments, the same order in which UpdateCore
    /// rebuilds them.
    /// </summary>
    internal void InvalidateLoadedCatalog()
    {
        catalog?.Invalidate();
        sources?.Invalidate();
        classification?.InvalidateCatalog();
        assignments?.Invalidate();
    }
    internal CatalogSnapshot LoadedCatalog => catalog?.Current;
    /// <summary>
    /// Returns an empty list when the item, its drop prefab or answers are missing, or when the
    /// prefab does not resolve. Rarity facets are added only for results flagged InstanceRarity.
    /// Quality is clamped to at least 1, so quality 0 is treated as 1, and max durability is 0 when
    /// shared data is absent. After an exception, an unreadable-instance row is returned if the
    /// prefab had already resolved.
    /// </summary>
    internal IReadOnlyList<FacetEvidence> InstanceFacets(ItemDrop.ItemData item, ICategoryAnswers answers)
    {
        GameObject prefab = item?.m_dropPrefab;
        if (item == null || !prefab || answers == null) return Array.Empty<FacetEvidence>();
        ClassificationResult result = null;
        try
        {
            result = answers.Resolve(prefab.name);
            if (result == null) return Array.Empty<FacetEvidence>();
            var facets = new List<FacetEvidence>(4);
            // Without a source host, rarity falls back to a single unreadable "rarity" row.
            if (result.InstanceRarity) facets.AddRange(sources == null ? (IEnumerable<FacetEvidence>)new[] { ClassificationFilters.UnreadableRow("rarity") } : sources.FilterEquipmentRarity(result, item));
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            facets.AddRange(ClassificationFilters.Condition(Math.Max(1, item.m_quality), shared != null && shared.m_useDurability, item.m_durability, shared != null ? item.GetMaxDurability() : 0f, UpgradeRecipes.Can(prefab.name)));
            FacetEvidence crafter = ClassificationFilters.Crafter(item.m_crafterID);
            if (crafter != null) facets.Add(crafter);
            return facets;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { return result != null ? ClassificationFilters.UnreadableInstance(result) : Array.Empty<FacetEvidence>(); }
    }

    /// <summary>
    /// Used when no item instance is available, so any rule that needs instance facets sees them as
    /// unreadable.
    /// </summary>
    internal static IReadOnlyList<FacetEvidence> UnreadableFacets(string prefab, ICategoryAnswers answers)
    {
        ClassificationResult result = answers?.Resolve(prefab);
        return result != null ? ClassificationFilters.UnreadableInstance(result) : Array.Empty<FacetEvidence>();
    }
    internal ChestRuleEvaluator RuleEvaluator { get; } = new ChestRuleEvaluator(1024, 131072);
    /// <summary>
    /// Returns null, not an empty list, when the payload uses no instance filters; with a null item
    /// it falls back to UnreadableFacets.
    /// </summary>
    internal IReadOnlyList<FacetEvidence> InstanceFacetsFor(string payload, string prefab, ItemDrop.ItemData item, ICategoryAnswers answers) => RuleEvaluator.UsesInstanceFilters(payload, RuleTaxonomy) ? (item == null ? UnreadableFacets(prefab, answers) : InstanceFacets(item, answers)) : null;
    internal ClassificationResult ResolveCategories(string prefab) => assignments?.Answers.Resolve(prefab);
    private readonly ContainerFilterAnswers filterAnswers = new ContainerFilterAnswers();

    /// <summary>
    /// Puts container filters over the base assignment answers; when StoreFilters is missing, its
    /// filters are treated as pending.
    /// </summary>
    internal ICategoryAnswers CategoryAnswers
    {
        get
        {
            ICategoryAnswers facts = assignments?.Answers;
            return facts == null ? null : filterAnswers.Over(facts, StoreFilters?.Current, StoreFilters?.Pending ?? true);
        }
    }

    internal ICategoryAnswers BaseCategoryAnswers => assignments?.Answers;
    internal bool EpicLootRarityOffered => sources?.EpicLootRarityOffered ?? false;
    internal OptionalCapabilityState EpicLootState => sources?.EpicLootState ?? OptionalCapabilityState.Absent;
    /// <summary>
    /// A catalog failure comes first; as a managed client only that one counts, otherwise a source
    /// failure and then a classification failure are reported.
    /// </summary>
    internal string CategoriesGaveUp => catalog?.GaveUp ?? (ManagedClient ? null : sources?.GaveUp ?? classification?.GaveUp);
    internal bool ManagedClient => policy.State.Mode == PolicyMode.ManagedClient;
    internal bool CategoriesServerFailed => CategoryWait.ServerFailed(ManagedClient, ClassificationEvidenceReady, stages?.Current);
    internal CategoryWaitState CategoriesWait => CategoryWait.State(ManagedClient, ClassificationEvidenceReady, CategoriesGaveUp != null, stages?.Current);
    internal bool CategoriesServerRebuildFailed => CategoryWait.ServerRebuildFailed(ManagedClient, ClassificationEvidenceReady, stages?.Current);

    /// <summary>
    /// The overall ready flag needs classification evidence and no rebuild in progress; each stage
    /// reports whether it has a snapshot, its failure text and its retry delay.
    /// </summary>
    private ServerStageReport ServerStages()
        => ServerStageReport.Of(ClassificationEvidenceReady && !CategoriesRebuilding,
            new StageFacts(catalog.Current != null, catalog.GaveUp, catalog.RetryInSeconds),
            new StageFacts(sources.Current != null, sources.GaveUp, sources.RetryInSeconds),
            new StageFacts(classification.Current != null, classification.GaveUp, classification.RetryInSeconds),
            new StageFacts(assignments.Current is { CategoriesReady: true }, assignments.SnapshotFailure, assignments.SnapshotRetryInSeconds));

    internal bool PolicyFromServer => ManagedClient && policy.State.PolicyReady;
    internal bool ServerPolicyRejected => policy.State.RemoteRejected;
    /// <summary>
    /// Prefers the store filter's member list for the category, then the assignments' count, and
    /// returns 0 when neither is available.
    /// </summary>
    internal int CategoryMemberCount(string category) => StoreFilters?.Current.ForCategory(category)?.Count ?? assignments?.CategoryMemberCount(category) ?? 0;
    internal bool CategoriesRebuilding => assignments?.CategoriesRebuilding ?? false;
    /// <summary>
    /// Store filters add their entries on top of the policy taxonomy when they have a current set.
    /// </summary>
    internal ClassificationTaxonomy RuleTaxonomy => StoreFilters?.Current is { } stores ? stores.Extend(PolicyTaxonomy) : PolicyTaxonomy;
    private readonly ClassificationTaxonomy defaultTaxonomy = DefaultClassificationTaxonomy.Create();
    private CategoryPolicy taxonomyPolicy;
    private ClassificationTaxonomy policyTaxonomy;
    /// <summary>
    /// Uses the default taxonomy until the policy is ready; it rebuilds only when the effective
    /// policy is a different object, so repeated reads reuse the cached result.
    /// </summary>
    private ClassificationTaxonomy PolicyTaxonomy
    {
        get
        {
            CategoryPolicy effective = policy.State.PolicyReady ? policy.State.Effective : null;
            if (effective == null) return defaultTaxonomy;
            if (!ReferenceEquals(effective, taxonomyPolicy)) { taxonomyPolicy = effective; policyTaxonomy = defaultTaxonomy.WithPolicy(effective); }
            return policyTaxonomy;
        }
    }
    /// <summary>
    /// The stored payload wins unless the container has a filter and AutomaticPayload returns one.
    /// </summary>
    internal (string Stored, ContainerFilter Filter) RuleOf(Container container)
    {
        string stored = ChestRuleStore.Payload(container);
        ContainerFilter filter = StoreFilters?.For(container);
        return (filter == null ? stored : AutomaticPayload(filter, stored) ?? stored, filter);
    }
    /// <summary>
    /// Returns an automatic payload only when automatic store rules are turned on and the stored
    /// payload has no rule, using the configured default priority rank.
    /// </summary>
    internal string AutomaticPayload(ContainerFilter filter, string stored) => settings.StoreAutomaticRules.Value && RuleEvaluator.Unruled(stored, RuleTaxonomy) ? StoreFilters.Current.AutomaticPayload(filter, ChestPriority.Rank(settings.StoreDefaultPriority.Value), PolicyTaxonomy) : null;
    internal bool ClassificationEvidenceReady => assignments?.Answers.CategoriesReady ?? false;

    /// <summary>
    /// The sender counts as authenticated only if a peer with that non-zero uid owns the incoming
    /// rpc object. The bridge issues a token, and the package must then pass validation against the
    /// shared entry count and type; otherwise null is returned and the request is dropped.
    /// </summary>
    internal long? CaptureSettingsUpdate(long sender, ZPackage package)
    {
        ZRpc incoming = policy.IncomingRpc;
        bool senderAuthenticated = activeNet != null && incoming != null && activeNet.GetPeers().Any(peer => peer.m_uid != 0L && peer.m_uid == sender && ReferenceEquals(peer.m_rpc, incoming));
        long? token = settingsBridge.CaptureUpdate(IsManagedServer, true, senderAuthenticated);
        if (!token.HasValue) return null;
        if (!ServerSyncSettingsBridge.ValidateRequest(package.GetArray(), sharedEntries.Length, settings.SharedType, out string reason)) { Logger.LogWarning("Client settings request rejected: " + reason); return null; }
        return token;
    }

    /// <summary>
    /// Finishes the update started by the token from CaptureSettingsUpdate.
    /// </summary>
    internal void CompleteSettingsUpdate(long? captured, bool accepted) => settingsBridge.CompleteUpdate(captured, accepted);

    /// <summary>
    /// Handles only entries from this plugin's own config that carry an OwnConfigEntryBase tag; in
    /// every other case it returns false and serialized stays empty.
    /// </summary>
    internal bool TrySerializeLocalShared(ConfigEntryBase entry, out string serialized)
    {
        serialized = "";
        if (!ReferenceEquals(entry.ConfigFile, Config)) return false;
        OwnConfigEntryBase owned = entry.Description.Tags.OfType<OwnConfigEntryBase>().FirstOrDefault();
        return owned != null && ServerSyncSettingsBridge.TrySerializeLocal(!sync.IsSourceOfTruth, owned.SynchronizedConfig, owned.LocalBaseValue, entry.SettingType, TomlTypeConverter.ConvertToString, out serialized);
    }
    public Plugin()
    {
    }

    /// <summary>
    /// Clears Instance first, then disposes the hosts, removes the patches and deactivates
    /// BundledCopy.
    /// </summary>
    private void OnDestroy()
    {
        Instance = null;
        policy?.Dispose();
        catalog?.Dispose();
        classification?.Dispose();
        sources?.Dispose();
        assignments?.Dispose();
        stages?.Dispose();
        Templates?.Dispose();
        harmony?.UnpatchSelf();
        BundledCopy.Deactivate();
    }
}
