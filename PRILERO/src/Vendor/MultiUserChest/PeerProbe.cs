/*
 * Runs the item-format probe, with all of its state in one FormatProbeBook. Probe sends a request
 * when the book says it is due. Intercepts picks the reply out of the routed handler and settles
 * the peer's format. Update logs peers that never answered and forgets disconnected ones.
 */
using System;

namespace PRILERO.Vendor.MultiUserChest {
  /// Asks each peer which item format its MultiUserChest copy writes, through an ordinary
  /// item-remove request, and settles the format from the answer.
  static class PeerProbe {
    static readonly FormatProbeBook book = new FormatProbeBook();
    static readonly Random ids = new Random();

    /// Definite only after the probe has settled the peer.
    public static bool? Of(long peer) => book.WithCheated(peer);
    public static ProbeStatus Status(long peer) => book.Status(peer);
    public static string Describe(long peer) => book.Describe(peer);
    public static void Clear() { book.Clear(); }

    /// <summary>
    /// Does nothing while the bundled copy is inactive, before routed RPC exists, or for peer 0.
    /// The attempt is recorded before sending, so Due counts it even if no answer ever comes.
    /// </summary>
    public static void Probe(long peer, double now) {
      if (!BundledCopy.Active || ZRoutedRpc.instance == null || peer == 0) return;
      if (!book.Due(peer, now)) return;
      // Next excludes int.MaxValue. Answer matches a reply only against the ids recorded for that
      // same peer.
      var requestId = ids.Next(int.MinValue, int.MaxValue);
      book.Sent(peer, requestId, now);
      ZRoutedRpc.instance.InvokeRoutedRPC(
        peer, "MUC_RequestItemRemove",
        ZDOID.None, new ZPackage(FormatProbe.Request(requestId)));
    }

    public static void Update(double now, Func<long, bool> connected) {
      foreach (var peer in book.Expire(now)) {
        Log.LogInfo(string.Format(
          "PRILERO's MultiUserChest: no MultiUserChest answered from {0} after {1} checks, " +
            "so PRILERO skips chests they have open until they reconnect. They may have no " +
            "MultiUserChest copy, or one that doesn't take requests.",
          PeerFormat.Describe(peer), FormatProbeBook.MaximumAttempts));
      }
      // Forgetting a disconnected peer means that, once reconnected, it is probed again from its
      // first attempt.
      book.Prune(connected);
    }

    /// Whether the routed handler must drop this message; settles the peer's format when
    /// it is the probe's own answer.
    internal static bool Intercepts(string rpc, long sender, ZDOID containerId, ZPackage package) {
      // Messages tied to a real container pass through. Every message with ZDOID.None is dropped,
      // whether or not it settles anything.
      if (containerId != ZDOID.None) return false;
      if (rpc != "MUC_RequestItemRemoveResponse" || package == null) return true;
      var format = FormatProbe.Classify(package.GetArray(), out var requestId);
      // Ids never sent to this peer, and repeats after the first reply, are dropped without
      // logging. Format 0 still settles the peer, as an unrecognised answer.
      if (book.Answer(sender, requestId, format) != ProbeAnswer.Settled) return true;
      if (format == 0) {
        Log.LogWarning("PRILERO's MultiUserChest: " + PeerFormat.Describe(sender)
          + " answered the item-format check in a layout PRILERO doesn't recognise, so"
          + " PRILERO skips chests they have open, and refuses to hand them items with"
          + " custom data or a cheated flag, until they reconnect.");
      } else {
        Log.LogInfo("PRILERO's MultiUserChest: " + PeerFormat.Describe(sender)
          + " publishes no item format; their MultiUserChest copy answered in the "
          + (format == 2 ? "0.6.2 format (with cheated flag)"
                         : "older format (without cheated flag), as AzuAutoStore's copy writes it")
          + ". Moves into and out of their chests use it.");
      }
      return true;
    }
  }
}
