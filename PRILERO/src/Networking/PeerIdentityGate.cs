/*
 * Holds one current rpc object and accepts only that exact reference; Replace requires non-null,
 * and Clear makes it accept nothing.
 */
using System;

namespace PRILERO.Networking;

internal sealed class PeerIdentityGate
{
    private object current;

    public void Replace(object rpc)
    {
        current = rpc ?? throw new ArgumentNullException(nameof(rpc));
    }

    public void Clear() => current = null;

    public bool Accepts(object rpc) => current != null && ReferenceEquals(current, rpc);
}
