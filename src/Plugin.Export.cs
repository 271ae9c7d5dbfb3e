/*
 * Holds the plugin's diagnostic tools and the shared revives-left display. F9 (DumpInfo) writes a
 * text report on the item catalogue, the revive counters and the reflected members of a fixed list
 * of types. F10 (ExportTemplateTextures) copies every texture on the template item's prefab
 * through a temporary RenderTexture and saves each one as a PNG. SyncRevives runs every frame from
 * Update: on the Photon master client it writes RevivesLeft into the room property "RA_Left", at
 * most once per second and only when the value changed. GetDisplay is the reading side that OnGUI
 * uses, with a different source for host and clients.
 */
using System;
using System.IO;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ReviveAll
{
    public partial class Plugin
    {
        /// <summary>
        /// Last value written to "RA_Left". The value -1 means nothing has been sent yet;
        /// RevivesLeft is clamped to zero or more, so the next comparison in SyncRevives always
        /// differs and causes a send.
        /// </summary>
        private int lastSentLeft = -1;

        // Diagnose: Item-Status, REPOLib-Schnittstelle und Felder der Item-Typen
        private static void DumpInfo()
        {
            // The report is built in memory and written in one go at the end. Any exception in
            // here is caught by the try/catch around the F9 call in Update.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.AppendLine("== Item-Status ==");
            // itemDictionary is reached through reflection. If the field is missing, or the value
            // is not an IDictionary, dict stays null and the next line reports False instead of
            // throwing.
            System.Collections.IDictionary dict = AccessTools.Field(typeof(StatsManager), "itemDictionary")?.GetValue(StatsManager.instance) as System.Collections.IDictionary;
            sb.AppendLine("itemDictionary enthält 'Item Revive All': " + (dict != null && dict.Contains(ItemAssetName)));
            // RevivesLeft is MaxRevives + Bonus - UsedRevives, clamped to zero. For example, 3 + 1
            // - 2 gives 2.
            sb.AppendLine($"Verbrauchte: {UsedRevives}  Gekaufte: {Bonus}  Übrig: {RevivesLeft}");

            // Each name is resolved with AccessTools.TypeByName. A name that does not resolve
            // still gets its own "(Typ nicht gefunden)" section from DumpType, so the report keeps
            // one section per entry in this order.
            string[] typeNames = { "PrefabRef", "Value", "ItemToggle", "ItemEquippable",
                                   "ItemReviveItem", "REPOLib.Modules.Items", "REPOLib.Modules.NetworkPrefabs" };
            foreach (string tn in typeNames)
            {
                DumpType(sb, AccessTools.TypeByName(tn));
            }

            // Alle öffentlichen Typen der REPOLib-Assembly
            sb.AppendLine();
            sb.AppendLine("== REPOLib-Typen ==");
            // The REPOLib assembly is found through one of its types. If the type does not
            // resolve, this section has only its header.
            Type modItems = AccessTools.TypeByName("REPOLib.Modules.Items");
            if (modItems != null)
            {
                foreach (Type t in modItems.Assembly.GetTypes())
                {
                    // Only public types are listed, by full name.
                    if (!t.IsPublic) continue;
                    sb.AppendLine(t.FullName);
                }
            }

            // The file goes to the BepInEx root folder and is overwritten on every F9 press.
            string path = Path.Combine(BepInEx.Paths.BepInExRootPath, "ReviveAll_dump.txt");
            File.WriteAllText(path, sb.ToString());
            Log.LogInfo("Diagnose geschrieben: " + path);
        }

        /// <summary>
        /// DeclaredOnly restricts the listing to members the type declares itself; the header shows
        /// the base type's name instead of inherited members. For a null type, only a placeholder
        /// header is written.
        /// </summary>
        private static void DumpType(System.Text.StringBuilder sb, Type t)
        {
            sb.AppendLine();
            if (t == null)
            {
                sb.AppendLine("== (Typ nicht gefunden) ==");
                return;
            }
            sb.AppendLine("== " + t.FullName + " : " + (t.BaseType != null ? t.BaseType.Name : "-") + " ==");

            sb.AppendLine("-- Felder --");
            foreach (FieldInfo fi in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
            {
                sb.AppendLine("  " + fi.FieldType.Name + " " + fi.Name);
            }

            sb.AppendLine("-- Methoden --");
            foreach (MethodInfo mi in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
            {
                // IsSpecialName filters out property and event accessors and operator methods, so
                // only ordinary methods are listed.
                if (mi.IsSpecialName) continue;
                // Each line takes the form "ReturnType Name(ParamType param, ...)", for example
                // "Void Revive(Boolean x)", using short type names.
                sb.AppendLine("  " + mi.ReturnType.Name + " " + mi.Name + "(" + string.Join(", ", Array.ConvertAll(mi.GetParameters(), p => p.ParameterType.Name + " " + p.Name)) + ")");
            }
        }

        // -------------------------------------------------------- Sync im Spiel

        private float syncTimer;

        // Host schreibt die übrigen Revives jede Sekunde bei Änderung in die Room Custom Properties.
        private void SyncRevives()
        {
            // Every call adds the frame time. Once a second has built up, the timer is reset to
            // zero rather than reduced by one, so the sends happen roughly, not exactly, once a
            // second.
            syncTimer += Time.deltaTime;
            if (syncTimer < 1f) return;
            syncTimer = 0f;

            // Clients and out-of-room players forget the last sent value. If this player later
            // becomes master, its first check publishes straight away, even when the count has not
            // changed.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
            {
                lastSentLeft = -1;
                return;
            }

            int left = RevivesLeft;
            // When the count is unchanged, the room properties are not touched again.
            if (left == lastSentLeft) return;

            // This Hashtable is the Photon one from ExitGames.Client.Photon, which is the type
            // SetCustomProperties accepts.
            Hashtable props = new Hashtable();
            props.Add("RA_Left", left);
            PhotonNetwork.CurrentRoom.SetCustomProperties(props);
            lastSentLeft = left;
        }

        // Übrige Revives anzeigen: Host liest die eigene Zählung, alle anderen die Room Properties.
        internal static bool GetDisplay(out int left)
        {
            // Returns false when there is nothing to show, and OnGUI then draws no info line.
            left = 0;
            // Outside a room, only the master client or single-player has its own count to show.
            if (!PhotonNetwork.InRoom)
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return false;
                left = RevivesLeft;
                return true;
            }
            // The host reads its own counter directly, because the room property can lag by up to
            // a second.
            if (PhotonNetwork.IsMasterClient)
            {
                left = RevivesLeft;
                return true;
            }
            // Clients depend on the host having published at least once. Before that, the key is
            // absent and nothing is shown. The cast expects the int that SyncRevives stores.
            if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue("RA_Left", out object v))
            {
                left = (int)v;
                return true;
            }
            return false;
        }

        // ------------------------------------------------------ Textur-Export

        // F10: Original-Texturen aller Materialien der Vorlage als PNGs exportieren.
        private static void ExportTemplateTextures()
        {
            // The template is looked up the same way CreateShopItem does it, through the
            // TemplateItem setting and itemDictionary. The export therefore shows the textures the
            // shop clones start from.
            StatsManager sm = StatsManager.instance;
            System.Collections.IDictionary dict = sm != null ? AccessTools.Field(typeof(StatsManager), "itemDictionary")?.GetValue(sm) as System.Collections.IDictionary : null;
            string name = TemplateItem.Value;
            Item template = dict != null && dict.Contains(name) ? dict[name] as Item : null;
            if (template == null)
            {
                Log.LogError("Vorlage-Item nicht gefunden: " + name);
                return;
            }
            // Item.prefab holds a reference object, not a GameObject; GetPrefabFromRef pulls the
            // prefab out of it.
            GameObject source = GetPrefabFromRef(AccessTools.Field(typeof(Item), "prefab")?.GetValue(template));
            if (source == null)
            {
                Log.LogError("Prefab der Vorlage nicht gefunden.");
                return;
            }

            // The PNG encoder is found by type name at runtime. If it is missing, the method stops
            // before the output folder is created.
            MethodInfo encode = AccessTools.TypeByName("UnityEngine.ImageConversion")?.GetMethod("EncodeToPNG", new Type[] { typeof(Texture2D) });
            if (encode == null)
            {
                Log.LogError("ImageConversion.EncodeToPNG nicht gefunden.");
                return;
            }

            string dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "ReviveAll_textures");
            Directory.CreateDirectory(dir);

            // Tracks textures already written, so a texture shared by several materials or
            // properties is exported only once.
            System.Collections.Generic.HashSet<Texture> done = new System.Collections.Generic.HashSet<Texture>();
            int count = 0;
            foreach (Renderer r in source.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped, using the same filter as the material code in
                // the shop helpers.
                if (r == null || r.GetType().Name == "ParticleSystemRenderer") continue;
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    foreach (string prop in m.GetTexturePropertyNames())
                    {
                        Texture tex = m.GetTexture(prop);
                        // Textures narrower or shorter than 2 pixels are skipped, so 1x1 fills
                        // produce no files.
                        if (tex == null || tex.width < 2 || tex.height < 2 || !done.Add(tex)) continue;

                        // The name joins template, renderer, material, property and texture names.
                        // Two different textures whose combined names match after Sanitize write
                        // to the same file, and the later one wins.
                        string file = Sanitize(name + "_" + r.name + "_" + m.name + "_" + prop + "_" + tex.name) + ".png";
                        string path = Path.Combine(dir, file);
                        RenderTexture prev = RenderTexture.active;
                        RenderTexture rt = null;
                        Texture2D readable = null;
                        try
                        {
                            // The source texture may not be readable on the CPU. It is drawn into
                            // a same-sized temporary sRGB target, and ReadPixels then copies from
                            // the active target into a new readable Texture2D.
                            rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                            Graphics.Blit(tex, rt);
                            RenderTexture.active = rt;
                            readable = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
                            readable.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
                            readable.Apply();

                            // EncodeToPNG is called through the reflected MethodInfo, and its byte
                            // array is written straight to disk.
                            File.WriteAllBytes(path, (byte[])encode.Invoke(null, new object[] { readable }));
                            count++;
                            Log.LogInfo($"Textur exportiert: {file} ({tex.width}x{tex.height}, Material '{m.name}', Eigenschaft {prop})");
                        }
                        catch (Exception e)
                        {
                            // A failure only skips this texture; the loops carry on with the next
                            // one.
                            Log.LogWarning("Export fehlgeschlagen für " + tex.name + ": " + e.Message);
                        }
                        finally
                        {
                            // The previously active RenderTexture is put back so what the game is
                            // rendering is not affected, also when reading back or encoding fails.
                            RenderTexture.active = prev;
                            if (rt != null) RenderTexture.ReleaseTemporary(rt);
                            // Object.Destroy is deferred, so the readable copies are freed at the
                            // end of the frame, not at once.
                            if (readable != null) UnityEngine.Object.Destroy(readable);
                        }
                    }
                }
            }

            Log.LogInfo($"{count} Textur(en) nach {dir} exportiert.");
        }

        /// <summary>
        /// Every character that is invalid in a file name becomes '_', and the result is cut to 120
        /// characters. The caller appends ".png" after this, so final names are at most 124
        /// characters.
        /// </summary>
        private static string Sanitize(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Length > 120 ? name.Substring(0, 120) : name;
        }
    }
}
