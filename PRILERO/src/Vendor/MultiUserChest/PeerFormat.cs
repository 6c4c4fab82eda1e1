using System;
using System.Collections.Generic;
using System.IO;

namespace PRILERO.Vendor.MultiUserChest {
  /// Which item layout a peer's MultiUserChest copy writes: with or without the boolean
  /// 'cheated' flag.
  static class PeerFormat {
    /// Resolves a remote peer's format; null when it is not known.
    public static Func<long, bool?> Resolve;
    /// <summary>
    /// null outside any Scope.
    /// </summary>
    static bool? current;
    /// The current peer's format; the layout with the cheated flag unless known otherwise.
    internal static bool WithCheated => current ?? true;
    /// The peer whose format could not be resolved, 0 when there is none.
    static long unknownPeer;
    internal static bool PeerUnknown => unknownPeer != 0;

    public static bool Known(long peer) => Of(peer).HasValue;

    static bool? Of(long peer) {
      // Peer 0, no ZDOMan yet, or this session itself always count as the layout with the cheated
      // flag.
      if (peer == 0 || ZDOMan.instance == null || peer == ZDOMan.GetSessionID()) return true;
      return Resolve?.Invoke(peer);
    }

    /// <summary>
    /// Returns the previous state. Dispose it (using) so nested scopes unwind in order. An
    /// unresolved peer still reads as true but is recorded in unknownPeer.
    /// </summary>
    internal static Scope For(long peer) {
      var result = new Scope(current, unknownPeer);
      var format = Of(peer);
      current = format ?? true;
      unknownPeer = format.HasValue ? 0 : peer;
      return result;
    }

    /// Runs a read whose payload may be another copy's layout. While the peer's format is
    /// unknown, a read that fails is logged once and refused: nothing is added or removed.
    internal static bool TryRead<T>(
        ZPackage package,
        Func<ZPackage, T> read,
        out T request) {
      // For a known peer, read failures propagate.
      if (!PeerUnknown) {
        request = read(package);
        return true;
      }
      try {
        request = read(package);
        return true;
      } catch (Exception ex) when (ex is IOException || ex is FormatException) {
        request = default;
        WarnOnce("unreadable", "a chest request from " + Describe(unknownPeer)
          + " could not be read (" + ex.GetType().Name + "): their MultiUserChest copy publishes"
          + " no item format, so it may write the other one. Nothing was added or removed;"
          + " AzuAutoStore's copy gives their item back after about 30 seconds.");
        return false;
      }
    }

    internal static void WarnRefused() {
      WarnOnce("refused", "refused to hand an item with custom data or a cheated flag to "
        + Describe(unknownPeer) + ": their MultiUserChest copy publishes no item format and"
        + " might misread it. Nothing was removed from the chest.");
    }

    /// Each cause once per peer, at most 1024 entries.
    /// Nothing forgets a peer until the process does.
    static readonly HashSet<string> warned =
      new HashSet<string>(StringComparer.Ordinal);

    static void WarnOnce(string cause, string text) {
      // Keyed by cause and the current unknownPeer. Once 1024 keys exist, every further warning is
      // dropped, including those for new peers.
      if (warned.Count >= 1024 || !warned.Add(cause + ":" + unknownPeer)) return;
      Log.LogWarning("PRILERO's MultiUserChest: " + text
        + " Further cases from this player are not logged until the game restarts.");
    }

    internal static string Describe(long peer) {
      foreach (var player in Player.GetAllPlayers()) {
        // Unity's bool conversion skips destroyed players. A peer is matched through the owner of
        // its player's ZDO.
        var zdo = player ? player.GetComponent<ZNetView>()?.GetZDO() : null;
        if (zdo != null && zdo.GetOwner() == peer) {
          return string.Format("player {0} (peer {1})", player.GetPlayerName(), peer);
        }
      }
      return string.Format("peer {0}", peer);
    }

    /// <summary>
    /// A default Scope restores null and 0 when disposed.
    /// </summary>
    internal readonly struct Scope : IDisposable {
      readonly bool? previous;
      readonly long previousUnknownPeer;
      internal Scope(bool? previous, long previousUnknownPeer) {
        this.previous = previous;
        this.previousUnknownPeer = previousUnknownPeer;
      }
      public void Dispose() {
        PeerFormat.current = previous;
        PeerFormat.unknownPeer = previousUnknownPeer;
      }
    }
  }
}
