// Stand-in for MultiUserChest's ItemDrawers compatibility patches, written from the bundled copy's call: the
// patches belong to a mod that is not here, so this class holds none and patching it attaches nothing.
namespace PRILERO.Vendor.MultiUserChest
{
    internal static class ItemDrawerCompat
    {
    }
}
