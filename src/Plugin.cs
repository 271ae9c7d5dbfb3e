/*
 * Serves as the plugin's entry point and revive flow. On load it binds the settings, applies all
 * Harmony patches of the assembly and starts a coroutine that registers two cloned shop items in
 * the game's item catalogue and with REPOLib. While PromptOpen is set, Update waits for Y/Z or N
 * and OnGUI draws a black screen with the question. Accept revives every PlayerAvatar, counts one
 * used revive, moves players to the truck under the cover and then sets their health. Decline
 * clears the counters and invokes RunManager.ChangeLevel with the stored PendingRunManager and
 * PendingArgs, with BypassPatch raised during that call. Counters live in StatsManager.runStats,
 * mirrored in a static dictionary.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ReviveAll
{
    [BepInPlugin("reviveall", "Revive All", "1.6.0")]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public partial class Plugin : BaseUnityPlugin
    {
        internal static Plugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// True while the all-dead question is shown. Update reads Y/Z/N only then, and Accept and
        /// Decline clear it.
        /// </summary>
        internal static bool PromptOpen = false;
        /// <summary>
        /// Raised only for the duration of the reflective ChangeLevel call in
        /// RunOriginalChangeLevel; a finally block resets it.
        /// </summary>
        internal static bool BypassPatch = false;
        /// <summary>
        /// Set by Accept to five seconds after a successful revive, in Time.time units.
        /// </summary>
        internal static float IgnoreUntil = 0f;
        /// <summary>
        /// Draws the black screen. ReviveEveryone sets it and TeleportWithCover clears it; Update
        /// also clears it after 12 seconds.
        /// </summary>
        internal static bool Cover = false;
        /// <summary>
        /// Written by every SetStat but read only when StatsManager or its runStats is unavailable.
        /// ResetCounter clears it.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> fallbackStats = new System.Collections.Generic.Dictionary<string, int>();

        /// <summary>
        /// Used as the catalogue key, the clone's name and the REPOLib asset name.
        /// </summary>
        internal const string ItemAssetName = "Item Revive All";
        internal const string ItemDisplayName = "Revive";
        internal const string StartHealthItemAssetName = "Item Revive Start Health";
        internal const string StartHealthItemDisplayName = "Revive Start Health";
        private const string TemplateItemName = "Item Upgrade Player Grab Range";
        /// <summary>
        /// These three keys live in runStats, so the counts belong to the current run's stats.
        /// </summary>
        private const string UsedKey = "reviveAllUsed";
        private const string BonusKey = "reviveAllBonus";
        private const string StartHealthBonusKey = "reviveAllStartHealthBonus";

        // Konfiguration (in BepInEx/config/reviveall.cfg)
        internal static ConfigEntry<int> MaxRevives;
        internal static ConfigEntry<int> ReviveHealth;
        internal static ConfigEntry<int> ShopPrice;
        /// <summary>
        /// Price of the start-health item, also in thousands.
        /// </summary>
        internal static ConfigEntry<int> ShopPrice2;
        internal static ConfigEntry<string> TemplateItem;
        internal static ConfigEntry<string> ItemColor;

        /// <summary>
        /// The target and arguments of the ChangeLevel call that RunOriginalChangeLevel runs later.
        /// Accept and Decline both clear them.
        /// </summary>
        internal static object[] PendingArgs;
        internal static RunManager PendingRunManager;

        private float coverTimer;

        /// <summary>
        /// The created items are kept across TryRegister calls, so re-adding them to the catalogue
        /// reuses the same objects and does not clone again.
        /// </summary>
        private static Item reviveItem;
        private static Item startHealthItem;
        /// <summary>
        /// Counts creation rounds in TryRegister, which stops creating after 5.
        /// </summary>
        private static int registerAttempts;
        private static bool boundLogged;
        /// <summary>
        /// Each "in catalogue" message is logged only once per session.
        /// </summary>
        private static bool startHealthBoundLogged;

        // Anzahl Wiederbelebungen (RunStats & Fallback)
        private static int GetStat(string key)
        {
            // Reads runStats whenever it exists, and the fallback dictionary only otherwise. A
            // missing key reads as 0.
            StatsManager sm = StatsManager.instance;
            if (sm != null && sm.runStats != null)
            {
                int v; return sm.runStats.TryGetValue(key, out v) ? v : 0;
            }
            int f; return fallbackStats.TryGetValue(key, out f) ? f : 0;
        }

        private static void SetStat(string key, int value)
        {
            // The fallback is written every time, runStats additionally when available.
            fallbackStats[key] = value;
            StatsManager sm = StatsManager.instance;
            if (sm != null && sm.runStats != null)
            {
                sm.runStats[key] = value;
                Log?.LogInfo($"Run-Stat {key} = {value}");
            }
        }

        internal static int UsedRevives
        {
            get { return GetStat(UsedKey); }
            set { SetStat(UsedKey, value); }
        }

        internal static int Bonus
        {
            get { return GetStat(BonusKey); }
            set { SetStat(BonusKey, value); }
        }

        internal static int StartHealthBonus
        {
            get { return GetStat(StartHealthBonusKey); }
            set { SetStat(StartHealthBonusKey, value); }
        }

        internal static int RevivesLeft
        {
            // For example, MaxRevives 3, Bonus 1 and UsedRevives 2 give 2. With UsedRevives 5 the
            // raw value would be -1, and Mathf.Max turns it into 0.
            get { return Mathf.Max(0, MaxRevives.Value + Bonus - UsedRevives); }
        }

        /// <summary>
        /// After this, all three keys read as 0, so RevivesLeft returns to MaxRevives and the
        /// start-health bonus is gone.
        /// </summary>
        internal static void ResetCounter()
        {
            fallbackStats.Clear();
            StatsManager sm = StatsManager.instance;
            if (sm != null && sm.runStats != null)
            {
                sm.runStats.Remove(UsedKey);
                sm.runStats.Remove(BonusKey);
                sm.runStats.Remove(StartHealthBonusKey);
            }
        }

        // --------------------------------------------------------------- Leben

        void Awake()
        {
            Instance = this;
            Log = Logger;

            // No range is attached here, so any integer from the config file is accepted.
            MaxRevives = Config.Bind("General", "MaxRevives", 3,
                "Mit so vielen Wiederbelebungen startet ein Run (im Shop kannst du weitere kaufen).");
            // AcceptableValueRange keeps the value between 1 and 1000. The final health is also
            // clamped in ApplyReviveHealth.
            ReviveHealth = Config.Bind("General", "ReviveHealth", 50,
                new ConfigDescription("Leben, mit dem ein Spieler wiederbelebt wird (wird auf die maximale Gesundheit begrenzt).",
                    new AcceptableValueRange<int>(1, 1000)));
            // The price is given in thousands; TryRegister multiplies by 1000f, so 4 becomes 4000.
            ShopPrice = Config.Bind("Shop", "ShopPrice", 1,
                new ConfigDescription("Preis des Shop-Items in Tausend ($). 4 = $4K.", new AcceptableValueRange<int>(1, 1000)));
            ShopPrice2 = Config.Bind("Shop", "ShopPrice2", 1,
                new ConfigDescription("Preis des Shop-Items in Tausend ($). 4 = $4K.", new AcceptableValueRange<int>(1, 1000)));
            TemplateItem = Config.Bind("Shop", "TemplateItem", TemplateItemName,
                "Name des vorhandenen Items, das als Vorlage für das Shop-Item kopiert wird. Zum Testen z. B. 'Item Upgrade Player Grab Range'.");
            // An empty value means no tint in TintClone, so the template's colours remain when no
            // card image is applied.
            ItemColor = Config.Bind("Shop", "ItemColor", "#4DFF80",
                "Farbe des Shop-Items (Hex, z. B. #4DFF80). Leer lassen, um das Aussehen der Vorlage unverändert zu lassen.");

            // PatchAll applies every Harmony patch class in this assembly.
            new Harmony("reviveall").PatchAll();
            // Registration has to wait until the game has filled its item catalogue, so it runs as
            // a polling coroutine.
            StartCoroutine(RegisterReviveItem());
            Log.LogInfo("Revive All 1.6.0 geladen. Config: " + Config.ConfigFilePath);
        }

        void Update()
        {
            // Called every frame; SyncRevives limits itself to one check per second.
            SyncRevives();

            if (Input.GetKeyDown(KeyCode.F9))
            {
                // The hotkey tools are wrapped so a failure is logged and does not interrupt the
                // rest of Update.
                try { DumpInfo(); } catch (Exception e) { Log.LogError("Dump fehlgeschlagen: " + e); }
            }

            if (Input.GetKeyDown(KeyCode.F10))
            {
                try { ExportTemplateTextures(); } catch (Exception e) { Log.LogError("Textur-Export fehlgeschlagen: " + e); }
            }

            // Acts as a safety limit: the cover is dropped after 12 seconds without interruption
            // even if TeleportWithCover has not finished. Its own path takes at most about 10 s of
            // teleporting plus 0.4 s.
            if (Cover)
            {
                coverTimer += Time.deltaTime;
                if (coverTimer > 12f) { Cover = false; coverTimer = 0f; }
            }
            else
            {
                coverTimer = 0f;
            }

            // Key presses are only handled while the prompt is open.
            if (!PromptOpen)
            {
                return;
            }

            // Both Y and Z count as yes.
            if (Input.GetKeyDown(KeyCode.Y) || Input.GetKeyDown(KeyCode.Z))
            {
                Accept();
            }
            else if (Input.GetKeyDown(KeyCode.N))
            {
                Decline();
            }
        }

        private static GUIStyle smallStyle, bigStyle, infoStyle;

        /// <summary>
        /// Styles can only be built from GUI.skin inside OnGUI, so they are made lazily. bigStyle
        /// serves as the marker, because all three are created together.
        /// </summary>
        private static void EnsureStyles()
        {
            if (bigStyle != null) return;
            smallStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, richText = true };
            bigStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, richText = true };
            infoStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, richText = true };
            smallStyle.normal.textColor = new Color(1f, 0.35f, 0.35f);
            bigStyle.normal.textColor = Color.white;
            infoStyle.normal.textColor = Color.white;
        }

        private static Texture2D blackTex;

        void OnGUI()
        {
            // Only Repaint events are handled, so each label and the cover are drawn once per
            // frame and not again for layout or input events.
            if (Event.current.type != EventType.Repaint) return;
            // Without cover or prompt, only the revives-left line is drawn, across the top
            // twentieth of the screen.
            if (!Cover && !PromptOpen)
            {
                // Übrige Revives für jeden Spieler: Host die eigene Zählung, Clients den Wert aus dem Room
                if (!GetDisplay(out int left)) return;
                EnsureStyles();
                GUI.Label(new Rect(0, 0, Screen.width, Screen.height / 20f), "Revives left: " + left, infoStyle);
                return;
            }

            // A single 1x1 black texture is created once and stretched over the whole screen.
            if (blackTex == null)
            {
                blackTex = new Texture2D(1, 1);
                blackTex.SetPixel(0, 0, Color.black);
                blackTex.Apply();
            }

            // Verdeckt alles, was das Spiel gerade zeichnet
            GUI.depth = -1000;
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), blackTex);

            // During the teleport cover without a prompt, the screen stays plain black.
            if (!PromptOpen) return;

            EnsureStyles();
            float w = Screen.width;
            float mid = Screen.height / 2f;
            // s is 1 % of the screen height, and fonts and row positions scale with it. At 1080
            // pixels, s is 10.8, the fonts become 32, 76 and 38, and the title row starts at 540 -
            // 194.4 = 345.6.
            float s = Screen.height / 100f;
            smallStyle.fontSize = Mathf.RoundToInt(s * 3f);
            bigStyle.fontSize = Mathf.RoundToInt(s * 7f);
            infoStyle.fontSize = Mathf.RoundToInt(s * 3.5f);

            GUI.Label(new Rect(0, mid - s * 18f, w, s * 6f), "ALL PLAYERS ARE DEAD", smallStyle);
            GUI.Label(new Rect(0, mid - s * 10f, w, s * 10f), "Revive everyone?", bigStyle);
            // The host reads its own counter here, not the room property.
            GUI.Label(new Rect(0, mid + s * 2f, w, s * 6f), "Revives left: " + RevivesLeft, infoStyle);
            GUI.Label(new Rect(0, mid + s * 10f, w, s * 6f), "<color=#6cff6c>[Y]</color> Yes        <color=#ff5050>[N]</color> No", infoStyle);
        }

        // ------------------------------------------------------------ Abfrage

        private void Accept()
        {
            // The guard stops a second trigger from reviving or counting twice.
            if (!PromptOpen) return;
            PromptOpen = false;
            int count = ReviveEveryone();
            // If no revive call succeeded, the normal game-over runs and no revive is counted.
            if (count == 0)
            {
                Log.LogError("Niemand wiederbelebt, normaler Game-Over läuft.");
                RunOriginalChangeLevel();
            }
            else
            {
                // One revive is used only after at least one avatar was revived.
                UsedRevives++;
                IgnoreUntil = Time.time + 5f;
                Log.LogInfo($"Wiederbelebung benutzt, übrig: {RevivesLeft}");
            }
            // The pending call is cleared on both paths; a later RunOriginalChangeLevel then does
            // nothing.
            PendingArgs = null;
            PendingRunManager = null;
        }

        private void Decline()
        {
            PromptOpen = false;
            // The counters are cleared before the level change runs.
            ResetCounter();
            RunOriginalChangeLevel();
            PendingArgs = null;
            PendingRunManager = null;
        }

        private static void RunOriginalChangeLevel()
        {
            // Without a stored target and arguments, nothing is invoked.
            if (PendingRunManager == null || PendingArgs == null) return;
            // The flag stays raised only while ChangeLevel runs. The finally block lowers it again
            // even if the invoke throws, and such an exception still reaches the caller.
            BypassPatch = true;
            try
            {
                MethodInfo orig = AccessTools.Method(typeof(RunManager), "ChangeLevel");
                orig.Invoke(PendingRunManager, PendingArgs);
            }
            finally
            {
                BypassPatch = false;
            }
        }

        // ------------------------------------------------------ Wiederbelebung

        private static int ReviveEveryone()
        {
            // Passing true also finds inactive avatars.
            System.Collections.Generic.List<PlayerAvatar> avatars = new System.Collections.Generic.List<PlayerAvatar>(UnityEngine.Object.FindObjectsOfType<PlayerAvatar>(true));

            // Fallback: die PlayerList des GameDirectors
            if (avatars.Count == 0)
            {
                // GameDirector.instance and PlayerList are read by reflection only when the scene
                // search found nobody. A failure here is only logged and leaves the list empty.
                try
                {
                    FieldInfo instField = AccessTools.Field(typeof(GameDirector), "instance");
                    object gd = instField?.GetValue(null);
                    FieldInfo listField = AccessTools.Field(typeof(GameDirector), "PlayerList");
                    if (gd != null && listField?.GetValue(gd) is System.Collections.Generic.List<PlayerAvatar> list)
                    {
                        avatars.AddRange(list);
                    }
                }
                catch (Exception e)
                {
                    Log.LogWarning("GameDirector-Fallback fehlgeschlagen: " + e.Message);
                }
            }

            Log.LogInfo($"Gefundene Spieler: {avatars.Count}");
            // The cover is set before the revive calls, so the black screen is up from the first
            // revived frame.
            if (avatars.Count > 0)
            {
                Cover = true;
            }

            int count = 0;
            foreach (PlayerAvatar a in avatars)
            {
                if (a == null) continue;
                try
                {
                    // Each avatar is tried on its own; one exception does not stop the others.
                    // count only includes calls that returned normally.
                    a.Revive(false);
                    count++;
                    Log.LogInfo("Revive aufgerufen für " + a.name);
                }
                catch (Exception e)
                {
                    Log.LogError("Revive fehlgeschlagen: " + e);
                }
            }

            // The teleport coroutine needs the plugin instance to run. Without it, or when nobody
            // was revived, the cover is dropped right away.
            if (count > 0 && Instance != null)
            {
                // The whole list is passed, including avatars whose Revive call threw.
                Instance.StartCoroutine(TeleportWithCover(avatars));
            }
            else
            {
                Cover = false;
            }
            return count;
        }

        // Findet einen Spawnpunkt am Truck.
        private static bool TryGetTruckSpawn(out Vector3 pos, out Quaternion rot)
        {
            pos = Vector3.zero;
            rot = Quaternion.identity;

            // Candidate type names are looked up in the game assembly in this order. The first
            // scene object of the first matching type supplies the spawn position and rotation.
            Assembly asm = typeof(PlayerAvatar).Assembly;
            string[] candidates = new string[] { "SpawnPoint", "PlayerSpawnPoint", "TruckSafetySpawnPoint" };
            foreach (string name in candidates)
            {
                Type t = asm.GetType(name);
                // A name that does not exist, or is not a Component type, is skipped.
                if (t == null || !typeof(Component).IsAssignableFrom(t)) continue;
                // FindObjectsOfTypeAll also returns inactive objects and assets; the scene check
                // below keeps only objects placed in a loaded scene.
                foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(t))
                {
                    if (!(o is Component c) || c == null) continue;
                    if (!c.gameObject.scene.IsValid()) continue; // nur Szene-Objekte
                    pos = c.transform.position;
                    rot = c.transform.rotation;
                    Log.LogInfo($"Spawnpunkt: {name} bei {pos}");
                    return true;
                }
            }
            Log.LogWarning("Kein Truck-Spawnpunkt gefunden.");
            // False makes TeleportToTruck end at once; TeleportWithCover still goes on to set
            // health.
            return false;
        }

        private static System.Collections.IEnumerator TeleportToTruck(System.Collections.Generic.List<PlayerAvatar> avatars)
        {
            Vector3 basePos;
            Quaternion rot;
            if (!TryGetTruckSpawn(out basePos, out rot))
            {
                yield break;
            }

            // Spawn is looked up including non-public methods, and with the exact (Vector3,
            // Quaternion) signature.
            MethodInfo spawnMethod = typeof(PlayerAvatar).GetMethod("Spawn", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, new Type[] { typeof(Vector3), typeof(Quaternion) }, null);
            if (spawnMethod == null)
            {
                Log.LogError("PlayerAvatar.Spawn(Vector3, Quaternion) nicht gefunden.");
                yield break;
            }

            System.Collections.Generic.HashSet<PlayerAvatar> done = new System.Collections.Generic.HashSet<PlayerAvatar>();
            // Repeats every 0.25 s for up to 10 s, or until every avatar has been marked as
            // arrived.
            float timeout = Time.time + 10f;
            while (Time.time < timeout && done.Count < avatars.Count)
            {
                yield return new WaitForSeconds(0.25f);
                int index = 0;
                foreach (PlayerAvatar a in avatars)
                {
                    // The index counts every entry, including skipped ones, so each avatar keeps
                    // the same slot on every pass.
                    int i = index++;
                    if (a == null || done.Contains(a)) continue;
                    // Slots form two columns 1.2 m apart and rows 1.2 m deep, 0.2 m above the
                    // spawn. i = 0 gives (0, 0.2, 0), i = 1 gives (1.2, 0.2, 0), i = 2 gives (0,
                    // 0.2, 1.2) and i = 3 gives (1.2, 0.2, 1.2).
                    Vector3 target = basePos + new Vector3((i % 2) * 1.2f, 0.2f, (i / 2) * 1.2f);
                    float dist = Vector3.Distance(a.transform.position, target);
                    // Within 3 m of its slot counts as arrived. Otherwise Spawn is called again on
                    // the next pass, which covers avatars that the game moves away after the
                    // revive.
                    if (dist <= 3f)
                    {
                        done.Add(a);
                        Log.LogInfo($"Am Truck angekommen: {a.name} ({dist:F1} m)");
                    }
                    else
                    {
                        spawnMethod.Invoke(a, new object[] { target, rot });
                    }
                }
            }

            if (done.Count < avatars.Count)
            {
                Log.LogWarning("Nicht alle Spieler konnten zum Truck gesetzt werden.");
            }
        }

        // Schwarzer Bildschirm, bis alle am Truck stehen, dann Leben setzen.
        private static System.Collections.IEnumerator TeleportWithCover(System.Collections.Generic.List<PlayerAvatar> avatars)
        {
            // Yielding the started coroutine waits until the teleport loop has finished. The extra
            // 0.4 s passes before health is set and the cover is lifted.
            yield return Instance.StartCoroutine(TeleportToTruck(avatars));
            yield return new WaitForSeconds(0.4f);
            ApplyReviveHealth(avatars);
            Cover = false;
        }

        // Leben nach einer Wiederbelebung auf ReviveHealth setzen
        private static void ApplyReviveHealth(System.Collections.Generic.List<PlayerAvatar> avatars)
        {
            // The health is ReviveHealth + StartHealthBonus, clamped to the range 1 to maxHealth.
            // For example, 50 + 2 = 52 stays 52 with a maximum of 100, and 200 is cut to 100.
            // Without an int maxHealth field, only the lower bound of 1 applies.
            foreach (PlayerAvatar a in avatars)
            {
                if (a == null) continue;
                try
                {
                    FieldInfo hf = AccessTools.Field(typeof(PlayerAvatar), "playerHealth");
                    object healthObj = hf?.GetValue(a);
                    if (healthObj == null)
                    {
                        Log.LogError("PlayerAvatar.playerHealth nicht gefunden.");
                        continue;
                    }
                    Type ht = healthObj.GetType();
                    FieldInfo hp = AccessTools.Field(ht, "health");
                    FieldInfo mhp = AccessTools.Field(ht, "maxHealth");
                    // If the health field is missing or not an int, every field of the health type
                    // is logged and this avatar is skipped.
                    if (hp == null || hp.FieldType != typeof(int))
                    {
                        Log.LogError("Feld 'health' (int) nicht gefunden. Vorhandene Felder:");
                        foreach (FieldInfo fi in ht.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                        {
                            Log.LogInfo("  " + ht.Name + "." + fi.Name + " (" + fi.FieldType.Name + ")");
                        }
                        continue;
                    }

                    int maxHp = (mhp != null && mhp.FieldType == typeof(int)) ? (int)mhp.GetValue(healthObj) : int.MaxValue;
                    int val = Mathf.Clamp(ReviveHealth.Value + StartHealthBonus, 1, maxHp);
                    hp.SetValue(healthObj, val);
                    Log.LogInfo($"Leben gesetzt auf {val} (max {maxHp}) für {a.name}");
                }
                catch (Exception e)
                {
                    Log.LogError("Leben setzen fehlgeschlagen: " + e);
                }
            }
        }

        // ------------------------------------------------------------ Shop-Item

        // Wartet, bis der Item-Katalog (itemDictionary) belegt ist, und registriert dann
        // einmalig ein neues Item als Klon eines vorhandenen Items (Vorlage).
        private System.Collections.IEnumerator RegisterReviveItem()
        {
            // Real time since startup is unaffected by time scale. The catalogue is polled every
            // 0.5 s for up to 180 s, and polling stops at the first successful TryRegister.
            float timeout = Time.realtimeSinceStartup + 180f;
            while (Time.realtimeSinceStartup < timeout)
            {
                if (TryRegister()) yield break;
                yield return new WaitForSeconds(0.5f);
            }
            Log.LogError("Shop-Item wurde nicht registriert (Timeout).");
        }

        private static bool registering = false;

        internal static bool TryRegister()
        {
            // A guard against re-entry. The finally block clears it on every return path,
            // including the early returns.
            if (registering) return false;
            registering = true;
            try
            {
                StatsManager sm = StatsManager.instance;
                if (sm == null) return false;

                IDictionary dict = AccessTools.Field(typeof(StatsManager), "itemDictionary")?.GetValue(sm) as IDictionary;
                // An empty catalogue is taken as not loaded yet, and the next poll tries again.
                if (dict == null || dict.Count == 0) return false;

                // Nur einmal anlegen (max. 5 Versuche)
                if (reviveItem == null || startHealthItem == null)
                {
                    // After 5 creation rounds with an item still missing, every later call returns
                    // false, and the coroutine runs until its timeout.
                    if (registerAttempts >= 5) return false;
                    registerAttempts++;

                    // Each item is created only while it is still null, so a successful one is
                    // kept when the other fails.
                    if (reviveItem == null)
                        reviveItem = CreateShopItem(dict, ItemAssetName, ItemDisplayName,
                            "Adds one revive for the whole team.", ShopPrice.Value * 1000f, false);

                    if (startHealthItem == null)
                        startHealthItem = CreateShopItem(dict, StartHealthItemAssetName, StartHealthItemDisplayName,
                            "Adds 10 HP to the health players have when revived.", ShopPrice2.Value * 1000f, true);

                    if (reviveItem == null || startHealthItem == null) return false;
                }

                // In den Item-Katalog eintragen
                if (!AddToCatalog(dict, ItemAssetName, reviveItem)) return false;
                // The catalogue entries are written on every successful call, so a catalogue that
                // was rebuilt gets the same item objects again. A name conflict returns false.
                if (!AddToCatalog(dict, StartHealthItemAssetName, startHealthItem)) return false;

                if (!boundLogged)
                {
                    boundLogged = true;
                    Log.LogInfo("Shop-Item 'Revive' ist im Item-Katalog.");
                }

                if (!startHealthBoundLogged)
                {
                    startHealthBoundLogged = true;
                    Log.LogInfo("Shop-Item 'Revive Start Health' ist im Item-Katalog.");
                }

                return true;
            }
            catch (Exception e)
            {
                Log.LogError("Shop-Item registrieren fehlgeschlagen: " + e);
                return false;
            }
            finally
            {
                registering = false;
            }
        }

        // Legt das Item im Katalog ab; liegt dort schon ein anderes Item gleichen Namens,
        // bleibt dieses liegen.
        private static bool AddToCatalog(IDictionary dict, string assetName, Item item)
        {
            // If the same item object is already stored, it is simply written again and true is
            // returned. A different Item under the name is left in place and false is returned.
            Item existing = dict.Contains(assetName) ? dict[assetName] as Item : null;
            if (existing != null && existing != item)
            {
                Log.LogWarning("Konflikt: Im Katalog liegt schon ein anderes Item namens " + assetName);
                return false;
            }
            dict[assetName] = item;
            return true;
        }

        // Erstellt ein neues Item als Klon der Vorlage und registriert es bei REPOLib
        private static Item CreateShopItem(IDictionary dict, string assetName, string displayName, string description, float price, bool isStartHealthItem)
        {
            // 1. Vorlage nach Name suchen (z. B. "Item Upgrade Player Grab Range")
            string templateName = TemplateItem.Value;
            // When the template is missing, every catalogue key is logged, which helps choose a
            // valid TemplateItem setting.
            Item template = dict.Contains(templateName) ? dict[templateName] as Item : null;

            if (template == null)
            {
                Log.LogError("Vorlage-Item nicht gefunden: " + templateName + ". Vorhandene Items:");
                foreach (object key in dict.Keys)
                {
                    Log.LogInfo("  " + key);
                }
                return null;
            }
            Log.LogInfo("Vorlage-Item: " + templateName);

            // 2. Eigenes Item: Metadaten der Vorlage kopieren. Die Vorlage bleibt unverändert.
            Item item = UnityEngine.Object.Instantiate<Item>(template);
            // The clone's name becomes the asset name, followed by the displayed texts and shop
            // limits set by field name. A missing field is only logged.
            item.name = assetName;
            SetMember(item, "itemName", displayName);
            SetMember(item, "itemNameLocalized", null);
            SetMember(item, "description", description);
            SetMember(item, "maxAmount", 99);
            SetMember(item, "maxAmountInShop", 2);
            SetMember(item, "minPlayerCount", 1);
            SetMember(item, "disabled", false);
            SetMember(item, "maxPurchase", false);
            SetMember(item, "physicalItem", true);

            // 3. Preis setzen (eigene Kopie des Value-Objekts, sonst teilt es die Vorlage)
            FieldInfo valueField = AccessTools.Field(typeof(Item), "value");
            // Without its own Value object, the price edits would change the template's object as
            // well.
            UnityEngine.Object valueObj = valueField?.GetValue(template) as UnityEngine.Object;
            if (valueObj != null)
            {
                Log.LogInfo($"Vorlage-Preis: min {GetMember(valueObj, "valueMin")} max {GetMember(valueObj, "valueMax")}");
                UnityEngine.Object newValue = UnityEngine.Object.Instantiate(valueObj);
                // Min and max are both set, so the price is fixed. For example, ShopPrice 4 gives
                // 4000 for both.
                SetMember(newValue, "valueMin", price);
                SetMember(newValue, "valueMax", price);
                valueField.SetValue(item, newValue);
            }
            else
            {
                Log.LogWarning("Vorlage hat kein 'value', Preis bleibt wie bei der Vorlage.");
            }
            
            // 4. Farbe setzen
            FieldInfo colorField = AccessTools.Field(typeof(Item), "colorPreset");
            // The colour preset is copied the same way before three shades of green are written
            // into it.
            UnityEngine.Object colorObj = colorField?.GetValue(template) as UnityEngine.Object;
            if (colorObj != null)
            {
                UnityEngine.Object newColor = UnityEngine.Object.Instantiate(colorObj);
                SetMember(newColor, "colorMain", new UnityEngine.Color(0.3f, 1f, 0.5f));
                SetMember(newColor, "colorLight", new UnityEngine.Color(0.3f, 1f, 0.5f));
                SetMember(newColor, "colorDark", new UnityEngine.Color(0.18f, 0.6f, 0.3f));
                colorField.SetValue(item, newColor);
            }

            // 5. Prefab der Vorlage klonen
            FieldInfo prefabField = AccessTools.Field(typeof(Item), "prefab");
            // The prefab reference is read from the template, whose prefab field at this point is
            // still shared with the new item.
            GameObject templatePrefab = GetPrefabFromRef(prefabField?.GetValue(template));
            if (templatePrefab == null)
            {
                Log.LogError("Prefab der Vorlage nicht gefunden.");
                return null;
            }
            
            // The holder is inactive and survives scene loads. A clone under an inactive parent
            // stays inactive in the scene even after its own SetActive(true), so its scripts do
            // not run while it serves as a prefab. Its active flag is still true for copies
            // spawned from it.
            GameObject holder = new GameObject("ReviveAll_PrefabHolder");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            
            GameObject clone = UnityEngine.Object.Instantiate(templatePrefab, holder.transform, false);
            clone.SetActive(true);
            clone.name = assetName;
            
            // Without ItemAttributes, REPOLib cannot register the clone, so the holder and clone
            // are destroyed.
            ItemAttributes attributes = clone.GetComponent<ItemAttributes>();
            if (attributes == null)
            {
                Log.LogError("Geklontes Prefab hat kein ItemAttributes.");
                UnityEngine.Object.Destroy(holder);
                return null;
            }
            // These fields link the clone back to the new Item and its names.
            SetMember(attributes, "item", item);
            SetMember(attributes, "itemName", displayName);
            SetMember(attributes, "promptName", displayName);
            SetMember(attributes, "itemAssetName", assetName);

            // 6. Bei Lebensitem die Heilung abstellen
            ItemHealthPack healthPack = clone.GetComponent<ItemHealthPack>();
            // A health-pack component on the clone is set to heal 0.
            if (healthPack != null) SetMember(healthPack, "healAmount", 0);

            // 7. Aussehen: Card-Skin oder Vorlagen-Farbe
            if (!ApplyCardTexture(clone, isStartHealthItem))
            {
                // The start-health item is always tinted blue; the revive item uses the ItemColor
                // setting.
                TintClone(clone, isStartHealthItem ? "#59B8FF" : ItemColor.Value);
            }

            // 8. Upgrades abstellen
            foreach (MonoBehaviour mb in clone.GetComponents<MonoBehaviour>())
            {
                // Only components on the clone's root are checked. Components whose type name
                // starts with "ItemUpgrade" are removed.
                if (mb == null) continue;
                string typeName = mb.GetType().Name;
                if (typeName.StartsWith("ItemUpgrade", StringComparison.Ordinal))
                {
                    Log.LogInfo("Entferne Upgrade-Komponente aus dem Klon: " + typeName);
                    // DestroyImmediate removes them in this frame, before registration; Destroy
                    // would wait until the end of the frame.
                    UnityEngine.Object.DestroyImmediate(mb);
                }
            }

            // 9. Bei REPOLib registrieren
            MethodInfo register = AccessTools.TypeByName("REPOLib.Modules.Items")?.GetMethod("RegisterItem",
                BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(ItemAttributes) }, null);
            // Without RegisterItem(ItemAttributes), the holder is removed and null is returned.
            if (register == null)
            {
                Log.LogError("REPOLib.Modules.Items.RegisterItem(ItemAttributes) nicht gefunden.");
                UnityEngine.Object.Destroy(holder);
                return null;
            }

            // The snapshot is taken right before registration, and the finally block restores it
            // whether RegisterItem returns or throws.
            System.Collections.Generic.List<Action> statRestores = PreserveExistingStats(assetName);
            object prefabRef;
            try
            {
                prefabRef = register.Invoke(null, new object[] { attributes });
            }
            catch
            {
                // A failed attempt leaves no holder behind; the next attempt makes a new one.
                UnityEngine.Object.Destroy(holder);
                // The exception is rethrown to TryRegister, which logs it and returns false.
                throw;
            }
            finally
            {
                foreach (Action a in statRestores) a();
            }
            // A null result is treated as failure and the holder is removed.
            if (prefabRef == null)
            {
                Log.LogError("REPOLib hat keine PrefabRef geliefert.");
                UnityEngine.Object.Destroy(holder);
                return null;
            }

            // The new item now points to the reference REPOLib returned, not to the template's
            // prefab.
            prefabField.SetValue(item, prefabRef);

            Log.LogInfo("Shop-Item '" + displayName + "' bei REPOLib registriert.");
            return item;
        }
    }
}
