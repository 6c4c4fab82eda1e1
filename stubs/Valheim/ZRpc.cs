// Stand-in for Valheim's ZRpc (remote calls over one connection), written from the plug-in's calls.
// Arguments really travel as ZPackage bytes and are read back by the handler's parameter types.
using UnityEngine;

/// <summary>The connection a ZRpc talks over; here only its host name.</summary>
public class ZSocket
{
    private readonly string m_hostName;

    public ZSocket(string hostName) => m_hostName = hostName;

    public string GetHostName() => m_hostName;
}

public class ZRpc
{
    private readonly ZSocket m_socket;
    private readonly Dictionary<int, RpcMethod> m_functions = new();

    /// <summary>The ZRpc at the other end of the connection, in this process; Invoke delivers there. Null: nobody listens.</summary>
    public ZRpc m_remote;

    public ZRpc(ZSocket socket) => m_socket = socket;

    public ZSocket GetSocket() => m_socket;

    public void Register(string name, Action<ZRpc> f) => Add(name, new RpcMethod(Type.EmptyTypes, (rpc, a) => f((ZRpc)rpc)));
    public void Register<T>(string name, Action<ZRpc, T> f) => Add(name, new RpcMethod(new[] { typeof(T) }, (rpc, a) => f((ZRpc)rpc, (T)a[0])));

    private void Add(string name, RpcMethod method) => m_functions[name.GetStableHashCode()] = method;

    /// <summary>Sends the call: its arguments are written to a package and the other end's handler reads them back.</summary>
    public void Invoke(string method, params object[] parameters)
    {
        var package = new ZPackage();
        RpcMethod.Write(package, parameters);
        m_remote?.Receive(method.GetStableHashCode(), new ZPackage(package.GetArray()));
    }

    private void Receive(int hash, ZPackage package)
    {
        if (m_functions.TryGetValue(hash, out RpcMethod method)) method.Call(this, package);
    }
}

/// <summary>A registered handler: the parameter types it reads and the call.</summary>
internal sealed class RpcMethod
{
    private readonly Type[] m_types;
    private readonly Action<object, object[]> m_call;

    internal RpcMethod(Type[] types, Action<object, object[]> call)
    {
        m_types = types;
        m_call = call;
    }

    /// <summary>Reads the arguments and calls the handler; a handler's exception is logged, as the game's loop does.</summary>
    internal void Call(object from, ZPackage package)
    {
        try
        {
            m_call(from, m_types.Select(t => Read(package, t)).ToArray());
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    internal static void Write(ZPackage package, object[] values)
    {
        foreach (object value in values)
            switch (value)
            {
                case int v: package.Write(v); break;
                case uint v: package.Write(v); break;
                case long v: package.Write(v); break;
                case ulong v: package.Write(v); break;
                case float v: package.Write(v); break;
                case double v: package.Write(v); break;
                case bool v: package.Write(v); break;
                case byte v: package.Write(v); break;
                case string v: package.Write(v); break;
                case byte[] v: package.Write(v); break;
                case ZPackage v: package.Write(v); break;
                case ZDOID v: package.Write(v); break;
                case Vector3 v: package.Write(v); break;
                case Quaternion v: package.Write(v); break;
                default: throw new NotSupportedException("RPC argument of type " + (value?.GetType().Name ?? "null"));
            }
    }

    private static object Read(ZPackage package, Type type)
    {
        if (type == typeof(int)) return package.ReadInt();
        if (type == typeof(uint)) return package.ReadUInt();
        if (type == typeof(long)) return package.ReadLong();
        if (type == typeof(ulong)) return package.ReadULong();
        if (type == typeof(float)) return package.ReadSingle();
        if (type == typeof(double)) return package.ReadDouble();
        if (type == typeof(bool)) return package.ReadBool();
        if (type == typeof(byte)) return package.ReadByte();
        if (type == typeof(string)) return package.ReadString();
        if (type == typeof(byte[])) return package.ReadByteArray();
        if (type == typeof(ZPackage)) return package.ReadPackage();
        if (type == typeof(ZDOID)) return package.ReadZDOID();
        if (type == typeof(Vector3)) return package.ReadVector3();
        if (type == typeof(Quaternion)) return package.ReadQuaternion();
        throw new NotSupportedException("RPC parameter of type " + type.Name);
    }
}

/// <summary>Delivers calls addressed to a session (peer) id. One process holds one session: calls to it or to Everybody run
/// here at once, with this session as the sender; calls to other ids have no peer here to reach (m_elsewhere sees them).</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public long m_id;
    private readonly Dictionary<int, RpcMethod> m_functions = new();

    public ZRoutedRpc(long id)
    {
        instance = this;
        m_id = id;
    }

    public void Register<T>(string name, Action<long, T> f) => Add(name, new RpcMethod(new[] { typeof(T) }, (s, a) => f((long)s, (T)a[0])));
    public void Register<T, U>(string name, Action<long, T, U> f)
        => Add(name, new RpcMethod(new[] { typeof(T), typeof(U) }, (s, a) => f((long)s, (T)a[0], (U)a[1])));

    private void Add(string name, RpcMethod method) => m_functions[name.GetStableHashCode()] = method;

    /// <summary>Calls addressed to a session that is not here, with their packed arguments (target, method, package):
    /// how a test sees what another peer would get, and plays that peer.</summary>
    public Action<long, string, ZPackage> m_elsewhere;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != m_id && targetPeerID != Everybody)
        {
            var away = new ZPackage();
            RpcMethod.Write(away, parameters);
            m_elsewhere?.Invoke(targetPeerID, methodName, new ZPackage(away.GetArray()));
            return;
        }
        Deliver(m_id, methodName, parameters);
    }

    /// <summary>A call from the session sender arrives here: its arguments are packed and read back by the handler.</summary>
    public void Deliver(long sender, string methodName, params object[] parameters)
    {
        var package = new ZPackage();
        RpcMethod.Write(package, parameters);
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out RpcMethod method))
            method.Call(sender, new ZPackage(package.GetArray()));
    }
}
