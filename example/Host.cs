// The host's part: creates the plugins as BepInEx's chainloader would, builds a level, runs frames
// and turns typed commands into game events.
using System.Globalization;
using System.Reflection;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public static class Host
{
    /// <summary>
    /// Length of every simulated frame in seconds; each Frame.Run moves Time.time on by this much,
    /// so "wait 1" runs 50 frames.
    /// </summary>
    public const float FrameTime = 0.02f;
    /// <summary>
    /// Root of the current level; the managers, the spawn point and the players all hang under it,
    /// so one Destroy removes the whole level.
    /// </summary>
    private static GameObject level;
    // The room keeps its properties while this player switches between master, client and alone.
    private static readonly Room room = new Room();

    public static void Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("Aufruf: dotnet run --project example -- DIR [PLAYERS]");
            return;
        }
        // The player count defaults to 3; a second argument that is not a number throws here,
        // outside the per-command catch, and ends the program.
        Start(args[0], args.Length > 1 ? int.Parse(args[1]) : 3);
        string line;
        // Reads commands until the input ends (ReadLine gives null) or the trimmed line is exactly
        // "quit"; an error in one command is printed and the loop goes on with the next.
        while ((line = Console.ReadLine()?.Trim()) != null && line != "quit")
        {
            try { Command(line); }
            catch (Exception e) { Console.WriteLine("[Host] Fehler: " + e.Message); }
        }
    }

    public static void Start(string dir, int players)
    {
        // Must come before LoadPlugins: each plugin's constructor builds its config path from
        // Paths.ConfigPath, which is derived from this root.
        Paths.BepInExRootPath = Path.Combine(dir, "BepInEx");
        LoadPlugins(typeof(REPOLib.Plugin).Assembly, typeof(ReviveAll.Plugin).Assembly);
        BuildLevel(players);
    }

    // As the chainloader: a plugin is created once its hard dependencies are; one whose dependency is missing is left out.
    private static void LoadPlugins(params Assembly[] assemblies)
    {
        GameObject manager = new GameObject("BepInEx_Manager");
        // Every BaseUnityPlugin subclass in the given assemblies; the order of the assemblies does
        // not decide the load order, the dependency passes below do.
        List<Type> pending = assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin))).ToList();
        HashSet<string> loaded = new HashSet<string>();
        // Passes repeat until one loads nothing. Example: A hard-depends on B and is listed first,
        // so pass one skips A and loads B, pass two loads A, and pass three loads nothing and
        // stops. Two plugins that need each other never load.
        for (bool progress = true; progress;)
        {
            progress = false;
            // Iterates a copy because loaded types are removed from pending inside the loop.
            foreach (Type t in pending.ToList())
            {
                // Only hard dependencies hold a plugin back; soft ones are not checked. Each
                // plugin type needs a BepInPlugin attribute, since its GUID is read below.
                if (t.GetCustomAttributes<BepInDependency>().Any(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !loaded.Contains(d.DependencyGUID))) continue;
                manager.AddComponent(t);
                loaded.Add(t.GetCustomAttribute<BepInPlugin>().GUID);
                pending.Remove(t);
                progress = true;
            }
        }
        foreach (Type t in pending) Console.WriteLine("[Host] Nicht geladen, Abhängigkeit fehlt: " + t.FullName);
    }

    // A new level: the game's managers, the truck's spawn point and the players, each alive with 100 HP.
    public static void BuildLevel(int players)
    {
        // A second call replaces the previous level and everything under it.
        if (level != null) UnityEngine.Object.Destroy(level);
        level = new GameObject("Level");
        level.AddComponent<StatsManager>();
        level.AddComponent<RunManager>();
        level.AddComponent<ItemManager>();
        level.AddComponent<ShopManager>();
        GameDirector director = level.AddComponent<GameDirector>();
        Child("Truck").AddComponent<SpawnPoint>().transform.position = new Vector3(10f, 0f, 20f);
        for (int i = 0; i < players; i++)
        {
            GameObject player = Child("Player " + (i + 1));
            // Players stand 4 units apart on x at z = -30, so player 3 is at (8, 0, -30).
            player.transform.position = new Vector3(i * 4f, 0f, -30f);
            PlayerAvatar avatar = player.AddComponent<PlayerAvatar>();
            avatar.playerHealth = player.AddComponent<PlayerHealth>();
            avatar.playerHealth.health = avatar.playerHealth.maxHealth = 100;
            // PlayerList keeps creation order, which is the order "players" prints.
            director.PlayerList.Add(avatar);
        }
    }

    private static GameObject Child(string name)
    {
        GameObject go = new GameObject(name);
        // Child needs level to be set, so it is only called after BuildLevel has created it.
        go.transform.parent = level.transform;
        return go;
    }

    public static void Command(string line)
    {
        // At most two parts: "buy Item Health Pack Small" gives the command "buy" and the argument
        // "Item Health Pack Small"; a line without a space gives an empty argument.
        string[] words = line.Split(new[] { ' ' }, 2);
        string arg = words.Length > 1 ? words[1].Trim() : "";
        switch (words[0])
        {
            case "load":
                // "shop" lists items only after "load" has filled the catalog.
                level.GetComponent<StatsManager>().LoadItemsFromFolder();
                break;
            case "shop":
                ShopManager shop = level.GetComponent<ShopManager>();
                shop.GetAllItemsFromStatsManager();
                foreach (Item item in shop.potentialItems)
                {
                    // A fixed price prints once, a range as min-max: an item with valueMin 2000
                    // and valueMax 3000 prints as $2000-3000.
                    string price = item.value.valueMin == item.value.valueMax ? "" : "-" + item.value.valueMax;
                    Console.WriteLine($"[Host] {item.name} ({item.itemName}): ${item.value.valueMin}{price}");
                }
                break;
            case "buy":
                level.GetComponent<StatsManager>().ItemPurchase(arg);
                break;
            case "die":
                // Kills every player by setting health to 0 and deactivating the object, which is
                // what "players" reads as dead; RunManager.ChangeLevel then gets the arguments as
                // they stand.
                foreach (PlayerAvatar a in level.GetComponent<GameDirector>().PlayerList)
                {
                    a.playerHealth.health = 0;
                    a.gameObject.SetActive(false);
                }
                level.GetComponent<RunManager>().ChangeLevel(false, true);
                break;
            case "key":
                // The key name is parsed ignoring case, so "key f9" presses F9; the key is down
                // for this one frame only, and the return skips the extra frame at the end.
                Frame.Run(FrameTime, (KeyCode)Enum.Parse(typeof(KeyCode), arg, true));
                return;
            case "wait":
                // Seconds become frames, rounded to even at .5: "wait 1.5" runs 75 frames, while
                // "wait 0.01" gives 0.5 and runs none. The invariant culture makes "." the decimal
                // mark whatever the system locale.
                for (int i = (int)Math.Round(float.Parse(arg, CultureInfo.InvariantCulture) / FrameTime); i > 0; i--) Frame.Run(FrameTime);
                return;
            case "players":
                foreach (PlayerAvatar a in level.GetComponent<GameDirector>().PlayerList)
                {
                    // A player counts as alive only while its object is active and its health is
                    // above 0.
                    string state = a.gameObject.activeSelf && a.playerHealth.health > 0 ? "lebt" : "tot";
                    Console.WriteLine($"[Host] {a.name}: {state}, {a.playerHealth.health}/{a.playerHealth.maxHealth}, {a.transform.position}");
                }
                return;
            case "screen":
                foreach (string drawn in Frame.Drawn) Console.WriteLine("[Host] " + drawn);
                return;
            case "room":
                // "off" leaves the room, "master" joins as master, and any other argument joins as
                // a client; the same Room object is reused, so its properties survive these
                // switches.
                PhotonNetwork.CurrentRoom = arg == "off" ? null : room;
                PhotonNetwork.IsMasterClient = arg == "master";
                break;
            default:
                Console.WriteLine("[Host] Unbekannter Befehl: " + line);
                return;
        }
        // The game goes on for one frame after each event.
        Frame.Run(FrameTime);
    }
}
