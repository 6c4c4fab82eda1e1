// Stand-in for ServerSync's ConfigSync, written from the plug-in's calls (PluginSettings, the Networking hosts,
// Plugin.Awake's reflected Broadcast, ServerSyncSessionCache, NetPolicyPatches) and from the package layout that
// ServerSyncSettingsBridge.ValidateRequest reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;

namespace ServerSync;

/// <summary>
/// A mod's synchronized settings and custom values. The server (and a game played alone, or not joined yet) is the
/// source of truth: it sends its values to each new connection and each change to every peer, over the peer's ZRpc as
/// "&lt;Name&gt; ConfigSync". A client takes the server's values, keeping its own in LocalBaseValue (put back when it
/// leaves), and sends its own changes to the server, which applies them and sends them on to every peer. Those also
/// travel on the peer's ZRpc (the game stand-in's ZRoutedRpc reaches no other peer) and enter
/// RPC_FromOtherClientConfigSync with that peer's uid. Connections are followed by Harmony patches on ZNet.
/// <para>Package: [byte flags: 0 whole, 1 partial][int count], then per value [string section][string key][string type]
/// [value]. A custom value has section "Internal" and its identifier as key. The type is assembly-qualified; an enum over
/// int travels as int. bool, int, float and string values are written as such, others as their .cfg text
/// (TomlTypeConverter). Over 10 000 bytes the package goes as [byte 4][byte[] deflated package]; over 250 000 bytes
/// that is cut into fragments [byte 2][long id][int index][int count][byte[] part].</para>
/// </summary>
[PublicAPI]
internal class ConfigSync
{
    private const byte Partial = 1, Fragment = 2, Deflated = 4;
    private const int CompressAbove = 10000, FragmentSize = 250000;
    private const string InternalSection = "Internal";
    private static readonly long FragmentLifetime = TimeSpan.FromSeconds(60).Ticks;
    private static readonly FieldInfo DescriptionField = AccessTools.Field(typeof(ConfigEntryBase), "<Description>k__BackingField");

    // One ConfigSync per name: a newer one (a reloaded plug-in) takes the place of an older one.
    private static readonly List<ConfigSync> configSyncs = new();

    public readonly string Name;
    private readonly VersionCheck versionCheck;
    private readonly List<OwnConfigEntryBase> allConfigs = new();
    private readonly List<CustomSyncedValueBase> allCustomValues = new();
    // On a client: the last value the server sent for each entry and custom value.
    private readonly Dictionary<object, object?> serverValues = new();
    // Fragments of packages still arriving, by package id, and when each id is given up: (ticks, id).
    private readonly Dictionary<long, SortedDictionary<int, byte[]>> configValueCache = new();
    private readonly List<KeyValuePair<long, long>> cacheExpirations = new();
    private OwnConfigEntryBase? lockingConfig;
    private ZRpc? serverRpc;
    private bool applying;

    static ConfigSync()
    {
        var harmony = new Harmony("ServerSync");
        harmony.Patch(AccessTools.DeclaredMethod(typeof(ZNet), nameof(ZNet.OnNewConnection)), new HarmonyMethod(typeof(ConfigSync), nameof(Connected)));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(ZNet), nameof(ZNet.Disconnect)), new HarmonyMethod(typeof(ConfigSync), nameof(Disconnecting)));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(ZNet), "OnDestroy"), new HarmonyMethod(typeof(ConfigSync), nameof(NetDestroyed)));
    }

    public ConfigSync(string name)
    {
        Name = name;
        versionCheck = new VersionCheck(name);
        configSyncs.RemoveAll(sync => sync.Name == name);
        configSyncs.Add(this);
    }

    /// <summary>True while a client applies values that came from the server.</summary>
    public static bool ProcessingServerUpdate { get; private set; }

    public string? DisplayName { get; set; }
    public string CurrentVersion { get => versionCheck.CurrentVersion; set => versionCheck.CurrentVersion = value; }
    public string MinimumRequiredVersion { get => versionCheck.MinimumRequiredVersion; set => versionCheck.MinimumRequiredVersion = value; }
    public bool ModRequired { get => versionCheck.ModRequired; set => versionCheck.ModRequired = value; }

    /// <summary>False on a client from the server's first package until it leaves that server.</summary>
    public bool IsSourceOfTruth { get; private set; } = true;

    /// <summary>A client has applied the server's whole package.</summary>
    public bool InitialSyncDone { get; private set; }

    /// <summary>Raised with the new IsSourceOfTruth.</summary>
    public event Action<bool>? SourceOfTruthChanged;

    private string RpcName => Name + " ConfigSync";

    // While the lock's value is true, only admins change synchronized values.
    private bool IsLocked => lockingConfig != null && Convert.ToBoolean(lockingConfig.BaseConfig.BoxedValue);

    /// <summary>Synchronizes the entry as the lock: while its value is true, only admins change synchronized values. A
    /// ConfigSync has one lock; a second is refused.</summary>
    public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
    {
        if (this.lockingConfig != null) throw new InvalidOperationException($"{Name} already has a locking entry.");
        SyncedConfigEntry<T> synced = AddConfigEntry(lockingConfig);
        this.lockingConfig = synced;
        return synced;
    }

    public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
    {
        var synced = new SyncedConfigEntry<T>(configEntry);
        // The entry's description tags carry its OwnConfigEntryBase. Tags are read-only, so the entry gets a copy of
        // its description; a description shared with other entries stays as it is.
        ConfigDescription description = configEntry.Description;
        DescriptionField.SetValue(configEntry, new ConfigDescription(description.Description, description.AcceptableValues,
            description.Tags.Append(synced).ToArray()));
        configEntry.SettingChanged += (_, _) => Changed(synced);
        allConfigs.Add(synced);
        return synced;
    }

    /// <summary>Called by the CustomSyncedValueBase constructor.</summary>
    public void AddCustomValue(CustomSyncedValueBase customValue)
    {
        allCustomValues.Add(customValue);
        customValue.ValueChanged += () => Changed(customValue);
    }

    /// <summary>A synchronized entry or custom value changed here. A server sends it to every peer. A client sends it to
    /// its server, unless the lock is on and the player is no admin: then the server's value is put back.</summary>
    private void Changed(object item)
    {
        if (applying || item is OwnConfigEntryBase { SynchronizedConfig: false }) return;
        if (IsSourceOfTruth)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer()) Send(0, Package(true, new[] { item }));
        }
        else if (IsLocked && !(ZNet.instance?.LocalPlayerIsAdminOrHost() ?? false))
        {
            if (serverValues.TryGetValue(item, out object? value)) Apply(new[] { (item, value) });
        }
        else if (serverRpc != null) Send(serverRpc, Package(true, new[] { item }));
    }

    /// <summary>Sends the entries this ConfigSync synchronizes among <paramref name="entries"/> to the peer with that uid,
    /// or to every peer for 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Broadcast(long target, ConfigEntryBase[] entries)
        => Send(target, Package(true, entries.Select(entry => allConfigs.Find(c => c.BaseConfig == entry))
            .Where(c => c is { SynchronizedConfig: true })));

    /// <summary>On a client: a package from the server's connection.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_FromServerConfigSync(ZRpc rpc, ZPackage package)
    {
        ZPackage? whole = Assemble(package);
        if (whole == null) return;
        serverRpc = rpc;
        HandleConfigSyncRPC(ZNet.instance?.GetPeers().Find(peer => peer.m_rpc == rpc)?.m_uid ?? 0, whole, false);
    }

    /// <summary>On the server: a package a client sent; the sender is its peer's uid.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_FromOtherClientConfigSync(long sender, ZPackage package)
    {
        ZPackage? whole = Assemble(package);
        if (whole != null) HandleConfigSyncRPC(sender, whole, true);
    }

    /// <summary>Applies a whole package. A client's update is refused unless this is the source of truth and the lock
    /// is off or the sender an admin; what it sets goes on to every peer. The server's package makes a client no longer
    /// the source of truth, and a whole one completes its initial sync.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HandleConfigSyncRPC(long sender, ZPackage package, bool clientUpdate)
    {
        if (clientUpdate && (!IsSourceOfTruth || IsLocked && !IsAdmin(sender))) return false;
        List<(object Item, object? Value)> values = Read(package, out bool partial);
        if (clientUpdate)
        {
            Apply(values);
            Send(0, Package(true, values.Select(v => v.Item)));
            return true;
        }
        ProcessingServerUpdate = true;
        try
        {
            if (IsSourceOfTruth)
            {
                IsSourceOfTruth = false;
                SourceOfTruthChanged?.Invoke(false);
            }
            foreach ((object item, object? value) in values)
            {
                serverValues[item] = value;
                if (item is OwnConfigEntryBase entry) entry.LocalBaseValue ??= entry.BaseConfig.BoxedValue;
                else if (item is CustomSyncedValueBase custom) custom.LocalBaseValue ??= custom.BoxedValue;
            }
            Apply(values);
            if (!partial) InitialSyncDone = true;
        }
        finally
        {
            ProcessingServerUpdate = false;
        }
        return true;
    }

    private void Apply(IEnumerable<(object Item, object? Value)> values)
    {
        applying = true;
        try
        {
            foreach ((object item, object? value) in values)
                if (item is OwnConfigEntryBase entry) entry.BaseConfig.BoxedValue = value;
                else ((CustomSyncedValueBase)item).BoxedValue = value;
        }
        finally
        {
            applying = false;
        }
    }

    /// <summary>The client has left its server: its own values come back and it is the source of truth again.</summary>
    private void Leave()
    {
        configValueCache.Clear();
        cacheExpirations.Clear();
        if (IsSourceOfTruth) return;
        applying = true;
        try
        {
            foreach (OwnConfigEntryBase entry in allConfigs.Where(e => e.LocalBaseValue != null))
            {
                object local = entry.LocalBaseValue;
                entry.LocalBaseValue = null;
                entry.BaseConfig.BoxedValue = local;
            }
            serverValues.Clear();
            serverRpc = null;
            InitialSyncDone = false;
            IsSourceOfTruth = true;
            SourceOfTruthChanged?.Invoke(true);
            foreach (CustomSyncedValueBase custom in allCustomValues.Where(v => v.LocalBaseValue != null))
            {
                object? local = custom.LocalBaseValue;
                custom.LocalBaseValue = null;
                custom.BoxedValue = local;
            }
        }
        finally
        {
            applying = false;
        }
    }

    private static bool IsAdmin(long sender)
    {
        ZNetPeer? peer = ZNet.instance?.GetPeers().Find(p => p.m_uid == sender);
        return peer != null && ZNet.instance!.IsAdmin(peer.m_rpc.GetSocket().GetHostName());
    }

    private ZPackage WholePackage()
        => Package(false, allConfigs.Where(c => c.SynchronizedConfig).Cast<object>().Concat(allCustomValues.OrderBy(v => v.Priority)));

    private static ZPackage Package(bool partial, IEnumerable<object> items)
    {
        List<object> list = items.ToList();
        var package = new ZPackage();
        package.Write(partial ? Partial : (byte)0);
        package.Write(list.Count);
        foreach (object item in list)
            if (item is OwnConfigEntryBase entry)
            {
                package.Write(entry.BaseConfig.Definition.Section);
                package.Write(entry.BaseConfig.Definition.Key);
                WriteValue(package, entry.BaseConfig.SettingType, entry.BaseConfig.BoxedValue);
            }
            else
            {
                var custom = (CustomSyncedValueBase)item;
                package.Write(InternalSection);
                package.Write(custom.Identifier);
                WriteValue(package, custom.Type, custom.BoxedValue);
            }
        if (package.Size() <= CompressAbove) return package;
        var compressed = new MemoryStream();
        using (var deflate = new DeflateStream(compressed, CompressionLevel.Optimal, true))
        {
            byte[] data = package.GetArray();
            deflate.Write(data, 0, data.Length);
        }
        var outer = new ZPackage();
        outer.Write(Deflated);
        outer.Write(compressed.ToArray());
        return outer;
    }

    /// <summary>The entries and custom values of a whole package with their values; those not known here (by section,
    /// key and type) are skipped.</summary>
    private List<(object Item, object? Value)> Read(ZPackage package, out bool partial)
    {
        package.SetPos(0);
        if (package.ReadByte() == Deflated)
        {
            var inflated = new MemoryStream();
            using (var deflate = new DeflateStream(new MemoryStream(package.ReadByteArray()), CompressionMode.Decompress)) deflate.CopyTo(inflated);
            package = new ZPackage(inflated.ToArray());
        }
        else package.SetPos(0);
        partial = (package.ReadByte() & Partial) != 0;
        int count = package.ReadInt();
        var values = new List<(object Item, object? Value)>();
        for (int i = 0; i < count; i++)
        {
            string section = package.ReadString(), key = package.ReadString();
            Type type = Type.GetType(package.ReadString(), true);
            object value = ReadValue(package, type);
            CustomSyncedValueBase? custom = section == InternalSection
                ? allCustomValues.Find(v => v.Identifier == key && WireType(v.Type) == type) : null;
            OwnConfigEntryBase? entry = custom != null ? null : allConfigs.Find(c => c.SynchronizedConfig
                && c.BaseConfig.Definition.Section == section && c.BaseConfig.Definition.Key == key && WireType(c.BaseConfig.SettingType) == type);
            if (custom != null) values.Add((custom, Typed(custom.Type, value)));
            else if (entry != null) values.Add((entry, Typed(entry.BaseConfig.SettingType, value)));
        }
        return values;
    }

    /// <summary>The type a value travels as: an enum over int as int, any other type as itself.</summary>
    private static Type WireType(Type type) => type.IsEnum && Enum.GetUnderlyingType(type) == typeof(int) ? typeof(int) : type;

    private static object Typed(Type type, object value) => type.IsEnum && value is int number ? Enum.ToObject(type, number) : value;

    private static void WriteValue(ZPackage package, Type type, object? value)
    {
        Type wire = WireType(type);
        package.Write(wire.AssemblyQualifiedName);
        if (wire == typeof(bool)) package.Write((bool)value!);
        else if (wire == typeof(int)) package.Write(Convert.ToInt32(value));
        else if (wire == typeof(float)) package.Write((float)value!);
        else if (wire == typeof(string)) package.Write((string?)value ?? "");
        else package.Write(TomlTypeConverter.ConvertToString(value!, type));
    }

    private static object ReadValue(ZPackage package, Type type)
    {
        if (type == typeof(bool)) return package.ReadBool();
        if (type == typeof(int)) return package.ReadInt();
        if (type == typeof(float)) return package.ReadSingle();
        string text = package.ReadString();
        return type == typeof(string) ? text : TomlTypeConverter.ConvertToValue(text, type);
    }

    /// <summary>Sends to the peer with uid <paramref name="target"/>, or to every peer for 0.</summary>
    private void Send(long target, ZPackage package)
    {
        if (ZNet.instance == null) return;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            if (target == 0 || peer.m_uid == target) Send(peer.m_rpc, package);
    }

    private void Send(ZRpc rpc, ZPackage package)
    {
        byte[] data = package.GetArray();
        if (data.Length <= FragmentSize)
        {
            rpc.Invoke(RpcName, package);
            return;
        }
        long id = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);
        int count = (data.Length + FragmentSize - 1) / FragmentSize;
        for (int index = 0; index < count; index++)
        {
            var fragment = new ZPackage();
            fragment.Write(Fragment);
            fragment.Write(id);
            fragment.Write(index);
            fragment.Write(count);
            fragment.Write(data.Skip(index * FragmentSize).Take(FragmentSize).ToArray());
            rpc.Invoke(RpcName, fragment);
        }
    }

    /// <summary>The whole package, or null while fragments of it are still missing. Fragments wait in configValueCache
    /// until their package is complete, or are dropped 60 s after the first arrived (cacheExpirations).</summary>
    private ZPackage? Assemble(ZPackage package)
    {
        package.SetPos(0);
        if (package.ReadByte() != Fragment) return package;
        long id = package.ReadLong();
        int index = package.ReadInt(), count = package.ReadInt();
        byte[] part = package.ReadByteArray();
        long now = DateTime.UtcNow.Ticks;
        foreach (KeyValuePair<long, long> expired in cacheExpirations.Where(e => e.Key < now).ToList())
        {
            cacheExpirations.Remove(expired);
            configValueCache.Remove(expired.Value);
        }
        if (!configValueCache.TryGetValue(id, out SortedDictionary<int, byte[]>? parts))
        {
            configValueCache[id] = parts = new SortedDictionary<int, byte[]>();
            cacheExpirations.Add(new KeyValuePair<long, long>(now + FragmentLifetime, id));
        }
        parts[index] = part;
        if (parts.Count < count) return null;
        configValueCache.Remove(id);
        cacheExpirations.RemoveAll(e => e.Value == id);
        return new ZPackage(parts.Values.SelectMany(p => p).ToArray());
    }

    /// <summary>A new connection (prefix of ZNet.OnNewConnection, before the game's own messages): the RPCs are
    /// registered, and a server sends each ConfigSync's whole package.</summary>
    private static void Connected(ZNet __instance, ZNetPeer peer)
    {
        VersionCheck.Connected(__instance, peer);
        foreach (ConfigSync sync in configSyncs)
            if (__instance.IsServer())
            {
                peer.m_rpc.Register<ZPackage>(sync.RpcName, (rpc, package)
                    => SnatchCurrentlyHandlingRPC.Handle(rpc, () => sync.RPC_FromOtherClientConfigSync(peer.m_uid, package)));
                sync.Send(peer.m_rpc, sync.WholePackage());
            }
            else
                peer.m_rpc.Register<ZPackage>(sync.RpcName, (rpc, package)
                    => SnatchCurrentlyHandlingRPC.Handle(rpc, () => sync.RPC_FromServerConfigSync(rpc, package)));
    }

    /// <summary>Prefix of ZNet.Disconnect: a client losing its server's connection leaves it.</summary>
    private static void Disconnecting(ZNet __instance, ZNetPeer peer)
    {
        foreach (ConfigSync sync in configSyncs)
            if (sync.serverRpc != null && sync.serverRpc == peer.m_rpc) sync.Leave();
        if (!__instance.IsServer() && peer == __instance.GetServerPeer()) VersionCheck.Forget();
    }

    /// <summary>Prefix of ZNet.OnDestroy: the session is over.</summary>
    private static void NetDestroyed()
    {
        foreach (ConfigSync sync in configSyncs) sync.Leave();
        VersionCheck.Forget();
    }

    /// <summary>Holds the ZRpc that carries the package being handled, while it is handled.</summary>
    private static class SnatchCurrentlyHandlingRPC
    {
        public static ZRpc? currentRpc;

        internal static void Handle(ZRpc rpc, Action handle)
        {
            ZRpc? outer = currentRpc;
            currentRpc = rpc;
            try
            {
                handle();
            }
            finally
            {
                currentRpc = outer;
            }
        }
    }
}
