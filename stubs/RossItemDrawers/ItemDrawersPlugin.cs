// Stand-in for the RossItemDrawers mod's plug-in class, written from the plug-in's calls: PRILERO looks it up by GUID
// and finds the drawer type in the same assembly.
using BepInEx;

namespace ItemDrawers
{
    [BepInPlugin("com.rossdwest.itemdrawers", "ItemDrawers", "0.6.1")]
    public class ItemDrawersPlugin : BaseUnityPlugin
    {
    }
}
