// Stand-in for the game's item side: the catalog and statistics (StatsManager), items, shop and purchased items.
using UnityEngine;

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, int> runStats = new Dictionary<string, int>();
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    public Dictionary<string, int> itemsPurchasedTotal = new Dictionary<string, int>();
    public SortedDictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new SortedDictionary<string, Dictionary<string, int>>();

    private void Awake()
    {
        instance = this;
        dictionaryOfDictionaries.Add("runStats", runStats);
        dictionaryOfDictionaries.Add("itemsPurchased", itemsPurchased);
        dictionaryOfDictionaries.Add("itemsPurchasedTotal", itemsPurchasedTotal);
    }

    // Loads the game's item catalog: an upgrade and a health pack, their art blank placeholders.
    public void LoadItemsFromFolder()
    {
        itemDictionary.Clear();
        Item upgrade = NewItem("Item Upgrade Player Grab Range", "Grab Range Upgrade", 2000f, 3000f, new Color(0.9f, 0.6f, 0.1f), typeof(ItemUpgradePlayerGrabRange));
        Material panel = NewMaterial("Upgrade Panel", 320, 512, new Color(0.8f, 0.8f, 0.8f));
        Renderer body = upgrade.prefab.Prefab.GetComponentsInChildren<Renderer>(true)[0];
        body.sharedMaterials = new[] { body.sharedMaterials[0], panel };
        NewChild(upgrade.prefab.Prefab, "Panel Back").sharedMaterials = new[] { panel };
        Item pack = NewItem("Item Health Pack Small", "Small Health Pack", 1000f, 1500f, new Color(0.2f, 0.9f, 0.3f), typeof(ItemHealthPack));
        pack.prefab.Prefab.GetComponent<ItemHealthPack>().healAmount = 25;
        foreach (Item item in new[] { upgrade, pack }) itemDictionary.Add(item.name, item);
    }

    private static Item NewItem(string assetName, string displayName, float min, float max, Color color, Type behaviour)
    {
        GameObject prefab = new GameObject(assetName) { asset = true };
        Item item = new Item
        {
            name = assetName, itemName = displayName, description = displayName + ".", maxAmount = 1, maxAmountInShop = 1,
            value = new Value { valueMin = min, valueMax = max },
            colorPreset = new ColorPresets { colorMain = color, colorLight = color, colorDark = color },
            prefab = new PrefabRef { Prefab = prefab },
        };
        ItemAttributes attributes = prefab.AddComponent<ItemAttributes>();
        attributes.item = item;
        attributes.itemName = attributes.promptName = displayName;
        attributes.itemAssetName = assetName;
        prefab.AddComponent(behaviour);
        NewChild(prefab, "Mesh").sharedMaterials = new[] { NewMaterial(displayName + " Body", 512, 512, color) };
        return item;
    }

    private static Renderer NewChild(GameObject parent, string name)
    {
        GameObject child = new GameObject(name);
        child.transform.parent = parent.transform;
        return child.AddComponent<Renderer>();
    }

    private static Material NewMaterial(string name, int width, int height, Color color)
    {
        Material m = new Material(Shader.Find("Standard")) { name = name };
        m.mainTexture = new Texture2D(width, height) { name = name.ToLowerInvariant().Replace(' ', '_') };
        m.SetColor("_Color", color);
        m.SetColor("_EmissionColor", Color.black);
        return m;
    }

    // The game keeps no save files here, so there is nothing to load.
    public void LoadGame(string fileName) { }

    public void ItemPurchase(string itemName)
    {
        itemsPurchased.TryGetValue(itemName, out int bought);
        itemsPurchased[itemName] = bought + 1;
        itemsPurchasedTotal.TryGetValue(itemName, out int total);
        itemsPurchasedTotal[itemName] = total + 1;
    }
}

public class Item : ScriptableObject
{
    public string itemName;
    public string itemNameLocalized;
    public string description;
    public int maxAmount;
    public int maxAmountInShop;
    public int minPlayerCount;
    public bool disabled;
    public bool maxPurchase;
    public bool physicalItem;
    public Value value;
    public ColorPresets colorPreset;
    public PrefabRef prefab;
}

public class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}

public class ColorPresets : ScriptableObject
{
    public Color colorMain;
    public Color colorLight;
    public Color colorDark;
}

// A reference to an item's prefab.
public class PrefabRef
{
    public GameObject Prefab { get; set; }
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public string itemName;
    public string promptName;
    public string itemAssetName;
}

public class ItemHealthPack : MonoBehaviour
{
    public int healAmount;
}

// The upgrade an item of this kind gives when used; nothing in the stand-in uses it.
public class ItemUpgradePlayerGrabRange : MonoBehaviour { }

public class ItemManager : MonoBehaviour
{
    public List<Item> purchasedItems = new List<Item>();

    public void ItemsInitialize() => GetPurchasedItems();

    // One entry for each purchase of this run, as the truck spawns them.
    public void GetPurchasedItems()
    {
        purchasedItems.Clear();
        StatsManager sm = StatsManager.instance;
        foreach (KeyValuePair<string, int> p in sm.itemsPurchased)
        {
            if (sm.itemDictionary.TryGetValue(p.Key, out Item item)) purchasedItems.AddRange(Enumerable.Repeat(item, p.Value));
        }
    }
}

public class ShopManager : MonoBehaviour
{
    public List<Item> potentialItems = new List<Item>();

    // The items for sale: every item of the catalog that is not disabled.
    public void GetAllItemsFromStatsManager() =>
        potentialItems = StatsManager.instance.itemDictionary.Values.Where(i => !i.disabled).ToList();
}
