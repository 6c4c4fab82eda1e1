using System;
using System.IO;
using System.Text;
using BepInEx.Logging;
using ServerSync;
using PRILERO.Core.Templates;
using PRILERO.Integrations;

namespace PRILERO.Networking {
  /// <summary>Who keeps the rule templates list for server browsing (PRILERO_22).
  /// On a dedicated server or a listen world's host the candidate file lives
  /// in the config folder and is re-read (out-of-band editors keep working);
  /// every client receives the decoded list on the server-sync channel and
  /// keeps the last accepted value. Admins change the server's list by
  /// REQUEST, not by syncing it; the host takes the requester's identity from
  /// the connection's socket and asks the game's own admin check (a check
  /// that fails once turns server changes off while everything else keeps
  /// working); decisions come from TemplateServerRules, rate limits from
  /// TemplateChangeRate; the host writes the file atomically (temp +
  /// replace) and every requester gets a private result.</summary>
  internal sealed class TemplateHost : IDisposable {
    internal const string RequestName = "com.prisaro.prilero.template-change";
    internal const string ReplyName = "com.prisaro.prilero.template-change-reply";
    /// <summary>Client → host: "may this connection change the list?"
    /// Connection scoped, rate limited, sent only over an open connection.
    /// Host unreachable → no answer → the list stays browse-only, the same
    /// as any failure (PRILERO_26).</summary>
    internal const string AdminQueryName = "com.prisaro.prilero.template-admin-query";
    internal const string AdminReplyName = "com.prisaro.prilero.template-admin";

    private const float AdminAnswerSeconds = 60f;
    private const float AdminAskSeconds = 10f;
    private const float PollSeconds = 5f;

    internal event System.Action<TemplateChangeRequest, TemplateChangeReply> Answered;

    private readonly ConfigSync sync;
    private readonly CustomSyncedValue<string> wire;
    private readonly ManualLogSource log;
    private readonly string path;
    private readonly TemplateChangeRate rate = new TemplateChangeRate();
    private readonly Random random = new Random();

    private bool serving;
    /// <summary>
    /// Seeded with 1 only until StartWorld replaces the tracker with a clock-seeded one.
    /// </summary>
    private TemplateRequestTracker tracker = new TemplateRequestTracker(1);
    private bool remoteDirty;
    private bool disposed;
    private bool adminCheckFailed;
    private bool warnedMalformed;
    private float pollAt;
    private DateTime fileWrite;
    /// <summary>
    /// -1 is the "no file" marker that Poll and LoadFile also use, so a file that appears with any
    /// length counts as changed.
    /// </summary>
    private long fileLength = -1L;
    /// <summary>
    /// Holds the last diagnostic already logged, so the same unreadable file warns once and not on
    /// every 5 s poll.
    /// </summary>
    private string fileWarned = "";
    private TemplateListRead file;
    private TemplateListRead received;
    /// <summary>
    /// Negative infinity lets the first LooksAdmin call ask the host at once.
    /// </summary>
    private float adminAnsweredAt = float.NegativeInfinity;
    private float adminAskedAt = float.NegativeInfinity;

    /// <summary>The host's last answer to the admin question; null until one
    /// arrives in this world.</summary>
    private System.Nullable<bool> serverAdmin = null;

    internal TemplateHost(ConfigSync sync, string configDirectory, ManualLogSource log) {
      this.sync = sync;
      this.log = log;
      path = Path.Combine(configDirectory, "com.prisaro.prilero.templates.xml");
      // The synced value starts empty; clients decode it only in Update, never in this callback's
      // thread of events.
      wire = new CustomSyncedValue<string>(sync, "rule-templates-v1", "", 0);
      wire.ValueChanged += OnRemoteChanged;
    }

    /// <summary>Host or listen world: the list lives locally.</summary>
    internal bool Serving => serving;

    /// <summary>The list browsing uses: the file's list while serving, else
    /// the last accepted server version; null when none is known yet
    /// (PRILERO_27).</summary>
    internal TemplateListRead List => serving ? file : received;

    /// <summary>Whether a server change waits for its answer; one at a time.</summary>
    internal bool Waiting => tracker.Busy;

    /// <summary>The change waiting for the host's answer, if any.</summary>
    internal TemplateChangeRequest Pending => tracker.Waiting;

    /// <summary>Game-admin guess for the local player's own view: the host
    /// itself, else the host's last answer, else the game's own check and its
    /// admin list against the local user id (PRILERO_31). The authority to
    /// change the host's list still is the host's check, never this. Game
    /// updates may remove the members read here; the guess is then
    /// false.</summary>
    internal bool LooksAdmin() {
      ZNet net = ZNet.instance;
      if (!net) return false;
      if (net.IsServer()) return true;
      float now = UnityEngine.Time.realtimeSinceStartup;
      // Asks at most every 10 s while unanswered and not within 60 s of an answer: an answer at
      // 100 s allows the next question at 160 s, and an unanswered question at 100 s is repeated
      // at 110 s.
      if (now - adminAnsweredAt >= AdminAnswerSeconds && now - adminAskedAt >= AdminAskSeconds)
        AskAdmin(net, now);
      // The host's answer, once known, wins over every local guess below.
      bool? yes = serverAdmin;
      if (yes != null) return yes.Value;
      try {
        if (net.LocalPlayerIsAdminOrHost()) return true;
        object user = UserInfo.GetLocalUser();
        // Read by reflection as a property or a field, so either shape works; neither present
        // gives null and the guess is false.
        object id = user.GetType().GetProperty("UserId")?.GetValue(user)
                    ?? user.GetType().GetField("UserId")?.GetValue(user);
        if (id == null) return false;
        string full = id.ToString() ?? "";
        string code = id.GetType().GetField("m_userID")?.GetValue(id)?.ToString() ?? "";
        // The "Steam_" prefix is passed as a flag, so the match can use the bare code as well as
        // the full id.
        return AdminListMatch.Contains(net.GetAdminList(), full, code,
                                       full.StartsWith("Steam_", StringComparison.Ordinal));
      } catch (Exception e) when (e is MissingMethodException || e is MissingFieldException
                                  || e is NullReferenceException || e is System.Reflection.TargetException
                                  || e is InvalidCastException) {
        return false;
      }
    }

    /// <summary>World start: host or listen world serves the local file; anyone else waits for the synced value.</summary>
    internal void StartWorld(ZNet net) {
      // A new tracker per world with a clock-based seed, rather than clearing the old one.
      tracker = new TemplateRequestTracker((ulong)DateTime.UtcNow.Ticks);
      rate.Clear();
      received = null;
      remoteDirty = false;
      serving = net.IsServer();
      if (serving) {
        fileWrite = DateTime.MinValue;
        fileLength = -1L;
        LoadFile();
      } else {
        // Clients browse `received`, so the host's file list is dropped here.
        file = null;
      }
    }

    internal void EndWorld() {
      tracker.Clear();
      rate.Clear();
      received = null;
      remoteDirty = false;
      serving = false;
      // Cleared so the next world asks its own host; adminCheckFailed is not reset and stays off
      // across worlds.
      serverAdmin = null;
      adminAnsweredAt = adminAskedAt = float.NegativeInfinity;
    }

    private void AskAdmin(ZNet net, float now) {
      adminAskedAt = now;
      try {
        // No server peer or no rpc sends nothing; with no answer serverAdmin stays null and the
        // local guess is used.
        net.GetServerPeer()?.m_rpc?.Invoke(AdminQueryName);
      } catch (Exception e) when (e is NullReferenceException || e is InvalidOperationException) { }
    }

    /// <summary>A connection opened: the host side answers requests on it,
    /// clients register the answer. An SDK without these members simply
    /// never serves the list: everything else keeps working (PRILERO_24).</summary>
    internal void Connected(ZNet net, ZNetPeer peer) {
      try {
        // The host registers the request handlers and clients register the reply handlers, once
        // per connection.
        if (net.IsServer()) {
          peer.m_rpc.Register<ZPackage>(RequestName, OnRequest);
          peer.m_rpc.Register(AdminQueryName, OnAdminQuery);
        } else {
          peer.m_rpc.Register<ZPackage>(ReplyName, OnReply);
          peer.m_rpc.Register<bool>(AdminReplyName, OnAdminReply);
        }
      } catch (Exception e) when (e is MissingMethodException || e is MemberAccessException
                                  || e is ArgumentException || e is InvalidOperationException) {
        log.LogWarning("Server template changes turned off on this connection: its messages couldn't be registered ("
                       + e.GetType().Name + ": " + e.Message + ").");
      }
    }

    /// <summary>Main-thread tick: applies accepted list changes, re-reads the host's file, settles answers that never arrive.</summary>
    internal void Update(float now) {
      if (disposed) return;
      // Decoding waits until the sync is outside its own processing; the flag stays set until
      // then.
      if (remoteDirty && !serving && !ConfigSync.ProcessingServerUpdate) {
        remoteDirty = false;
        // An unreadable value still replaces the last one; List then shows it with its state.
        received = RuleTemplateCodec.Decode(wire.Value, TemplateListKind.Server);
        if (!received.Writable)
          log.LogWarning($"The server's rule templates can't be read by this PRILERO version ({received.State}: "
                         + received.Diagnostic + ").");
      }
      if (serving && now >= pollAt) {
        // The file is checked every 5 s, not every frame.
        pollAt = now + PollSeconds;
        Poll();
      }
      // Same double clock as tracker.Start, so timeouts compare like with like.
      TemplateChangeRequest expired = tracker.Expired(UnityEngine.Time.realtimeSinceStartupAsDouble);
      if (expired != null)
        Raise(expired, new TemplateChangeReply(expired.RequestId, TemplateOutcome.NoAnswer, expired.Id, 0));
    }

    /// <summary>Starts a settled change: the host's own on the host's boundary,
    /// everyone else's one request to the host. Settled immediately when it
    /// can't be sent.</summary>
    internal TemplateOutcome? Send(Func<ulong, TemplateChangeRequest> make) {
      ZNet net = ZNet.instance;
      if (!net || ZRoutedRpc.instance == null) return TemplateOutcome.Unavailable;
      // Only one change is in flight; a second one is refused, not queued.
      if (tracker.Busy) return TemplateOutcome.Busy;
      TemplateChangeRequest request = make(tracker.NextId());
      // The host decides for itself as admin and raises the answer at once; null means "answer
      // already given or pending", not a failure.
      if (serving) {
        Player player = Player.m_localPlayer;
        Raise(request, Decide(request, true, player ? player.GetPlayerName() : ""));
        return null;
      }
      ZRpc host = net.GetServerRPC();
      if (host == null) return TemplateOutcome.Unavailable;
      byte[] wire = TemplateChangeCodec.Encode(request);
      // Requests over 36864 bytes (36 KiB) are never sent and the tracker isn't started.
      if (wire.Length > 36864) return TemplateOutcome.TooLarge;
      // The tracker is started before sending, so a reply always finds its request waiting.
      tracker.Start(request, UnityEngine.Time.realtimeSinceStartupAsDouble);
      host.Invoke(RequestName, new ZPackage(wire));
      return null;
    }

    private void OnRequest(ZRpc rpc, ZPackage package) {
      try {
        Answer(rpc, package);
      } catch (Exception e) when (OptionalFailure.Recoverable(e)) {
        log.LogWarning("A rule template change couldn't be handled (" + e.GetType().Name + ": " + e.Message + "); nothing changed.");
      }
    }

    private void Answer(ZRpc rpc, ZPackage package) {
      // Only the serving side acts on requests; anyone else drops them unanswered.
      if (!serving) return;
      if (!TemplateChangeCodec.TryDecode(Bytes(package), out TemplateChangeRequest request)) {
        // warnedMalformed is never reset, so this warns once per session.
        if (!warnedMalformed) { warnedMalformed = true; log.LogWarning("Ignored a malformed rule template change (logged once)."); }
        return;
      }
      string host = Host(rpc); // unforgeable; never trust the wire's claim
      TemplateChangeReply reply;
      // Without a host name the request is not charged to any rate bucket.
      if (host == null) reply = new TemplateChangeReply(request.RequestId, TemplateOutcome.Unavailable, request.Id, 0);
      else if (!rate.Allow(host, UnityEngine.Time.realtimeSinceStartupAsDouble))
        reply = new TemplateChangeReply(request.RequestId, TemplateOutcome.Busy, request.Id, 0);
      else {
        // A failed admin check (null) answers Unavailable, not a refusal.
        bool? admin = Admin(host);
        reply = admin != null ? Decide(request, admin.Value, PeerName(rpc))
                              : new TemplateChangeReply(request.RequestId, TemplateOutcome.Unavailable, request.Id, 0);
      }
      log.LogInfo($"Rule template {request.Operation} from {host ?? "?"}: {reply.Outcome} (template {(reply.Id.Length == 0 ? "-" : reply.Id)}, revision {reply.Revision}).");
      // The reply goes back only on the requesting connection.
      rpc.Invoke(ReplyName, new ZPackage(TemplateChangeCodec.EncodeReply(reply)));
    }

    /// <summary>From a connection, never broadcast: the host answers "may you
    /// change the list?" with the game's admin check for the connection's
    /// host. Unsure → refused (the same as having no list rights at all).</summary>
    private void OnAdminQuery(ZRpc rpc) {
      try {
        // Not serving or rate limited means no reply at all; the client keeps its local guess.
        if (!serving) { return; }
        string host = Host(rpc);
        if (host == null || !rate.Allow(host, UnityEngine.Time.realtimeSinceStartupAsDouble)) { return; }
        // An unusable check (null) is answered as false.
        rpc.Invoke(AdminReplyName, Admin(host) == true);
      } catch (Exception e) when (OptionalFailure.Recoverable(e)) {
        log.LogWarning("A template admin question couldn't be answered (" + e.GetType().Name + ": " + e.Message + ").");
      }
    }

    private void OnAdminReply(ZRpc rpc, bool admin) {
      serverAdmin = admin;
      adminAnsweredAt = UnityEngine.Time.realtimeSinceStartup;
    }

    private TemplateChangeReply Decide(TemplateChangeRequest request, bool admin, string by) {
      // An unreadable file hands the rules a null list instead of a stale one.
      TemplateEdit edit = TemplateServerRules.Decide(file != null && file.Writable ? file.List : null,
                                                     request, admin, by, n => random.Next(n));
      // Nothing changes unless the save succeeded; a failed save answers Unavailable.
      if (edit.Done && !Save(edit.List))
        return new TemplateChangeReply(request.RequestId, TemplateOutcome.Unavailable, request.Id, 0);
      return TemplateServerRules.Reply(request, edit);
    }

    /// <summary>Game-admin status of one connection's host name, taken from
    /// its socket (see Answer). The first failing check turns server changes
    /// off for good; the answer is null then.</summary>
    private bool? Admin(string host) {
      // Sticky: once set, no later connection gets an admin check.
      if (adminCheckFailed) return null;
      try { return ZNet.instance.IsAdmin(host); }
      catch (Exception e) when (e is MissingMethodException || e is NullReferenceException
                                || e is MemberAccessException) {
        adminCheckFailed = true;
        log.LogWarning("Server template changes turned off: the game's admin check couldn't be used ("
                       + e.GetType().Name + ": " + e.Message
                       + "). Players can still apply and copy the server's templates.");
        return null;
      }
    }

    private static string Host(ZRpc rpc) {
      try {
        string host = rpc?.GetSocket()?.GetHostName();
        // An empty host name is treated the same as none.
        return string.IsNullOrEmpty(host) ? null : host;
      } catch (Exception e) when (e is NullReferenceException || e is InvalidOperationException) { return null; }
    }

    private static string PeerName(ZRpc rpc) {
      // No matching peer gives an empty name, not null.
      foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        if (ReferenceEquals(peer.m_rpc, rpc)) return peer.m_playerName ?? "";
      return "";
    }

    private void LoadFile() {
      try {
        FileInfo info = new FileInfo(path);
        fileWrite = info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue;
        fileLength = info.Exists ? info.Length : -1L;
        // The size is checked before reading, so a file over 1048576 bytes is never loaded into
        // memory.
        if (!info.Exists) Accept(RuleTemplateCodec.Decode("", TemplateListKind.Server));
        else if (info.Length > 1048576L) Accept(TemplateListRead.Unreadable("the file is over 256 KiB"));
        else Accept(RuleTemplateCodec.Decode(File.ReadAllText(path, new UTF8Encoding(false, true)), TemplateListKind.Server));
      } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is DecoderFallbackException) {
        log.LogWarning($"Couldn't read the rule templates file {path} ({e.GetType().Name}: {e.Message}); the last list read stays.");
        // The last good list stays; only the first failure in a world produces an Unreadable
        // entry.
        if (file == null) file = TemplateListRead.Unreadable(e.Message);
        // Publish returns without touching the wire while no list is known.
        Publish();
      }
    }

    private void Accept(TemplateListRead read) {
      if (read.Writable) {
        fileWarned = "";
        file = read;
      } else {
        if (fileWarned != read.Diagnostic) {
          fileWarned = read.Diagnostic;
          log.LogWarning($"The rule templates file {path} can't be read by this PRILERO version ({read.State}: {read.Diagnostic}). It stays as it is; server template changes are off until it can be read.");
        }
        // An unreadable file keeps the last good list, now carrying the new diagnostic.
        file = file?.List != null ? TemplateListRead.Kept(read, file.List) : read;
      }
      Publish();
    }

    /// <summary>Size and timestamp is enough: hosts edit with ordinary
    /// editors, and a changed length decides it even inside one filesystem's
    /// timestamp granularity.</summary>
    private void Poll() {
      try {
        FileInfo info = new FileInfo(path);
        DateTime write = info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue;
        long length = info.Exists ? info.Length : -1L;
        // Both time and length unchanged: no re-read. A same-second edit from 120 to 140 bytes
        // still reloads.
        if (write == fileWrite && length == fileLength) return;
      } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return; }
      LoadFile();
    }

    /// <summary>Temp file + replace: a failure never leaves the host's file truncated, and the change is made only after the disk accepted it.</summary>
    private bool Save(TemplateList list) {
      string wire = RuleTemplateCodec.Encode(list);
      string temp = path + ".tmp";
      try {
        // The config folder may not exist yet on a fresh host.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Written without a BOM, which the strict reader above also accepts.
        File.WriteAllText(temp, wire, new UTF8Encoding(false));
        // Replace never moves across a filesystem boundary; when the previous
        // file exists (the normal case) the swap is atomic on one filesystem.
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
        // Recording the new time and length stops the next Poll from re-reading the host's own
        // save.
        FileInfo info = new FileInfo(path);
        fileWrite = info.LastWriteTimeUtc;
        fileLength = info.Length;
      } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is PlatformNotSupportedException) {
        log.LogWarning($"Couldn't save the rule templates file {path} ({e.GetType().Name}: {e.Message}); the change wasn't made.");
        // The temp file is removed on failure so the next save starts clean.
        try { if (File.Exists(temp)) File.Delete(temp); }
        catch (Exception cleanup) when (cleanup is IOException || cleanup is UnauthorizedAccessException) { }
        return false;
      }
      // Decoded from the exact text written, so memory matches the disk.
      file = RuleTemplateCodec.Decode(wire, TemplateListKind.Server);
      Publish();
      return true;
    }

    /// <summary>Host only: mirrors the host's copy to connections; skips
    /// unchanged values, leaves the wire alone on any failure (stale state at
    /// worst, never a half copy).</summary>
    private void Publish() {
      // Only the source of truth publishes, and never in the middle of a sync update.
      if (!serving || file?.List == null || !sync.IsSourceOfTruth || ConfigSync.ProcessingServerUpdate) return;
      string value = RuleTemplateCodec.Encode(file.List);
      // Ordinal comparison skips an identical value, so a re-read of an unchanged list pushes
      // nothing.
      if (!StringComparer.Ordinal.Equals(wire.Value, value)) wire.Value = value;
    }

    private void OnReply(ZRpc rpc, ZPackage package) {
      // Replies are accepted only from the server's own connection.
      if (!ReferenceEquals(rpc, ZNet.instance ? ZNet.instance.GetServerRPC() : null)) return;
      if (!TemplateChangeCodec.TryDecodeReply(Bytes(package), out TemplateChangeReply reply)) return;
      TemplateChangeRequest finished = tracker.Reply(reply);
      if (finished != null) Raise(finished, reply);
      else log.LogDebug($"Dropped a rule template answer {reply.RequestId} ({reply.Outcome}): nothing waits for it.");
    }

    // A value pushed from the host: marked here, decoded by Update outside the
    // sync's own processing.
    private void OnRemoteChanged() {
      // The source of truth ignores changes to its own value.
      if (!disposed && !sync.IsSourceOfTruth) remoteDirty = true;
    }

    private void Raise(TemplateChangeRequest request, TemplateChangeReply reply) {
      // A failing UI handler is logged and never escapes into networking or Update.
      try { Answered?.Invoke(request, reply); }
      catch (Exception e) when (OptionalFailure.Recoverable(e))
      { log.LogWarning("A rule template answer couldn't be shown (" + e.GetType().Name + ": " + e.Message + ")."); }
    }

    private static byte[] Bytes(ZPackage package) {
      try { return package?.GetArray(); }
      catch (Exception e) when (e is EndOfStreamException || e is ArgumentException) { return null; }
    }

    public void Dispose() {
      if (disposed) return;
      disposed = true;
      // After Dispose, pushes are no longer seen and Update returns at once.
      wire.ValueChanged -= OnRemoteChanged;
    }
  }
}
