/*
 * Turns Valheim ItemData objects into transfer identities and checks that an item survives the
 * game's own save and load unchanged before it may be moved. PreflightBytes rejects items whose
 * fields fall outside fixed ranges and sums an estimated metadata size, Preflighted builds the
 * identity, and VerifyNativeRoundtrip saves, reloads at item version 110 and compares. Per
 * inventory, the adapter keeps a binding that maps live items to Guid handles under a random
 * generation, and a list of representative items gives stackable types their merge-class names.
 * The handle lookups and Dispose require the creating thread and throw once disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using PRILERO.Core.Transfers;

namespace PRILERO.Transfers;

// Valheim adapter for exact-state item moves. Durability may drift by at most one save step through the native round-trip.
internal sealed class GameInventorySnapshotAdapter : IDisposable
{
    /// <summary>
    /// Written into every identity this adapter builds, including placeholders.
    /// </summary>
    internal const string NativeAdapter = "valheim-item-110-exact-1";
    private bool disposed;
    /// <summary>
    /// Largest durability difference tolerated between an item and its reloaded copy.
    /// </summary>
    private const float DurabilitySaveStep = 0.011f;

    // A placeholder stack for an item that cannot be captured, so the item is kept out of the operation rather than failing it.
    private static TransferStack Uncapturable(ItemDrop.ItemData item, Guid handle, int width, int height,
        bool isProtected)
    {
        // The placeholder keeps the item's slot, so a position outside the grid cannot be
        // represented and throws.
        var x = item.m_gridPos.x; var y = item.m_gridPos.y;
        if (x < 0 || y < 0 || x >= width || y >= height)
        {
            throw new NotSupportedException("An unreadable item is outside the inventory grid.");
        }

        // Stack is clamped to 1..65535 and the maximum raised to at least the stack; for example,
        // stack 70 with max size 50 gives maximum 70.
        var stack = Math.Max(1, Math.Min(item.m_stack, 65535));
        var maximum = Math.Max(stack, Math.Min(item.m_shared?.m_maxStackSize ?? 1, 65535));
        var prefab = item.m_dropPrefab ? item.m_dropPrefab.name : "unknown";
        // The registration is built from the handle, so each placeholder carries a distinct one; a
        // prefab name that is empty or longer than 256 characters becomes "unknown".
        var identity = new TransferItemIdentity(prefab.Length > 0 && prefab.Length <= 256 ? prefab : "unknown",
            "uncapturable:" + handle.ToString("N"), 1, 0, 0, 0f, 0L, "", false, false,
            Array.Empty<KeyValuePair<string, string>>(), NativeAdapter, Array.Empty<byte>());
        return new TransferStack(handle, x, y, stack, maximum, identity, isProtected, false);
    }

    // One representative per stackable type; null for unstackable items or once the limit is reached.
    private string MergeClass(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_maxStackSize <= 1)
        {
            return null;
        }

        // Linear search with the type test applied in both directions; the first new type becomes
        // "c0", the next distinct one "c1".
        for (var index = 0; index < mergeClasses.Count; index++)
        {
            if (mergeClasses[index].IsSameType(item) && item.IsSameType(mergeClasses[index]))
            {
                return "c" + index;
            }
        }

        // Once 4096 classes exist, new types get null, the same as unstackable items.
        if (mergeClasses.Count >= 4096)
        {
            return null;
        }

        mergeClasses.Add(item.Clone());
        return "c" + (mergeClasses.Count - 1);
    }

    // Generation-gated: a handle resolves only against the binding generation it was issued under.
    internal bool TryResolve(Inventory inventory, Guid instanceGeneration, Guid handle, out ItemDrop.ItemData item)
    {
        // The out item is null on every failure path.
        CheckThread(); item = null;
        // A generation other than the inventory's current binding fails the lookup.
        if (!bindings.TryGetValue(inventory, out var binding) || binding.Generation != instanceGeneration)
        {
            return false;
        }

        // Reverse lookup by linear scan; the item must also still be in the inventory.
        foreach (var pair in binding.Handles)
        {
            if (pair.Value == handle && inventory.ContainsItem(pair.Key)) { item = pair.Key; return true; }
        }

        return false;
    }

    internal bool TryItem(Inventory inventory, Guid handle, out ItemDrop.ItemData item)
    {
        CheckThread(); item = null;
        // Same lookup as TryResolve, using whatever generation is currently bound.
        return bindings.TryGetValue(inventory, out var binding) && TryResolve(inventory, binding.Generation, handle, out item);
    }

    internal bool TryHandle(Inventory inventory, ItemDrop.ItemData item, out Guid handle)
    {
        CheckThread(); handle = Guid.Empty;
        return item != null && bindings.TryGetValue(inventory, out var binding)
            && binding.Handles.TryGetValue(item, out handle);
    }

    internal static TransferItemIdentity Identity(ItemDrop.ItemData item, string registration)
    { PreflightBytes(item); return Preflighted(item, registration); }
    private static TransferItemIdentity Preflighted(ItemDrop.ItemData item, string registration)
    {
        // An empty registration or a missing drop prefab throws.
        if (string.IsNullOrEmpty(registration) || !item.m_dropPrefab)
        {
            throw new NotSupportedException("Item registration is not currently verified.");
        }

        return new TransferItemIdentity(item.m_dropPrefab.name, registration,
            item.m_quality, item.m_variant, item.m_worldLevel, item.m_durability,
            item.m_crafterID, item.m_crafterName, item.m_pickedUp, item.m_cheated,
            item.m_customData, NativeAdapter, Array.Empty<byte>());
    }

    private static long PreflightBytes(ItemDrop.ItemData item)
    {
        // Any field out of range throws, for example a stack of 0 or above the max stack size, a
        // grid position of 256, negative durability, or durability times 100 beyond int.MaxValue.
        if (item == null || item.GetType() != typeof(ItemDrop.ItemData) || item.m_shared == null
            || item.m_stack < 1 || item.m_stack > 65535
            || item.m_stack > item.m_shared.m_maxStackSize
            || item.m_shared.m_maxStackSize < 1 || item.m_shared.m_maxStackSize > 65535
            || item.m_quality < 1 || item.m_quality > 65535 || item.m_variant < 0
            || item.m_worldLevel < 0 || item.m_worldLevel > 255
            || item.m_gridPos.x < 0 || item.m_gridPos.x > 255 || item.m_gridPos.y < 0
            || item.m_gridPos.y > 255 || float.IsNaN(item.m_durability)
            || float.IsInfinity(item.m_durability)
            || item.m_durability < 0F || item.m_durability * 100D > int.MaxValue
            || item.m_customData == null || item.m_customData.Count > 2048)
        {
            throw new NotSupportedException("Item state cannot be represented by the native adapter.");
        }

        // Estimate is 128 fixed bytes plus the crafter name, then 10 per custom-data pair plus key
        // and value UTF-8 bytes, capped at 1 MiB; an empty crafter name and one pair "a"/"b" gives
        // 128 + 0 + 10 + 1 + 1 = 140.
        long bytes = 128 + TextBytes(item.m_crafterName, 16384);
        foreach (var pair in item.m_customData)
        {
            bytes += 10 + TextBytes(pair.Key, 16384) + TextBytes(pair.Value, 65536);
        }

        if (bytes > 1024L * 1024)
        {
            throw new InvalidDataException("Item metadata exceeds its bound.");
        }

        return bytes;
    }

    private static int TextBytes(string value, int maximum)
    {
        if (value == null || value.Length > maximum)
        {
            throw new InvalidDataException("Invalid native item text.");
        }

        // The bound applies to both character count and strict UTF-8 byte count; null throws, and
        // text the strict encoder cannot encode throws from it.
        var byteCount = StrictUtf8.GetByteCount(value);
        if (byteCount > maximum)
        {
            throw new InvalidDataException("Native item text exceeds its bound.");
        }

        return byteCount;
    }

    internal static void VerifyItem(ItemDrop.ItemData item, string registration)
        => VerifyNativeRoundtrip(item, Identity(item, registration));

    private static void VerifyNativeRoundtrip(ItemDrop.ItemData item, TransferItemIdentity identity)
    {
        // Serializes with the game's own Save, caps the bytes at 1 MiB, then reloads at item
        // version 110.
        var save = new ZPackage();
        item.Save(save);
        var bytes = save.GetArray();
        if (bytes.Length > 1024 * 1024)
        {
            throw new InvalidDataException("Item payload exceeds its bound.");
        }

        var loaded = new ZPackage(bytes);
        (var typeCode, var restored) = ItemDrop.ItemData.Load(loaded, Version.Item.v110);
        // The reader must consume every byte, and the type code must equal the stable hash of the
        // prefab name.
        if (loaded.GetPos() != bytes.Length
            || typeCode != StringExtensionMethods.GetStableHashCode(item.m_dropPrefab.name))
        {
            throw new InvalidDataException("Native item identity did not round-trip.");
        }

        // The loaded item takes the original's prefab and shared data, so only its own state is compared; durability may differ by one save step.
        restored.m_dropPrefab = item.m_dropPrefab;
        restored.m_shared = item.m_shared;
        if (Math.Abs(restored.m_durability - item.m_durability) > DurabilitySaveStep)
        {
            throw new NotSupportedException("Native save changes item durability; this exact-state adapter refuses it.");
        }

        // Durability is copied back after the tolerance check, so the identity comparison below
        // does not fail on the drift just allowed.
        restored.m_durability = item.m_durability;
        // Stack, grid position, equipped flag and the full rebuilt identity must all match the
        // original.
        if (restored.m_stack != item.m_stack || restored.m_gridPos != item.m_gridPos
            || restored.m_equipped != item.m_equipped
            || !identity.Equals(Preflighted(restored, identity.Registration)))
        {
            throw new NotSupportedException("Native save normalizes item state; this exact-state adapter refuses it.");
        }
    }

    /// <summary>
    /// Lowercase hexadecimal SHA-256 of the bytes, with the separators removed.
    /// </summary>
    private static string Hash(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    private void CheckThread()
    {
        if (disposed) throw new ObjectDisposedException("GameInventorySnapshotAdapter");
        if (Environment.CurrentManagedThreadId != threadId)
        {
            throw new InvalidOperationException("Game-thread capture required.");
        }
    }

    public void Dispose()
    {
        // CheckThread runs first, so a second Dispose throws ObjectDisposedException.
        CheckThread(); bindings.Clear(); mergeClasses.Clear(); disposed = true;
    }

    private readonly Dictionary<Inventory, InventoryBinding> bindings = new();
    private readonly List<ItemDrop.ItemData> mergeClasses = new();
    /// <summary>
    /// Captured at construction; CheckThread compares the current thread against it.
    /// </summary>
    private readonly int threadId = Environment.CurrentManagedThreadId;
    /// <summary>
    /// Writes no byte order mark and throws on invalid text instead of substituting characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Per-inventory state; Generation is fixed for the life of the binding, and Handles maps live
    /// items to their Guids.
    /// </summary>
    private sealed class InventoryBinding
    {
        internal ulong Epoch;
        internal readonly Guid Generation = Guid.NewGuid();
        internal readonly Dictionary<ItemDrop.ItemData, Guid> Handles = new();
        internal string LastPayload = "";
    }
}

/// <summary>
/// Pairs a snapshot with the names of items that could not be captured; a null list becomes empty.
/// </summary>
internal sealed class GameInventoryCapture
{
    internal TransferInventorySnapshot Snapshot { get; }
    internal IReadOnlyList<string> Uncapturable { get; }

    internal GameInventoryCapture(TransferInventorySnapshot snapshot,
        IReadOnlyList<string> uncapturable = null)
    {
        Snapshot = snapshot; Uncapturable = uncapturable ?? Array.Empty<string>();
    }
}
