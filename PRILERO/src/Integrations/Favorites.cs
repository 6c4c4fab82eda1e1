/*
 * Works out which inventory items and cells favoriting mods have reserved, so the stash can leave
 * them where they are. Initialize binds each installed reader once and remembers the readers whose
 * API could not be bound. Read then asks every counted, bound reader for its items and cells and
 * merges them into a Found, which credits each entry to the first reader that claimed it. Failures
 * are logged once per reader and kind of reason, and each failing mod's name is queued only once
 * for TakeUnreadable to hand out. All state is static and shared across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using PRILERO.Core.Classification;

namespace PRILERO.Integrations
{
    // Reads which items and inventory cells favoriting mods have reserved, so the stash
    // leaves them in place. Needs no hard dependency: each mod's API is looked up by
    // reflection and signature-checked when it is bound.
    internal static class Favorites
    {
        internal const string ItemFavoriteFrameworkGuid = "MidnightsFX.ItemFavoriteFramework";
        internal const string QuickStackStoreGuid = "goldenrevolver.quick_stack_store";
        internal const string AzuEpiGuid = "Azumatt.AzuExtendedPlayerInventory";

        /// <summary>
        /// Order matters here: installed keeps this order and Read walks it, so when two mods
        /// reserve the same item or cell, the earlier reader's name is the one kept.
        /// </summary>
        private static readonly Reader[] Readers =
        {
            new ItemFavoriteFramework(),
            new UserConfigReader(QuickStackStoreGuid, "Quick Stack Store", "QuickStackStore.UserConfig", () => true),
            // Not counted while Quick Stack Store or AzuAutoStore is loaded.
            new UserConfigReader(AzuEpiGuid, "AzuExtendedPlayerInventory", "AzuEPI.Game.Favoriting.UserConfig",
                () => !Chainloader.PluginInfos.ContainsKey(QuickStackStoreGuid) && !Chainloader.PluginInfos.ContainsKey("Azumatt.AzuAutoStore")),
        };

        /// <summary>
        /// Readers whose Bind reported a problem, mapped to that problem text. They stay in the
        /// installed list so Read can still queue their notice, but Read never asks them for
        /// favorites.
        /// </summary>
        private static readonly Dictionary<Reader, string> Broken = new Dictionary<Reader, string>();
        /// <summary>
        /// Keys of warnings already written, made of the reader name plus the reason up to its
        /// first colon, so a repeated failure of the same kind is logged only once.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Mod names waiting for TakeUnreadable. Shown holds every name ever queued and is never
        /// cleared, so each mod enters this list at most once per session.
        /// </summary>
        private static readonly List<string> Unshown = new List<string>();
        private static readonly HashSet<string> Shown = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Null until Initialize runs; after that it holds every installed reader, bound or broken.
        /// </summary>
        private static List<Reader> installed;
        private static ManualLogSource log;

        internal sealed class Found
        {
            /// <summary>
            /// A width of 0 turns off cell lookups in ModOf, so None reserves nothing.
            /// </summary>
            internal static readonly Found None = new Found(
                new Dictionary<ItemDrop.ItemData, string>(), new Dictionary<int, string>(), 0);

            internal readonly Dictionary<ItemDrop.ItemData, string> Items;
            /// <summary>
            /// Keys are cell indexes computed as y * width + x; on an 8-wide grid, the cell at x 3,
            /// y 2 is 19.
            /// </summary>
            internal readonly Dictionary<int, string> Cells;
            private readonly int width;

            internal Found(Dictionary<ItemDrop.ItemData, string> items, Dictionary<int, string> cells, int width)
            {
                Items = items;
                Cells = cells;
                this.width = width;
            }

            // The mod that reserved the item itself, or else the cell it sits in; null if neither.
            internal string ModOf(ItemDrop.ItemData item)
            {
                string mod;
                if (Items.TryGetValue(item, out mod)) return mod;
                // A cell index only means something with a positive width, and Read passes the
                // width of the same inventory the cells were read from.
                if (width <= 0 || !Cells.TryGetValue(item.m_gridPos.y * width + item.m_gridPos.x, out mod)) return null;
                return mod;
            }
        }

        private abstract class Reader
        {
            internal abstract string Guid { get; }
            internal abstract string Name { get; }
            // The problem with the method, or null when it is bound.
            internal abstract string Bind();
            internal abstract void Read(Player player, Inventory inventory,
                HashSet<ItemDrop.ItemData> items, HashSet<int> cells);
            // false while the reader's favorites are not to be taken into account.
            internal virtual bool Counts { get { return true; } }
            /// <summary>
            /// A reader counts as installed when BepInEx's chain loader lists a plugin with its
            /// GUID.
            /// </summary>
            internal bool Installed { get { return Chainloader.PluginInfos.ContainsKey(Guid); } }
        }

        internal static void Initialize(ManualLogSource logger)
        {
            // The logger is replaced on every call, but readers are bound only on the first call;
            // later calls return right after this.
            log = logger;
            if (installed != null) return;
            installed = new List<Reader>();
            // Readers whose mod is not loaded are never bound and never listed.
            foreach (Reader reader in Readers.Where(x => x.Installed))
            {
                string problem;
                try { problem = reader.Bind(); }
                catch (Exception exception) when (OptionalFailure.Recoverable(exception)) { problem = "binding threw " + exception.GetType().Name + ": " + exception.Message; }
                // The reader is added whether or not binding worked, so Read can still queue
                // broken readers for the notice.
                installed.Add(reader);
                if (problem == null)
                {
                    if (log != null)
                    {
                        // With AzuAutoStore loaded, the message says AzuAutoStore does the
                        // stashing; otherwise the message depends on whether the reader counts at
                        // this moment.
                        log.LogInfo(Chainloader.PluginInfos.ContainsKey("Azumatt.AzuAutoStore")
                            ? reader.Name + " found; AzuAutoStore does the stashing and keeps its own favorites."
                            : reader.Counts
                                ? "Stash keeps " + reader.Name + "'s favorites in your inventory."
                                : reader.Name + " found; its favorites aren't read while Quick Stack Store is loaded, which turns its favoriting off.");
                    }
                    continue;
                }
                Broken[reader] = problem;
                Fail(reader, problem);
            }
        }

        // Collects the favorites of every counted reader; broken readers are queued for a notice.
        internal static Found Read(Player player, Inventory inventory)
        {
            // Read can run before Initialize; in that case the logger is whatever was last set,
            // possibly null.
            if (installed == null) Initialize(log);
            if (installed.Count == 0) return Found.None;

            Dictionary<ItemDrop.ItemData, string> items = null;
            Dictionary<int, string> cells = null;
            foreach (Reader reader in installed)
            {
                if (!reader.Counts) continue;
                if (Broken.ContainsKey(reader)) { Queue(reader); continue; }
                // The dictionaries are created only once some reader is actually asked, so a call
                // where every reader is skipped or broken returns Found.None.
                if (items == null)
                {
                    items = new Dictionary<ItemDrop.ItemData, string>();
                    cells = new Dictionary<int, string>();
                }
                // Each reader fills its own fresh sets. Anything it added before throwing is still
                // merged below.
                HashSet<ItemDrop.ItemData> handled = new HashSet<ItemDrop.ItemData>();
                HashSet<int> reserved = new HashSet<int>();
                try { reader.Read(player, inventory, handled, reserved); }
                catch (Exception exception) when (OptionalFailure.Recoverable(exception))
                {
                    // Report what the invoked method threw rather than its reflection wrapper.
                    Exception cause = exception is TargetInvocationException && exception.InnerException != null ? exception.InnerException : exception;
                    // The readers throw InvalidOperationException with a readable message, so that
                    // message is shown on its own; any other exception gets its type name in
                    // front.
                    Fail(reader, cause is InvalidOperationException ? cause.Message : cause.GetType().Name + ": " + cause.Message);
                }
                // An item or cell already claimed by an earlier reader keeps that reader's name.
                foreach (ItemDrop.ItemData item in handled)
                    if (!items.ContainsKey(item)) items.Add(item, reader.Name);
                foreach (int cell in reserved)
                    if (!cells.ContainsKey(cell)) cells.Add(cell, reader.Name);
            }
            // The cells were indexed with this inventory's width, so ModOf is given the same
            // width.
            return items == null ? Found.None : new Found(items, cells, inventory.GetWidth());
        }

        // Hands over the mods whose favorites could not be read, each only once.
        internal static IReadOnlyList<string> TakeUnreadable()
        {
            // Returns the pending names and clears the list, so each name is returned by one call
            // only.
            if (Unshown.Count == 0) return Array.Empty<string>();
            string[] result = Unshown.ToArray();
            Unshown.Clear();
            return result;
        }

        private static void Fail(Reader reader, string reason)
        {
            // The key cuts the reason at its first colon, so "binding threw X: message" and the
            // same exception type with another message produce one warning, not two.
            if (Logged.Add(reader.Name + "|" + reason.Split(':')[0]) && log != null)
            {
                log.LogWarning(reader.Name + "'s favorites could not be read (" + reason +
                    "); the stash may take them like any other item.");
            }
            Queue(reader);
        }

        private static void Queue(Reader reader)
        {
            // Shown is never cleared, so a mod's name enters Unshown at most once, however often
            // the mod fails.
            if (Shown.Add(reader.Name)) Unshown.Add(reader.Name);
        }

        private static void AddCell(Inventory inventory, int x, int y, HashSet<int> cells)
        {
            // Positions outside the grid are ignored.
            if (x < 0 || y < 0 || x >= inventory.GetWidth() || y >= inventory.GetHeight()) return;
            cells.Add(y * inventory.GetWidth() + x);
        }

        /// <summary>
        /// Binds a static method declared on the type, with exactly these parameter types, to a
        /// delegate of type T. It returns null when the method is missing, is an instance method,
        /// or has a signature that does not fit T; CreateDelegate reports that last case with
        /// ArgumentException.
        /// </summary>
        private static T Static<T>(Type type, string name, params Type[] parameters) where T : Delegate
        {
            MethodInfo method = AccessTools.DeclaredMethod(type, name, parameters);
            if (method == null || !method.IsStatic) return null;
            try { return (T)Delegate.CreateDelegate(typeof(T), method); }
            catch (ArgumentException) { return null; }
        }

        private sealed class ItemFavoriteFramework : Reader
        {
            /// <summary>
            /// These delegates are set by Bind. Read runs only for readers that bound, so they are
            /// non-null there.
            /// </summary>
            private Func<bool> ready;
            private Func<ItemDrop.ItemData, bool> isProtected;
            private Func<List<Vector2i>> slots;

            internal override string Guid { get { return ItemFavoriteFrameworkGuid; } }
            internal override string Name { get { return "ItemFavoriteFramework"; } }

            internal override string Bind()
            {
                Type api = AccessTools.TypeByName("ItemFavoriteFramework.API");
                if (api == null) return "class ItemFavoriteFramework.API not found";
                ready = Static<Func<bool>>(api, "IsReady");
                isProtected = Static<Func<ItemDrop.ItemData, bool>>(api, "IsProtected", typeof(ItemDrop.ItemData));
                slots = Static<Func<List<Vector2i>>>(api, "GetFavoritedSlots");
                if (ready == null || isProtected == null || slots == null)
                    return "API.IsReady(), IsProtected(ItemData) or GetFavoritedSlots() not found or of another shape";
                // Checked only when the API offers HasEndpoint.
                Func<string, bool> endpoints = Static<Func<string, bool>>(api, "HasEndpoint", typeof(string));
                if (endpoints != null && (!endpoints("IsProtected") || !endpoints("GetFavoritedSlots")))
                    return "API.HasEndpoint() no longer lists IsProtected or GetFavoritedSlots";
                return null;
            }

            internal override void Read(Player player, Inventory inventory,
                HashSet<ItemDrop.ItemData> items, HashSet<int> cells)
            {
                // This is thrown as InvalidOperationException so that Favorites.Read shows the
                // message as written and reports the mod as unreadable.
                if (!ready()) throw new InvalidOperationException("API.IsReady() is false: it has no favorites loaded for this character");
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                    if (item != null && isProtected(item)) items.Add(item);
                // Slots come as grid positions. AddCell turns each position inside the grid into a
                // cell index, and a null list adds no cells.
                List<Vector2i> positions = slots();
                if (positions != null)
                    foreach (Vector2i position in positions) AddCell(inventory, position.x, position.y, cells);
            }
        }

        // Reads a mod's per-player favoriting config: favorited items and favorited slots.
        private sealed class UserConfigReader : Reader
        {
            private readonly string guid;
            private readonly string name;
            private readonly string type;
            private readonly Func<bool> counts;
            /// <summary>
            /// Bind finds these three methods. Read binds the two delegates below to a config
            /// instance and keeps them while the same instance keeps coming back.
            /// </summary>
            private MethodInfo config;
            private MethodInfo favorited;
            private MethodInfo slot;
            /// <summary>
            /// The config object the delegates are bound to, compared by reference.
            /// </summary>
            private object bound;
            private Func<ItemDrop.ItemData, bool> isFavorited;
            private Func<Vector2i, bool> isSlot;

            internal UserConfigReader(string guid, string name, string type, Func<bool> counts)
            { this.guid = guid; this.name = name; this.type = type; this.counts = counts; }

            internal override string Guid { get { return guid; } }
            internal override string Name { get { return name; } }
            /// <summary>
            /// Evaluated on every access, so it follows which plugins are loaded at that moment.
            /// </summary>
            internal override bool Counts { get { return counts(); } }

            internal override string Bind()
            {
                Type userConfig = AccessTools.TypeByName(type);
                if (userConfig == null) return "class " + type + " not found";
                config = AccessTools.DeclaredMethod(userConfig, "GetPlayerConfig", new[] { typeof(long) });
                favorited = AccessTools.DeclaredMethod(userConfig, "IsItemNameOrSlotFavorited", new[] { typeof(ItemDrop.ItemData) });
                slot = AccessTools.DeclaredMethod(userConfig, "IsSlotFavorited", new[] { typeof(Vector2i) });
                // GetPlayerConfig must be static and return the config type itself. The two checks
                // must be instance methods returning bool, because Read binds them to the object
                // GetPlayerConfig returns.
                if (config == null || !config.IsStatic || config.ReturnType != userConfig ||
                    favorited == null || favorited.IsStatic || favorited.ReturnType != typeof(bool) ||
                    slot == null || slot.IsStatic || slot.ReturnType != typeof(bool))
                    return "UserConfig.GetPlayerConfig(long), IsItemNameOrSlotFavorited(ItemData) or IsSlotFavorited(Vector2i) not found or of another shape";
                return null;
            }

            internal override void Read(Player player, Inventory inventory,
                HashSet<ItemDrop.ItemData> items, HashSet<int> cells)
            {
                // Reflection's Invoke wraps any throw in TargetInvocationException, which
                // Favorites.Read unwraps. A null result is reported with this message.
                object configPlayer = config.Invoke(null, new object[] { player.GetPlayerID() })
                    ?? throw new InvalidOperationException("GetPlayerConfig() returned nothing");
                // Rebind the instance delegates when another config object is returned.
                if (configPlayer != bound)
                {
                    isFavorited = (Func<ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, bool>), configPlayer, favorited);
                    isSlot = (Func<Vector2i, bool>)Delegate.CreateDelegate(typeof(Func<Vector2i, bool>), configPlayer, slot);
                    bound = configPlayer;
                }
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                    if (item != null && isFavorited(item)) items.Add(item);
                // Every cell of the grid is asked, row by row, and each favorited cell is stored
                // as y * width + x.
                for (int y = 0; y < inventory.GetHeight(); y++)
                    for (int x = 0; x < inventory.GetWidth(); x++)
                        if (isSlot(new Vector2i(x, y))) cells.Add(y * inventory.GetWidth() + x);
            }
        }
    }
}
