/*
 * Pure predicates that decide whether an item may be passed to a peer of unknown format. An
 * uncheated item without custom data reads the same either way, so for example Refuses(true,
 * false, 2) is true.
 */
namespace PRILERO.Vendor.MultiUserChest
{
    internal static class UnknownFormatGuard
    {
        public static bool ReadsAlike(bool cheated, int customDataCount)
        {
            return !cheated && customDataCount == 0;
        }

        public static bool Refuses(bool peerUnknown, bool cheated, int customDataCount)
        {
            return peerUnknown && !ReadsAlike(cheated, customDataCount);
        }

        public static bool ReturnsSwitchItem(bool hasSwitchItem, bool switchItemStacks)
        {
            return hasSwitchItem && !switchItemStacks;
        }
    }
}
