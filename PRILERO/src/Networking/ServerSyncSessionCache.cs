/*
 * Reaches into ServerSync's private fields by reflection: the config-value fragment cache, its
 * expiration list, and the static field holding the RPC currently being handled. The constructor
 * throws NotSupportedException if any field is missing or if the RPC field is not a static ZRpc.
 * An incompatible ServerSync therefore fails at construction rather than at first use.
 */
namespace PRILERO.Networking;

internal sealed class ServerSyncSessionCache
{
    private readonly System.Collections.IDictionary fragments;
    private readonly System.Collections.IList expirations;
    private readonly System.Reflection.FieldInfo incomingRpc;
    /// <summary>
    /// Reads the static field on each access, so it returns whichever RPC ServerSync is handling at
    /// that moment, or null.
    /// </summary>
    public ZRpc IncomingRpc => incomingRpc.GetValue(null) as ZRpc;

    public ServerSyncSessionCache(ServerSync.ConfigSync sync)
    {
        fragments = HarmonyLib.AccessTools.Field(typeof(ServerSync.ConfigSync), "configValueCache")
                    ?.GetValue(sync) as System.Collections.IDictionary
                    ?? throw new System.NotSupportedException("Pinned ServerSync fragment-cache contract is unavailable.");
        expirations = HarmonyLib.AccessTools.Field(typeof(ServerSync.ConfigSync), "cacheExpirations")
                      ?.GetValue(sync) as System.Collections.IList
                      ?? throw new System.NotSupportedException("Pinned ServerSync cache-expiration contract is unavailable.");
        incomingRpc = HarmonyLib.AccessTools.Field(
                          HarmonyLib.AccessTools.Inner(typeof(ServerSync.ConfigSync), "SnatchCurrentlyHandlingRPC"),
                          "currentRpc")
                      ?? throw new System.NotSupportedException("Pinned ServerSync routed-message ingress contract is unavailable.");
        if (incomingRpc.FieldType != typeof(ZRpc) || !incomingRpc.IsStatic)
            throw new System.NotSupportedException("Pinned ServerSync routed-message ingress type is incompatible.");
    }

    public void Clear()
    {
        // Empties the fragment cache and the expiration list in one call.
        fragments.Clear(); expirations.Clear();
    }
}
