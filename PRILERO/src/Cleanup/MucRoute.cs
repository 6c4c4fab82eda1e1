using System;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using PRILERO.Core.Transfers;
using PRILERO.Vendor.MultiUserChest;

namespace PRILERO.Cleanup
{
    /// <summary>
    /// Works out which MultiUserChest item format this client writes, publishes it on the local
    /// player's ZDO and reads it back for peers, so a skin is only written to a peer whose copy
    /// reads the cheated flag.
    /// </summary>
    internal static class MucRoute
    {
        internal const string StandaloneGuid = "com.maxsch.valheim.MultiUserChest";
        internal const string FormatKeyName = "com.prisaro.prilero.muc-format";

        private static readonly int FormatKey = FormatKeyName.GetStableHashCode();

        private static int localFormat;
        private static Player published;

        /// <summary>What PRILERO's MUC ships as, for the install log: off, active, or why it stepped aside.</summary>
        internal static string BundledStatus { get; private set; } = "not checked";

        internal static void Initialize(ManualLogSource log)
        {
            var plugins = Chainloader.PluginInfos;

            // PRILERO's own MUC steps aside when any other copy is installed.
            var other = MultiUserChestCopies.Choose(plugins.ContainsKey) == MultiUserChestCopy.Bundled
                ? null
                : new[] { StandaloneGuid, "Azumatt.AzuAutoStore" }.Concat(MultiUserChestCopies.Conflicting)
                    .First(plugins.ContainsKey);

            // Resolve is set before the bundled copy activates, so peer lookups work whichever
            // branch runs.
            PeerFormat.Resolve = Resolve;

            if (other != null)
            {
                BundledStatus = "stepped aside for " + other;
            }
            else
            {
                try
                {
                    BundledCopy.Activate(log);
                    // Activation counts only if Harmony shows a prefix from the bundled owner on
                    // Inventory.AddItem.
                    BundledStatus = Intercepted("com.prisaro.prilero.multiuserchest") ? "active" : "off: its intercept is missing after patching";
                    if (BundledStatus != "active") BundledCopy.Deactivate();  // keep nothing half-applied
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    BundledStatus = "off: " + ex.GetType().Name + ": " + ex.Message;
                }
            }

            // Called after activation so that BundledCopy.Active decides whether the bundled copy
            // can be the source.
            Available(out var source);
            string cause = null;
            var format = source switch
            {
                "" => 0,
                "PRILERO's MultiUserChest" => 2,
                "MultiUserChest" => WriterFormat(AccessTools.TypeByName("MultiUserChest.InventoryHelper"), out cause),
                _ => WriterFormat(AccessTools.TypeByName("AzuAutoStore.APIs.MUC.MUCSrc.Helper.InventoryHelper"), out cause),
            };
            localFormat = format;

            log.LogInfo("PRILERO's MultiUserChest: " + BundledStatus + ". In use: " +
                (source.Length == 0 ? "none" : source) + "; item format " + Describe(format) + ".");
            if (cause != null)
                log.LogWarning(source + "'s item format could not be read (" + cause + "). Other players " +
                    "whose PRILERO uses its own MultiUserChest skip chests you have open (\"busy\") until you " +
                    "close them; everything else works.");
        }

        /// <summary>Which MultiUserChest copy is in use in this client, and whether its AddItem intercept is patched in.</summary>
        internal static bool Available(out string source)
        {
            string found;
            string guid;
            switch (MultiUserChestCopies.Choose(Chainloader.PluginInfos.ContainsKey))
            {
                case MultiUserChestCopy.Standalone:
                    (found, guid) = ("MultiUserChest", StandaloneGuid);
                    break;
                case MultiUserChestCopy.AzuAutoStore:
                    (found, guid) = ("AzuAutoStore's MultiUserChest", "Azumatt.AzuAutoStore");
                    break;
                case MultiUserChestCopy.Bundled when BundledCopy.Active:
                    (found, guid) = ("PRILERO's MultiUserChest", "com.prisaro.prilero.multiuserchest");
                    break;
                default:
                    (found, guid) = ("", "");
                    break;
            }
            source = found;
            // Returns false when no copy is in use, or when the chosen copy has no AddItem prefix
            // yet.
            return guid.Length != 0 && Intercepted(guid);
        }

        /// <summary>True when the bundled copy is off, or when the owner's format is known.</summary>
        internal static bool OwnerFormatKnown(long owner) => !BundledCopy.Active || PeerFormat.Known(owner);

        internal static void Update()
        {
            var local = Player.m_localPlayer;
            // The reference check makes publishing happen once per Player object, so a respawned
            // or new local player publishes again.
            if (!local || ReferenceEquals(local, published)) return;
            var zdo = local.GetComponent<ZNetView>()?.GetZDO();
            // Only the owner may write the ZDO; if the check fails, published stays unset and the
            // next Update tries again.
            if (zdo == null || !zdo.IsOwner()) return;

            // Publishes localFormat even when it is 0; peers then read it as not known.
            zdo.Set(FormatKey, localFormat);
            published = local;
        }

        /// <param name="peer">The peer's id, matched against the owner of each player's ZDO.</param>
        private static bool? Resolve(long peer)
        {
            foreach (var player in Player.GetAllPlayers())
            {
                var zdo = player ? player.GetComponent<ZNetView>()?.GetZDO() : null;
                // A peer is matched by owning a player's ZDO; if no player matches, the result
                // below is null (not known).
                if (zdo == null || zdo.GetOwner() != peer) continue;

                // A field a lesser peer was never written is zero — "not known", never "writes 0.6.2".
                return zdo.GetInt(FormatKey) switch
                {
                    1 => false,
                    2 => true,
                    _ => null,
                };
            }
            return null;
        }

        /// <summary>True when the given Harmony owner has a prefix on Inventory.AddItem.</summary>
        private static bool Intercepted(string owner)
        {
            var método = AccessTools.DeclaredMethod(typeof(Inventory), nameof(Inventory.AddItem),
                [typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool)]);
            var patchInfo = método == null ? null : Harmony.GetPatchInfo(método);
            // Matching is ordinal, so only an exact owner id counts.
            return patchInfo != null && patchInfo.Prefixes.Any(x => StringComparer.Ordinal.Equals(x.owner, owner));
        }

        /// <summary>Which format the installed copy's writer produces, read from its IL: 2 when it loads ItemData.m_cheated, 1 when it does not, 0 when it cannot be read.</summary>
        private static int WriterFormat(Type helper, out string cause)
        {
            cause = null;
            try
            {
                var writer = helper == null ? null : AccessTools.DeclaredMethod(helper, "WriteItemToPackage");
                var cheated = AccessTools.DeclaredField(typeof(ItemDrop.ItemData), "m_cheated");
                if (helper == null)
                    cause = "its InventoryHelper type not found";
                else if (writer == null)
                    cause = "InventoryHelper.WriteItemToPackage not found";
                else if (cheated == null)
                    cause = "the game has no ItemData.m_cheated";
                else
                {
                    var order = PatchProcessor.ReadMethodBody(writer).ToList();
                    // A body with no calls is treated as unreadable rather than as format 1.
                    if (order.Count(x => x.Key == OpCodes.Call || x.Key == OpCodes.Callvirt) == 0)
                        cause = "WriteItemToPackage writes nothing PRILERO recognises";
                    else return order.Any(x => x.Key == OpCodes.Ldfld && Equals(x.Value, cheated)) ? 2 : 1;
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                cause = "reading WriteItemToPackage failed: " + ex.GetType().Name + ": " + ex.Message;
            }
            return 0;
        }

        private static string Describe(int format) => format switch
        {
            1 => "older (without cheated flag)",
            2 => "0.6.2 (with cheated flag)",
            _ => "unknown",
        };
    }
}
