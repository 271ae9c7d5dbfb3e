// Stand-in for REPOLib: the plugin itself and item registration.
using BepInEx;
using BepInEx.Logging;

namespace REPOLib
{
    [BepInPlugin("REPOLib", "REPOLib", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private void Awake() => Log = Logger;
    }
}

namespace REPOLib.Modules
{
    public static class Items
    {
        // Registers the item's prefab for spawning and gives the item its entries in the game's item tables.
        public static PrefabRef RegisterItem(ItemAttributes itemAttributes)
        {
            string name = itemAttributes.item.name;
            foreach (KeyValuePair<string, Dictionary<string, int>> table in StatsManager.instance.dictionaryOfDictionaries)
            {
                if (table.Key.StartsWith("item")) table.Value[name] = 0;
            }
            Plugin.Log?.LogInfo("Item registriert: " + name);
            return new PrefabRef { Prefab = itemAttributes.gameObject };
        }
    }
}
