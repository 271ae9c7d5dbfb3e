/*
 * Checks that the plugin's start read the edited config values and wrote every setting back to its
 * file.
 */
using Xunit;

public class StartTests
{
    [Fact]
    public void StartReadsTheEditedConfigAndWritesAllSettings()
    {
        string path = Path.Combine(Session.Dir, "BepInEx", "config", "reviveall.cfg");
        Assert.Contains("Revive All 1.6.0 geladen. Config: " + path, Session.StartLog);
        Assert.Equal(5, Session.StartMaxRevives);
        Assert.Equal(1, Session.StartReviveHealth);
        string cfg = File.ReadAllText(path);
        foreach (string line in new[] { "MaxRevives = 5", "ReviveHealth = 1", "ShopPrice = 1", "ShopPrice2 = 1", "TemplateItem = Item Upgrade Player Grab Range", "ItemColor = #4DFF80" })
        {
            Assert.Contains(line, cfg);
        }
        // Each setting is written with one description line starting with "## ", so six settings
        // give six.
        Assert.Equal(6, cfg.Split('\n').Count(l => l.StartsWith("## ")));
    }
}
