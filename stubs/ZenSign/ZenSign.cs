// Stand-in for the ZenSign mod, written from the plug-in's calls: its inventory search, an input button it adds to
// the game's ZInput under its own name, bound to its configured key (Mouse2 by default). While the inventory is open,
// a press of the button that no one has used up opens the search (logged).
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ZenSign
{
    [BepInPlugin(Guid, "ZenSign", "1.0.0")]
    public class ZenSignPlugin : BaseUnityPlugin
    {
        public const string Guid = "ZenDragon.ZenSign";

        private void Awake()
        {
            Configs.InventorySearchKeyboard = Config.Bind("Inventory", "InventorySearchKeyboard", KeyCode.Mouse2,
                new ConfigDescription("Key that opens the inventory search while the inventory is open."));
            Configs.InventorySearchKeyboard.SettingChanged += (_, _) => Register(ZInput.instance);
        }

        private void LateUpdate()
        {
            ZInput input = ZInput.instance;
            if (input == null) return;
            // The game makes its input late; the button joins it once it is there.
            if (input.GetButtonDef(SignUI.Inputs.InventorySearch.Name) == null) Register(input);
            if (InventoryGui.IsVisible() && ZInput.GetButtonDown(SignUI.Inputs.InventorySearch.Name))
                Logger.LogInfo("Inventory search opened.");
        }

        private static void Register(ZInput input)
            => input?.AddButton(SignUI.Inputs.InventorySearch.Name, Configs.InventorySearchKeyboard.Value);
    }

    public static class Configs
    {
        public static ConfigEntry<KeyCode> InventorySearchKeyboard;
    }

    public static class SignUI
    {
        /// <summary>ZenSign's input buttons.</summary>
        public static class Inputs
        {
            public static readonly Button InventorySearch = new("ZenSign_InventorySearch");
        }

        public sealed class Button
        {
            public Button(string name) => Name = name;

            /// <summary>The button's name in the game's input.</summary>
            public string Name { get; }
        }
    }
}
