using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PRILERO.Core.Transfers;

namespace PRILERO.Transfers;

/// <summary>
/// Startup proof of the native-inventory reader. Nothing reaches a real container or the player.
///
/// This probe saves two exact inventories (a stackable item and a durability item with rich
/// item identity) through Valheim's own inventory code and reads them straight back, so version
/// drift is caught here as a distinct startup fact. It also records custom data keys that appear
/// on load and loads the re-saved bytes again to see whether re-reading keeps changing them.
/// </summary>
internal static class NativeInventoryProbe
{
    internal const string Registration = "prilero-native-probe";
    private const string ProbeKey = "com.prisaro.prilero.native-probe";

    private static bool ran;

    /// <summary>True once the reader is verified.</summary>
    internal static bool Supported { get; private set; }

    /// <summary>Human-readable result of the reader proof, for the transfer status and reports.</summary>
    internal static string Status { get; private set; } = "inventory reader not checked yet";

    /// <summary>True once this world's reader proof has run, so the check can say so plainly.</summary>
    internal static bool Checked => ran;

    /// <summary>
    /// Returns the probe to its starting state for a fresh world load, so the reader verdict is
    /// proved again.
    /// </summary>
    internal static void BeginSession()
    {
        ran = false;
        Supported = false;
        Status = "inventory reader not checked yet";
    }

    /// <summary>Runs the proof once object data is ready. Safe to call every frame.</summary>
    internal static bool Update(Action<string> info, Action<string> warning)
    {
        // Returns false without marking the run until item templates and the scene exist, so an
        // early call simply retries on a later frame.
        if (ran || !ObjectDB.instance || ObjectDB.instance.m_items is null || ObjectDB.instance.m_items.Count == 0 || !ZNetScene.instance)
        {
            return false;
        }

        // Marked before the check so a throwing proof is recorded once as unavailable rather than
        // retried every frame.
        ran = true;
        try
        {
            var proof = Check();
            Supported = true;
            Status = $"inventory reader verified: {proof}";
            info(Status);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            Supported = false;
            Status = $"inventory reader unavailable ({exception.GetType().Name}: {exception.Message}); PRILERO's own stash and clean up are disabled, everything else works";
            warning(Status);
        }

        return true;
    }

    private static string Check()
    {
        // Ordinal name order makes the chosen samples the same on every run with the same item
        // set.
        List<GameObject> templates = ObjectDB.instance.m_items
            .Where(x => x && x.GetComponent<ItemDrop>())
            .OrderBy(x => x.name, StringComparer.Ordinal)
            .ToList();

        // The stack sample needs room for at least 2 below its max: m_maxStackSize > 2 with
        // Min(max - 1, 7) gives 2 for a max of 3 and 7 for a max of 20, so the stack is neither 1
        // nor full.
        var stackPrefab = templates.FirstOrDefault(x => Shared(x).m_maxStackSize > 2)
            ?? throw new InvalidOperationException("no stackable sample item");
        // Prefer a single-stack durability item with more than one quality level so quality 2 is
        // reachable; otherwise any single-stack item still exercises the second kind.
        var richPrefab = templates.FirstOrDefault(x => Shared(x).m_maxStackSize == 1 && Shared(x).m_useDurability && Shared(x).m_maxQuality > 1)
            ?? templates.FirstOrDefault(x => Shared(x).m_maxStackSize == 1)
            ?? throw new InvalidOperationException("no single-stack sample item");

        // A 4 by 2 grid matches the width and height given to Validate and RoundTrip; a different
        // size there would reject or misplace the saved cells.
        var before = new Inventory("PRILERO probe", null, 4, 2);
        Place(before, Sample(stackPrefab, Math.Min(Shared(stackPrefab).m_maxStackSize - 1, 7), rich: false), 0, 0);
        // Cell (2,1) keeps the second item apart from the stack at (0,0) so Copy can look each up
        // by grid position.
        Place(before, Sample(richPrefab, 1, rich: true), 2, 1);

        var package = new ZPackage();
        before.Save(package);
        var saved = package.GetArray();
        NativeTransferInventoryCodec.Validate(saved, 4, 2, Limits);

        Inventory loaded;
        byte[] resaved;
        loaded = RoundTrip(saved, 4, 2, out resaved);

        var items = before.GetAllItems();
        var changedKeys = new SortedSet<string>(StringComparer.Ordinal);
        foreach (ItemDrop.ItemData item in items)
        {
            GameInventorySnapshotAdapter.VerifyItem(item, Registration);
            ItemDrop.ItemData back = Copy(loaded, item);
            foreach (string key in back.m_customData.Keys.Where(x => !item.m_customData.ContainsKey(x)))
            {
                changedKeys.Add(key);
            }

            // Keys another mod added on load are dropped before comparing identity, so only fields
            // that were saved must match.
            var filtered = back.Clone();
            filtered.m_customData = back.m_customData.Where(x => item.m_customData.ContainsKey(x.Key)).ToDictionary(x => x.Key, x => x.Value);
            if (!GameInventorySnapshotAdapter.Identity(filtered, Registration).Equals(GameInventorySnapshotAdapter.Identity(item, Registration)))
            {
                throw new InvalidOperationException($"{item.m_dropPrefab.name} did not round-trip exactly");
            }
        }

        // Byte equality is only required when no key appeared on load; keys added by another
        // mod on load legitimately change the re-saved bytes.
        if (changedKeys.Count == 0 && !resaved.SequenceEqual(saved))
        {
            throw new InvalidOperationException("re-saved bytes differ");
        }

        NativeTransferInventoryCodec.Validate(resaved, 4, 2, Limits);
        // A second load of the re-saved bytes must reproduce them exactly; bytes still changing
        // here mean reading is not stable even after other mods have added their keys.
        Inventory loadedAgain = RoundTrip(resaved, 4, 2, out byte[] resavedAgain);
        if (!resavedAgain.SequenceEqual(resaved))
        {
            throw new InvalidOperationException("re-saved bytes keep changing");
        }

        foreach (ItemDrop.ItemData item in loaded.GetAllItems())
        {
            ItemDrop.ItemData back = Copy(loadedAgain, item);
            if (!GameInventorySnapshotAdapter.Identity(back, Registration).Equals(GameInventorySnapshotAdapter.Identity(item, Registration)))
            {
                throw new InvalidOperationException($"{item.m_dropPrefab.name} keeps changing on load");
            }
        }

        var addedOnLoad = changedKeys.Count == 0 ? "" : $"; another mod adds on load: {string.Join(", ", changedKeys)}";
        // Item order follows insertion, so items[0] is the stack sample and items[1] the rich one.
        return $"{stackPrefab.name} x{items[0].m_stack} and {richPrefab.name} q{items[1].m_quality} round-trip exactly ({saved.Length} bytes){addedOnLoad}";
    }

    private static Inventory RoundTrip(byte[] bytes, int width, int height, out byte[] resaved)
    {
        var copy = new Inventory("PRILERO probe copy", null, width, height);
        copy.Load(new ZPackage(bytes));

        var package = new ZPackage();
        copy.Save(package);
        resaved = package.GetArray();
        return copy;
    }

    private static ItemDrop.ItemData Copy(Inventory loaded, ItemDrop.ItemData item)
    {
        ItemDrop.ItemData back = loaded.GetItemAt(item.m_gridPos.x, item.m_gridPos.y)
            ?? throw new InvalidOperationException("item cell changed");
        // The count of 2 catches a load that split, merged or duplicated items even when the
        // looked-up cell matches.
        if (back.m_stack != item.m_stack || back.m_equipped != item.m_equipped || !back.m_dropPrefab || loaded.GetAllItems().Count != 2)
        {
            throw new InvalidOperationException($"{item.m_dropPrefab.name} did not round-trip exactly");
        }

        return back;
    }

    private static ItemDrop.ItemData.SharedData Shared(GameObject prefab) => prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

    /// <summary>
    /// Every field the native codec saves for an item: stack, durability, variant, crafter
    /// identity, modded custom data, world level, pickup state. The stackable kind keeps the
    /// defaults (zero pickup state); the other kind gets the fields Valheim also counts as item
    /// identity.
    /// </summary>
    private static ItemDrop.ItemData Sample(GameObject prefab, int stack, bool rich)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_equipped = false;
        // Math.Min keeps quality 2 within range, so an item with a max quality of 1 stays at 1.
        item.m_quality = rich ? Math.Min(2, item.m_shared.m_maxQuality) : 1;
        item.m_variant = rich && item.m_shared.m_variants > 1 ? 1 : 0;
        // Half of max durability, floored, so the saved value is neither the default full value
        // nor a fraction; a max of 200 gives 100.
        item.m_durability = item.m_shared.m_useDurability ? Mathf.Floor(item.GetMaxDurability() / 2f) : item.m_durability;
        item.m_worldLevel = rich ? 1 : 0;
        item.m_pickedUp = rich;
        // The rich sample carries crafter id and name, a non-ASCII character, an escaped JSON
        // value and an empty custom value so that text encoding and empty strings are covered.
        item.m_crafterID = rich ? 4242424242L : 0L;
        item.m_crafterName = rich ? "PRILERO probe ✓" : "";
        item.m_customData = rich
            ? new Dictionary<string, string>
            {
                [ProbeKey] = "{\"text\":\"ü\\n\",\"n\":3}",
                [$"{ProbeKey}.empty"] = ""
            }
            : [];
        return item;
    }

    private static void Place(Inventory inventory, ItemDrop.ItemData item, int x, int y)
    {
        // The item must land in exactly the asked cell; AddItem may succeed yet place it elsewhere
        // or merge it.
        if (!inventory.AddItem(item, new Vector2i(x, y)) || inventory.GetItemAt(x, y) != item)
        {
            throw new InvalidOperationException($"could not place {item.m_dropPrefab.name}");
        }
    }

    private static NativeTransferPrefabLimits Limits(int hash)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
        // A hash with no item prefab yields null limits, which the codec's validation receives as
        // is.
        return prefab && prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared is { } shared
            ? new NativeTransferPrefabLimits(shared.m_maxStackSize, shared.m_maxQuality, shared.m_variants)
            : null;
    }
}
