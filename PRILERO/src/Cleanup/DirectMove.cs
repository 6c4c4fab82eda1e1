/*
 * Works out which MultiUserChest copy the game is running: a standalone one, AzuAutoStore's, or
 * PRILERO's bundled copy, which is activated only when neither of the first two nor a conflicting
 * copy is loaded. It also works out which item format that copy writes, by scanning the IL of its
 * WriteItemToPackage. Initialize sets the logger, that local format and the PeerFormat.Resolve
 * hook. Update then publishes the format as an int on the local character's ZDO and probes loaded
 * peers who haven't published theirs, at most once a second. OwnerState and Resolve combine
 * published values and probe answers into a per-peer verdict, and DirectMoveResult carries a
 * move's outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using PRILERO.Core.Transfers;
using PRILERO.Vendor.MultiUserChest;
using static StringExtensionMethods;

namespace PRILERO.Cleanup
{
    /// What a direct move did, with the units moved and the units planned.
    internal readonly struct DirectMoveResult
    {
        internal DirectMoveOutcome Outcome { get; }
        internal int Units { get; }
        internal TransferRefusal Refusal { get; }
        internal string Detail { get; }

        /// <summary>
        /// Only the Moved factory sets this; Refused and Unconfirmed results leave it at 0.
        /// </summary>
        internal int Planned { get; }

        private DirectMoveResult(DirectMoveOutcome outcome, int units, TransferRefusal refusal, string detail,
            int planned = 0)
        {
            Outcome = outcome;
            Units = units;
            Refusal = refusal;
            Detail = detail;
            Planned = planned;
        }

        /// <summary>
        /// A successful move has no refusal and a null detail.
        /// </summary>
        internal static DirectMoveResult Moved(int units, int planned) =>
            new(DirectMoveOutcome.Moved, units, TransferRefusal.None, null, planned);

        /// <summary>
        /// A refusal reports zero units moved and zero planned.
        /// </summary>
        internal static DirectMoveResult Refused(TransferRefusal refusal, string detail = null) =>
            new(DirectMoveOutcome.Refused, 0, refusal, detail);

        /// <summary>
        /// An unconfirmed move always carries Unconfirmed as its refusal.
        /// </summary>
        internal static DirectMoveResult Unconfirmed(string detail) =>
            new(DirectMoveOutcome.Unconfirmed, 0, TransferRefusal.Unconfirmed, detail);
    }

    /// Which MultiUserChest copy this game runs and which item format it writes. Publishes that format
    /// on our character and probes peers who haven't published theirs.
    internal static class MucRoute
    {
        internal const string StandaloneGuid = "com.maxsch.valheim.MultiUserChest";

        /// <summary>
        /// Hashed with GetStableHashCode into the ZDO key, so every player must use the same string
        /// for peers to read each other's format.
        /// </summary>
        internal const string FormatKeyName = "com.prisaro.prilero.muc-format";

        /// Key of the format published on the character's ZDO.
        private static readonly int FormatKey = FormatKeyName.GetStableHashCode();

        /// The format this copy answers in; what it publishes.
        private static int localFormat;

        /// The format kept when the copy's item format could not be read.
        internal const int UnreadableFormat = -1;
        /// <summary>
        /// Stays "not checked" until Initialize runs; afterwards it starts with "active", "off:
        /// ..." or "stepped aside for ...".
        /// </summary>
        internal static string BundledStatus { get; private set; } = "not checked";

        /// The character our format was last published on.
        private static Player published;

        /// <summary>
        /// Seconds of unscaled time between two scans in Probe.
        /// </summary>
        internal const float ProbeScanEvery = 1f;

        private static ManualLogSource logger;

        /// <summary>
        /// Static, so the unusable-intercept warning is logged at most once while the plugin is
        /// loaded.
        /// </summary>
        private static bool warnedUnusable;

        internal static void Initialize(ManualLogSource log)
        {
            logger = log;
            var loaded = Chainloader.PluginInfos;
            // Null when Choose picks the bundled copy; otherwise the first loaded GUID among the
            // standalone copy, AzuAutoStore and the conflicting copies, named in the status.
            var present = MultiUserChestCopies.Choose(loaded.ContainsKey) == MultiUserChestCopy.Prilero
                ? null
                : new[] { StandaloneGuid, "Azumatt.AzuAutoStore" }.Concat(MultiUserChestCopies.Conflicting)
                    .First(loaded.ContainsKey);
            // Installed whether or not the bundled copy activates, so peer formats can still be
            // resolved.
            PeerFormat.Resolve = Resolve;
            if (present != null)
            {
                BundledStatus = $"stepped aside for {present}";
            }
            else
            {
                try
                {
                    BundledCopy.Activate(log);
                    // Activation only counts if a prefix owned by the bundled GUID now sits on
                    // Inventory.AddItem; otherwise the copy is switched off again.
                    BundledStatus = Intercepted("com.prisaro.prilero.multiuserchest") ? "active" : "off: its intercept is missing after patching";
                    if (BundledStatus != "active")
                    {
                        BundledCopy.Deactivate();
                    }
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    BundledStatus = $"off: {exception.GetType().Name}: {exception.Message}";
                }
            }
            // Only the chosen copy is needed here; whether its intercept exists is checked again
            // on each publish.
            InUse(out var copy);
            var name = LogName(copy);
            // The format is whichever copy this game actually runs, not the one claimed on disk.
            const string FormatAbsent = null;
            var writerCause = FormatAbsent;
            // None gives 0, the bundled copy is known to write 2, and the other two copies are
            // read from their InventoryHelper IL.
            localFormat = copy switch
            {
                MultiUserChestCopy.None => 0,
                MultiUserChestCopy.Prilero => 2,
                MultiUserChestCopy.Standalone => WriterFormat(AccessTools.TypeByName("MultiUserChest.InventoryHelper"), out writerCause),
                _ => WriterFormat(AccessTools.TypeByName("AzuAutoStore.APIs.MUC.MUCSrc.Helper.InventoryHelper"), out writerCause),
            };
            // WriterFormat returns 0 with a cause; that becomes -1 so it differs from the 0
            // meaning no copy can take requests.
            if (writerCause != null)
            {
                localFormat = UnreadableFormat;
            }
            log.LogInfo($"PRILERO's MultiUserChest: {BundledStatus}. In use: {(name.Length == 0 ? "none" : name)}; item format {Describe(localFormat)}.");
            if (writerCause != null)
            {
                log.LogWarning($"{name}'s item format could not be read ({writerCause}). Other players whose PRILERO uses its own MultiUserChest don't move items into or out of chests your game handles; their result says PRILERO doesn't recognize your MultiUserChest's item format. Everything else works.");
            }
        }

        /// Which copy is in use, and whether its intercept is in place.
        internal static bool InUse(out MultiUserChestCopy copy)
        {
            var loaded = Chainloader.PluginInfos;
            copy = MultiUserChestCopies.Choose(loaded.ContainsKey);
            // The bundled copy only counts while it is active; any other case yields an empty GUID
            // and the copy is reset to None.
            var guid = copy switch
            {
                MultiUserChestCopy.Standalone => StandaloneGuid,
                MultiUserChestCopy.AzuAutoStore => "Azumatt.AzuAutoStore",
                MultiUserChestCopy.Prilero when BundledCopy.Active => "com.prisaro.prilero.multiuserchest",
                _ => "",
            };
            if (guid.Length == 0)
            {
                copy = MultiUserChestCopy.None;
            }
            // False both when no copy is in use and when the copy's AddItem prefix is missing.
            return guid.Length != 0 && Intercepted(guid);
        }

        /// <summary>
        /// Same check as InUse, plus the copy's display name, which is empty for None.
        /// </summary>
        internal static bool Available(out string source)
        {
            var present = InUse(out var copy);
            source = LogName(copy);
            return present;
        }

        internal static string LogName(MultiUserChestCopy copy) => copy switch
        {
            MultiUserChestCopy.Standalone => "MultiUserChest",
            MultiUserChestCopy.AzuAutoStore => "AzuAutoStore's MultiUserChest",
            MultiUserChestCopy.Prilero => "PRILERO's MultiUserChest",
            _ => "",
        };

        /// True when the bundled copy isn't active or the owner's format is already known.
        internal static bool OwnerFormatKnown(long owner) =>
            !BundledCopy.Active || PeerFormat.Known(owner);

        internal static OwnerMucState OwnerState(long owner)
        {
            // Usable when the bundled copy is off or the owner's format is resolved. A published 0
            // means the owner can't take requests, and any other published value means its format
            // is unknown. Without a published value the probe status decides: an owner never
            // probed and not loaded counts as unknown, because Probe only probes loaded players,
            // and otherwise it is still being checked.
            if (OwnerFormatKnown(owner)) return OwnerMucState.Usable;
            var published = Published(owner);
            if (published.HasValue) return published == 0 ? OwnerMucState.CantTakeRequests : OwnerMucState.FormatUnknown;
            return PeerProbe.Status(owner) switch
            {
                ProbeStatus.NoAnswer => OwnerMucState.NoAnswer,
                ProbeStatus.UnknownAnswer => OwnerMucState.FormatUnknown,
                ProbeStatus.NotProbed when !Loaded(owner) => OwnerMucState.FormatUnknown,
                _ => OwnerMucState.Checking,
            };
        }

        /// Publishes our format on our character and probes peers who haven't published theirs.
        internal static void Update()
        {
            Publish();
            Probe();
        }

        /// Publishes this game's format on our own character once per character; 0 when no copy can
        /// take requests.
        private static void Publish()
        {
            var player = Player.m_localPlayer;
            // Compared by reference, so a new local Player object is published again.
            if (!player || ReferenceEquals(player, published)) return;
            var zdo = player.GetComponent<ZNetView>()?.GetZDO();
            // Only the ZDO's owner writes the key.
            if (zdo == null || !zdo.IsOwner()) return;
            var usable = Available(out var name);
            // A usable copy publishes its format, which can be -1 when it couldn't be read. An
            // unusable one publishes 0.
            zdo.Set(FormatKey, usable ? localFormat : 0, false);
            if (!usable && name.Length != 0 && !warnedUnusable)
            {
                warnedUnusable = true;
                logger?.LogWarning($"{name} is installed, but its intercept on Inventory.AddItem is missing, so it can't take requests from other players. Their PRILERO doesn't move items into or out of chests your game handles; their result says your MultiUserChest can't handle requests. Everything else works.");
            }
            // Set only after a successful write, so a missing or unowned ZDO is retried on the
            // next Update.
            published = player;
        }

        /// When the loaded players were last scanned for probing.
        private static float scannedAt = float.MinValue;

        /// The world the probe cache belongs to; a new one clears it.
        private static ZNet probeWorld;

        private static void Probe()
        {
            // A different ZNet instance means a new world: the probe cache is cleared and the scan
            // timer is reset so the next scan runs at once.
            if (!ReferenceEquals(ZNet.instance, probeWorld))
            {
                PeerProbe.Clear();
                probeWorld = ZNet.instance;
                scannedAt = float.MinValue;
            }
            // Peers are only probed while the bundled copy is active.
            if (!BundledCopy.Active || !ZNet.instance || ZRoutedRpc.instance == null || !Player.m_localPlayer) return;
            var now = UnityEngine.Time.unscaledTime;
            // Example: with scannedAt at 10.0, a call at 10.6 returns early and a call at 11.0
            // scans.
            if (now - scannedAt < ProbeScanEvery) return;
            scannedAt = now;
            var ours = ZDOMan.GetSessionID();
            var loaded = new HashSet<long>();
            foreach (var player in Player.GetAllPlayers())
            {
                var peer = player ? player.GetComponent<ZNetView>()?.GetZDO() : null;
                var owner = peer?.GetOwner() ?? 0;
                // Skips players with no ZDO, no owner, or our own session.
                if (peer == null || owner == 0 || owner == ours) continue;
                loaded.Add(owner);
                // Only peers with no published format key are probed.
                if (!peer.GetInt(FormatKey, out _)) PeerProbe.Probe(owner, now);
            }
            var listed = new HashSet<long>(ZNet.instance.GetPlayerList().Select(x => x.m_characterID.UserID));
            // Passes PeerProbe.Update a test for whether a peer is still loaded here or still in
            // the server's player list.
            PeerProbe.Update(now, peer => loaded.Contains(peer) || listed.Contains(peer));
        }

        /// The peer's format from what it published on its character, else from its probe answer.
        /// Null when it isn't known.
        private static bool? Resolve(long peer)
        {
            var published = Published(peer);
            // Published 1 maps to false and 2 to true; any other published value, such as 0 or -1,
            // gives null. With nothing published, the probe answer is used.
            return published.HasValue
                ? published switch { 1 => false, 2 => true, _ => null }
                : PeerProbe.Of(peer);
        }

        /// <summary>
        /// True when any loaded player's ZDO is owned by this peer.
        /// </summary>
        private static bool Loaded(long peer) => Player.GetAllPlayers().Any(player =>
            player && player.GetComponent<ZNetView>() is { } view && view.GetZDO()?.GetOwner() == peer);

        private static int? Published(long peer)
        {
            foreach (var player in Player.GetAllPlayers())
            {
                var peerZdo = player ? player.GetComponent<ZNetView>()?.GetZDO() : null;
                if (peerZdo == null || peerZdo.GetOwner() != peer) continue;
                // The first player owned by the peer decides; if that player lacks the key, the
                // result is null.
                return peerZdo.GetInt(FormatKey, out var published) ? published : (int?)null;
            }
            return null;
        }

        private static bool Intercepted(string owner)
        {
            // Looks up the five-parameter AddItem overload (ItemData, int, int, int, bool), where
            // a copy's intercept is expected.
            var routed = AccessTools.DeclaredMethod(typeof(Inventory), nameof(Inventory.AddItem),
                new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) });
            var patches = routed == null ? null : Harmony.GetPatchInfo(routed);
            // Only prefixes count, matched to the owner ID by ordinal comparison.
            return patches != null && patches.Prefixes.Any(x => StringComparer.Ordinal.Equals(x.owner, owner));
        }

        /// Reads the copy's WriteItemToPackage: 2 if it reads ItemData.m_cheated, 1 if it doesn't,
        /// 0 with a cause if it can't be read.
        private static int WriterFormat(Type helper, out string cause)
        {
            cause = null;
            try
            {
                // The method and field are looked up first and then checked in order: helper, then
                // WriteItemToPackage, then m_cheated; the first missing one sets the cause.
                var write = helper == null ? null : AccessTools.DeclaredMethod(helper, "WriteItemToPackage");
                var cheated = AccessTools.DeclaredField(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.m_cheated));
                if (helper == null)
                {
                    cause = "its InventoryHelper type not found";
                    return 0;
                }
                if (write == null)
                {
                    cause = "InventoryHelper.WriteItemToPackage not found";
                    return 0;
                }
                if (cheated == null)
                {
                    cause = "the game has no ItemData.m_cheated";
                    return 0;
                }
                var body = PatchProcessor.ReadMethodBody(write).ToList();
                // A body with no call or callvirt instruction is treated as unreadable.
                if (body.Count(x => x.Key is var k && (k == System.Reflection.Emit.OpCodes.Call || k == System.Reflection.Emit.OpCodes.Callvirt)) == 0)
                {
                    cause = "WriteItemToPackage writes nothing PRILERO recognises";
                    return 0;
                }
                // Any ldfld of ItemData.m_cheated marks the newer format 2; otherwise 1.
                return body.Any(x => x.Key == System.Reflection.Emit.OpCodes.Ldfld && Equals(x.Value, cheated))
                    ? 2
                    : 1;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                cause = $"reading WriteItemToPackage failed: {exception.GetType().Name}: {exception.Message}";
                return 0;
            }
        }

        /// <summary>
        /// Both 0 and -1 are logged as "unknown".
        /// </summary>
        private static string Describe(int format) => format switch
        {
            1 => "older (without cheated flag)",
            2 => "0.6.2 (with cheated flag)",
            _ => "unknown",
        };
    }
}
