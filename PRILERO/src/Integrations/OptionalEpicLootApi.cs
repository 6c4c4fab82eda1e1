/*
 * Checks, read-only and by reflection, whether a loaded magic-item mod has the members this mod
 * depends on: the component, the item, its rarity enum, and three crafting helpers. The key that
 * identifies the stored custom data is checked in one of two layouts, depending on which data type
 * exists. Attributes that would change how the item and its rarity are serialized count as
 * incompatible. The rarity enum is read into (value, name) pairs, which are validated and
 * summarized in the Detected capability. Any recoverable failure ends as Incompatible with the
 * exception message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using PRILERO.Core.Classification;

namespace PRILERO.Integrations;

internal static class OptionalEpicLootApi {
  /// <summary>
  /// Each enum value is converted to int and paired with its name, with a missing name mapped to
  /// empty. At most 65 entries are kept. For example, an enum with A = 0 and B = 1 gives [(0, "A"),
  /// (1, "B")].
  /// </summary>
  internal static IReadOnlyList<KeyValuePair<int, string>> Rarities(Type rarity) => Enum.GetValues(rarity)
      .Cast<object>()
      .Select(value => new KeyValuePair<int, string>(
        Convert.ToInt32(value, CultureInfo.InvariantCulture), Enum.GetName(rarity, value) ?? ""))
      .Take(65)
      .ToList();

  /// <summary>
  /// Non-throwing variant: returns null when inputs are missing, when the type is absent or not an
  /// int-backed enum, or when a recoverable error occurs.
  /// </summary>
  internal static IReadOnlyList<KeyValuePair<int, string>> Rarities(string version,
                                                                    OptionalTypeResolver resolve) {
    if (version is null || resolve is null) return null;
    try {
      var rarity = resolve("EpicLoot.ItemRarity");
      return rarity is { IsEnum: true } && Enum.GetUnderlyingType(rarity) == typeof(int)
          ? Rarities(rarity) : null;
    } catch (Exception error) when (OptionalFailure.Recoverable(error)) {
      return null;
    }
  }

  internal static OptionalCapability Probe(string version, OptionalTypeResolver resolve) {
    if (version is null || resolve is null) return OptionalCapability.Absent("epicloot");
    try {
      var magicComponent = OptionalJotunnApi.Require(resolve, "EpicLoot.MagicItemComponent");
      var magicItem = OptionalJotunnApi.Require(resolve, "EpicLoot.MagicItem");
      var rarity = OptionalJotunnApi.Require(resolve, "EpicLoot.ItemRarity");
      var extensions = OptionalJotunnApi.Require(resolve,
                                                 "EpicLoot.Crafting.CraftingItemExtensions");
      var inventoryItem = OptionalJotunnApi.Require(resolve, "ItemDrop+ItemData");

      // Epic Loot with MagicItemData owns the key there; otherwise the
      // CustomItemData shape is checked.
      var current = resolve("EpicLoot.MagicItemData");
      if (current is not null) {
        var key = current.GetField("Key", BindingFlags.Public | BindingFlags.Static);
        // The key must be a compile-time literal with the exact expected text, declared in the
        // same assembly as the component, so a same-named type from elsewhere does not pass.
        if (key is not { IsLiteral: true }
            || key.GetRawConstantValue() as string != "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent"
            || current.Assembly != magicComponent.Assembly)
          throw new MissingMemberException("MagicItemData.Key");
      } else {
        var customData = OptionalJotunnApi.Require(resolve, "EpicLoot.Data.CustomItemData");
        var itemInfo = OptionalJotunnApi.Require(resolve, "EpicLoot.Data.ItemInfo");
        // In the older layout, the component must derive directly from CustomItemData and share an
        // assembly with ItemInfo, whose private modGuid literal and private dataKey(string) method
        // build the key.
        if (magicComponent.FullName != "EpicLoot.MagicItemComponent"
            || magicComponent.BaseType != customData
            || magicComponent.Assembly != itemInfo.Assembly)
          throw new MissingMemberException("MagicItemComponent key shape");
        var guid = itemInfo.GetField("modGuid",
                                     BindingFlags.NonPublic | BindingFlags.Static);
        if (guid is not { IsLiteral: true }
            || guid.GetRawConstantValue() as string != "randyknapp.mods.epicloot")
          throw new MissingMemberException("ItemInfo.modGuid");
        var dataKey = itemInfo.GetMethod("dataKey",
                                         BindingFlags.NonPublic | BindingFlags.Static,
                                         null, new[] { typeof(string) }, null);
        if (dataKey?.ReturnType != typeof(string))
          throw new MissingMemberException("ItemInfo.dataKey");
      }

      // The result is discarded; the call only validates the field, which must be public,
      // instance, of exact type and not readonly.
      Field(magicComponent, "MagicItem", magicItem);
      var rarityField = Field(magicItem, "Rarity", rarity);
      // Epic Loot's JSON contract must stay untouched: inspect, never introduce
      // an attribute or change a field while deciding compatibility.
      var contract = magicItem.GetCustomAttributesData().Concat(
        rarityField.GetCustomAttributesData()).Concat(rarity.GetCustomAttributesData());
      // Matches by substring of the attribute type name, so any attribute whose name contains
      // these words fails the probe, whatever library it comes from.
      if (contract.Any(value => value.AttributeType.Name.Contains("JsonConverter")
                              || value.AttributeType.Name.Contains("JsonProperty")))
        throw new MissingMemberException("custom MagicItem JSON contract");
      // Checked before Rarities(rarity) runs, because Enum.GetValues throws for a non-enum type.
      if (!rarity.IsEnum || Enum.GetUnderlyingType(rarity) != typeof(int))
        throw new MissingMemberException("ItemRarity underlying type");

      IReadOnlyList<string> values;
      // A rejected declaration surfaces as ArgumentException and is reported as a shape mismatch;
      // on success, values holds the names used in the summary.
      try { OptionalEpicLootRarity.Validate(Rarities(rarity), out values); }
      catch (ArgumentException) { throw new MissingMemberException("ItemRarity declaration"); }

      foreach (var (name, returnType) in new[] { ("IsMagicCraftingMaterial", typeof(bool)),
                                                 ("IsRunestone", typeof(bool)),
                                                 ("GetCraftingMaterialRarity", rarity) }) {
        // Each helper must be public and static and take exactly one ItemDrop.ItemData; a missing
        // method gives a null return type, which fails the comparison.
        var method = extensions.GetMethod(name, BindingFlags.Public | BindingFlags.Static,
                                          null, new[] { inventoryItem }, null);
        if (method?.ReturnType != returnType)
          throw new MissingMemberException("CraftingItemExtensions." + name);
      }

      var observed = string.Join(", ", values);
      return new OptionalCapability("epicloot", OptionalCapabilityState.Supported, version,
        "read-only custom data randyknapp.mods.epicloot#EpicLoot.MagicItemComponent" +
        "; prilero-epicloot-rarity-1; rarities " +
        (observed.Length > 300 ? observed[..300] + " …" : observed));
    } catch (Exception error) when (OptionalFailure.Recoverable(error)) {
      return OptionalCapability.Incompatible("epicloot", version, "API shape: " + error.Message);
    }
  }

  private static FieldInfo Field(Type owner, string name, Type type) {
    // Public instance fields only; IsInitOnly rejects readonly fields.
    var field = owner.GetField(name, BindingFlags.Instance | BindingFlags.Public);
    if (field is null || field.FieldType != type || field.IsInitOnly)
      throw new MissingMemberException(owner.FullName + "." + name);
    return field;
  }
}
