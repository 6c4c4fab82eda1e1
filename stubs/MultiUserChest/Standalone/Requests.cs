// Stand-in for the standalone MultiUserChest mod's requests, written from PRILERO's callers (its runners' moves and their
// observation as MucAdd or MucRemove, and the packages its bundled copy's FormatProbe writes and reads).
// A request: int id, the item's cell (x, y), the target cell (x, y; -1 for anywhere), int amount, bool item present, item.
// An answer: int id, bool success, int amount moved, bool cheated, bool item present, item.
// The asking side sends to the chest's owner: units of an add leave the asking inventory at once and come back if the owner
// refuses them or does not answer in 30 s. The owner adds or removes and answers.
using UnityEngine;

namespace MultiUserChest
{
    internal static class Requests
    {
        private const string Add = "MUC_RequestItemAdd", Remove = "MUC_RequestItemRemove", Answer = "Response";
        private const float Timeout = 30f;

        private sealed class Pending
        {
            public bool Add;
            public Inventory Inventory;
            public Vector2i Cell;
            public ItemDrop.ItemData Item;
            public float Deadline;
        }

        private static readonly Dictionary<int, Pending> pending = new();
        private static int nextId = new System.Random().Next();

        internal static void Register(ZRoutedRpc rpc)
        {
            pending.Clear();
            rpc.Register<ZDOID, ZPackage>(Add, OnAdd);
            rpc.Register<ZDOID, ZPackage>(Remove, OnRemove);
            rpc.Register<ZDOID, ZPackage>(Add + Answer, OnAnswer);
            rpc.Register<ZDOID, ZPackage>(Remove + Answer, OnAnswer);
        }

        private static void Write(ZPackage package, ItemDrop.ItemData item)
        {
            package.Write(item != null);
            if (item != null) InventoryHelper.WriteItemToPackage(item, package);
        }

        private static ItemDrop.ItemData Read(ZPackage package) => package.ReadBool() ? InventoryHelper.ReadItemFromPackage(package) : null;

        // -- Asking -------------------------------------------------------------------------------------

        internal static void SendAdd(Container chest, Inventory source, Vector2i cell, ItemDrop.ItemData units, int x, int y)
            => Send(chest, Add, new Vector2i(-1, -1), new Vector2i(x, y), units.m_stack, units,
                new Pending { Add = true, Inventory = source, Cell = cell, Item = units });

        internal static void SendRemove(Container chest, Inventory target, ItemDrop.ItemData item, int amount, int x, int y)
            => Send(chest, Remove, item.m_gridPos, new Vector2i(x, y), amount, item,
                new Pending { Inventory = target, Cell = new Vector2i(x, y), Item = item });

        private static void Send(Container chest, string name, Vector2i from, Vector2i to, int amount, ItemDrop.ItemData item, Pending waiting)
        {
            ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
            int id = ++nextId;
            var package = new ZPackage();
            package.Write(id);
            package.Write(from.x);
            package.Write(from.y);
            package.Write(to.x);
            package.Write(to.y);
            package.Write(amount);
            Write(package, item);
            waiting.Deadline = Time.unscaledTime + Timeout;
            pending[id] = waiting;
            ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), name, zdo.m_uid, package);
        }

        private static void OnAnswer(long sender, ZDOID chest, ZPackage package)
        {
            int id = package.ReadInt();
            bool success = package.ReadBool();
            int amount = package.ReadInt();
            bool cheated = package.ReadBool();
            ItemDrop.ItemData item = Read(package);
            if (!pending.TryGetValue(id, out Pending waiting)) return;
            pending.Remove(id);
            if (waiting.Add)
            {
                int back = waiting.Item.m_stack - Mathf.Clamp(success ? amount : 0, 0, waiting.Item.m_stack);
                if (back > 0) GiveBack(waiting, back);
                return;
            }
            if (!success || item == null || amount < 1) return;
            item.m_stack = amount;
            item.m_cheated |= cheated;
            Inventory target = waiting.Inventory;
            if (target != null && (target.AddItem(item, amount, waiting.Cell.x, waiting.Cell.y, true) || target.AddItem(item))) return;
            Keep(item);
        }

        internal static void Expire(float now)
        {
            foreach (var pair in pending.Where(x => now >= x.Value.Deadline).ToList())
            {
                pending.Remove(pair.Key);
                if (pair.Value.Add) GiveBack(pair.Value, pair.Value.Item.m_stack);
            }
        }

        private static void GiveBack(Pending waiting, int units)
        {
            ItemDrop.ItemData item = waiting.Item.Clone();
            item.m_stack = units;
            if (waiting.Inventory != null && (waiting.Inventory.AddItem(item, waiting.Cell) || waiting.Inventory.AddItem(item))) return;
            Keep(item);
        }

        private static void Keep(ItemDrop.ItemData item)
        {
            if (Player.m_localPlayer && Player.m_localPlayer.GetInventory().AddItem(item)) return;
            Debug.LogWarning($"MultiUserChest: {item.m_stack} {item.m_shared.m_name} fit nowhere and are lost.");
        }

        // -- Owning -------------------------------------------------------------------------------------

        private static Inventory Owned(ZDOID id)
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(id);
            ZNetView view = zdo == null || !ZNetScene.instance ? null : ZNetScene.instance.FindInstance(zdo);
            return view && view.IsOwner() && view.TryGetComponent(out Container chest) ? chest.GetInventory() : null;
        }

        private static (int id, Vector2i from, Vector2i to, int amount, ItemDrop.ItemData item) ReadRequest(ZPackage package)
            => (package.ReadInt(), new Vector2i(package.ReadInt(), package.ReadInt()), new Vector2i(package.ReadInt(), package.ReadInt()),
                package.ReadInt(), Read(package));

        private static void Reply(long sender, string name, ZDOID chest, int id, int amount, ItemDrop.ItemData item)
        {
            var package = new ZPackage();
            package.Write(id);
            package.Write(amount > 0);
            package.Write(amount);
            package.Write(item != null && item.m_cheated);
            Write(package, item);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, name + Answer, chest, package);
        }

        private static void OnAdd(long sender, ZDOID chest, ZPackage package)
        {
            var request = ReadRequest(package);
            Inventory inventory = Owned(chest);
            int amount = request.item == null ? 0 : Math.Min(request.amount, request.item.m_stack), added = 0;
            if (inventory != null && amount > 0)
            {
                if (inventory.AddItem(request.item, amount, request.to.x, request.to.y, true)) added = amount;
                else
                {
                    int fits = amount;
                    while (fits > 0 && !inventory.CanAddItem(request.item, fits)) fits--;
                    ItemDrop.ItemData units = request.item.Clone();
                    units.m_stack = fits;
                    if (fits > 0 && inventory.AddItem(units)) added = fits;
                }
            }
            ItemDrop.ItemData rest = request.item?.Clone();
            if (rest != null) rest.m_stack = request.amount - added;
            Reply(sender, Add, chest, request.id, added, rest != null && rest.m_stack > 0 ? rest : null);
        }

        private static void OnRemove(long sender, ZDOID chest, ZPackage package)
        {
            var request = ReadRequest(package);
            ItemDrop.ItemData stack = Owned(chest)?.GetItemAt(request.from.x, request.from.y);
            if (stack != null && (request.item == null || stack.m_dropPrefab != request.item.m_dropPrefab || !stack.IsSameType(request.item))) stack = null;
            int units = stack == null ? 0 : Math.Min(request.amount, stack.m_stack);
            if (units < 1)
            {
                // A refusal hands back the item asked for, as it was asked.
                Reply(sender, Remove, chest, request.id, 0, request.item);
                return;
            }
            ItemDrop.ItemData handed = stack.Clone();
            handed.m_stack = units;
            Owned(chest).RemoveItem(stack, units);
            Reply(sender, Remove, chest, request.id, units, handed);
        }
    }
}
