using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PRILERO.Core.Policy;
using ServerSync;
using UnityEngine;

namespace PRILERO.Networking;

// Records what each client reported in the version handshake and warns admins about clients an
// authoritative policy leaves without assignments. A warning is guidance, never a kick.
[HarmonyPatch]
internal static class ClientVersions
{
    private sealed class Reported
    {
        internal string Version = "";
    }

    // Weak keys: entries go away with their connections.
    private static readonly ConditionalWeakTable<ZRpc, Reported> versions = new();

    /// <summary>
    /// Throws at patch time if the method with this signature is absent, instead of patching
    /// nothing.
    /// </summary>
    private static MethodBase TargetMethod() =>
        AccessTools.DeclaredMethod(typeof(VersionCheck), "CheckVersion",
            new[] { typeof(ZRpc), typeof(ZPackage), typeof(Action<ZRpc, ZPackage>) })
        ?? throw new MissingMethodException(nameof(VersionCheck), "CheckVersion");

    // Read-only peek at the client's serialized handshake. The original handler will deserialize
    // the same bytes; any malformed package is the original handler's to crash on, and whatever
    // this prefix already recorded is then only a harmless hint.
    [HarmonyPriority(Priority.First)]
    private static void Prefix(ZRpc rpc, ZPackage pkg)
    {
        // Only a server records versions.
        if (rpc == null || pkg == null || ZNet.instance == null || !ZNet.instance.IsServer())
            return;
        var start = pkg.GetPos();
        try
        {
            // Handshakes with another identifier are ignored. The second string is skipped and the
            // third is taken as the version.
            if (pkg.ReadString() != "com.prisaro.prilero")
                return;
            pkg.ReadString();
            var version = pkg.ReadString();
            // ConditionalWeakTable.Add throws on an existing key, so a repeated handshake on the
            // same connection replaces the entry.
            versions.Remove(rpc);
            versions.Add(rpc, new Reported { Version = version });
        }
        catch (Exception e) when (e is System.IO.IOException or ArgumentException or ObjectDisposedException)
        {
            // A malformed package is the original handler's to crash on, not ours.
        }
        finally
        {
            pkg.SetPos(start);
        }
    }

    /// <summary>
    /// Null when no handshake with this mod's identifier was recorded for the connection.
    /// </summary>
    internal static string Of(ZRpc rpc) =>
        rpc != null && versions.TryGetValue(rpc, out var reported) ? reported.Version : null;

    internal static void Joined(ZNet net, ZRpc rpc, CategoryPolicy served, BepInEx.Logging.ManualLogSource log)
    {
        // Warnings apply only to schema 2 and above.
        if (served == null || served.Schema < 2)
            return;
        foreach (var peer in net.GetPeers())
            if (peer.m_rpc == rpc)
            {
                Warn(peer, served, true, log);
                break;
            }
    }

    internal static void Changed(ZNet net, CategoryPolicy served, BepInEx.Logging.ManualLogSource log)
    {
        if (served.Schema < 2)
            return;
        foreach (var peer in net.GetPeers())
            Warn(peer, served, false, log);
    }

    private static void Warn(ZNetPeer peer, CategoryPolicy served, bool joined, BepInEx.Logging.ManualLogSource log)
    {
        // Peers without a connection or with a zero uid get no warning.
        if (peer?.m_rpc == null || peer.m_uid == 0)
            return;
        // A null reported version is passed on as is; a null result means there is nothing to warn
        // about.
        var warning = PolicyReaders.OlderClientWarning(
            string.IsNullOrEmpty(peer.m_playerName) ? "A player" : peer.m_playerName, Of(peer.m_rpc), served.Schema, joined);
        if (warning != null)
            log.LogWarning(warning);
    }
}
