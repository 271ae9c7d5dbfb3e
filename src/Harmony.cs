/*
 * Harmony patches that connect the game's item catalog, purchases and level changes to Plugin's
 * static state. Catalog loading and several catalog users call Plugin.TryRegister. Buying either
 * plugin item raises a Plugin counter. On the host, a failed level change with revives left is
 * held back: the RunManager and its arguments are stored on Plugin, and a prompt flag is set.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ReviveAll
{
    [HarmonyPatch(typeof(StatsManager), "LoadItemsFromFolder")]
    static class CatalogAfterLoad
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            Plugin.TryRegister();
        }
    }

    [HarmonyPatch]
    static class CatalogBeforeUse
    {
        /// <summary>
        /// Each yielded method gets the same prefix, so TryRegister runs before any of the four.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ItemManager), "ItemsInitialize");
            yield return AccessTools.Method(typeof(ShopManager), "GetAllItemsFromStatsManager");
            yield return AccessTools.Method(typeof(ItemManager), "GetPurchasedItems");
            yield return AccessTools.Method(typeof(StatsManager), "LoadGame");
        }

        static void Prefix()
        {
            Plugin.TryRegister();
        }
    }

    [HarmonyPatch(typeof(StatsManager), "ItemPurchase")]
    static class ItemPurchasePatch
    {
        [HarmonyPostfix]
        static void Postfix(StatsManager __instance, string itemName)
        {
            Plugin.Log.LogInfo("ItemPurchase: " + itemName);
            // Logging runs on every client, but only the host or singleplayer changes counters.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            if (itemName == Plugin.ItemAssetName)
            {
                Plugin.Bonus++;
                Plugin.Log.LogInfo($"Wiederbelebung gekauft, übrig: {Plugin.RevivesLeft}");
            }
            else if (itemName == Plugin.StartHealthItemAssetName)
            {
                Plugin.StartHealthBonus += 10;
                Plugin.Log.LogInfo($"Revive Start Health gekauft. Zusätzlicher Revive-Startwert: +{Plugin.StartHealthBonus} HP");
            }
            else
                return;

            var f = AccessTools.Field(typeof(StatsManager), "itemsPurchased");
            // The item's count in the private itemsPurchased dictionary is set back to zero only
            // if the field resolves and already holds the name.
            if (f?.GetValue(__instance) is Dictionary<string, int> d && d.ContainsKey(itemName)) d[itemName] = 0;
        }
    }

    [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
    static class ChangeLevelPatch
    {
        [HarmonyPrefix]
        static bool Prefix(RunManager __instance, bool _levelFailed, object[] __args)
        {
            // Returning true runs the original ChangeLevel; false skips it.
            if (Plugin.BypassPatch) return true;
            if (!_levelFailed) return true;

            // This check comes before the host check, so inside this window every client drops
            // failed level changes.
            if (Time.time < Plugin.IgnoreUntil) return false;

            if (!SemiFunc.IsMasterClientOrSingleplayer()) return true;

            if (Plugin.RevivesLeft <= 0)
            {
                Plugin.ResetCounter();
                return true;
            }

            // While a prompt is open, repeated failures are dropped rather than queued.
            if (Plugin.PromptOpen) return false;

            // The stored instance and arguments are kept on Plugin for use once the prompt is
            // answered.
            Plugin.PendingRunManager = __instance;
            Plugin.PendingArgs = __args;
            Plugin.PromptOpen = true;

            return false;
        }
    }
}
