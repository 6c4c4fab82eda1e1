// Stand-in for Valheim's ZNet and ZNetPeer (the session: server or client, peers, admins), written from the plug-in's calls.
// The start adds ZNet to a GameObject; its Awake starts the world (ZDOMan and ZRoutedRpc). In one process the local
// player is the server and has no peers unless someone connects a ZRpc pair through OnNewConnection.
using System.Runtime.CompilerServices;

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName = "";

    public ZNetPeer(ZRpc rpc) => m_rpc = rpc;
}

public class ZNet : UnityEngine.MonoBehaviour
{
    public struct PlayerInfo
    {
        public ZDOID m_characterID;
    }

    public static ZNet instance;

    /// <summary>A world played alone, not opened to others.</summary>
    public static bool IsSinglePlayer { get; set; }

    private static long s_lastSession;

    /// <summary>Set before Awake (on an inactive GameObject) for a client session.</summary>
    public bool m_isServer = true;
    public bool m_isDedicated;
    /// <summary>Host names (platform ids) of the admins.</summary>
    public List<string> m_adminList = new();
    private readonly List<ZNetPeer> m_peers = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        long session = ++s_lastSession;
        new ZDOMan(session);
        new ZRoutedRpc(session);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.Stop();
        ZRoutedRpc.instance = null;
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;

    public List<ZNetPeer> GetPeers() => m_peers;

    /// <summary>A client's connection to its server; null on the server.</summary>
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();

    public ZRpc GetServerRPC() => GetServerPeer()?.m_rpc;

    /// <summary>The players in the world, with their character's ZDO id.</summary>
    public List<PlayerInfo> GetPlayerList()
        => Player.GetAllPlayers().Select(p => new PlayerInfo
        {
            m_characterID = p.GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? ZDOID.None,
        }).ToList();

    public List<string> GetAdminList() => m_adminList;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public bool LocalPlayerIsAdminOrHost() => m_isServer || IsAdmin(UserInfo.GetLocalUser().UserId.ToString());

    /// <summary>A new connection: it joins the peers, and both ends exchange who they are ("PeerInfo").</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        var info = new ZPackage();
        info.Write(ZDOMan.GetSessionID());
        info.Write(Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : UserInfo.GetLocalUser().Name);
        peer.m_rpc.Invoke("PeerInfo", info);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.FirstOrDefault(p => p.m_rpc == rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        peer.m_rpc.m_remote = null;
    }

    /// <summary>Leaves the world: every peer is disconnected.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
    }
}
