namespace PRILERO.Networking;

// ServerSync advertises the active server and treats the inbound ZRpc as its identity.
// This is the mod's opaque connection object, not Steam identity or authority.
internal sealed class PeerIdentityGate
{
    private object current;
    /// <summary>
    /// Accepts only the exact connection object later, compared by reference; null is refused so
    /// Accepts cannot match a cleared gate.
    /// </summary>
    public void Replace(object rpc) => current = rpc ?? throw new System.ArgumentNullException(nameof(rpc));
    public void Clear() => current = null;
    public bool Accepts(object rpc) => current is not null && ReferenceEquals(current, rpc);
}
