/*
 * Tracks whether a remote peer's item format is known and exposes the answer as ambient state for
 * code that reads or writes chest items. For() opens a Scope that sets the current format and the
 * unknown peer, and disposing it restores the previous values, so callers wrap their work in a
 * using block. TryRead and WarnRefused consult that state and log at most one warning per cause
 * and peer.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PRILERO.Vendor.MultiUserChest
{
    internal static class PeerFormat
    {
        /// null means the peer's format is not resolved.
        public static Func<long, bool?> Resolve;

        private static bool? current;
        private static long unknownPeer;
        private static readonly HashSet<string> warned = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Outside any scope, current is null, so the format with the cheated flag is assumed.
        /// </summary>
        internal static bool WithCheated => current ?? true;
        internal static bool PeerUnknown => unknownPeer != 0;

        public static bool Known(long peer) => Of(peer) != null;

        private static bool? Of(long peer)
        {
            // Peer 0, a missing network manager, or our own session count as known with the
            // cheated format. Any other peer depends on Resolve, and an unset Resolve gives null.
            if (peer == 0 || ZDOMan.instance == null) return true;
            if (peer == ZDOMan.GetSessionID()) return true;
            return Resolve?.Invoke(peer);
        }

        internal static Scope For(long peer)
        {
            Scope scope = new Scope(current, unknownPeer);
            bool? resolved = Of(peer);
            // An unresolved peer still uses the cheated format but is remembered in unknownPeer.
            // For example, Resolve returning null for peer 42 sets current to true and unknownPeer
            // to 42, while a resolved peer sets unknownPeer to 0.
            current = resolved ?? true;
            unknownPeer = resolved == null ? peer : 0;
            return scope;
        }

        /// Reads a request; for an unknown peer, a read that fails with an IO or format error
        /// is reported once and yields false instead of throwing.
        internal static bool TryRead<T>(ZPackage package, Func<ZPackage, T> read, out T request)
        {
            // For a known peer, any read exception propagates to the caller.
            if (!PeerUnknown)
            {
                request = read(package);
                return true;
            }
            try
            {
                request = read(package);
                return true;
            }
            catch (Exception e) when (e is IOException || e is FormatException)
            {
                request = default;
                WarnOnce("unreadable", "a chest request from " + Describe(unknownPeer) + " could not be read (" + e.GetType().Name +
                    "): their MultiUserChest copy publishes no item format, so it may write the other one. Nothing was added or removed; AzuAutoStore's copy gives their item back after about 30 seconds.");
                return false;
            }
        }

        internal static void WarnRefused()
        {
            WarnOnce("refused", "refused to hand an item with custom data or a cheated flag to " + Describe(unknownPeer) +
                ": their MultiUserChest copy publishes no item format and might misread it. Nothing was removed from the chest.");
        }

        private static void WarnOnce(string cause, string text)
        {
            // Keyed by cause and peer, and capped so the set cannot grow without bound.
            if (warned.Count >= 1024 || !warned.Add(cause + ":" + unknownPeer)) return;
            Log.LogWarning("PRILERO's MultiUserChest: " + text + " Further cases from this player are not logged until the game restarts.");
        }

        private static string Describe(long peer)
        {
            // Finds the player whose network object is owned by the peer. Destroyed players fail
            // Unity's truthiness check and are skipped.
            foreach (Player player in Player.GetAllPlayers())
            {
                ZDO zdo = player ? player.GetComponent<ZNetView>()?.GetZDO() : null;
                if (zdo != null && zdo.GetOwner() == peer) return $"player {player.GetPlayerName()} (peer {peer})";
            }
            return $"peer {peer}";
        }

        /// <summary>
        /// Holds the state from before For() ran. Nested scopes must be disposed in reverse order,
        /// because each Dispose writes back exactly what its own For() saw.
        /// </summary>
        internal readonly struct Scope : IDisposable
        {
            private readonly bool? previous;
            private readonly long previousUnknownPeer;

            internal Scope(bool? previous, long previousUnknownPeer)
            {
                this.previous = previous;
                this.previousUnknownPeer = previousUnknownPeer;
            }

            public void Dispose()
            {
                current = previous;
                unknownPeer = previousUnknownPeer;
            }
        }
    }
}
