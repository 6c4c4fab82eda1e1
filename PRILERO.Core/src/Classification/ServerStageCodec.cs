using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PRILERO.Core.Classification;

/// <summary>
/// The server-to-viewer stage report's wire code.
/// </summary>
public static class ServerStageCodec
{
  /// <summary>
  /// The sync key this state travels under; the "-v1" pairs with the "1" in the prefix below.
  /// </summary>
  public const string SyncIdentifier = "server-stage-state-v1";

  public const string Prefix = "yss1:";

  /// <summary>
  /// Counted in UTF-16 units, not characters or bytes, like every length in this codec.
  /// </summary>
  public const int MaximumFailureCharacters = 512;

  /// <summary>The last second of year 9999.</summary>
  public const long MaximumRetryAtUnixSeconds = 253402300799L;

  /// <summary>Room for the longest valid state.</summary>
  public const int MaximumCharacters = 640;

  /// <exception cref="ArgumentNullException"><paramref name="state"/> is null.</exception>
  /// <exception cref="InvalidOperationException">The encoded state is longer than <see cref="MaximumCharacters"/>.</exception>
  public static string Encode(ServerStageState state)
  {
    if (state == null)
    {
      throw new ArgumentNullException(nameof(state));
    }
    // Only a failed state carries a retry time; every other condition writes "-" and an empty
    // failure, which the decoder requires.
    var failed = state.Condition == ServerStageCondition.Failed;
    var encoded = Prefix + state.Session
      + ":" + state.Sequence.ToString(CultureInfo.InvariantCulture)
      + ":" + Condition(state.Condition)
      + ":" + Stage(state.Stage)
      + ":" + (failed ? state.RetryAtUnixSeconds.ToString(CultureInfo.InvariantCulture) : "-")
      + ":" + state.Failure;
    // With a 32-character session the longest decodable code is 605 characters: 5 prefix, 32
    // session, 19 sequence, 14 for "classification", 12 retry digits, 512 failure and 5 colons.
    if (encoded.Length > MaximumCharacters)
    {
      throw new InvalidOperationException(
        "Encoded stage state over the limit.");
    }
    return encoded;
  }

  /// <summary>Never throws; <see cref="DecodeResult.UnknownVersion"/> is a different protocol's code, never <see cref="DecodeResult.Malformed"/>.</summary>
  public static DecodeResult TryDecode(string value, out ServerStageState state, out string diagnostic)
  {
    state = null;
    diagnostic = "";
    if (string.IsNullOrEmpty(value))
    {
      return DecodeResult.Empty;
    }
    if (value.Length > MaximumCharacters)
    {
      diagnostic = "Server stage state over " + MaximumCharacters + " characters";
      return DecodeResult.Malformed;
    }
    if (!value.StartsWith(Prefix, StringComparison.Ordinal))
    {
      if (OtherVersion(value))
      {
        diagnostic = "Server stage state in another format version";
        return DecodeResult.UnknownVersion;
      }
      diagnostic = "Server stage state has no known format prefix";
      return DecodeResult.Malformed;
    }
    // Session, then five fields the last of which is the failure's own free text and so may carry any colons.
    var fields = value[Prefix.Length..].Split(new[] { ':' }, 6);
    // Split stops at six pieces, so this only catches too few.
    if (fields.Length != 6)
    {
      diagnostic = "Server stage state has too few fields";
      return DecodeResult.Malformed;
    }
    if (!ValidSession(fields[0]))
    {
      diagnostic = "Server stage state has an invalid session";
      return DecodeResult.Malformed;
    }
    // Zero never decodes, so a receiver's stale-sequence check always has a positive number to
    // compare.
    if (
      !TryCanonical(fields[1], out var sequence)
      || sequence <= 0L
    )
    {
      diagnostic = "Server stage state has an invalid sequence";
      return DecodeResult.Malformed;
    }
    ServerStageCondition condition;
    switch (fields[2])
    {
      case "loading":
        condition = ServerStageCondition.Loading;
        break;
      case "failed":
        condition = ServerStageCondition.Failed;
        break;
      case "ready":
        condition = ServerStageCondition.Ready;
        break;
      default:
        diagnostic = "Server stage state has an unknown condition";
        return DecodeResult.Malformed;
    }
    ServerStage stage;
    switch (fields[3])
    {
      case "none":
        stage = ServerStage.None;
        break;
      case "catalog":
        stage = ServerStage.Catalog;
        break;
      case "sources":
        stage = ServerStage.Sources;
        break;
      case "classification":
        stage = ServerStage.Classification;
        break;
      case "snapshot":
        stage = ServerStage.Snapshot;
        break;
      default:
        diagnostic = "Server stage state has an unknown stage";
        return DecodeResult.Malformed;
    }
    if ((condition == ServerStageCondition.Ready) != (stage == ServerStage.None))
    {
      // A contradiction, not an ambiguity: accepting "ready but still on catalog" would put to sleep a viewer that
      // could still be waiting, so one sender reporting both isn't left to pick either over the other.
      diagnostic = "Server stage state's stage doesn't fit its condition";
      return DecodeResult.Malformed;
    }
    // Stays zero for a state that isn't failed, matching what ToState sends.
    long retryAt = 0;
    var failure = fields[5];
    if (condition == ServerStageCondition.Failed)
    {
      // A retry time of zero is accepted; only the upper bound is enforced here.
      if (
        !TryCanonical(fields[4], out retryAt)
        || retryAt > MaximumRetryAtUnixSeconds
      )
      {
        diagnostic = "Server stage state has an invalid retry time";
        return DecodeResult.Malformed;
      }
      if (!ValidFailure(failure))
      {
        diagnostic = "Server stage state has an invalid failure text";
        return DecodeResult.Malformed;
      }
    }
    else if (fields[4] != "-" || failure.Length != 0)
    {
      diagnostic = "Server stage state carries a failure while not failed";
      return DecodeResult.Malformed;
    }
    state = new ServerStageState(fields[0], sequence, condition, stage, failure, retryAt);
    return DecodeResult.Decoded;
  }

  /// <summary>
  /// Makes any failure text encodable: controls become spaces, unpaired surrogates question marks, padding is
  /// trimmed, and overlong text is cut with an ellipsis.
  /// </summary>
  public static string Bound(string failure)
  {
    var visible = new System.Text.StringBuilder((failure ?? "").Length);
    foreach (var item in failure ?? "")
    {
      // Controls become spaces before trimming, so a trailing newline is trimmed away instead of
      // failing validation.
      visible.Append(char.IsControl(item) ? ' ' : item);
    }
    var text = Paired(visible.ToString()).Trim();
    if (text.Length == 0)
    {
      // ValidFailure rejects blank text, so an empty reason still needs something encodable.
      return "No reason given.";
    }
    if (text.Length <= MaximumFailureCharacters)
    {
      return text;
    }
    // 511 units plus the one-unit ellipsis gives exactly 512.
    var cut = MaximumFailureCharacters - 1;
    // If the last kept unit is a high surrogate, cutting there would orphan it; dropping it leaves
    // 510 units plus the ellipsis.
    if (char.IsHighSurrogate(text[cut - 1]))
    {
      cut--;
    }
    return text[..cut] + "…";
  }

  /// <summary>
  /// Exactly 32 lowercase hexadecimal characters.
  /// </summary>
  internal static bool ValidSession(string session) =>
    session != null && session.Length == 32 && session.All(item => item is >= '0' and <= '9' or >= 'a' and <= 'f');

  /// <summary>Nonblank, at most the limit, no control character and no unpaired surrogate.</summary>
  internal static bool ValidFailure(string failure)
  {
    if (
      failure.Length == 0
      || failure.Length > MaximumFailureCharacters
      || failure.Trim().Length == 0
    )
    {
      return false;
    }
    for (var index = 0; index < failure.Length; index++)
    {
      var item = failure[index];
      if (char.IsControl(item))
      {
        return false;
      }
      if (char.IsHighSurrogate(item))
      {
        if (index + 1 >= failure.Length || !char.IsLowSurrogate(failure[index + 1]))
        {
          return false;
        }
        // Step past the low half already checked.
        index++;
        continue;
      }
      if (char.IsLowSurrogate(item))
      {
        return false;
      }
    }
    return true;
  }

  private static string Paired(string text)
  {
    var replaced = new System.Text.StringBuilder(text.Length);
    for (var index = 0; index < text.Length; index++)
    {
      var current = text[index];
      if (
        char.IsHighSurrogate(current)
        && index + 1 < text.Length
        && char.IsLowSurrogate(text[index + 1])
      )
      {
        replaced.Append(current).Append(text[++index]);
      }
      else if (char.IsSurrogate(current))
      {
        replaced.Append('?');
      }
      else
      {
        replaced.Append(current);
      }
    }
    return replaced.ToString();
  }

  /// <summary>A "yss" prefix followed by digits and a colon is another version's code, not a malformed one.</summary>
  private static bool OtherVersion(string value)
  {
    if (!value.StartsWith("yss", StringComparison.Ordinal))
    {
      return false;
    }
    var colon = value.IndexOf(':');
    // A colon at index 3 or earlier leaves no digits after "yss"; past 12 allows at most nine
    // digits. "yss2:" has its colon at 4.
    if (colon <= 3 || colon > 12)
    {
      return false;
    }
    for (var index = 3; index < colon; index++)
    {
      if (value[index] is < '0' or > '9')
      {
        return false;
      }
    }
    return true;
  }

  private static bool TryCanonical(string text, out long number)
  {
    number = 0;
    // Leading zeros are rejected so each number has one text; "0" alone passes. Nineteen digits is
    // the length of long.MaxValue, and TryParse still rejects larger 19-digit values.
    if (text.Length == 0 || text.Length > 19 || (text.Length > 1 && text[0] == '0'))
    {
      return false;
    }
    foreach (var item in text)
    {
      if (item is < '0' or > '9')
      {
        return false;
      }
    }
    return long.TryParse(
      text,
      NumberStyles.None,
      CultureInfo.InvariantCulture,
      out number
    );
  }

  /// <summary>
  /// Anything but Loading or Failed encodes as "ready".
  /// </summary>
  private static string Condition(ServerStageCondition condition) =>
    condition == ServerStageCondition.Loading
      ? "loading"
      : condition == ServerStageCondition.Failed ? "failed" : "ready";

  public static string Stage(ServerStage stage)
  {
    switch (stage)
    {
      case ServerStage.Catalog:
        return "catalog";
      case ServerStage.Sources:
        return "sources";
      case ServerStage.Classification:
        return "classification";
      case ServerStage.Snapshot:
        return "snapshot";
      default:
        return "none";
    }
  }

  public enum DecodeResult
  {
    Empty,
    Decoded,
    UnknownVersion,
    Malformed,
  }
}

/// <summary>
/// The viewer's copy of what the server is doing, from the most recent sync; cleared once a payload doesn't parse.
/// </summary>
public sealed class ServerStageReceiver
{
  public ServerStageState State { get; private set; }

  public bool Rejected { get; private set; }

  public string Diagnostic { get; private set; } = "";

  public void Reset()
  {
    State = null;
    Rejected = false;
    Diagnostic = "";
  }

  /// <returns>Whether the observable state changed.</returns>
  public bool Receive(string value, string session)
  {
    var decoded = ServerStageCodec.TryDecode(value, out var state, out var diagnostic);
    if (decoded != ServerStageCodec.DecodeResult.Decoded)
    {
      // Nothing says the server still means what it last said once its payload no longer parses.
      // A change is reported only when the state or the rejection changed.
      var changed =
        State != null
        || !(Rejected == (decoded == ServerStageCodec.DecodeResult.Malformed));
      State = null;
      Rejected = decoded == ServerStageCodec.DecodeResult.Malformed;
      Diagnostic = diagnostic;
      return changed;
    }
    // A null session accepts a state from any session; otherwise another session's state is
    // ignored and reported as no change.
    if (session != null && state.Session != session)
    {
      return false;
    }
    // Within one session a duplicate or older sequence is dropped; a different session replaces
    // the state whatever its sequence.
    if (State != null && State.Session == state.Session && state.Sequence <= State.Sequence)
    {
      return false;
    }
    State = state;
    Rejected = false;
    Diagnostic = "";
    return true;
  }

  /// <returns><see langword="null"/> until a state arrives, or once <paramref name="session"/> moves past it.</returns>
  public ServerStageState For(string session) =>
    session != null && State != null && State.Session == session ? State : null;
}

/// <summary>
/// One stage's facts: whether it is done, its failure if any, and the seconds until it is retried.
/// </summary>
public readonly struct StageFacts(bool done, string failure = null, double retryInSeconds = -1d)
{
  public bool Done { get; } = done;

  public string Failure { get; } = failure;

  /// <summary>
  /// The default of -1 reads as zero once the report clamps it.
  /// </summary>
  public double RetryInSeconds { get; } = retryInSeconds;
}

/// <summary>
/// The server's picture of how far the current load has got.
/// </summary>
public sealed class ServerStageReport : IEquatable<ServerStageReport>
{
  public ServerStageCondition Condition { get; }

  public ServerStage Stage { get; }

  public string Failure { get; }

  /// <summary>Seconds until the failed stage is retried; zero unless failed.</summary>
  public double RetryInSeconds { get; }

  private ServerStageReport(
    ServerStageCondition condition,
    ServerStage stage,
    string failure,
    double retryInSeconds
  )
  {
    Condition = condition;
    Stage = stage;
    Failure = failure;
    RetryInSeconds = retryInSeconds;
  }

  /// <summary>The first failed stage outranks readiness; otherwise the first stage not done is loading.</summary>
  public static ServerStageReport Of(
    bool categoriesReady,
    StageFacts catalog,
    StageFacts sources,
    StageFacts classification,
    StageFacts snapshot
  )
  {
    // Listed in load order: the earliest failed stage is the one reported, and the earliest
    // unfinished one is the one shown loading.
    var failed = new[]
    {
      (ServerStage.Catalog, catalog),
      (ServerStage.Sources, sources),
      (ServerStage.Classification, classification),
      (ServerStage.Snapshot, snapshot),
    };
    foreach (var result in failed)
    {
      var (stage, facts) = result;
      if (facts.Failure != null)
      {
        return new ServerStageReport(
          ServerStageCondition.Failed,
          stage,
          ServerStageCodec.Bound(facts.Failure),
          // Clamped into 0..3600 seconds, NaN reading as zero.
          !double.IsNaN(facts.RetryInSeconds) && facts.RetryInSeconds >= 0d
            ? Math.Min(facts.RetryInSeconds, 3600d)
            : 0d
        );
      }
    }
    if (categoriesReady)
    {
      return new ServerStageReport(
        ServerStageCondition.Ready,
        ServerStage.None,
        "",
        0d
      );
    }
    foreach (var result in failed)
    {
      var (stage, facts) = result;
      if (!facts.Done)
      {
        return new ServerStageReport(
          ServerStageCondition.Loading,
          stage,
          "",
          0d
        );
      }
    }
    // Every stage done but categories not yet ready: the last stage still reads as loading.
    return new ServerStageReport(
      ServerStageCondition.Loading,
      ServerStage.Snapshot,
      "",
      0d
    );
  }

  /// <summary>
  /// RetryInSeconds is left out, so a countdown alone never makes two reports unequal; the hash
  /// leaves it out too.
  /// </summary>
  public bool Equals(ServerStageReport other) =>
    other != null
    && other.Condition == Condition
    && other.Stage == Stage
    && other.Failure == Failure;

  public override bool Equals(object obj) => Equals(obj as ServerStageReport);

  public override int GetHashCode() =>
    (int)Condition * 8 + (int)Stage ^ StringComparer.Ordinal.GetHashCode(Failure);

  /// <summary>
  /// A negative clock counts as zero, and seconds round up: now 1000 with 2.5 seconds to go gives
  /// 1003.
  /// </summary>
  public ServerStageState ToState(
    string session,
    long sequence,
    long nowUnixSeconds
  ) =>
    new(
      session,
      sequence,
      Condition,
      Stage,
      Failure,
      // Capped at the latest retry time the codec accepts.
      Condition == ServerStageCondition.Failed
        ? Math.Min(
          Math.Max(0, nowUnixSeconds) + (long)Math.Ceiling(RetryInSeconds),
          ServerStageCodec.MaximumRetryAtUnixSeconds
        )
        : 0
    );
}

/// <summary>The stasher-exclusion preview's report: how many conflicts, and the first few by identity.</summary>
public sealed class StasherExclusionConflicts
{
  /// <summary>How many conflicts <see cref="Examples"/> holds at most.</summary>
  public const int MaximumExamples = 5;

  public int Count { get; }

  public IReadOnlyList<string> Examples { get; }

  /// <summary>Every conflicting identity, sorted ordinally.</summary>
  public IReadOnlyList<string> Items { get; }

  private StasherExclusionConflicts(IReadOnlyList<string> items)
  {
    Items = items;
    Count = items.Count;
    // Count covers every conflict; only the first five in sorted order are kept as examples.
    Examples = Array.AsReadOnly(items.Take(MaximumExamples).ToArray());
  }

  public static StasherExclusionConflicts Find(
    IEnumerable<string> prefabs,
    Func<string, bool> ruleAccepts,
    Func<string, bool> stasherAllows
  )
  {
    if (prefabs == null)
    {
      throw new ArgumentNullException(nameof(prefabs));
    }
    if (ruleAccepts == null)
    {
      throw new ArgumentNullException(nameof(ruleAccepts));
    }
    if (stasherAllows == null)
    {
      throw new ArgumentNullException(nameof(stasherAllows));
    }
    // Null names are skipped and repeats count once, so Count is a number of distinct identities.
    return new StasherExclusionConflicts(
      prefabs
        .Where(item => item != null)
        .Distinct(StringComparer.Ordinal)
        .Where(item => ruleAccepts(item) && !stasherAllows(item))
        .OrderBy(item => item, StringComparer.Ordinal)
        .ToList()
        .AsReadOnly()
    );
  }
}
