// Stand-in for ServerSync's CustomSyncedValueBase, written from the plug-in's calls (and the vendored
// CustomSyncedValue<T> in PRILERO/src/ServerSync/SynchronizedConfig.cs that derives from it).
using System;
using JetBrains.Annotations;

namespace ServerSync;

/// <summary>A value of any type that the source of truth sends to the others, under its identifier.</summary>
[PublicAPI]
internal abstract class CustomSyncedValueBase
{
    private readonly ConfigSync configSync;
    private object? boxedValue;

    public readonly string Identifier;
    public readonly Type Type;
    /// <summary>Lower priorities go first in a package, so they are applied first.</summary>
    public readonly int Priority;

    /// <summary>On a client: this process's own value, kept while the server's value is in force and put back when
    /// the client leaves. Null while no server value has arrived.</summary>
    public object? LocalBaseValue;

    /// <summary>Raised whenever BoxedValue is set: locally, or by a value that arrived.</summary>
    public event Action? ValueChanged;

    protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
    {
        this.configSync = configSync;
        Identifier = identifier;
        Type = type;
        Priority = priority;
        configSync.AddCustomValue(this);
    }

    /// <summary>True while this process owns the value (its ConfigSync is the source of truth).</summary>
    protected bool localIsOwner => configSync.IsSourceOfTruth;

    public object? BoxedValue
    {
        get => boxedValue;
        set
        {
            boxedValue = value;
            ValueChanged?.Invoke();
        }
    }
}
