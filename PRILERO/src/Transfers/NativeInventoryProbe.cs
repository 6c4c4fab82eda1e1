using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Transfers;

namespace PRILERO.Transfers;

// This game build's stock inventory save and load, behind one preflight.
//
// Before anything depends on it, the stock code saves items it places itself (an ordinary
// stack and a single-stack item with custom data, pickup state and a crafter), loads them back,
// and every field must come back as it went in; saving the loaded state again must give the
// same bytes. If anything differs, the mod's own stash and clean up stay off rather than move
// anything wrongly. Everything else is unaffected.
internal static class NativeInventoryProbe
{
    internal const string Registration = "prilero-native-probe";
    private const string ProbeKey = "com.prisaro.prilero.native-probe";
    internal static string Status { get; private set; } = "inventory reader not checked yet";
    internal static bool Supported { get; private set; }
    internal static bool Checked => ran;
    private static bool ran;

    internal static void BeginSession()
    {
        // Clearing ran lets Update run the check again in the new session.
        ran = false;
        Supported = false;
        Status = "inventory reader not checked yet";
    }

    // Runs once the item database is loaded and the scene is up, which is the earliest the stock
    // code can be given an item at all. Returns whether it ran.
    internal static bool Update(Action<string> info, Action<string> warning)
    {
        // Returns without setting ran, so the caller retries on a later frame until the item
        // database and scene exist.
        if (ran || !ObjectDB.instance || ObjectDB.instance.m_items == null || ObjectDB.instance.m_items.Count == 0 ||
            !ZNetScene.instance) return false;
        // Set before the check so a check that throws is not retried this session.
        ran = true;
        try
        {
            var detail = Check();
            Supported = true;
            Status = "inventory reader verified: " + detail;
            info(Status);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            Supported = false;
            Status = "inventory reader unavailable (" + ex.GetType().Name + ": " + ex.Message +
                     "); PRILERO's own stash and clean up are disabled, everything else works";
            warning(Status);
        }

        return true;
    }

    private static string Check()
    {
        // Sorted on a private copy so every launch picks the same samples.
        // The game's own list is never sorted in place.
        var items = ObjectDB.instance.m_items.Where(x => x && x.GetComponent<ItemDrop>()).OrderBy(
            x => x.name, StringComparer.Ordinal).ToList();
        // One stackable item, and one single-stack item, preferably gear with durability and
        // more than one quality level.
        var sample = items.FirstOrDefault(x => Shared(x).m_maxStackSize > 2) ??
                     throw new InvalidOperationException("no stackable sample item");
        // Falls back to any single-stack item, and only then fails.
        var solo = items.FirstOrDefault(x => Shared(x).m_maxStackSize == 1 && Shared(x).m_useDurability &&
                                              Shared(x).m_maxQuality > 1) ??
                   items.FirstOrDefault(x => Shared(x).m_maxStackSize == 1) ??
                   throw new InvalidOperationException("no single-stack sample item");
        // A 4 by 2 grid; both samples' cells, (0,0) and (2,1), lie inside it.
        var source = new Inventory("PRILERO probe", null, 4, 2);
        // Never a full stack: a max of 50 gives 7, a max of 3 gives 2, and since the max is above
        // 2 the stack is at least 2.
        Place(source, Sample(sample, Math.Min(Shared(sample).m_maxStackSize - 1, 7), false), 0, 0);
        // The single-stack item carries non-ASCII custom data, pickup state and a crafter.
        Place(source, Sample(solo, 1, true), 2, 1);
        var package = new ZPackage();
        source.Save(package);
        var encoded = package.GetArray();
        // The stock bytes must pass the mod's own codec against the item limits before they are
        // loaded back.
        NativeTransferInventoryCodec.Validate(encoded, 4, 2, Limits);
        var loaded = RoundTrip(encoded, 4, 2, out var saved);
        var once = source.GetAllItems();
        // Custom data keys that only appear after loading, added by another mod.
        var extended = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var item in once)
        {
            GameInventorySnapshotAdapter.VerifyItem(item, Registration);
            var restored = Copy(loaded, item);
            // Keys the load added that the source item lacks are collected for the status note.
            foreach (var key in restored.m_customData.Keys.Where(x => !item.m_customData.ContainsKey(x))) extended.Add(key);
            var fromGame = restored.Clone();
            // Only the source item's own keys are compared, so keys another mod adds on load don't
            // fail the check.
            fromGame.m_customData = restored.m_customData.Where(x => item.m_customData.ContainsKey(x.Key))
                .ToDictionary(x => x.Key, x => x.Value);
            if (!GameInventorySnapshotAdapter.Identity(fromGame, Registration)
                .Equals(GameInventorySnapshotAdapter.Identity(item, Registration)))
                throw new InvalidOperationException(item.m_dropPrefab.name + " did not round-trip exactly");
        }

        // Byte equality is required only when nothing was added on load; otherwise the added data
        // makes the bytes differ, and stability is checked below instead.
        if (extended.Count == 0 && !saved.SequenceEqual(encoded))
            throw new InvalidOperationException("re-saved bytes differ");
        NativeTransferInventoryCodec.Validate(saved, 4, 2, Limits);
        // The re-saved bytes must load and save to themselves, so a second round trip changes
        // nothing.
        var resaved = RoundTrip(saved, 4, 2, out var finalBytes);
        if (!finalBytes.SequenceEqual(saved)) throw new InvalidOperationException("re-saved bytes keep changing");
        // ...and whatever the load adds still loads to the same items.
        foreach (var item in loaded.GetAllItems())
            if (!GameInventorySnapshotAdapter.Identity(Copy(resaved, item), Registration)
                .Equals(GameInventorySnapshotAdapter.Identity(item, Registration)))
                throw new InvalidOperationException(item.m_dropPrefab.name + " keeps changing on load");
        var note = extended.Count == 0 ? "" : "; another mod adds on load: " + string.Join(", ", extended);
        return $"{sample.name} x{once[0].m_stack} and {solo.name} " +
               $"q{once[1].m_quality} round-trip exactly ({encoded.Length} bytes){note}";
    }

    // One copy's bytes, loaded and saved again. Returns the load for comparison; the bytes
    // it wrote come back through resaved.
    private static Inventory RoundTrip(byte[] bytes, int width, int height, out byte[] resaved)
    {
        var loaded = new Inventory("PRILERO probe copy", null, width, height);
        loaded.Load(new ZPackage(bytes));
        var again = new ZPackage();
        loaded.Save(again);
        resaved = again.GetArray();
        return loaded;
    }

    private static ItemDrop.ItemData Copy(Inventory loaded, ItemDrop.ItemData item)
    {
        var copy = loaded.GetItemAt(item.m_gridPos.x, item.m_gridPos.y) ??
                   throw new InvalidOperationException("item cell changed");
        // A count other than two catches items that were dropped or duplicated on load.
        if (copy.m_stack != item.m_stack || copy.m_equipped != item.m_equipped || !copy.m_dropPrefab ||
            loaded.GetAllItems().Count != 2)
            throw new InvalidOperationException(item.m_dropPrefab.name + " did not round-trip exactly");
        return copy;
    }

    private static ItemDrop.ItemData.SharedData Shared(UnityEngine.GameObject prefab) => prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

    private static ItemDrop.ItemData Sample(UnityEngine.GameObject prefab, int stack, bool rich)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_equipped = false;
        // Quality 2 for the rich sample where the item allows it, otherwise 1.
        item.m_quality = rich ? Math.Min(2, item.m_shared.m_maxQuality) : 1;
        item.m_variant = rich && item.m_shared.m_variants > 1 ? 1 : 0;
        // Half of max durability rounded down, so a max of 175 gives 87.
        item.m_durability = item.m_shared.m_useDurability ? UnityEngine.Mathf.Floor(item.GetMaxDurability() / 2f)
            : item.m_durability;
        item.m_worldLevel = rich ? (byte)1 : (byte)0;
        item.m_pickedUp = rich;
        item.m_crafterID = rich ? 4242424242L : 0;
        // The non-ASCII crafter name and custom data test that text encoding round-trips; the
        // empty value tests an empty string.
        item.m_crafterName = rich ? "PRILERO probe ✓" : "";
        item.m_customData = rich ? new() { [ProbeKey] = "{\"text\":\"ü\\n\",\"n\":3}",
            [ProbeKey + ".empty"] = "" } : new();
        return item;
    }

    private static void Place(Inventory inventory, ItemDrop.ItemData item, int x, int y)
    {
        // The item must land in exactly this cell as this same object, not merged or placed
        // elsewhere.
        if (!inventory.AddItem(item, new Vector2i(x, y)) || inventory.GetItemAt(x, y) != item)
            throw new InvalidOperationException("could not place " + item.m_dropPrefab.name);
    }

    private static NativeTransferPrefabLimits Limits(int hash)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(hash);
        var data = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
        // Null where the hash names no item prefab or that prefab has no shared item data.
        return data?.m_shared is null
            ? null
            : new NativeTransferPrefabLimits(data.m_shared.m_maxStackSize, data.m_shared.m_maxQuality, data.m_shared.m_variants);
    }
}
