/*
 * Reflection checks for optional integrations. OptionalFailure decides which exceptions the
 * integrations' catch filters swallow: all but out-of-memory, stack-overflow and access-violation.
 * OptionalJotunnApi.Probe resolves Jotunn's item, piece and creature managers and the
 * entity-to-plugin properties once, and on success hands back an instance holding those members.
 * Its Owner lookups then map a prefab name and loaded object to the registering plugin's GUID. The
 * first recoverable failure during a lookup or ReadDefinition latches Faulted, after which lookups
 * return null and CaptureCapability reports the adapter as incompatible.
 */
using System;
using System.Reflection;

namespace PRILERO.Integrations;

internal static class OptionalFailure
{
    internal static bool Recoverable(System.Exception error) =>
        !(error is System.OutOfMemoryException or System.StackOverflowException or System.AccessViolationException);
}

// Definition-only Jotunn discovery and owner lookup.
internal sealed class OptionalJotunnApi
{
    internal const string Adapter = "jotunn";
    internal const string PluginGuid = "com.jotunn.jotunn";
    internal const string VerifiedVersion = "2.30.2";
    /// <summary>
    /// Reflected members for each manager, filled only by Probe through Bind.
    /// </summary>
    private readonly Manager items;
    private readonly Manager pieces;
    private readonly Manager creatures;
    private readonly PropertyInfo sourceMod;
    private readonly PropertyInfo guid;
    /// <summary>
    /// Single-slot argument buffer reused by every Owner invoke; it is cleared after each call and
    /// on failure, so no name is held between lookups.
    /// </summary>
    private readonly object?[] argument = new object?[1];

    internal bool Faulted { get; private set; }
    internal string Fault { get; private set; } = "";

    private OptionalJotunnApi(Manager items, Manager pieces, Manager creatures, PropertyInfo sourceMod, PropertyInfo guid)
    {
        this.items = items;
        this.pieces = pieces;
        this.creatures = creatures;
        this.sourceMod = sourceMod;
        this.guid = guid;
    }

    internal static PRILERO.Core.Classification.OptionalCapability Probe(
        string? version, OptionalTypeResolver resolve, out OptionalJotunnApi? api)
    {
        // api is assigned only after all three Bind calls return, so any failure leaves it null.
        api = null;
        if (version is null || resolve is null)
            return PRILERO.Core.Classification.OptionalCapability.Absent(Adapter);
        OptionalTypeResolver types = resolve;
        try
        {
            System.Type gameObject = Require(types, "UnityEngine.GameObject");
            System.Type pluginInfo = Require(types, "BepInEx.BepInPlugin");
            System.Type entity = Require(types, "Jotunn.Entities.CustomEntity");
            // Bind checks one manager: its entity type must subclass CustomEntity, Instance must
            // be a public static readable property typed as the manager itself, the getter must
            // take one string and return exactly the entity type, and the entity must expose the
            // named GameObject property.
            Manager Bind(string managerName, string getter, string entityName, string prefab)
            {
                System.Type manager = Require(types, managerName);
                System.Type itemType = Require(types, entityName);
                if (!itemType.IsSubclassOf(entity))
                    throw new MissingMemberException(entityName + " is not a CustomEntity");
                PropertyInfo instance = manager.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)!;
                MethodInfo method = manager.GetMethod(getter, BindingFlags.Public | BindingFlags.Instance, null,
                    new[] { typeof(string) }, null)!;
                if (instance is null || instance.PropertyType != manager || instance.GetGetMethod() is null)
                    throw new MissingMemberException(managerName + ".Instance");
                if (method is null || method.ReturnType != itemType)
                    throw new MissingMemberException(managerName + "." + getter);
                return new Manager
                {
                    Instance = instance,
                    Get = method,
                    Prefab = Property(itemType, prefab, gameObject)
                };
            }
            PropertyInfo sourceMod = Property(entity, "SourceMod", pluginInfo);
            PropertyInfo guid = Property(pluginInfo, "GUID", typeof(string));
            api = new OptionalJotunnApi(Bind("Jotunn.Managers.ItemManager", "GetItem", "Jotunn.Entities.CustomItem", "ItemPrefab"),
                Bind("Jotunn.Managers.PieceManager", "GetPiece", "Jotunn.Entities.CustomPiece", "PiecePrefab"),
                Bind("Jotunn.Managers.CreatureManager", "GetCreature", "Jotunn.Entities.CustomCreature", "Prefab"),
                sourceMod, guid);
            return new PRILERO.Core.Classification.OptionalCapability(Adapter,
                PRILERO.Core.Classification.OptionalCapabilityState.Compatible, version,
                "public ItemManager/PieceManager/CreatureManager lookup; exact loaded prefab identity; " +
                "prilero-optional-definitions-1");
        }
        catch (System.Exception error) when (OptionalFailure.Recoverable(error))
        {
            return PRILERO.Core.Classification.OptionalCapability.Incompatible(Adapter, version,
                "API shape: " + error.Message);
        }
    }

    internal string? ItemOwner(string? name, object? loaded) => Owner(items, name, loaded);
    internal string? PieceOwner(string? name, object? loaded) => Owner(pieces, name, loaded);
    internal string? CreatureOwner(string? name, object? loaded) => Owner(creatures, name, loaded);

    /// <summary>
    /// check runs outside the try, so its exceptions propagate; read runs only if nothing is
    /// faulted yet, and a recoverable failure in it latches the fault instead of escaping.
    /// </summary>
    internal void ReadDefinition(System.Action check, System.Action read)
    {
        check();
        if (Faulted) return;
        try { read(); }
        catch (System.Exception error) when (OptionalFailure.Recoverable(error))
        {
            Disable(error);
        }
    }

    /// <summary>
    /// Returns initial unchanged unless a fault was latched, in which case the capability becomes
    /// Incompatible, keeping the observed version and naming the fault.
    /// </summary>
    internal PRILERO.Core.Classification.OptionalCapability CaptureCapability(
        PRILERO.Core.Classification.OptionalCapability initial) =>
        Faulted
            ? PRILERO.Core.Classification.OptionalCapability.Incompatible(Adapter, initial.ObservedVersion,
                "faulted during capture: " + Fault)
            : initial;

    private void Disable(System.Exception error)
    {
        Faulted = true;
        // Reflection wraps a target's exception in TargetInvocationException, so the inner
        // exception's type name is recorded when present.
        Fault = (error is System.Reflection.TargetInvocationException reflected && reflected.InnerException is not null
            ? reflected.InnerException
            : error).GetType().Name;
    }

    /// <summary>
    /// Returns the GUID of the plugin that registered the named entity, but only when the manager's
    /// entity for that name holds the very prefab object passed in; a missing entity, another
    /// object or a null SourceMod all give null.
    /// </summary>
    private string? Owner(Manager manager, string? name, object? loaded)
    {
        if (Faulted || name is null || loaded is null) return null;
        try
        {
            object? instance = manager.Instance.GetValue(null);
            if (instance is null) return null;
            argument[0] = name;
            object? content = manager.Get.Invoke(instance, argument);
            argument[0] = null;
            // != on object compares references, so a copy or another prefab with the same name is
            // not matched.
            if (content is null || manager.Prefab.GetValue(content) != loaded) return null;
            object? source = sourceMod.GetValue(content);
            return source is null ? null : guid.GetValue(source) as string;
        }
        catch (System.Exception error) when (OptionalFailure.Recoverable(error))
        {
            argument[0] = null;
            Disable(error);
            return null;
        }
    }

    /// <summary>
    /// Shared by both probes: a null from the resolver becomes a MissingMemberException naming the
    /// type.
    /// </summary>
    internal static System.Type Require(OptionalTypeResolver resolve, string name) =>
        resolve(name) ?? throw new MissingMemberException("type " + name);

    /// <summary>
    /// Accepts only a public, non-indexed instance property of exactly the given type with a public
    /// getter.
    /// </summary>
    internal static PropertyInfo Property(System.Type owner, string name, System.Type type)
    {
        PropertyInfo? value = owner.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
        if (value is null || value.PropertyType != type || value.GetGetMethod() is null ||
            value.GetIndexParameters().Length != 0)
            throw new MissingMemberException(owner.FullName + "." + name);
        return value;
    }

    private sealed class Manager
    {
        internal PropertyInfo Instance = null!;
        internal MethodInfo Get = null!;
        internal PropertyInfo Prefab = null!;
    }
}
