/*
 * Acts as the BepInEx entry point. Awake builds the policy, catalog, source, classification and
 * assignment hosts plus the chest-rule, cleanup, stash and panel objects, then drives them every
 * frame from Update. Harmony patches on ZNet call StartWorld, StartConnection, ServerPeerInfo and
 * EndWorld, which reset each host's session when a world starts, a client reaches a server, or the
 * session ends. Two prefix guards on ConfigSync RPCs let PRILERO's own config frames through only
 * when hosting or when they come over the current server peer's connection. Shared settings are
 * published through a delegate bound at startup to ServerSync's Broadcast method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using ServerSync;
using UnityEngine;
using UnityEngine.UI;
using PRILERO.Cleanup;
using PRILERO.Catalog;
using PRILERO.Configuration;
using PRILERO.Integrations;
using PRILERO.Interface;
using PRILERO.Networking;
using PRILERO.Sources;
using PRILERO.Transfers;
using PRILERO.Core.Catalog;
using PRILERO.Core.Classification;
using PRILERO.Core.Policy;

namespace PRILERO
{
    /// <summary>
    /// Hub for the mod: the static patch classes below reach it only through Instance with
    /// null-conditional calls, so they do nothing once Instance is null.
    /// </summary>
    [BepInPlugin("com.prisaro.prilero", "Yet Another Valheim Storage Organization System", "1.0.2")]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    // Every optional companion is a soft dependency.
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.AzuAutoStore", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.rossdwest.itemdrawers", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        // Present on both sides; empty-version clients and local singleplayer
        // continue to operate independently rather than being refused.
        private ConfigSync sync;
        /// <summary>
        /// Built in Awake from the BepInEx config, the ConfigSync and the policy's shared-settings
        /// callback; its SharedEntries array is cached in sharedEntries.
        /// </summary>
        private PluginSettings settings;

        /// <summary>
        /// Constructed before every other host because classification, assignments, ChestRules and
        /// settings all read policy.State.
        /// </summary>
        private PolicyHost policy;
        private Harmony harmony;
        /// <summary>
        /// The ZNet whose session is live, or null between worlds; StartWorld and EndWorld compare
        /// against it so repeated or stale calls are ignored.
        /// </summary>
        private ZNet activeNet;
        /// <summary>
        /// On a client, the connection to the server; stays null on a server because
        /// StartConnection returns before setting it there.
        /// </summary>
        private ZNetPeer activeServerPeer;
        // ServerSync's synchronized-config publication machinery.
        private readonly ServerSyncSettingsBridge settingsBridge = new ServerSyncSettingsBridge();
        /// <summary>
        /// Bound in Awake to ConfigSync.Broadcast on the sync instance, so each publication is a
        /// direct call rather than a reflection invoke.
        /// </summary>
        private Action<long, ConfigEntryBase[]> broadcastSettings;
        private Action publishSettings;
        private ConfigEntryBase[] sharedEntries;

        /// <summary>
        /// Set only after the Broadcast check passes; cleared when a core patch fails and in
        /// OnDestroy.
        /// </summary>
        internal static Plugin Instance { get; private set; }
        internal ChestRuleStore ChestRules { get; private set; }
        internal ChestRuleEvaluator RuleEvaluator { get; } = new ChestRuleEvaluator(256, 65536);
        internal PRILERO.Interface.RuleControls RuleEditor { get { return ruleControls; } }
        internal CleanupRunner Cleanup { get; private set; }
        internal StashRunner Stash { get; private set; }
        internal RunResults Results { get; } = new RunResults();
        internal ChestHighlight Highlight { get; private set; }
        internal PluginSettings Settings { get { return settings; } }
        /// <summary>
        /// Holds the server peer's ZRpc from StartConnection and is emptied by EndWorld; Accepts is
        /// the origin test used by every server-connection check.
        /// </summary>
        private readonly PeerIdentityGate peerGate = new PeerIdentityGate();
        private LoadedCatalogHost catalog;
        // One pure evidence source for stock, configured sources, and explicit
        // prefab assignments.
        private PRILERO.Classification.ClassificationHost classification;
        private LoadedSourceHost sources;
        private AssignmentHost assignments;
        /// <summary>
        /// The effective policy object policyTaxonomy was built from, compared by reference in
        /// RuleTaxonomy.
        /// </summary>
        private CategoryPolicy taxonomyPolicy;
        // Rebuilt once per effective policy.
        private ClassificationTaxonomy policyTaxonomy;
        private RuleControls ruleControls;
        /// <summary>
        /// Returned whenever no ready policy exists, and the base that WithPolicy extends.
        /// </summary>
        private readonly ClassificationTaxonomy defaultTaxonomy = DefaultClassificationTaxonomy.Create();

        private void Awake()
        {
            sync = new ConfigSync("com.prisaro.prilero") { DisplayName = "Yet Another Valheim Storage Organization System", CurrentVersion = "1.0.2", MinimumRequiredVersion = "1.0.0", ModRequired = false };
            policy = new PolicyHost(sync, BepInEx.Paths.ConfigPath, Logger);
            catalog = new LoadedCatalogHost(Logger);
            sources = new LoadedSourceHost(Logger);
            // Classification gets getters rather than snapshots, so it reads whatever catalog and
            // sources hold each time it asks.
            classification = new PRILERO.Classification.ClassificationHost(Logger.LogInfo, Logger.LogWarning, policy.State,
                () => catalog.Current, null, () => sources.Current, true);
            assignments = new AssignmentHost(sync, policy.State, Logger,
                () => catalog.Current, () => classification.Current, () => sources.Current);
            // The store asks for the current taxonomy on every resolve rather
            // than holding one.
            ChestRules = new ChestRuleStore(() => RuleTaxonomy, () => policy.State.PolicyReady);
            // sharedEntries is captured right after construction so publication and request
            // validation use the same array.
            settings = new PluginSettings(this.Config, sync, policy.State.SharedSettingsChanged);
            sharedEntries = settings.SharedEntries;
            Cleanup = new CleanupRunner(settings, this.Logger, Results);
            Stash = new StashRunner(settings, this.Logger, Results);
            Highlight = new ChestHighlight(Logger);
            ruleControls = new RuleControls(settings.ShowRuleControls, settings.ShowResultPanel,
                settings.RulePanelOffsetX, settings.RulePanelOffsetY, Cleanup, Stash, Results, Highlight, Logger);
            // Checked at startup: a ServerSync reshaping the
            // publication call must stop PRILERO before publication runs, not
            // at a later settings save.
            var broadcast = AccessTools.DeclaredMethod(typeof(ConfigSync), "Broadcast", new[] { typeof(long), typeof(ConfigEntryBase[]) });
            // A missing method or one whose return type is no longer void throws here, before
            // Instance is set, so no patch or host ever runs.
            if (broadcast == null || broadcast.ReturnType != typeof(void))
                throw new NotSupportedException("Pinned ServerSync settings-publication contract is unavailable.");
            broadcastSettings = (Action<long, ConfigEntryBase[]>)Delegate.CreateDelegate(typeof(Action<long, ConfigEntryBase[]>), sync, broadcast);
            // Each publication sends the whole shared entry set with 0 as the long argument.
            publishSettings = () => broadcastSettings(0L, sharedEntries);
            // Instance is set before patching so the hooks installed next can reach this plugin.
            Instance = this; harmony = new Harmony("com.prisaro.prilero.policy-lifecycle");
            foreach (var surface in new[] {
                typeof(NetPolicyPatches),
                typeof(ServerPolicyRpcGuard), typeof(ServerPolicyRoutedGuard),
                typeof(ServerSettingsAcceptedPatch), typeof(LocalSharedSettingsSavePatch)
            })
            {
                // Core hooks are all-or-nothing: a failure unpatches everything applied so far,
                // clears Instance and disables this component, which stops Update and LateUpdate.
                try { harmony.PatchAll(surface); }
                catch (Exception e)
                {
                    harmony.UnpatchSelf(); Instance = null; enabled = false;
                    Logger.LogError("PRILERO is off: its core hook " + surface.Name
                        + " could not attach to the game (" + e.GetType().Name + ": " + e.Message
                        + "). Chests and items work as without PRILERO. Check for a PRILERO update for this game version.");
                    return;
                }
            }

            // Optional view patches go through PatchView, which turns off only the failing
            // feature.
            PatchView(typeof(CatalogRegistryPatches), "Catalog refresh on ObjectDB.UpdateRegisters");
            PatchView(typeof(CleanupConsoleCommand), "The \"prilero cleanup\" console command");
            ContainerRegistry.Initialize(harmony, Logger);
            ChestLabels.Log = Logger;
            PatchView(typeof(ChestLabels), "Chest labels", "chest hover labels");
            ItemTooltips.Log = Logger;
            PatchView(typeof(ItemTooltips), "Item category tooltips", "categories in item tooltips");
            PatchView(typeof(WhereTooltip), "\"Where would it go?\" in item tooltips", "\"where it would go\" in item tooltips");
            GridHover.Log = this.Logger;
            PatchView(typeof(ItemOrigins), "Base-game item origin");
            PatchView(typeof(BaseGameCopy), "Base-game item origin (menu copy)");
            // A non-empty binding message from the rule store is surfaced as a warning but does
            // not stop loading.
            if (ChestRuleStore.BindingFailure.Length != 0)
                Logger.LogWarning(ChestRuleStore.BindingFailure);
            AzuAutoStoreIntegration.Initialize(Logger);
            RossItemDrawersIntegration.Initialize(Logger);
            Logger.LogInfo("Yet Another Valheim Storage Organization System 1.0.2 loaded. Policy synchronization enabled; chest rules: "
                + AzuAutoStoreIntegration.Status);
        }

        /// <summary>
        /// Probes the server-detection support and the rule panel; Highlight.Supported is read and
        /// discarded, so only the read itself matters.
        /// </summary>
        private void Start()
        {
            MucRoute.Initialize(Logger);
            if (!ServerPrileroProbe.Supported)
                Logger.LogWarning("Server detection turned off: the bundled ServerSync changed. "
                    + "On a server without PRILERO chest rules stay off.");
            if (ruleControls != null) ruleControls.Probe();
            bool _ = Highlight.Supported;
        }

        private void Update()
        {
            // Update only wraps UpdateCore in UiCost timing under the label "plugin update".
            long uiTimer = PRILERO.Interface.UiCost.Start();
            UpdateCore();
            PRILERO.Interface.UiCost.Stop("plugin update", uiTimer);
        }

        private void UpdateCore()
        {
            // Hosts advance in the order their getters depend on: sources receive catalog.Current,
            // while classification and assignments read catalog and sources.
            policy?.Update(Time.unscaledTime);
            catalog?.Update();
            sources?.Update(catalog?.Current);
            classification?.Update();
            assignments?.Update();
            // The native inventory probe only advances while a world session is active.
            if (activeNet != null)
                NativeInventoryProbe.Update(Logger.LogInfo, Logger.LogWarning);
            MucRoute.Update();
            Cleanup?.Update();
            Stash?.Update();
            // Because of the else-if chain, at most one branch fires per frame; stash triggers are
            // polled only when neither cleanup branch fired and no stash is running.
            if (Cleanup != null && !Cleanup.Running && CleanupTriggers.Pressed(settings.CleanupShortcut))
                Cleanup.Start();
            else if (Cleanup != null && CleanupTriggers.PressedInInventory(settings.CleanupShortcut))
                CleanupRunner.Say("Close the inventory to clean up, or use Clean up nearby in a chest's panel.", true);
            else if (Stash != null && !Stash.Running)
                StashTriggers.Poll(settings, Stash);
            // Called every frame; the bridge decides from the hosting flag and ServerSync's
            // processing flag whether publishSettings actually runs.
            settingsBridge.Publish(IsManagedServer, ConfigSync.ProcessingServerUpdate, publishSettings);
        }

        /// <summary>
        /// Only failures OptionalFailure.Recoverable accepts are caught; anything else propagates
        /// out of Awake. A display name, when given, is recorded in DisplayFaults.
        /// </summary>
        private void PatchView(Type patch, string name, string display = null)
        {
            try { harmony.PatchAll(patch); }
            catch (Exception e) when (OptionalFailure.Recoverable(e))
            {
                if (display != null) DisplayFaults.Add(display);
                Logger.LogWarning(name + " turned off: " + e.GetType().Name + ": " + e.Message);
            }
        }

        private void LateUpdate()
        {
            // Marks the frame boundary for UiCost before the panel's own timing starts.
            PRILERO.Interface.UiCost.Frame();
            long uiTimer = PRILERO.Interface.UiCost.Start();
            if (ruleControls != null) ruleControls.LateUpdate();
            PRILERO.Interface.UiCost.Stop("panel frame", uiTimer);
        }

        /// <summary>
        /// Returns early for the ZNet already active. Otherwise every host starts a live session
        /// and the policy mode is chosen, e.g. joining as a client gives ClientPending, a local
        /// game gives SinglePlayer, and a hosted multiplayer world gives ServerAwaitingExchange.
        /// </summary>
        internal void StartWorld(ZNet net)
        {
            if (activeNet == net) return;
            activeNet = net;
            catalog.BeginSession(true);
            classification.BeginSession(true);
            sources.BeginSession(true);
            assignments.BeginSession(true);
            settingsBridge.BeginSession();
            NativeInventoryProbe.BeginSession();
            // Clients are required to carry the mod only when this instance hosts a
            // non-single-player world.
            sync.ModRequired = net.IsServer() && !ZNet.IsSinglePlayer;
            PolicyMode mode = !net.IsServer() ? PolicyMode.ClientPending
                : (ZNet.IsSinglePlayer ? PolicyMode.SinglePlayer : PolicyMode.ServerAwaitingExchange);
            policy.BeginSession(mode);
        }

        internal void EndWorld(ZNet net)
        {
            // Shutdown and OnDestroy both route here; the first call clears activeNet, so the
            // second returns early and the session ends once.
            if (activeNet != net) return;
            activeNet = null;
            // Running work and visible results are dropped before the hosts leave their live
            // sessions.
            Cleanup?.EndWorld(); Stash?.EndWorld(); Results.Dismiss();
            Highlight?.Clear();
            catalog.BeginSession(false);
            classification.BeginSession(false);
            sources.BeginSession(false);
            assignments.BeginSession(false);
            settingsBridge.BeginSession();
            // Forgetting the peer and emptying the gate makes later RPCs from the old server fail
            // every origin check.
            activeServerPeer = null; peerGate.Clear();
            policy.BeginSession(PolicyMode.Standalone); sync.ModRequired = false;
        }

        internal void StartConnection(ZNet net, ZNetPeer peer)
        {
            // StartWorld runs first and is a no-op if this ZNet is already active.
            StartWorld(net);
            // Servers and a repeat call for the same peer stop here; only a new server peer resets
            // the hosts a second time and takes over the gate.
            if (net.IsServer() || activeServerPeer == peer) return;
            activeServerPeer = peer;
            catalog.BeginSession(true);
            // Client never enumerates locally before policy.
            classification.BeginSession(true);
            sources.BeginSession(true);
            assignments.BeginSession(true);
            peerGate.Replace(peer.m_rpc);
            policy.BeginSession(PolicyMode.ClientPending);
        }

        internal void ServerPeerInfo(ZNet net, ZRpc rpc)
        {
            // Acts only for the current world on a client, with an active server peer, on an RPC
            // the gate accepts.
            if (activeNet != net || net.IsServer() || activeServerPeer == null || !peerGate.Accepts(rpc)) return;
            if (policy.State.Mode == PolicyMode.ClientManagedPolicy)
            {
                Logger.LogInfo("Server has PRILERO: its category settings already arrived.");
                return;
            }
            // The sanctioned peer-info wait: the visible packet is
            // meaningful only when its shape matches, and its absence never
            // decides anything -- ServerSync's own state does.
            if (policy.State.Mode != PolicyMode.ClientPending) return;
            // Only ClientPending reaches this point, so a decision is made at most while the
            // policy is still waiting.
            bool readable;
            bool received = ServerPrileroProbe.TryVersionReceived(out readable);
            var decision = ServerDetection.AtHandshake(received, readable,
                !sync.IsSourceOfTruth);
            if (decision == ServerPrilero.Managed)
            {
                Logger.LogInfo("Server has PRILERO: waiting for its category settings.");
                return;
            }
            if (decision == ServerPrilero.Without)
            {
                // The log line appears only when ServerLacksPrilero, given the current session
                // stamp, returns true.
                if (policy.State.ServerLacksPrilero(policy.State.Stamp.Session))
                    Logger.LogInfo("Server without PRILERO: this game's own categories and settings apply (D044).");
                return;
            }
            // Reached when the decision is neither Managed nor Without.
            Logger.LogWarning("Cannot tell whether the server has PRILERO (ServerSync changed); "
                + "chest rules wait for server settings.");
        }

        internal void AdvertiseClientVersion(ZNet net, ZNetPeer peer)
        {
            // Runs as the last OnNewConnection prefix, after StartConnection has stored this peer
            // and its ZRpc; on a server activeServerPeer is null, so nothing is sent.
            if (activeNet != net || activeServerPeer != peer || !peerGate.Accepts(peer.m_rpc)) return;
            // TrySend decides from the hosting and ModRequired flags; its callback wraps the
            // payload in a ZPackage and invokes it on the peer's RPC, and the log line follows
            // only a true result.
            if (ServerSyncVersionAdvertisement.TrySend(net.IsServer(), sync.ModRequired,
                "1.0.2", "1.0.0",
                (rpcName, payload) => peer.m_rpc.Invoke(rpcName, new ZPackage(payload))))
                Logger.LogInfo("Advertising PRILERO version 1.0.2, minimum 1.0.0 to the server; unmanaged-server use remains optional.");
        }

        internal bool IsServerConnection(ZRpc rpc)
        {
            // False on a server or outside a world; on a client the RPC must be the gate's current
            // server connection.
            return activeNet != null && !activeNet.IsServer() && peerGate.Accepts(rpc);
        }

        internal bool IsServerSender(long sender)
        {
            // The sender id must be non-zero and equal to the server peer's uid, and the RPC
            // carrying the current message must pass the gate.
            return activeNet != null && !activeNet.IsServer() && activeServerPeer != null
                && activeServerPeer.m_uid != 0 && activeServerPeer.m_uid == sender
                && policy.IncomingRpc != null && peerGate.Accepts(policy.IncomingRpc);
        }

        /// <summary>
        /// True whenever this instance hosts a world, single player included.
        /// </summary>
        internal bool IsManagedServer { get { return activeNet != null && activeNet.IsServer(); } }
        internal bool ServerWithoutPrilero { get { return policy.State.Mode == PolicyMode.ClientServerLacksPrilero; } }

        internal bool IsActiveServerPeer(ZNetPeer peer)
        {
            return activeServerPeer == peer;
        }

        internal void InvalidateLoadedCatalog()
        {
            // Each dependent host drops its loaded state; classification drops only its
            // catalog-derived part.
            catalog?.Invalidate();
            sources?.Invalidate();
            classification?.InvalidateCatalog();
            assignments?.Invalidate();
        }
        internal CatalogSnapshot LoadedCatalog => catalog?.Current;
        internal IReadOnlyList<FacetEvidence> InstanceFacets(ItemDrop.ItemData item, ICategoryAnswers answers)
        {
            // Null item, missing drop prefab, missing answers or an unresolved prefab all yield an
            // empty list.
            var prefab = item == null ? null : item.m_dropPrefab;
            if (item == null || !prefab || answers == null) return Array.Empty<FacetEvidence>();
            ClassificationResult authored = null;
            try
            {
                authored = answers.Resolve(prefab.name);
                if (authored == null) return Array.Empty<FacetEvidence>();
                var facets = new List<FacetEvidence>(4);
                // Rarity facets are added only when the resolved row asks for instance rarity;
                // without a source host a single unreadable "rarity" row stands in.
                if (authored.InstanceRarity)
                    facets.AddRange(sources == null
                        ? new[] { ClassificationFilters.UnreadableRow("rarity") }
                        : sources.FilterEquipmentRarity(authored, item));
                var shared = item.m_shared;
                facets.AddRange(ClassificationFilters.Condition(
                    Math.Max(1, item.m_quality), shared != null && shared.m_useDurability,
                    item.m_durability, shared != null ? item.GetMaxDurability() : 0f,
                    UpgradeRecipes.Can(prefab.name)));
                var crafter = ClassificationFilters.Crafter(item.m_crafterID);
                if (crafter != null) facets.Add(crafter);
                return facets;
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                // A stack that cannot be read falls back to the row's
                // unreadable-instance facts instead of the base prefab.
                return authored != null
                    ? ClassificationFilters.UnreadableInstance(authored)
                    : Array.Empty<FacetEvidence>();
            }
        }

        internal static IReadOnlyList<FacetEvidence> UnreadableFacets(string prefab, ICategoryAnswers answers)
        {
            // Used when only the prefab name is known: the resolved row's unreadable-instance
            // facts, or an empty list.
            var authored = answers == null ? null : answers.Resolve(prefab);
            return authored != null
                ? ClassificationFilters.UnreadableInstance(authored)
                : Array.Empty<FacetEvidence>();
        }

        // Instance facts are derived only when the rule uses instance filters.
        internal IReadOnlyList<FacetEvidence> InstanceFacetsFor(string payload, string prefab,
            ItemDrop.ItemData item, ICategoryAnswers answers)
        {
            // Returns null rather than an empty list when the rule needs no instance facts; with
            // no item in hand the unreadable facts are used.
            return RuleEvaluator.UsesInstanceFilters(payload, RuleTaxonomy)
                ? (item == null ? UnreadableFacets(prefab, answers) : InstanceFacets(item, answers))
                : null;
        }

        internal ClassificationResult ResolveCategories(string prefab) => assignments?.Answers.Resolve(prefab);
        internal ICategoryAnswers CategoryAnswers => assignments?.Answers;
        internal bool EpicLootRarityOffered => sources?.EpicLootRarityOffered ?? false;
        internal OptionalCapabilityState EpicLootState => sources?.EpicLootState ??
            OptionalCapabilityState.Expected;
        /// <summary>
        /// The catalog's give-up message wins; on a managed client the source and classification
        /// messages are not consulted.
        /// </summary>
        internal string CategoriesGaveUp => catalog?.GaveUp
            ?? (!ManagedClient ? sources?.GaveUp ?? classification?.GaveUp : null);
        internal bool ManagedClient => policy.State.Mode == PolicyMode.ClientManagedPolicy;
        internal bool PolicyFromServer => ManagedClient && policy.State.PolicyReady;
        internal bool ServerPolicyRejected => policy.State.RemoteRejected;
        internal int CategoryMemberCount(string category) => assignments?.CategoryMemberCount(category) ?? 0;
        internal bool CategoriesRebuilding => assignments?.CategoriesRebuilding ?? false;
        // The taxonomy a rule is validated against: the effective policy's
        // categories once it is ready, otherwise the default. The lowered
        // table is cached per effective policy.
        internal ClassificationTaxonomy RuleTaxonomy
        {
            get
            {
                // Example: while policy is not ready the default is returned; the first read with
                // policy P builds and caches P's taxonomy, later reads reuse it until Effective
                // becomes a different object.
                var effective = policy.State.PolicyReady ? policy.State.Effective : null;
                if (effective == null) return defaultTaxonomy;
                if (effective != taxonomyPolicy)
                {
                    taxonomyPolicy = effective;
                    policyTaxonomy = defaultTaxonomy.WithPolicy(effective);
                }
                return policyTaxonomy;
            }
        }
        internal bool ClassificationEvidenceReady => assignments?.Answers.CategoriesReady ?? false;
        internal long? CaptureSettingsUpdate(long sender, ZPackage package)
        {
            // connectedServer is true only if some connected peer has a non-zero uid equal to
            // sender and the same RPC that carried the current message.
            var incoming = policy.IncomingRpc;
            bool connectedServer = activeNet != null && incoming != null && activeNet.GetPeers().Any(
                peer => peer.m_uid != 0 && peer.m_uid == sender && peer.m_rpc == incoming);
            // A null capture stops processing before the payload is inspected.
            var captured = settingsBridge.CaptureUpdate(IsManagedServer, true, connectedServer);
            if (!captured.HasValue) return null;
            string rejection;
            // The request is checked against the number of shared entries and the type each shared
            // group and name declares; on rejection a warning is logged and null is returned.
            if (!ServerSyncSettingsBridge.ValidateRequest(package.GetArray(), sharedEntries.Length,
                (@group, typeName) => settings.SharedType(@group, typeName), out rejection))
            {
                Logger.LogWarning("Client settings request rejected: " + rejection);
                return null;
            }
            return captured;
        }

        internal void CompleteSettingsUpdate(long? captured, bool accepted)
        {
            // Hands the captured value back to the bridge together with whether the update was
            // accepted.
            settingsBridge.CompleteUpdate(captured, accepted);
        }
        internal bool TrySerializeLocalShared(ConfigEntryBase entry, out string serialized)
        {
            serialized = "";
            // Only entries from this plugin's own config file that carry ServerSync's
            // OwnConfigEntryBase tag can be serialized; otherwise the result is false.
            if (entry.ConfigFile != Config) return false;
            var tag = entry.Description.Tags.OfType<global::ServerSync.OwnConfigEntryBase>().FirstOrDefault();
            return tag != null && ServerSyncSettingsBridge.TrySerializeLocal(!sync.IsSourceOfTruth,
                tag.SynchronizedConfig, tag.LocalBaseValue, entry.SettingType,
                TomlTypeConverter.ConvertToString, out serialized);
        }

        private void OnDestroy()
        {
            // Instance is cleared first so the static patches stop reaching this plugin while the
            // hosts are disposed and the patches are removed.
            Instance = null;
            policy?.Dispose();
            catalog?.Dispose();
            classification?.Dispose();
            sources?.Dispose();
            assignments?.Dispose();
            harmony?.UnpatchSelf();
            PRILERO.Vendor.MultiUserChest.BundledCopy.Deactivate();
        }
    }


    // On a client, a routed transfer is processed only when it arrives from
    // the current server's authenticated peer connection.
    [HarmonyPatch(typeof(ConfigSync), "RPC_FromOtherClientConfigSync")]
    static class ServerPolicyRoutedGuard
    {
        /// <summary>
        /// Returning false skips ServerSync's handler. Other mods' ConfigSync instances pass
        /// untouched, and PRILERO's routed frames pass when hosting or when the sender is the
        /// current server.
        /// </summary>
        [HarmonyPrefix]
        private static bool FromCurrentSession(ConfigSync __instance, long sender)
        {
            return __instance.Name != "com.prisaro.prilero" || Plugin.Instance?.IsManagedServer == true
                || (Plugin.Instance?.IsServerSender(sender) ?? false);
        }
    }

    static class NetPolicyPatches
    {
        /// <summary>
        /// Priority.First lets the session start before other postfixes on ZNet.Awake.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Awake")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        private static void WorldStarted(ZNet __instance) { Plugin.Instance?.StartWorld(__instance); }

        // ZNet may accept one compatible association and later replace it.
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Reconnecting(ZNet __instance, ZNetPeer peer) { Plugin.Instance?.StartConnection(__instance, peer); }

        /// <summary>
        /// Priority.Last places this after Reconnecting, so the peer is already recorded when the
        /// version is advertised.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static void AdvertiseVersion(ZNet __instance, ZNetPeer peer) { Plugin.Instance?.AdvertiseClientVersion(__instance, peer); }

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        [HarmonyPostfix]
        private static void PeerInfo(ZNet __instance, ZRpc rpc) { Plugin.Instance?.ServerPeerInfo(__instance, rpc); }

        /// <summary>
        /// Ends the session before ZNet runs its own shutdown.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        [HarmonyPrefix]
        private static void WorldStopping(ZNet __instance) { Plugin.Instance?.EndWorld(__instance); }

        // Quit to desktop destroys ZNet without a normally observable shutdown transition.
        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        [HarmonyPrefix]
        private static void WorldDestroyed(ZNet __instance) { Plugin.Instance?.EndWorld(__instance); }

        [HarmonyPatch(typeof(ZNet), "Disconnect")]
        [HarmonyPrefix]
        private static void PeerDisconnected(ZNet __instance, ZNetPeer peer)
        {
            // On a client, losing the active server peer ends the session; other peers'
            // disconnects are ignored.
            if (!__instance.IsServer() && (Plugin.Instance?.IsActiveServerPeer(peer) ?? false)) Plugin.Instance.EndWorld(__instance);
        }
    }

    // PRILERO's policy must arrive from the connected server's own
    // authenticated peer, or the frame is refused.
    [HarmonyPatch(typeof(ConfigSync), "RPC_FromServerConfigSync")]
    static class ServerPolicyRpcGuard
    {
        /// <summary>
        /// Returning false drops the frame; only PRILERO's ConfigSync is filtered, and it is
        /// accepted only over the gate's server connection.
        /// </summary>
        [HarmonyPrefix]
        private static bool FromCurrentServer(ConfigSync __instance, ZRpc rpc)
        {
            return __instance.Name != "com.prisaro.prilero" || (Plugin.Instance?.IsServerConnection(rpc) ?? false);
        }
    }
}
