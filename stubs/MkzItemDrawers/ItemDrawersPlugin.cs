// Stand-in for mkz's ItemDrawers mod, written from the plug-in's calls: the bundled MultiUserChest copy only checks
// that this GUID is loaded (and then patches its ItemDrawerCompat class).
using BepInEx;

namespace MkzItemDrawers
{
    [BepInPlugin("mkz.itemdrawers", "ItemDrawers", "1.0.0")]
    public class ItemDrawersPlugin : BaseUnityPlugin
    {
    }
}
