/*
 * Runs the plug-in end to end in a small loaded world and plays a second peer by hand. Each test
 * calls Start, which clears host and loader state, can write a category policy into a fresh temp
 * folder, sends console output into a captured log, and waits until classification evidence is
 * ready. Tests then poll with Until, which advances game time in 0.1-second steps, and check the
 * log, the written config file and the plug-in's state. Connect links a ZRpc pair so the test can
 * invoke RPCs as the remote peer and record what comes back. Dispose resets the host, puts the
 * console back and deletes the folder.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using PRILERO;
using PRILERO.Configuration;
using PRILERO.Core.Classification;
using PRILERO.Core.Transfers;
using PRILERO.Example;
using PRILERO.Networking;
using PRILERO.Transfers;
using UnityEngine;
using Xunit;

/// <summary>The plug-in loaded by the start (example/) in a small world, and a second peer played through the stand-ins:
/// a ZRpc pair into the one ZNet, whose far end the test drives by hand.</summary>
public sealed class NetJobTests : IDisposable
{
    /// <summary>
    /// RPC name for settings and policy sync; server and client handlers both register under this
    /// exact string.
    /// </summary>
    const string SyncRpc = "com.prisaro.prilero ConfigSync";
    readonly TextWriter console = System.Console.Out;
    readonly StringWriter log = new();
    /// <summary>
    /// A unique folder for each test instance, so one test's config, policy and template files
    /// never reach another's.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "prilero-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Set only by Start; Until and every assertion on the world need Start to have run first.
    /// </summary>
    Game game;

    static Plugin Prilero => Plugin.Instance;
    string File(string name) => Path.Combine(folder, name);
    /// <summary>
    /// Reads everything captured so far on each access; assertions pass it as their message so a
    /// failed wait shows the whole log.
    /// </summary>
    string Log => log.ToString();

    /// <summary>
    /// With a null policy no categories file is written, and the plug-in starts without one.
    /// </summary>
    void Start(string policy = null)
    {
        // Host and loader state are cleared before the game starts, so plug-in info from an
        // earlier test cannot be picked up again.
        Host.Reset();
        Chainloader.PluginInfos.Clear();
        Directory.CreateDirectory(folder);
        if (policy != null) System.IO.File.WriteAllText(File("com.prisaro.prilero.categories.xml"), policy);
        // The synchronized wrapper serializes writes from any thread into the one StringWriter.
        System.Console.SetOut(TextWriter.Synchronized(log));
        game = Game.Start(Path.Combine(AppContext.BaseDirectory, "world.json"), folder);
        // Start fails at once if evidence is not ready after the default ten seconds of waiting.
        Assert.True(Until(() => Prilero.ClassificationEvidenceReady), Log);
    }

    public void Dispose()
    {
        Host.Reset();
        System.Console.SetOut(console);
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Checks done before every wait, so a condition that already holds returns true with no game
    /// time passing; otherwise it waits 0.1 s per step and gives up after about a hundred steps
    /// with the default 10 seconds.
    /// </summary>
    bool Until(Func<bool> done, float seconds = 10)
    {
        for (float waited = 0; !done(); waited += 0.1f)
        {
            if (waited > seconds) return false;
            game.Wait(0.1f);
        }
        return true;
    }

    /// <summary>
    /// Builds a minimal policy: schema 2 when the assignment body contains "add", else 1, and no
    /// assignment at all for an empty body. For example, Policy(2, "&lt;add
    /// category=\"shiny\"/&gt;") gives schema 2, revision 2 and one exact assignment on Resin.
    /// </summary>
    static string Policy(long revision, string resin) =>
        "<policy xmlns=\"urn:com.prisaro.prilero:categories\" schema=\"" + (resin.Contains("add") ? 2 : 1) + "\" revision=\"" + revision + "\">"
        + "<categories><category id=\"shiny\" displayName=\"Shiny things\"/></categories><assignments>"
        + (resin.Length == 0 ? "" : "<assignment match=\"exact\" selector=\"Resin\">" + resin + "</assignment>") + "</assignments></policy>";

    /// <summary>
    /// A prefab with no classification result counts as not shiny, because null == true is false.
    /// </summary>
    static bool Shiny(string prefab) => Prilero.ResolveCategories(prefab)?.Memberships.Any(x => x.Category == "shiny") == true;

    /// <summary>Connects a peer to the net: listen registers the far end's handlers before the connection starts.</summary>
    static ZRpc Connect(ZNet net, string hostName, Action<ZRpc> listen = null)
    {
        var near = new ZRpc(new ZSocket(hostName));
        var far = new ZRpc(new ZSocket("far"));
        near.m_remote = far;
        far.m_remote = near;
        listen?.Invoke(far);
        net.OnNewConnection(new ZNetPeer(near));
        return far;
    }

    /// <summary>
    /// Writes values by runtime type in order: long, bool, byte, int, and anything else is cast to
    /// string, so callers must write 42L or (byte)1 to get those wire types.
    /// </summary>
    static ZPackage Package(params object[] values)
    {
        var package = new ZPackage();
        foreach (object value in values)
            if (value is long number) package.Write(number);
            else if (value is bool flag) package.Write(flag);
            else if (value is byte octet) package.Write(octet);
            else if (value is int whole) package.Write(whole);
            else package.Write((string)value);
        return package;
    }

    [Fact]
    public void PluginLoadsAndAWorldStarts()
    {
        Start();
        Assert.Same(game.Plugin, Prilero);
        Assert.Contains("Storage Organization System 1.3.0 loaded.", Log);
        Assert.Contains("Policy mode: ManagedServer.", Log);
        // Every patch attached and no integration spoke up for a mod that is absent.
        Assert.DoesNotContain("[Warning", Log);
        Assert.DoesNotContain("[Error", Log);
        // Every ConfigEntryBase property on PluginSettings must appear in the saved file as a key
        // at the start of a line; the leading newline keeps a key from matching as the tail of a
        // longer one.
        string cfg = System.IO.File.ReadAllText(File("com.prisaro.prilero.cfg"));
        foreach (PropertyInfo entry in typeof(PluginSettings).GetProperties().Where(x => typeof(ConfigEntryBase).IsAssignableFrom(x.PropertyType)))
            Assert.Contains("\n" + ((ConfigEntryBase)entry.GetValue(Prilero.Settings)).Definition.Key + " = ", cfg);
    }

    [Fact]
    public void PolicyFileEditTakesEffectAndABadOneIsRefused()
    {
        Start();
        // With no policy file, Resin has no shiny membership.
        Assert.False(Shiny("Resin"));
        System.IO.File.WriteAllText(File("com.prisaro.prilero.categories.xml"), Policy(2, "<member category=\"shiny\"/>"));
        Assert.True(Until(() => Shiny("Resin")), Log);
        Assert.Contains("Local category policy accepted: revision 2", Log);

        // Unparseable XML; the plug-in has to log a refusal and keep revision 2 in force.
        System.IO.File.WriteAllText(File("com.prisaro.prilero.categories.xml"), "<policy");
        Assert.True(Until(() => Log.Contains("last accepted policy retained")), Log);
        // A short extra wait, so a late reload of the bad file would have had time to drop the
        // membership.
        game.Wait(0.5f);
        Assert.True(Shiny("Resin"));
    }

    [Fact]
    public void ServerSharesPolicyAssignmentsAndStageAndAClientWaitsForThem()
    {
        // The plug-in serves: a client with PRILERO 1.0.0 joins and gets what the server sends on its connection.
        Start(Policy(2, "<add category=\"shiny\"/>"));
        // Server value for a shared setting; the client later sees 30 in force while its own file
        // keeps 50.
        Prilero.Settings.MaximumRange.Value = 30;
        var sent = new List<ZPackage>();
        // The far end records every sync package the server sends on this connection, to be
        // replayed to the client half of the test.
        ZRpc client = Connect(ZNet.instance, "client", far => far.Register<ZPackage>(SyncRpc, (_, package) => sent.Add(package)));
        client.Invoke("ServerSync VersionCheck", Package("com.prisaro.prilero", "1.0.0", "1.0.0"));
        client.Invoke("PeerInfo", Package(42L, "Bjorn"));
        Assert.Contains("Bjorn joined with PRILERO 1.0.0, which can't read this server's categories file", Log);
        // Gives the server time to push its policy, stage and settings before the packages are
        // copied.
        game.Wait(1.5f);
        Assert.NotEmpty(sent);

        // The same plug-in then joins as a client, with another local policy, and is played what the server sent: it waits for it.
        ZPackage[] served = sent.ToArray();
        // Destroying the server's ZNet lets the same plug-in come up again as a client.
        UnityEngine.Object.DestroyImmediate(ZNet.instance.gameObject);
        // Local policy revision 3 has no assignment, so a shiny Resin later can only come from the
        // server's policy.
        System.IO.File.WriteAllText(File("com.prisaro.prilero.categories.xml"), Policy(3, ""));
        Prilero.Settings.MaximumRange.Value = 50;
        ZNet.IsSinglePlayer = false;
        // The object is inactive while the component is added, so m_isServer is already false when
        // Unity runs Awake on activation.
        var body = new GameObject("ZNet");
        body.SetActive(false);
        body.AddComponent<ZNet>().m_isServer = false;
        body.SetActive(true);
        string advertised = null;
        // On connection the client sends its VersionCheck; the handler keeps only the first
        // string, the plug-in id.
        ZRpc server = Connect(ZNet.instance, "server", far => far.Register<ZPackage>("ServerSync VersionCheck", (_, package) => advertised = package.ReadString()));
        Assert.Equal("com.prisaro.prilero", advertised);
        game.Wait(1f);
        // Before any sync arrives the client is not managed, has no ready evidence and does not
        // classify Resin as shiny.
        Assert.False(Prilero.ManagedClient || Prilero.ClassificationEvidenceReady || Shiny("Resin"));

        // Replays the server's packages in the order they were sent, followed by the server's peer
        // info.
        foreach (ZPackage package in served) server.Invoke(SyncRpc, package);
        server.Invoke("PeerInfo", Package(1L, "Server"));
        Assert.True(Until(() => Prilero.PolicyFromServer && Shiny("Resin")), Log);
        // stages is a private field, read by reflection to check that the server's stage reached
        // Ready.
        var stages = (StageStateHost)typeof(Plugin).GetField("stages", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Prilero);
        Assert.Equal(ServerStageCondition.Ready, stages.Current.Condition);
        // The server's shared settings are in force; the file keeps the client's own.
        Assert.Equal(30, Prilero.Settings.MaximumRange.Value);
        Assert.Contains("MaximumRange = 50", System.IO.File.ReadAllText(File("com.prisaro.prilero.cfg")));
    }

    [Fact]
    public void ClientSettingsRequestIsCheckedOnTheServer()
    {
        Start();
        var sent = new List<ZPackage>();
        ZRpc client = Connect(ZNet.instance, "client", far => far.Register<ZPackage>(SyncRpc, (_, package) => sent.Add(package)));
        client.Invoke("PeerInfo", Package(42L, "Bjorn"));
        // Builds a settings request for AllowCleanup whose declared type and value the test
        // varies.
        ZPackage Request(Type type, object value) => Package((byte)1, 1, "Server", "AllowCleanup", type.AssemblyQualifiedName, value);

        // Declaring int for a bool entry is rejected before any value is applied.
        client.Invoke(SyncRpc, Request(typeof(int), 0));
        Assert.Contains("Client settings request rejected: Settings entry type mismatch.", Log);
        client.Invoke(SyncRpc, Request(typeof(bool), false));
        Assert.True(Prilero.Settings.AllowCleanup.Value); // well formed, but the settings are locked to admins

        // The connection's socket host name is "client", so this makes the sending peer an admin.
        ZNet.instance.m_adminList.Add("client");
        // Counts the packages sent before, so the growth after the accepted change shows the
        // server sent something out.
        int before = sent.Count;
        client.Invoke(SyncRpc, Request(typeof(bool), false));
        Assert.False(Prilero.Settings.AllowCleanup.Value);
        game.Wait(0.1f);
        Assert.True(sent.Count > before);
    }

    [Fact]
    public void RuleWriteToAChestAnotherPeerOwnsIsSentCheckedWrittenAndAnswered()
    {
        Start();
        Container lumber = game.Chests.Single(x => x.m_name == "Lumber");
        ZDO zdo = ChestRuleStore.View(lumber).GetZDO();
        // Keeps this peer's owner id so the chest can be handed back to it to play the owner.
        long here = zdo.GetOwner();
        RuleWriteChannel channel = Prilero.RuleWrites;

        // Peer 99 owns the chest: the edit is sent to it and nothing changes here.
        zdo.SetOwner(99);
        // Adds materials to a chest whose saved payload is empty; with another owner the edit is
        // only sent.
        ChestRuleResult result = Prilero.ChestRules.TryEdit(lumber, "", new ChestRuleEdit(["materials"], [], []));
        Assert.True(result.Sent);
        Assert.Equal("", ChestRuleStore.Payload(lumber));
        // The pending write the channel holds for this chest: its request id, the payload it saw
        // and the payload it wants.
        RuleWritePending<ZDOID> pending = channel.Waiting(zdo.m_uid);

        // The test plays the owner: the routed request reaches the owner's channel, which checks, writes and answers.
        zdo.SetOwner(here);
        var replies = new List<byte[]>();
        // Captures the owner's replies as raw bytes so they can be decoded here and fed back
        // later.
        ZRoutedRpc.instance.Register<ZPackage>(RuleWriteChannel.ReplyName, (_, package) => replies.Add(package.GetArray()));
        // Sends a request to this peer's own routed id and reads the last reply right away, so it
        // needs the reply recorded before InvokeRoutedRPC returns.
        RuleWriteOutcome Ask(RuleWriteRequest request)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.m_id, RuleWriteChannel.RequestName, zdo.m_uid, new ZPackage(RuleWriteCodec.Encode(request)));
            Assert.True(RuleWriteCodec.TryDecodeReply(replies[^1], out _, out RuleWriteOutcome outcome));
            return outcome;
        }
        // Before matches the stored payload and sender 7 is accepted, so the owner writes the
        // pending value.
        Assert.Equal(RuleWriteOutcome.Accepted, Ask(RuleWriteRequest.WriteRule(pending.RequestId, 7, pending.Before, pending.Value)));
        Assert.Equal(pending.Value, ChestRuleStore.Payload(lumber));
        // A later request from sender 1234 is answered NoAccess and the payload stays as written.
        Assert.Equal(RuleWriteOutcome.NoAccess, Ask(RuleWriteRequest.WriteRule(pending.RequestId + 1, 1234, pending.Value, "")));
        Assert.Equal(pending.Value, ChestRuleStore.Payload(lumber));

        // The owner's answer reaches the asking peer and settles its edit.
        zdo.SetOwner(99);
        RuleWriteSettled<ZDOID>? settled = null;
        channel.Settled += x => settled = x;
        // OnReply is private and is invoked by reflection with sender 99 and the first reply, the
        // Accepted one.
        typeof(RuleWriteChannel).GetMethod("OnReply", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(channel, [99L, new ZPackage(replies[0])]);
        Assert.Equal(RuleWriteOutcome.Accepted, settled?.Outcome);
    }

    [Fact]
    public void JotunnItemsGetTheirModAsOrigin()
    {
        Start();
        GameObject arrow = ObjectDB.instance.GetItemPrefab("ArrowWood");
        // Registers ArrowWood as an item of a Jotunn mod with plug-in id test.arrowmod.
        Assert.True(Jotunn.Managers.ItemManager.Instance.AddItem(new CustomItem(arrow, new BepInPlugin("test.arrowmod", "Arrow mod", "1.0.0"))));
        // Invalidating the catalog makes classification build again, after which ArrowWood's
        // facets must name the mod.
        Prilero.InvalidateLoadedCatalog();
        Assert.True(Until(() => Prilero.ResolveCategories("ArrowWood")?.Facets.Any(x => x.Value == "test.arrowmod") == true), Log);
    }
}
