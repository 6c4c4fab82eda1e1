// Stand-in for MultiUserChest's requests, written from the plug-in's callers (the runners' MoveItemToThis on a chest
// another peer owns, DelegatedMoveObserver's reading of a MucAdd or MucRemove move) and the bundled copy's PeerProbe,
// PeerFormat and UnknownFormatGuard. The asking side sends a request to the chest's owner and settles the answer; the owner
// adds or removes and answers. Units of an add leave the asking inventory at once and are given back if the owner
// refuses them or does not answer in time.
using System.Collections.Generic;
using UnityEngine;

namespace PRILERO.Vendor.MultiUserChest
{
    internal static class ChestRequests
    {
        public const string AddName = "MUC_RequestItemAdd";
        public const string RemoveName = "MUC_RequestItemRemove";
        public const string AddAnswerName = "MUC_RequestItemAddResponse";
        public const string RemoveAnswerName = "MUC_RequestItemRemoveResponse";

        /// <summary>Seconds an add waits for its answer before its units are given back, inside the runners' 40 s.</summary>
        public const float Timeout = 30f;

        private sealed class Pending
        {
            public bool Add;
            public long Owner;
            /// <summary>Add: where the units came from and go back to. Remove: where the item goes.</summary>
            public Inventory Inventory;
            public Vector2i Cell;
            public ItemDrop.ItemData Item;
            public float Deadline;
        }

        private static readonly Dictionary<int, Pending> pending = new Dictionary<int, Pending>();
        private static int nextId = new System.Random().Next();

        /// <summary>A new world: its routed RPC gets the handlers, and requests of the last one are forgotten.</summary>
        public static void Register(ZRoutedRpc rpc)
        {
            pending.Clear();
            rpc.Register<ZDOID, ZPackage>(AddName, OnAdd);
            rpc.Register<ZDOID, ZPackage>(RemoveName, OnRemove);
            rpc.Register<ZDOID, ZPackage>(AddAnswerName, OnAddAnswer);
            rpc.Register<ZDOID, ZPackage>(RemoveAnswerName, OnRemoveAnswer);
        }

        // -- The asking side --------------------------------------------------------------------------------

        /// <summary>Asks the chest's owner to add the units; they have already left source (from cell) and go back there if
        /// refused.</summary>
        public static void SendAdd(ContainerInventoryOwner chest, Inventory source, Vector2i cell, ItemDrop.ItemData units, int x, int y)
        {
            var request = new ItemRequest { Id = ++nextId, To = new Vector2i(x, y), Amount = units.m_stack, Item = units };
            Send(chest, AddName, request, new Pending { Add = true, Inventory = source, Cell = cell, Item = units });
        }

        /// <summary>Asks the chest's owner to remove the units and hand them to target (at x, y, or anywhere).</summary>
        public static void SendRemove(ContainerInventoryOwner chest, Inventory target, ItemDrop.ItemData item, int amount, int x, int y)
        {
            var request = new ItemRequest { Id = ++nextId, From = item.m_gridPos, To = new Vector2i(x, y), Amount = amount, Item = item };
            Send(chest, RemoveName, request, new Pending { Inventory = target, Cell = new Vector2i(x, y), Item = item });
        }

        private static void Send(ContainerInventoryOwner chest, string name, ItemRequest request, Pending waiting)
        {
            ZPackage package;
            using (PeerFormat.For(chest.Owner)) package = request.Write();
            waiting.Owner = chest.Owner;
            waiting.Deadline = Time.unscaledTime + Timeout;
            pending[request.Id] = waiting;
            ZRoutedRpc.instance.InvokeRoutedRPC(chest.Owner, name, chest.ZDOID, package);
        }

        private static void OnAddAnswer(long sender, ZDOID chest, ZPackage package)
        {
            if (PeerProbe.Intercepts(AddAnswerName, sender, chest, package)) return;
            ItemAnswer answer;
            using (PeerFormat.For(sender)) answer = ItemAnswer.Read(package);
            // An answer nobody waits for (a repeat, or one after the units were given back) changes nothing.
            if (!pending.TryGetValue(answer.Id, out Pending waiting) || !waiting.Add) return;
            pending.Remove(answer.Id);
            int back = waiting.Item.m_stack - Mathf.Clamp(answer.Success ? answer.Amount : 0, 0, waiting.Item.m_stack);
            if (back > 0) GiveBack(waiting, back);
        }

        private static void OnRemoveAnswer(long sender, ZDOID chest, ZPackage package)
        {
            if (PeerProbe.Intercepts(RemoveAnswerName, sender, chest, package)) return;
            ItemAnswer answer;
            using (PeerFormat.For(sender)) answer = ItemAnswer.Read(package);
            if (!pending.TryGetValue(answer.Id, out Pending waiting) || waiting.Add) return;
            pending.Remove(answer.Id);
            if (!answer.Success || answer.Item == null || answer.Amount < 1) return;
            ItemDrop.ItemData item = answer.Item;
            item.m_stack = answer.Amount;
            item.m_cheated |= answer.Cheated;
            Inventory target = waiting.Inventory;
            bool placed = target != null && (target.AddItem(item, item.m_stack, waiting.Cell.x, waiting.Cell.y, true) || target.AddItem(item));
            if (!placed) Keep(item, "the " + item.m_shared.m_name + " removed for you");
        }

        /// <summary>Gives back the units of adds that went unanswered.</summary>
        public static void Expire(float now)
        {
            List<int> due = null;
            foreach (var pair in pending)
                if (now >= pair.Value.Deadline) (due ??= new List<int>()).Add(pair.Key);
            if (due == null) return;
            foreach (int id in due)
            {
                Pending waiting = pending[id];
                pending.Remove(id);
                if (!waiting.Add) continue;
                Log.LogInfo($"PRILERO's MultiUserChest: {PeerFormat.Describe(waiting.Owner)} did not answer in {Timeout:0} s; {waiting.Item.m_stack} {waiting.Item.m_shared.m_name} given back.");
                GiveBack(waiting, waiting.Item.m_stack);
            }
        }

        private static void GiveBack(Pending waiting, int units)
        {
            ItemDrop.ItemData item = waiting.Item.Clone();
            item.m_stack = units;
            Inventory source = waiting.Inventory;
            bool placed = source != null && (source.AddItem(item, waiting.Cell) || source.AddItem(item));
            if (!placed) Keep(item, units + " " + item.m_shared.m_name + " given back");
        }

        /// <summary>Items that fit nowhere they were meant to go land in the player's inventory, if they fit there.</summary>
        private static void Keep(ItemDrop.ItemData item, string what)
        {
            Player player = Player.m_localPlayer;
            if (player && player.GetInventory().AddItem(item)) return;
            Log.LogWarning($"PRILERO's MultiUserChest: {what} fit nowhere and are lost.");
        }

        // -- The owner's side -------------------------------------------------------------------------------

        /// <summary>The chest's inventory when this session owns it; null otherwise.</summary>
        private static Inventory Owned(ZDOID id)
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(id);
            ZNetView view = zdo == null || !ZNetScene.instance ? null : ZNetScene.instance.FindInstance(zdo);
            return view && view.IsOwner() && view.TryGetComponent(out Container chest) ? chest.GetInventory() : null;
        }

        private static void OnAdd(long sender, ZDOID chest, ZPackage package)
        {
            if (PeerProbe.Intercepts(AddName, sender, chest, package)) return;
            using (PeerFormat.For(sender))
            {
                if (!PeerFormat.TryRead(package, ItemRequest.Read, out ItemRequest request)) return;
                Inventory inventory = Owned(chest);
                int added = inventory == null || request.Item == null ? 0 : Add(inventory, request.Item, Mathf.Min(request.Amount, request.Item.m_stack), request.To);
                ItemDrop.ItemData rest = request.Item?.Clone();
                if (rest != null) rest.m_stack = request.Amount - added;
                var answer = new ItemAnswer { Id = request.Id, Success = added > 0, Amount = added, Cheated = rest != null && rest.m_cheated, Item = rest != null && rest.m_stack > 0 ? rest : null };
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, AddAnswerName, chest, answer.Write());
            }
        }

        /// <summary>Adds as many of the units as fit: into the cell asked for, else onto stacks of the kind and into empty
        /// cells.</summary>
        private static int Add(Inventory inventory, ItemDrop.ItemData item, int amount, Vector2i cell)
        {
            if (amount < 1) return 0;
            if (inventory.AddItem(item, amount, cell.x, cell.y, true)) return amount;
            int fits = amount;
            while (fits > 0 && !inventory.CanAddItem(item, fits)) fits--;
            if (fits == 0) return 0;
            ItemDrop.ItemData units = item.Clone();
            units.m_stack = fits;
            return inventory.AddItem(units) ? fits : 0;
        }

        private static void OnRemove(long sender, ZDOID chest, ZPackage package)
        {
            if (PeerProbe.Intercepts(RemoveName, sender, chest, package)) return;
            using (PeerFormat.For(sender))
            {
                if (!PeerFormat.TryRead(package, ItemRequest.Read, out ItemRequest request)) return;
                Inventory inventory = Owned(chest);
                ItemDrop.ItemData stack = inventory?.GetItemAt(request.From.x, request.From.y);
                // The stack in that cell must be the asked-for kind.
                if (stack != null && (request.Item == null || stack.m_dropPrefab != request.Item.m_dropPrefab || !stack.IsSameType(request.Item))) stack = null;
                int units = stack == null ? 0 : Mathf.Min(request.Amount, stack.m_stack);
                // An item a peer of unknown format might misread stays in the chest.
                if (units > 0 && UnknownFormatGuard.Refuses(PeerFormat.PeerUnknown, stack.m_cheated, stack.m_customData.Count))
                {
                    PeerFormat.WarnRefused();
                    units = 0;
                }
                ItemDrop.ItemData handed = null;
                if (units > 0)
                {
                    handed = stack.Clone();
                    handed.m_stack = units;
                    inventory.RemoveItem(stack, units);
                }
                // A refusal hands back the item asked for, as it was asked.
                var answer = new ItemAnswer { Id = request.Id, Success = units > 0, Amount = units, Cheated = handed != null && handed.m_cheated, Item = handed ?? request.Item };
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RemoveAnswerName, chest, answer.Write());
            }
        }
    }

    /// <summary>Gives back the units of adds whose owner did not answer in time.</summary>
    internal sealed class RequestClock : MonoBehaviour
    {
        private void Update() => ChestRequests.Expire(Time.unscaledTime);
    }
}
