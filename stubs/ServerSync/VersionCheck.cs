// Stand-in for ServerSync's VersionCheck, written from the plug-in's calls (ClientVersions patches CheckVersion;
// ServerPrileroProbe reads versionChecks and ReceivedCurrentVersion; ServerSyncVersionAdvertisement writes the payload).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;

namespace ServerSync;

/// <summary>A mod's versions, told to each new connection as the "ServerSync VersionCheck" RPC with the payload
/// (name, minimum required version, current version); the other side's versions for the same name are kept.</summary>
[PublicAPI]
internal class VersionCheck
{
    private const string RpcName = "ServerSync VersionCheck";

    // One check per name: a newer one (a reloaded plug-in) takes the place of an older one.
    private static readonly List<VersionCheck> versionChecks = new();

    public readonly string Name;
    public string CurrentVersion = "";
    public string MinimumRequiredVersion = "";
    /// <summary>Only a check whose mod is required tells its versions to new connections; a mod that is not required
    /// sends them itself where it wants to (ServerSyncVersionAdvertisement).</summary>
    public bool ModRequired;

    /// <summary>The current version the other side of the latest connection sent; null until it arrives.</summary>
    private string? ReceivedCurrentVersion;

    public VersionCheck(string name)
    {
        Name = name;
        versionChecks.RemoveAll(check => check.Name == name);
        versionChecks.Add(this);
    }

    /// <summary>A new connection (ZNet.OnNewConnection, through ConfigSync's patch): a client forgets what an earlier
    /// server sent; the RPC is registered; required mods tell their versions.</summary>
    internal static void Connected(ZNet net, ZNetPeer peer)
    {
        if (!net.IsServer()) Forget();
        peer.m_rpc.Register<ZPackage>(RpcName, (rpc, package) => CheckVersion(rpc, package, null));
        foreach (VersionCheck check in versionChecks.Where(check => check.ModRequired))
        {
            var package = new ZPackage();
            package.Write(check.Name);
            package.Write(check.MinimumRequiredVersion);
            package.Write(check.CurrentVersion);
            peer.m_rpc.Invoke(RpcName, package);
        }
    }

    /// <summary>The connection to the server is gone.</summary>
    internal static void Forget()
    {
        foreach (VersionCheck check in versionChecks) check.ReceivedCurrentVersion = null;
    }

    /// <summary>The other side's versions for one name: the check with that name keeps the current version. The
    /// minimum is read past (nothing here refuses a connection), and <paramref name="next"/>, a handler for names this
    /// copy of ServerSync does not know, is unused: one copy registers the RPC in this process.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void CheckVersion(ZRpc rpc, ZPackage pkg, Action<ZRpc, ZPackage>? next)
    {
        string name = pkg.ReadString();
        pkg.ReadString();
        string current = pkg.ReadString();
        VersionCheck? check = versionChecks.Find(c => c.Name == name);
        if (check != null) check.ReceivedCurrentVersion = current;
    }
}
