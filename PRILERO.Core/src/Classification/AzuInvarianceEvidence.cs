/*
 * Immutable records describing an assembly's shape: a method's name with its calls and local
 * types, and an assembly's missing members, container implementers, two method shapes and sink
 * callers. Each constructor copies the given sequences into new read-only arrays, so later changes
 * to the caller's collections do not show through.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRILERO.Core.Classification;

public sealed class AzuMethodShape
{
    public string Name { get; }
    public IReadOnlyList<string> Calls { get; }
    public IReadOnlyList<string> LocalTypes { get; }
    public AzuMethodShape(string name, IEnumerable<string> calls, IEnumerable<string>? localTypes = null)
    {
        Name = name ?? throw new ArgumentNullException(nameof(name));
        // A null name or calls throws; a null localTypes becomes an empty list.
        Calls = Array.AsReadOnly((calls ?? throw new ArgumentNullException(nameof(calls))).ToArray());
        LocalTypes = Array.AsReadOnly((localTypes ?? Array.Empty<string>()).ToArray());
    }
}

public sealed class AzuAssemblyShape
{
    public IReadOnlyList<string> MissingMembers { get; }
    public IReadOnlyList<string> ContainerImplementers { get; }
    public AzuMethodShape TryStore { get; }
    public AzuMethodShape AnyContainerWants { get; }
    public IReadOnlyList<string> SinkCallers { get; }
    /// <summary>
    /// No explicit null checks here: a null sequence fails inside ToArray, and the two method
    /// shapes are stored as given.
    /// </summary>
    public AzuAssemblyShape(IEnumerable<string> missingMembers,IEnumerable<string> containerImplementers,
        AzuMethodShape tryStore,AzuMethodShape anyContainerWants,IEnumerable<string> sinkCallers)
    {
        MissingMembers=Array.AsReadOnly(missingMembers.ToArray());
        ContainerImplementers=Array.AsReadOnly(containerImplementers.ToArray());
        TryStore=tryStore;AnyContainerWants=anyContainerWants;
        SinkCallers=Array.AsReadOnly(sinkCallers.ToArray());
    }
}
