// Stand-in for MultiUserChest's ContainerInventoryOwner, written from the bundled copy's ContainerExtend and the requests
// beside it: the chest an inventory belongs to, its ZDO id and the peer that owns it.
namespace PRILERO.Vendor.MultiUserChest
{
    internal class ContainerInventoryOwner
    {
        private readonly ZNetView view;

        public ContainerInventoryOwner(Container container)
        {
            Container = container;
            view = container.GetComponent<ZNetView>();
        }

        public Container Container { get; }

        public ZDOID ZDOID => view && view.GetZDO() != null ? view.GetZDO().m_uid : ZDOID.None;

        public long Owner => view && view.GetZDO() != null ? view.GetZDO().GetOwner() : 0L;

        /// <summary>Another peer holds the chest, so moves into and out of it go to that peer as requests.</summary>
        public bool Remote => view && view.IsValid() && !view.IsOwner() && Owner != 0L;
    }

    internal static class ConditionalWeakTableExtensions
    {
        /// <summary>Adds the value made for the key unless the key is already there.</summary>
        public static bool TryAdd<TKey, TValue>(this System.Runtime.CompilerServices.ConditionalWeakTable<TKey, TValue> table,
            TKey key, System.Func<TKey, TValue> create) where TKey : class where TValue : class
        {
            if (table.TryGetValue(key, out _)) return false;
            table.Add(key, create(key));
            return true;
        }
    }
}
