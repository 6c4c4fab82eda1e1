/*
 * Records which container owns each container inventory, so later code can go from an Inventory
 * back to its owner. The mapping is filled in Awake and removed in OnDestroy.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PRILERO.Vendor.MultiUserChest
{
    internal class ContainerExtend : MonoBehaviour
    {
        /// <summary>
        /// Weak keys let an inventory be collected even if OnDestroy never runs. GetValue adds an
        /// entry only when one is absent, so the first owner stays.
        /// </summary>
        private static readonly ConditionalWeakTable<Inventory, ContainerInventoryOwner> Containers = new ConditionalWeakTable<Inventory, ContainerInventoryOwner>();
        private Inventory inventory;

        private void Awake()
        {
            if (!TryGetComponent<Container>(out Container container)) return;
            inventory = container.GetInventory();
            if (inventory == null) return;
            Containers.GetValue(inventory, _ => new ContainerInventoryOwner(container));
        }

        private void OnDestroy()
        {
            if (inventory != null) Containers.Remove(inventory);
        }

        public static bool GetContainer(Inventory inventory, out ContainerInventoryOwner container) => Containers.TryGetValue(inventory, out container);
    }
}
