/*
 * Provides helpers for CreateShopItem, which builds the shop items as clones of a template.
 * Reflection helpers read and write fields by name and pull the prefab out of a prefab reference.
 * PreserveExistingStats snapshots the item's entries in the "item" stat tables, so they can be put
 * back after REPOLib registration. The clone's look is customised either with a card image from
 * the plugin folder (ApplyCardTexture) or, when that applies nowhere, with a hex tint (TintClone).
 * Both edit Renderer.materials instances, so the template's shared materials are left as they are.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ReviveAll
{
    public partial class Plugin
    {
        // Merkt sich die vorhandenen Werte des Items in den item*-Statistiken und
        // liefert Aktionen, die sie wiederherstellen
        private static List<Action> PreserveExistingStats(string itemName)
        {
            // For every stats dictionary whose key starts with "item", this records whether
            // itemName was present and its old value. It returns one closure per dictionary that
            // puts that state back: the old value is restored, or an entry that did not exist is
            // removed. If StatsManager or the field is unavailable, the list is empty and
            // restoring does nothing.
            List<Action> restores = new List<Action>();
            StatsManager sm = StatsManager.instance;
            var dict = sm != null ? AccessTools.Field(typeof(StatsManager), "dictionaryOfDictionaries")?.GetValue(sm) as SortedDictionary<string, Dictionary<string, int>> : null;
            if (dict == null) return restores;

            foreach (KeyValuePair<string, Dictionary<string, int>> entry in dict)
            {
                // The comparison is ordinal, so only keys starting with lowercase "item" count.
                if (!entry.Key.StartsWith("item", StringComparison.Ordinal)) continue;

                Dictionary<string, int> data = entry.Value;
                // data, existed and old are declared inside the loop body, so each closure
                // captures its own dictionary and snapshot.
                bool existed = data.TryGetValue(itemName, out int old);
                restores.Add(() =>
                {
                    if (existed) data[itemName] = old;
                    else data.Remove(itemName);
                });
            }
            return restores;
        }

        // Findet das Asset-Objekt einer PrefabRef und liest dessen Prefab (Property oder Feld)
        private static GameObject GetPrefabFromRef(object r)
        {
            // Tries "Prefab" and then "prefab". For each name, a property is checked before a
            // field. The first member holding a GameObject wins; otherwise the result is null.
            if (r == null) return null;
            Type t = r.GetType();
            foreach (string name in new string[] { "Prefab", "prefab" })
            {
                PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (p != null && p.GetValue(r) is GameObject prefab) return prefab;

                // AccessTools.Field also finds non-public fields, which covers a backing field
                // that the property lookup did not return.
                FieldInfo f = AccessTools.Field(t, name);
                if (f?.GetValue(r) is GameObject fprefab) return fprefab;
            }
            return null;
        }

        /// <summary>
        /// Does nothing for a null target and only logs a warning when the field is missing.
        /// Callers therefore continue even if some of the named fields do not exist on this game
        /// version.
        /// </summary>
        private static void SetMember(object target, string name, object value)
        {
            if (target == null) return;
            FieldInfo field = AccessTools.Field(target.GetType(), name);
            if (field == null)
            {
                Log.LogWarning("Feld '" + name + "' nicht gefunden in " + target.GetType().Name);
                return;
            }
            try
            {
                object converted = value;
                // Only primitive field types are converted. For example, a float 2000f written
                // into an Int32 field becomes 2000. Strings, colours, objects and null are
                // assigned as they are; a type mismatch throws inside SetValue and ends up as a
                // logged warning.
                if (value is IConvertible && field.FieldType.IsPrimitive) converted = Convert.ChangeType(value, field.FieldType);
                field.SetValue(target, converted);
            }
            catch (Exception e)
            {
                Log.LogWarning("Feld '" + name + "' setzen fehlgeschlagen: " + e.Message);
            }
        }

        /// <summary>
        /// Returns null when the target is null or the field does not exist.
        /// </summary>
        private static object GetMember(object target, string name)
        {
            FieldInfo field = target != null ? AccessTools.Field(target.GetType(), name) : null;
            return field?.GetValue(target);
        }

        // Kartenbild aus dem Plugin-Ordner auf das Panel-Material (Hochformat) legen
        private static bool ApplyCardTexture(GameObject clone, bool isStartHealthItem)
        {
            // The material list is logged before any change, so the log shows the clone's original
            // materials to match against the chosen panel.
            LogMaterials(clone);

            // Info.Location is the plugin DLL's path, so the card images must sit next to the DLL.
            // Each item kind has its own file name.
            string dir = Path.GetDirectoryName(Instance.Info.Location);
            string fileName = isStartHealthItem ? "revivestarthealth.png" : "revive.png";
            string path = Path.Combine(dir, fileName);
            // A missing image is normal. The false return makes CreateShopItem tint the clone
            // instead.
            if (!File.Exists(path))
            {
                Log.LogInfo("Kein Kartenbild (optional): " + path);
                return false;
            }

            Texture2D tex = LoadTexture(path);
            if (tex == null) return false;

            // Panel am 8:5-Seitenverhältnis erkennen; gibt es das nicht, die größte Textur
            bool any = false;
            // The first pass only measures. any becomes true if some main texture is portrait with
            // a height/width ratio from 1.25 to 1.8; for example, 500x800 gives 1.6. maxArea is
            // the largest texture area, used when no portrait texture exists.
            int maxArea = 0;
            foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r.GetType().Name == "ParticleSystemRenderer") continue;
                foreach (Material m in r.sharedMaterials)
                {
                    Texture main = m != null ? m.mainTexture : null;
                    if (main == null) continue;
                    float ratio = (float)main.height / main.width;
                    if (ratio >= 1.25f && ratio <= 1.8f) any = true;
                    maxArea = Mathf.Max(maxArea, main.width * main.height);
                }
            }

            // The second pass replaces textures. In portrait mode, every material in the 1.25-1.8
            // range is replaced. Otherwise, every material whose area equals maxArea is replaced,
            // so of a 256x256 and a 512x512 texture only the latter changes, and ties all change.
            int applied = 0;
            foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r.GetType().Name == "ParticleSystemRenderer") continue;
                Material[] mats = r.materials; // Instanzen, die Vorlage bleibt unverändert
                foreach (Material m in mats)
                {
                    Texture main = m != null ? m.mainTexture : null;
                    if (main == null) continue;

                    float ratio = (float)main.height / main.width;
                    if (any ? ratio < 1.25f || ratio > 1.8f : main.width * main.height != maxArea) continue;

                    // Both the built-in and the URP texture slots are set. Tint colours are reset
                    // to white so they do not darken the image, and scale and offset are reset so
                    // the whole picture shows exactly once.
                    m.mainTexture = tex;
                    if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
                    if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
                    if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
                    if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
                    m.mainTextureScale = Vector2.one;
                    m.mainTextureOffset = Vector2.zero;
                    applied++;
                }
                // The edited array is assigned back; changes to the copied array alone would not
                // reach the renderer.
                r.materials = mats;
            }

            Log.LogInfo("Kartenbild auf " + applied + " Material(ien) gesetzt.");
            // False when no material matched, which again leads to the tint fallback.
            return applied > 0;
        }

        // Materialien des Klons in der Log auflisten (für ApplyCardTexture)
        private static void LogMaterials(GameObject clone)
        {
            Log.LogInfo("Materialien des Klons:");
            foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r.GetType().Name == "ParticleSystemRenderer") continue;
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    Texture tex = m.mainTexture;
                    Log.LogInfo("  " + r.name + ": Material '" + m.name + "' Shader '" + m.shader.name + "' Textur "
                        + (tex != null ? $"'{tex.name}' {tex.width}x{tex.height}" : "-"));
                }
            }
        }

        // PNG/JPG über ImageConversion.LoadImage (per Reflection) laden
        private static Texture2D LoadTexture(string path)
        {
            // The 2x2 size is only a placeholder that LoadImage replaces with the image's real
            // size. Mipmaps are requested.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            MethodInfo load = AccessTools.TypeByName("UnityEngine.ImageConversion")?.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
            if (load == null)
            {
                Log.LogError("ImageConversion.LoadImage nicht gefunden.");
                return null;
            }
            // A decode failure returns null and the texture object is left unused. A read error
            // from File.ReadAllBytes propagates to the caller.
            if (!(bool)load.Invoke(null, new object[] { tex, File.ReadAllBytes(path) }))
            {
                Log.LogWarning("Bild konnte nicht gelesen werden: " + path);
                return null;
            }
            // Clamp stops the opposite edge from bleeding in at the borders; bilinear filtering
            // smooths scaling.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }

        // Farbe aller Hauptmaterialien des Klons
        private static void TintClone(GameObject clone, string hex)
        {
            // An empty or whitespace colour setting leaves the template's look unchanged.
            if (string.IsNullOrWhiteSpace(hex)) return;
            if (!ColorUtility.TryParseHtmlString(hex, out Color color))
            {
                Log.LogWarning("ItemColor ist keine gültige Hex-Farbe: " + hex);
                return;
            }

            int tinted = 0;
            foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r.GetType().Name == "ParticleSystemRenderer") continue;
                Material[] mats = r.materials; // Instanzen, die Vorlage unverändert
                foreach (Material m in mats)
                {
                    if (m == null) continue;
                    if (m.HasProperty("_Color")) m.SetColor("_Color", color);
                    if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
                    // Emission is 60 % of the tint with full alpha. For example, #4DFF80, about
                    // (0.30, 1, 0.50), gives emission (0.18, 0.6, 0.30).
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", new Color(color.r * 0.6f, color.g * 0.6f, color.b * 0.6f, 1f));
                    // Every non-null material is counted, even one that has none of the three
                    // colour properties.
                    tinted++;
                }
                r.materials = mats;
            }
            Log.LogInfo(tinted + " Materialien eingefärbt (" + hex + ").");
        }
    }
}
