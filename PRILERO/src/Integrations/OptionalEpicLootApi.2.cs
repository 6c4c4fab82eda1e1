/*
 * Checks by reflection whether the loaded EpicLoot exposes the exact types, fields, constants and
 * methods this mod reads, and reports the result as an optional capability. Probe resolves each
 * type through the given resolver and accepts either of two ways the component's custom-data key
 * can be declared. It then checks the MagicItem fields, the ItemRarity enum and three crafting
 * helpers. Each failed check throws MissingMemberException, which the filtered catch turns into an
 * Incompatible capability carrying the message. Field is the shared check for public, writable
 * instance fields of an exact type.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace PRILERO.Integrations;

internal static class OptionalEpicLootApi
{
    internal static PRILERO.Core.Classification.OptionalCapability Probe(string? version, OptionalTypeResolver resolve)
    {
        // A null version or resolver reports the mod as absent before any reflection runs.
        if (version is null || resolve is null)
            return PRILERO.Core.Classification.OptionalCapability.Absent("epicloot");
        try
        {
            System.Type component = OptionalJotunnApi.Require(resolve, "EpicLoot.MagicItemComponent");
            System.Type item = OptionalJotunnApi.Require(resolve, "EpicLoot.MagicItem");
            System.Type rarity = OptionalJotunnApi.Require(resolve, "EpicLoot.ItemRarity");
            System.Type crafting = OptionalJotunnApi.Require(resolve, "EpicLoot.Crafting.CraftingItemExtensions");
            System.Type itemData = OptionalJotunnApi.Require(resolve, "ItemDrop+ItemData");
            System.Type? dataType = resolve("EpicLoot.MagicItemData");
            if (dataType is not null)
            {
                // With MagicItemData present, its public static Key must be a compile-time
                // constant equal to the expected key text and declared in the same assembly as
                // MagicItemComponent.
                FieldInfo key = dataType.GetField("Key", BindingFlags.Public | BindingFlags.Static)!;
                if (key is null || !key.IsLiteral || key.GetRawConstantValue() as string != "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent" ||
                    dataType.Assembly != component.Assembly)
                    throw new MissingMemberException("MagicItemData.Key");
            }
            else
            {
                // Without MagicItemData, the key's parts are checked instead: the component must
                // derive directly from CustomItemData (BaseType, not any ancestor) and share
                // ItemInfo's assembly, ItemInfo must keep the mod id as a private constant, and a
                // non-public static dataKey(string) must return string.
                System.Type customItemData = OptionalJotunnApi.Require(resolve, "EpicLoot.Data.CustomItemData");
                System.Type itemInfo = OptionalJotunnApi.Require(resolve, "EpicLoot.Data.ItemInfo");
                if (component.FullName != "EpicLoot.MagicItemComponent" || component.BaseType != customItemData ||
                    component.Assembly != itemInfo.Assembly)
                    throw new MissingMemberException("MagicItemComponent key shape");
                FieldInfo modGuid = itemInfo.GetField("modGuid", BindingFlags.NonPublic | BindingFlags.Static)!;
                if (modGuid is null || !modGuid.IsLiteral || modGuid.GetRawConstantValue() as string != "randyknapp.mods.epicloot")
                    throw new MissingMemberException("ItemInfo.modGuid");
                MethodInfo? dataKey = itemInfo.GetMethod("dataKey", BindingFlags.NonPublic | BindingFlags.Static, null,
                    new[] { typeof(string) }, null);
                // A missing method leaves dataKey null, so the null-propagated return type also
                // differs from string and throws.
                if (dataKey?.ReturnType != typeof(string))
                    throw new MissingMemberException("ItemInfo.dataKey");
            }
            Field(component, "MagicItem", item);
            Field(item, "Version", typeof(int));
            FieldInfo rarityField = Field(item, "Rarity", rarity);
            // Any attribute whose type name mentions JsonConverter or JsonProperty, on MagicItem,
            // its Rarity field or the ItemRarity enum, counts as a custom JSON contract and is
            // rejected.
            if ((((((item.GetCustomAttributesData().Concat(rarityField.GetCustomAttributesData()))).Concat(rarity.GetCustomAttributesData()))).Any((CustomAttributeData x) => x.AttributeType.Name.Contains("JsonConverter") || x.AttributeType.Name.Contains("JsonProperty"))))
                throw new MissingMemberException("custom MagicItem JSON contract");
            if (!rarity.IsEnum || System.Enum.GetUnderlyingType(rarity) != typeof(int))
                throw new MissingMemberException("ItemRarity underlying type");
            var names = PRILERO.Core.Classification.OptionalEpicLootRarity.RarityNames;
            // The sorted enum values must be exactly 0 to names.Count - 1, and each index must
            // carry the matching name; with four names, values 0,1,2,3 named in order pass, while
            // a gap such as 0,1,2,4 or a fifth value fails.
            if (!System.Enum.GetValues(rarity).Cast<object>()
                    .Select(value => System.Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture))
                    .OrderBy(x => x).ToArray()
                    .SequenceEqual(Enumerable.Range(0, names.Count)) ||
                names.Select((name, index) => System.Enum.GetName(rarity, index) == name).Any(x => !x))
                throw new MissingMemberException("ItemRarity declaration");
            // Each helper must be public and static, take exactly one ItemData argument and return
            // the listed type; a missing method yields null and fails the comparison.
            foreach (var approval in new[] {
                ("IsMagicCraftingMaterial", typeof(bool)),
                ("IsRunestone", typeof(bool)),
                ("GetCraftingMaterialRarity", rarity) })
                if (crafting.GetMethod(approval.Item1, BindingFlags.Public | BindingFlags.Static,
                        null, new[] { itemData }, null)?.ReturnType != approval.Item2)
                    throw new MissingMemberException("CraftingItemExtensions." + approval.Item1);
            return new PRILERO.Core.Classification.OptionalCapability("epicloot",
                PRILERO.Core.Classification.OptionalCapabilityState.Compatible, version,
                "read-only custom data randyknapp.mods.epicloot#EpicLoot.MagicItemComponent; MagicItem version " +
                3 + "; " +
                "prilero-epicloot-rarity-1");
        }
        catch (System.Exception error) when (OptionalFailure.Recoverable(error))
        {
            return PRILERO.Core.Classification.OptionalCapability.Incompatible("epicloot", version,
                "API shape: " + error.Message);
        }
    }

    private static FieldInfo Field(System.Type owner, string name, System.Type type)
    {
        FieldInfo? value = owner.GetField(name, BindingFlags.Instance | BindingFlags.Public);
        if (value is null || value.FieldType != type || value.IsInitOnly)
            throw new MissingMemberException(owner.FullName + "." + name);
        return value;
    }
}
