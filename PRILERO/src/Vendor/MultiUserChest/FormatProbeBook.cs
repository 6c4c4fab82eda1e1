using System;
using System.Collections.Generic;

namespace PRILERO.Vendor.MultiUserChest {
  /// How FormatProbeBook resolved one answer. NotOurs means an id the book never sent.
  enum ProbeAnswer { NotOurs, AlreadySettled, Settled }

  /// What is known of a peer's item format.
  enum ProbeStatus { NotProbed, Pending, NoAnswer, Answered, UnknownAnswer }

  /// The bookkeeping for PRILERO's write-path probe. A peer's item format is settled by its
  /// first answer; later answers only repeat.
  sealed class FormatProbeBook {
    /// <summary>
    /// Seconds after the last attempt before the peer counts as unanswered.
    /// </summary>
    public const double Timeout = 10;
    public const int MaximumAttempts = 3;
    public const int MaximumPeers = 256;

    /// Seconds after the previous.
    public static readonly double[] RetryAfter = {30, 90};

    public int Count => peers.Count;

    /// True when this peer has not settled yet, has attempts left and its retry delay has
    /// passed. A new peer counts only under the cap.
    public bool Due(long peer, double now) {
      // At the cap, a new peer is never due and so never probed.
      if (!peers.TryGetValue(peer, out var entry)) return peers.Count < MaximumPeers;
      if (entry.Format >= 0 || entry.Ids.Count >= MaximumAttempts) return false;
      // Sent always adds an id along with the entry, so Ids.Count is at least 1 here.
      return now - entry.SentAt >= RetryAfter[entry.Ids.Count - 1];
    }

    public void Sent(long peer, int requestId, double now) {
      if (!peers.TryGetValue(peer, out var entry)) {
        // Nothing is recorded, so any answer from this peer is NotOurs.
        if (peers.Count >= MaximumPeers) return;
        peers.Add(peer, entry = new Entry());
      }
      if (entry.Ids.Count >= MaximumAttempts) return;
      entry.Ids.Add(requestId);
      entry.SentAt = now;
    }

    public ProbeAnswer Answer(long peer, int requestId, int format) {
      // An id only counts for the peer it was sent to.
      if (!peers.TryGetValue(peer, out var entry) || !entry.Ids.Contains(requestId)) {
        return ProbeAnswer.NotOurs;
      }
      // Duplicates settle nothing; only the first one's format stands.
      if (entry.Format >= 0) return ProbeAnswer.AlreadySettled;
      // Any other value is stored as 0: settled, but unrecognised.
      entry.Format = format == 1 || format == 2 ? format : 0;
      return ProbeAnswer.Settled;
    }

    /// Peers whose every attempt has gone unanswered and whose last deadline has passed,
    /// each returned once.
    public List<long> Expire(double now) {
      List<long> expired = new List<long>();
      foreach (var pair in peers) {
        var entry = pair.Value;
        // GaveUp makes each peer expire once. Answer ignores GaveUp, so a late answer still
        // settles the peer.
        if (entry.Format >= 0 || entry.GaveUp || entry.Ids.Count < MaximumAttempts) continue;
        // A third attempt sent at 200 expires at the first Expire at or after 210.
        if (now - entry.SentAt >= Timeout) {
          entry.GaveUp = true;
          expired.Add(pair.Key);
        }
      }
      return expired;
    }

    /// null when the peer is not settled or their answer was not recognised.
    public bool? WithCheated(long peer) =>
      peers.TryGetValue(peer, out var entry)
        ? entry.Format == 2 ? true
          : entry.Format == 1 ? (bool?)false : null
        : null;

    public ProbeStatus Status(long peer) {
      if (!peers.TryGetValue(peer, out var entry)) return ProbeStatus.NotProbed;
      if (entry.Format < 0) return entry.GaveUp ? ProbeStatus.NoAnswer : ProbeStatus.Pending;
      return entry.Format > 0 ? ProbeStatus.Answered : ProbeStatus.UnknownAnswer;
    }

    /// Forget peers who are no longer connected.
    public void Prune(Func<long, bool> connected) {
      // Removal is deferred because changing a Dictionary during foreach throws. A pruned peer is
      // probed afresh if it reconnects.
      List<long> gone = null;
      foreach (var pair in peers) {
        if (!connected(pair.Key)) (gone ??= new List<long>()).Add(pair.Key);
      }
      gone?.ForEach(peer => peers.Remove(peer));
    }

    public void Clear() { peers.Clear(); }

    public string Describe(long peer) {
      if (!peers.TryGetValue(peer, out var entry)) return "not probed";
      if (entry.Format < 0) return entry.GaveUp
        ? "no answer" : string.Format("probing ({0} sent)", entry.Ids.Count);
      return entry.Format == 0
        ? "unknown answer" : "format " + entry.Format;
    }

    sealed class Entry {
      public double SentAt;
      public bool GaveUp;
      /// One per attempt.
      public readonly List<int> Ids = new List<int>(MaximumAttempts);
      /// <summary>
      /// -1 means unsettled. Answer sets 0, 1 or 2.
      /// </summary>
      public int Format = -1;
    }

    readonly Dictionary<long, Entry> peers = new Dictionary<long, Entry>();
  }
}
