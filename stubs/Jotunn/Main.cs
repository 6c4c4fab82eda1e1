// Stand-in for Jotunn's plug-in class Jotunn.Main, written from the plug-in's calls: its GUID, and the BepInEx
// plug-in the start loads (Chainloader.Load(typeof(Jotunn.Main))) so the plug-in finds Jotunn and its types.
using BepInEx;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.30.2";
    }
}
