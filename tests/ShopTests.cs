/*
 * Loads the plugin's two shop items into a test level and checks them. Both are built from a
 * template catalog item and get their own names, prices, prefab, tint and card image, while the
 * template and any earlier purchase statistics stay untouched. The load command registers the
 * items, while shop lists them and buy purchases them. Config values set before a command decide
 * its outcome, and failures such as an unknown template, a name conflict or a bad color show up in
 * the log.
 */
using ReviveAll;
using StbImageSharp;
using UnityEngine;
using Xunit;

public class ShopTests
{
    /// <summary>
    /// The template's prefab carries an ItemUpgradePlayerGrabRange, which the clones are expected
    /// to lose.
    /// </summary>
    private const string Template = "Item Upgrade Player Grab Range";

    private static Item Catalog(string name) => StatsManager.instance.itemDictionary[name];

    /// <summary>
    /// Collects the shared materials of every renderer under the prefab, inactive ones included;
    /// the card tests index into this order.
    /// </summary>
    private static Material[] Materials(Item item) =>
        item.prefab.Prefab.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).ToArray();

    [Fact]
    public void LoadRegistersBothItemsAsClonesOfTheTemplate()
    {
        Session.Level(newItems: true);
        // ShopPrice 4 is expected to give a fixed value of 4000 for both bounds, and the
        // start-health item's default of 1 gives 1000.
        Plugin.ShopPrice.Value = 4;
        // A purchase total set before the load must survive registration, and no itemsPurchased
        // entry may be created.
        StatsManager.instance.itemsPurchasedTotal["Item Revive All"] = 7;
        Session.Run("load");

        Item revive = Catalog("Item Revive All"), health = Catalog("Item Revive Start Health"), template = Catalog(Template);
        Assert.Equal(("Revive", "Adds one revive for the whole team."), (revive.itemName, revive.description));
        Assert.Equal(("Revive Start Health", "Adds 10 HP to the health players have when revived."), (health.itemName, health.description));
        Assert.Equal((4000f, 4000f), (revive.value.valueMin, revive.value.valueMax));
        Assert.Equal((1000f, 1000f), (health.value.valueMin, health.value.valueMax));
        Assert.Equal(new Color(0.3f, 1f, 0.5f), revive.colorPreset.colorMain);
        GameObject prefab = revive.prefab.Prefab;
        Assert.Equal("Item Revive All", prefab.name);
        Assert.Null(prefab.GetComponent<ItemUpgradePlayerGrabRange>());
        Assert.Same(revive, prefab.GetComponent<ItemAttributes>().item);
        Assert.Contains("Item registriert: Item Revive Start Health", Session.Log);

        // The template, its price and its prefab stay as they were; statistics from before are put back.
        Assert.Equal(("Grab Range Upgrade", 2000f, 3000f), (template.itemName, template.value.valueMin, template.value.valueMax));
        Assert.NotNull(template.prefab.Prefab.GetComponent<ItemUpgradePlayerGrabRange>());
        Assert.Same(template, template.prefab.Prefab.GetComponent<ItemAttributes>().item);
        Assert.Equal(7, StatsManager.instance.itemsPurchasedTotal["Item Revive All"]);
        Assert.False(StatsManager.instance.itemsPurchased.ContainsKey("Item Revive All"));
    }

    [Fact]
    public void UnknownTemplateAndNameConflictAreLogged()
    {
        Session.Level(newItems: true);
        Plugin.TemplateItem.Value = "Item Nope";
        Session.Run("load");
        Assert.Contains("Vorlage-Item nicht gefunden: Item Nope", Session.Log);
        // After a miss, the log lists the catalog's names, each indented by two spaces.
        Assert.Contains("  " + Template, Session.Log);
        Assert.False(StatsManager.instance.itemDictionary.ContainsKey("Item Revive All"));

        Plugin.TemplateItem.Value = Template;
        Item other = Catalog("Item Health Pack Small");
        // When another item already sits under the new name, the shop step must report the
        // conflict and leave that item in place.
        StatsManager.instance.itemDictionary["Item Revive All"] = other;
        Session.Run("shop");
        Assert.Contains("Konflikt: Im Katalog liegt schon ein anderes Item namens Item Revive All", Session.Log);
        Assert.Same(other, Catalog("Item Revive All"));
    }

    /// <summary>
    /// Writes an 8 by 8 PNG named revive.png beside the plugin's assembly for the load to pick up.
    /// The file is deleted even if the load throws, so later tests find no image.
    /// </summary>
    private static void LoadWithCardImage(string template)
    {
        string png = Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "revive.png");
        File.WriteAllBytes(png, ImageConversion.EncodeToPNG(new Texture2D(8, 8)));
        try
        {
            Session.Level(newItems: true);
            Plugin.TemplateItem.Value = template;
            Session.Run("load");
        }
        finally { File.Delete(png); }
    }

    [Fact]
    public void CardImageLiesOnThePanelAndTheItemWithoutOneIsTinted()
    {
        LoadWithCardImage(Template);
        Material[] revive = Materials(Catalog("Item Revive All"));
        // The 8-pixel image replaces two textures, including the one the template holds at index 1
        // (320 wide); those materials go white so the image shows untinted. The 512-wide one keeps
        // a tint.
        Assert.Equal(new[] { 512, 8, 8 }, revive.Select(m => m.mainTexture.width));
        Assert.Equal(new[] { new Color(0.9f, 0.6f, 0.1f), Color.white, Color.white }, revive.Select(m => m.colors["_Color"]));
        Material templatePanel = Materials(Catalog(Template))[1];
        Assert.Equal((320, new Color(0.8f, 0.8f, 0.8f)), (templatePanel.mainTexture.width, templatePanel.colors["_Color"]));
        // The start-health item has no image, so every one of its materials takes its blue tint.
        Assert.All(Materials(Catalog("Item Revive Start Health")), m => Assert.Equal(new Color(89 / 255f, 184 / 255f, 1f), m.colors["_Color"]));
    }

    [Fact]
    public void WithoutAPortraitTextureTheImageTakesTheLargestAndThePackHealsNoMore()
    {
        // The health pack has no 320-wide portrait texture, so the image lands on its largest
        // texture, at index 0.
        LoadWithCardImage("Item Health Pack Small");
        Item revive = Catalog("Item Revive All");
        Assert.Equal(8, Materials(revive)[0].mainTexture.width);
        // The clone's heal is zeroed while the template pack keeps its 25.
        Assert.Equal(0, revive.prefab.Prefab.GetComponent<ItemHealthPack>().healAmount);
        Assert.Equal(25, Catalog("Item Health Pack Small").prefab.Prefab.GetComponent<ItemHealthPack>().healAmount);
    }

    [Fact]
    public void BadHexWarnsAndEmptyColorKeepsTheTemplateLook()
    {
        Session.Level(newItems: true);
        // Without a leading # the value counts as bad hex and only a warning is logged.
        Plugin.ItemColor.Value = "4DFF80";
        Session.Run("load");
        Assert.Contains("ItemColor ist keine gültige Hex-Farbe: 4DFF80", Session.Log);

        Session.Level(newItems: true);
        Plugin.ItemColor.Value = "";
        Session.Run("load");
        // An empty ItemColor leaves every material with the template's own tint.
        Assert.Equal(Materials(Catalog(Template)).Select(m => m.colors["_Color"]), Materials(Catalog("Item Revive All")).Select(m => m.colors["_Color"]));
    }

    [Fact]
    public void BuyingRaisesThePoolAndTheReviveHealthAsHostOnly()
    {
        Session.Level(newItems: true);
        Session.Run("load", "shop");
        // Both items are listed at $1000 under the default price setting of 1.
        Assert.Contains("Item Revive All (Revive): $1000", Session.Log);
        Assert.Contains("Item Revive Start Health (Revive Start Health): $1000", Session.Log);
        Session.Run("buy Item Revive All", "buy Item Revive Start Health");
        // As host each purchase feeds the plugin's counters, giving 3 + 1 revives and 10 HP, and
        // itemsPurchased is expected back at 0.
        Assert.Equal((4, 10), (Plugin.RevivesLeft, Plugin.StartHealthBonus));
        Assert.Equal(0, StatsManager.instance.itemsPurchased["Item Revive All"]);
        Assert.Equal(0, StatsManager.instance.itemsPurchased["Item Revive Start Health"]);

        // A client's purchase leaves the counters alone and stays recorded in itemsPurchased.
        Session.Run("room client", "buy Item Revive All");
        Assert.Equal(4, Plugin.RevivesLeft);
        Assert.Equal(1, StatsManager.instance.itemsPurchased["Item Revive All"]);
    }

    [Fact]
    public void F10ExportsEachTemplateTextureOnce()
    {
        Session.Level();
        Session.Run("load", "key F10");
        string[] files = Directory.GetFiles(Path.Combine(Session.Dir, "BepInEx", "ReviveAll_textures"), "*.png");
        // Each distinct template texture is written once as a PNG, one 320x512 and one 512x512.
        // The sizes are sorted as text, which puts "320x512" first.
        Assert.Equal(new[] { "320x512", "512x512" }, files.Select(f => ImageResult.FromMemory(File.ReadAllBytes(f))).Select(i => i.Width + "x" + i.Height).OrderBy(s => s));

        Plugin.TemplateItem.Value = "Item Nope";
        Session.Run("key F10");
        Assert.Contains("Vorlage-Item nicht gefunden: Item Nope", Session.Log);
    }
}
