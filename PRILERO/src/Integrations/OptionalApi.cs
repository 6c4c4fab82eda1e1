/*
 * Probes optional mods through reflection and reports, as an OptionalCapability, whether each one
 * exposes the exact API shape this code reads. A probe returns Absent when no version or type
 * resolver is given. It returns AnalysisOnly when every required type, member and constant
 * matches. It returns Incompatible, with the failing member's name, when a check throws
 * MissingMemberException or another recoverable exception. For Jotunn, a successful probe also
 * yields an object holding the resolved members, which maps a loaded prefab back to the GUID of
 * the mod that registered it and answers null after its first recoverable failure.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using PRILERO.Core.Classification;

namespace PRILERO.Integrations;

/// <summary>
/// Used as an exception filter: out-of-memory, stack-overflow and access-violation errors are not
/// caught and keep propagating, while every other exception counts as an incompatible or faulted
/// adapter.
/// </summary>
internal static class OptionalFailure
{
    internal static bool Recoverable(Exception error) => error is not (
        OutOfMemoryException or StackOverflowException or AccessViolationException);
}

internal sealed class OptionalJotunnApi
{
    internal const string Adapter = "jotunn", PluginGuid = "com.jotunn.jotunn", VerifiedVersion = "2.30.2";
    /// <summary>
    /// Set only through Probe, which passes all three managers only after each Bind has succeeded.
    /// </summary>
    private readonly Manager? items, pieces, creatures;
    private readonly PropertyInfo? sourceMod, guid;
    /// <summary>
    /// Nothing here resets this flag, so once a lookup or read fails the adapter stays off for the
    /// life of the object.
    /// </summary>
    internal bool Faulted { get; private set; }
    internal string? Fault { get; private set; } = "";
    /// <summary>
    /// A single argument array reused by every Get call; Owner clears it after each call, including
    /// on failure, so it never keeps a name alive.
    /// </summary>
    private readonly object?[] argument = new object?[1];

    /// <summary>
    /// The reflected members of one Jotunn manager: its static Instance property, its lookup by
    /// name, and the entity's prefab property.
    /// </summary>
    private sealed class Manager { internal PropertyInfo Instance = null!; internal MethodInfo Get = null!; internal PropertyInfo Prefab = null!; }
    private OptionalJotunnApi(Manager? items, Manager? pieces, Manager? creatures, PropertyInfo? sourceMod, PropertyInfo? guid)
    { this.items = items; this.pieces = pieces; this.creatures = creatures; this.sourceMod = sourceMod; this.guid = guid; }

    /// <summary>
    /// api is assigned only after all three managers and both properties have resolved. On any
    /// failure it stays null and the capability carries the thrown message, for example "API shape:
    /// type Jotunn.Entities.CustomEntity".
    /// </summary>
    internal static OptionalCapability Probe(string? version, OptionalTypeResolver? resolve, out OptionalJotunnApi? api)
    {
        api = null; if (version is null || resolve is null) return OptionalCapability.Absent(Adapter);
        var types = resolve;
        try
        {
            var gameObject = Require(types, "UnityEngine.GameObject"); var plugin = Require(types, "BepInEx.BepInPlugin");
            var entity = Require(types, "Jotunn.Entities.CustomEntity");
            // Checks four things: the entity type derives from CustomEntity; the manager has a
            // public static Instance of its own type with a getter; the lookup takes one string
            // and returns exactly the entity type; and the prefab property is a GameObject.
            Manager Bind(string managerName, string getter, string entityName, string prefab)
            {
                var manager = Require(types, managerName); var subject = Require(types, entityName);
                if (!subject.IsSubclassOf(entity)) throw new MissingMemberException(entityName + " is not a CustomEntity");
                var instance = manager.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                var getMethod = manager.GetMethod(getter, BindingFlags.Instance | BindingFlags.Public, null, [typeof(string)], null);
                if (instance is null || instance.PropertyType != manager || instance.GetGetMethod() is null) throw new MissingMemberException(managerName + ".Instance");
                if (getMethod is null || getMethod.ReturnType != subject) throw new MissingMemberException(managerName + "." + getter);
                return new() { Instance = instance, Get = getMethod, Prefab = Property(subject, prefab, gameObject) };
            }
            var localSourceMod = Property(entity, "SourceMod", plugin);
            var localGuid = Property(plugin, "GUID", typeof(string));
            api = new OptionalJotunnApi(
                Bind("Jotunn.Managers.ItemManager", "GetItem", "Jotunn.Entities.CustomItem", "ItemPrefab"),
                Bind("Jotunn.Managers.PieceManager", "GetPiece", "Jotunn.Entities.CustomPiece", "PiecePrefab"),
                Bind("Jotunn.Managers.CreatureManager", "GetCreature", "Jotunn.Entities.CustomCreature", "Prefab"),
                localSourceMod, localGuid);
            return new OptionalCapability(Adapter, OptionalCapabilityState.AnalysisOnly, version,
                "public ItemManager/PieceManager/CreatureManager lookup; exact loaded prefab identity; prilero-optional-definitions-1");
        }
        catch (Exception error) when (OptionalFailure.Recoverable(error))
        { return OptionalCapability.Incompatible(Adapter, version, "API shape: " + error.Message); }
    }
    internal string? ItemOwner(string? name, object? loaded) => Owner(items, name, loaded);
    internal string? PieceOwner(string? name, object? loaded) => Owner(pieces, name, loaded);
    internal string? CreatureOwner(string? name, object? loaded) => Owner(creatures, name, loaded);
    /// <summary>
    /// check runs outside the try, so its exceptions reach the caller. read runs only while the
    /// adapter is healthy, and a recoverable failure in it faults the adapter instead of
    /// propagating.
    /// </summary>
    internal void ReadDefinition(Action check, Action read)
    {
        check();
        if (Faulted) return;
        try { read(); } catch (Exception error) when (OptionalFailure.Recoverable(error)) { Disable(error); }
    }
    /// <summary>
    /// Turns the capability reported at probe time into Incompatible once the adapter has faulted,
    /// keeping the observed version and naming the fault.
    /// </summary>
    internal OptionalCapability CaptureCapability(OptionalCapability initial) => !Faulted ? initial
        : OptionalCapability.Incompatible(Adapter, initial.ObservedVersion, "faulted during capture: " + Fault);
    /// <summary>
    /// Reflection wraps exceptions from the invoked member in TargetInvocationException, so the
    /// inner type is recorded instead: a NullReferenceException inside GetItem is stored as
    /// "NullReferenceException".
    /// </summary>
    private void Disable(Exception error) { Faulted = true; Fault = ((error is TargetInvocationException wrapped ? wrapped.InnerException : null) ?? error).GetType().Name; }
    /// <summary>
    /// Returns the owning mod's GUID only when the registered definition's prefab is the very
    /// object passed as loaded. The comparison is on object references, so a same-named prefab from
    /// elsewhere gives null. A faulted adapter, a null name or object, a missing manager instance
    /// or definition, or a null source mod also give null.
    /// </summary>
    private string? Owner(Manager? manager, string? name, object? loaded)
    {
        if (Faulted || name is null || loaded is null) return null;
        try
        {
            var instance = manager!.Instance.GetValue(null); if (instance is null) return null;
            argument[0] = name; var definition = manager.Get.Invoke(instance, argument); argument[0] = null;
            if (definition is null || manager.Prefab.GetValue(definition) != loaded) return null;
            var mod = sourceMod!.GetValue(definition); return mod is null ? null : guid!.GetValue(mod) as string;
        }
        catch (Exception error) when (OptionalFailure.Recoverable(error)) { argument[0] = null; Disable(error); return null; }
    }
    /// <summary>
    /// Turns an unresolved type into a MissingMemberException that names it, so the probe's catch
    /// can report it.
    /// </summary>
    internal static Type Require(OptionalTypeResolver resolve, string name)
        => resolve(name) ?? throw new MissingMemberException("type " + name);
    /// <summary>
    /// Accepts only a public, non-indexed instance property with a getter whose type is exactly the
    /// expected one; a derived type is rejected.
    /// </summary>
    internal static PropertyInfo Property(Type owner, string name, Type type)
    {
        var value = owner.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
        if (value is null || value.PropertyType != type || value.GetGetMethod() is null || value.GetIndexParameters().Length != 0)
            throw new MissingMemberException(owner.FullName + "." + name);
        return value;
    }
}

internal static class OptionalEpicLootApi
{
    internal static OptionalCapability Probe(string? version, OptionalTypeResolver? resolve)
    {
        if (version is null || resolve is null) return OptionalCapability.Absent("epicloot");
        try
        {
            var component = OptionalJotunnApi.Require(resolve, "EpicLoot.MagicItemComponent");
            var magic = OptionalJotunnApi.Require(resolve, "EpicLoot.MagicItem");
            var rarity = OptionalJotunnApi.Require(resolve, "EpicLoot.ItemRarity");
            var extension = OptionalJotunnApi.Require(resolve, "EpicLoot.Crafting.CraftingItemExtensions");
            var itemData = OptionalJotunnApi.Require(resolve, "ItemDrop+ItemData");
            var adventure = resolve("EpicLoot.MagicItemData");
            // Two layouts are accepted. In the first, a MagicItemData type has a public constant
            // Key holding the expected key and sits in the same assembly as MagicItemComponent.
            // When that type is missing, the older layout below is checked instead.
            if (adventure is not null)
            {
                var key = adventure.GetField("Key", BindingFlags.Public | BindingFlags.Static);
                if (key is null || !key.IsLiteral || key.GetRawConstantValue() as string
                    != "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent" || adventure.Assembly != component.Assembly)
                    throw new MissingMemberException("MagicItemData.Key");
            }
            else
            {
                // In the older layout, MagicItemComponent must derive directly from CustomItemData
                // and share an assembly with ItemInfo. ItemInfo must have the expected private
                // constant modGuid and a private static dataKey(string) that returns a string.
                var legacyData = OptionalJotunnApi.Require(resolve, "EpicLoot.Data.CustomItemData");
                var info = OptionalJotunnApi.Require(resolve, "EpicLoot.Data.ItemInfo");
                if (component.FullName != "EpicLoot.MagicItemComponent" || component.BaseType != legacyData
                    || component.Assembly != info.Assembly) throw new MissingMemberException("MagicItemComponent key shape");
                var guidField = info.GetField("modGuid", BindingFlags.NonPublic | BindingFlags.Static);
                if (guidField is null || !guidField.IsLiteral || guidField.GetRawConstantValue() as string != "randyknapp.mods.epicloot")
                    throw new MissingMemberException("ItemInfo.modGuid");
                var keyMethod = info.GetMethod(
                    "dataKey", BindingFlags.NonPublic | BindingFlags.Static, null, [typeof(string)], null);
                if (keyMethod?.ReturnType != typeof(string)) throw new MissingMemberException("ItemInfo.dataKey");
            }
            // Requires public, writable instance fields of exact types: MagicItem on the
            // component, and Version and Rarity on MagicItem.
            Field(component, "MagicItem", magic); Field(magic, "Version", typeof(int));
            var rarityField = Field(magic, "Rarity", rarity);
            // Rejects MagicItem, its Rarity field or the ItemRarity enum when any of them carries
            // an attribute whose type name contains JsonConverter or JsonProperty, treating a
            // custom JSON mapping as an unknown shape.
            if (new[] { magic.GetCustomAttributesData(), rarityField.GetCustomAttributesData(), rarity.GetCustomAttributesData() }
                .SelectMany(static attributes => attributes)
                .Any(static attribute => attribute.AttributeType.Name.Contains("JsonConverter")
                    || attribute.AttributeType.Name.Contains("JsonProperty")))
                throw new MissingMemberException("custom MagicItem JSON contract");
            if (!rarity.IsEnum || Enum.GetUnderlyingType(rarity) != typeof(int)) throw new MissingMemberException("ItemRarity underlying type");
            var names = OptionalEpicLootRarity.RarityNames;
            // The enum's values, once sorted, must be exactly 0 to n−1, where n is the count of
            // RarityNames, and the name declared at each index must equal the listed name. With
            // four listed names, values 0,1,2,3 pass but 0,1,2,4 fail.
            if (!Enum.GetValues(rarity).Cast<object>().Select(static value => Convert.ToInt32(value, CultureInfo.InvariantCulture))
                .OrderBy(static value => value).SequenceEqual(Enumerable.Range(0, names.Count)) || names.Select((name, index)
                => Enum.GetName(rarity, index) == name).Any(static exists => !exists))
                throw new MissingMemberException("ItemRarity declaration");
            // Each crafting helper must be a public static method that takes one ItemData and
            // returns the listed type.
            foreach ((string name, Type valueType) in new[] { ("IsMagicCraftingMaterial", typeof(bool)), ("IsRunestone", typeof(bool)), ("GetCraftingMaterialRarity", rarity) })
                if (extension.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, [itemData], null)?.ReturnType != valueType)
                    throw new MissingMemberException("CraftingItemExtensions." + name);
            return new OptionalCapability("epicloot", OptionalCapabilityState.AnalysisOnly, version,
                "read-only custom data randyknapp.mods.epicloot#EpicLoot.MagicItemComponent; MagicItem version 3"
                + "; prilero-epicloot-rarity-1");
        }
        catch (Exception error) when (OptionalFailure.Recoverable(error))
        { return OptionalCapability.Incompatible("epicloot", version, "API shape: " + error.Message); }
    }
    /// <summary>
    /// Rejects read-only fields, as well as fields that are missing or typed differently.
    /// </summary>
    private static FieldInfo Field(Type owner, string name, Type type)
    {
        var field = owner.GetField(name, BindingFlags.Instance | BindingFlags.Public);
        if (field is null || field.FieldType != type || field.IsInitOnly) throw new MissingMemberException(owner.FullName + "." + name);
        return field;
    }
}
