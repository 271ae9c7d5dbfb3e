// The one start of the game that all tests share: the game creates the plugin once, and its Awake patches the game.
using System.Reflection;
using Photon.Pun;
using ReviveAll;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Session
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "reviveall-tests-" + Guid.NewGuid().ToString("N"));
    private static readonly StringWriter output = new StringWriter();
    public static readonly string StartLog;
    public static readonly int StartMaxRevives, StartReviveHealth;

    static Session()
    {
        // The file as a user left it after an earlier start: MaxRevives edited, ReviveHealth below its range.
        Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(Dir, "BepInEx", "config", "reviveall.cfg"), "[General]\nMaxRevives = 5\nReviveHealth = 0\n");
        Console.SetOut(output);
        Host.Start(Dir, 3);
        StartLog = output.ToString();
        StartMaxRevives = Plugin.MaxRevives.Value;
        StartReviveHealth = Plugin.ReviveHealth.Value;
    }

    public static string Log => output.ToString();

    // A new level with the default settings, alone and with no run state; newItems lets the plugin create its shop items anew.
    public static void Level(int players = 3, bool newItems = false)
    {
        PhotonNetwork.CurrentRoom = null;
        PhotonNetwork.IsMasterClient = false;
        Plugin.MaxRevives.Value = 3;
        Plugin.ReviveHealth.Value = 50;
        Plugin.ShopPrice.Value = Plugin.ShopPrice2.Value = 1;
        Plugin.TemplateItem.Value = "Item Upgrade Player Grab Range";
        Plugin.ItemColor.Value = "#4DFF80";
        Plugin.PromptOpen = Plugin.Cover = false;
        Plugin.IgnoreUntil = 0f;
        Host.BuildLevel(players);
        Plugin.ResetCounter();
        if (newItems)
        {
            foreach (string field in new[] { "reviveItem", "startHealthItem", "registerAttempts" })
            {
                FieldInfo f = typeof(Plugin).GetField(field, BindingFlags.NonPublic | BindingFlags.Static);
                f.SetValue(null, f.FieldType == typeof(int) ? (object)0 : null);
            }
        }
        output.GetStringBuilder().Clear();
    }

    public static void Run(params string[] commands)
    {
        foreach (string c in commands) Host.Command(c);
    }
}
