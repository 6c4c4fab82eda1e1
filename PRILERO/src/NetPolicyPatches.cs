using HarmonyLib;

namespace PRILERO;

/// <summary>
/// Ties the plugin's world and connection lifecycle to the game's network
/// object: world start and stop, each new connection, the server's peer
/// info, and the loss of the server peer on a client.
/// </summary>
internal static class NetPolicyPatches
{
   /// <summary>
   /// Both prefixes patch OnNewConnection; Priority.First makes StartConnection run before the
   /// Priority.Last advertisement, so the advertisement always finds the connection already
   /// started.
   /// </summary>
   [HarmonyPatch(typeof(ZNet), "OnNewConnection"), HarmonyPriority(Priority.First), HarmonyPrefix]
   private static void Reconnecting(ZNet __instance, ZNetPeer peer)
   {
      Plugin.Instance?.StartConnection(__instance, peer);
   }

   // The compatibility advertisement must precede the game's first config
   // or RPC on the peer, so it runs as a prefix of the new connection.
   [HarmonyPatch(typeof(ZNet), "OnNewConnection"), HarmonyPriority(Priority.Last), HarmonyPrefix]
   static void AdvertiseVersion(ZNet __instance, ZNetPeer peer)
   {
      Plugin.Instance?.AdvertiseClientVersion(__instance, peer);
   }

   [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo"), HarmonyPostfix]
   static void PeerInfo(ZNet __instance, ZRpc rpc)
   {
      Plugin.Instance?.ServerPeerInfo(__instance, rpc);
   }

   /// <summary>
   /// A postfix, so the world starts only after the game's network object has finished its own
   /// Awake.
   /// </summary>
   [HarmonyPatch(typeof(ZNet), "Awake"), HarmonyPriority(Priority.First), HarmonyPostfix]
   static void WorldStarted(ZNet __instance) => Plugin.Instance?.StartWorld(__instance);

   /// <summary>
   /// EndWorld is reached from both Shutdown and OnDestroy, so it can run twice for the same world.
   /// </summary>
   [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown)), HarmonyPrefix]
   static void WorldStopping(ZNet __instance) => Plugin.Instance?.EndWorld(__instance);

   [HarmonyPatch(typeof(ZNet), "OnDestroy"), HarmonyPrefix]
   static void WorldDestroyed(ZNet __instance) => Plugin.Instance?.EndWorld(__instance);

   [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect)), HarmonyPrefix]
   static void PeerDisconnected(ZNet __instance, ZNetPeer peer)
   {
      // Only a client losing its joined server's peer ends the world; other disconnects, and every
      // disconnect on the server, leave it running.
      if(!__instance.IsServer() && (Plugin.Instance?.IsActiveServerPeer(peer) ?? false)) Plugin.Instance.EndWorld(__instance);
   }
}

/// <summary>
/// Patches ServerSync's inbound server-config RPC entry so it only accepts a
/// config from the peer this client is actually joined to.
/// </summary>
[HarmonyPatch(typeof(ServerSync.ConfigSync), "RPC_FromServerConfigSync")]
static class ServerPolicyRpcGuard
{
   [HarmonyPrefix]
   static bool FromCurrentServer(ServerSync.ConfigSync __instance, ZRpc rpc)
   {
      // Other mods' ConfigSync instances pass through to ServerSync untouched.
      if(__instance.Name != "com.prisaro.prilero") return true;
      // Returning false skips ServerSync's handler, so a config from any connection but the joined
      // server is dropped, and so is every config while no plugin instance exists.
      return Plugin.Instance?.IsServerConnection(rpc) ?? false;
   }
}

[HarmonyPatch(typeof(ServerSync.ConfigSync), "RPC_FromOtherClientConfigSync")]
static class ServerPolicyRoutedGuard
{
   [HarmonyPrefix]
   static bool FromCurrentSession(ServerSync.ConfigSync __instance, long sender)
   {
      // The managed server accepts routed client configs; a client accepts them only when the
      // sender is its server.
      if(__instance.Name != "com.prisaro.prilero" || (Plugin.Instance?.IsManagedServer ?? false)) return true;
      return Plugin.Instance?.IsServerSender(sender) ?? false;
   }
}

[HarmonyPatch(typeof(ServerSync.ConfigSync), "HandleConfigSyncRPC")]
static class ServerSettingsAcceptedPatch
{
   [HarmonyPrefix]
   static bool Before(ServerSync.ConfigSync __instance, long sender, ZPackage package, bool clientUpdate, out long? __state)
   {
      __state = null;
      // Only client-originated updates arriving on the managed server are captured; everything
      // else runs unchanged with a null state.
      if(__instance.Name != "com.prisaro.prilero" || !clientUpdate || Plugin.Instance?.IsManagedServer != true) return true;
      __state = Plugin.Instance.CaptureSettingsUpdate(sender, package);
      // A null capture skips ServerSync's handler and so refuses the update. The postfix still
      // runs, so CompleteSettingsUpdate also sees refusals and pass-through calls, with a null
      // state.
      return __state.HasValue;
   }

   [HarmonyPostfix]
   static void After(ServerSync.ConfigSync __instance, bool __result, long? __state)
   {
      if(__instance.Name == "com.prisaro.prilero") Plugin.Instance?.CompleteSettingsUpdate(__state, __result);
   }
}

/// <summary>
/// Whenever BepInEx serializes any entry's TOML value (every rewrite of the
/// file), ask the plugin first whether the entry is one of PRILERO's own
/// shared entries holding a server-delivered value. If it is, the local
/// pre-join backup is serialized instead, so the file on disk always reflects
/// what THIS client would do on its own server-less. Every third-party mod's
/// entries return false from PreserveLocal and serialize exactly as they
/// would in the absence of this patch. Runs at top priority so no other mod's
/// formatting logic runs first on the wrong value.
/// </summary>
[HarmonyPatch(typeof(BepInEx.Configuration.ConfigEntryBase), nameof(BepInEx.Configuration.ConfigEntryBase.GetSerializedValue))]
static class LocalSharedSettingsSavePatch
{
   [HarmonyPrefix, HarmonyPriority(Priority.First)]
   static bool PreserveLocal(BepInEx.Configuration.ConfigEntryBase __instance, ref string __result)
   {
      var plugin = Plugin.Instance;
      if(plugin == null || !plugin.TrySerializeLocalShared(__instance, out var localValue)) return true;
      __result = localValue;
      // Skipping BepInEx's own serializer writes the returned string to the file verbatim.
      return false;
   }
}
