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
}
