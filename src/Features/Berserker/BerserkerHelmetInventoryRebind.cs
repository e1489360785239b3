/*
 * Rebinds Berserker helmets in a player's inventory to the helmet prefab currently registered in
 * ObjectDB. Each matching item gets that prefab's shared item data but keeps its quality, variant,
 * crafter and equipped state. A Harmony postfix on Player.Update runs the rebind once per player
 * object, the first time ObjectDB exists.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace HaldorExpansion.Features.Berserker
{
    internal static class BerserkerHelmetInventoryRebind
    {
        /// <summary>
        /// Returns true only if at least one item matched and was rebound. It returns false on a
        /// missing player, ObjectDB, prefab or inventory, and on any caught exception, which is
        /// logged.
        /// </summary>
        internal static bool FixItemsInInventory(Player player)
        {
            try
            {
                if (player == null || ObjectDB.instance == null)
                {
                    return false;
                }

                GameObject targetPrefab = ObjectDB.instance.GetItemPrefab("valrator_he_berserker_helmet");
                ItemDrop target = targetPrefab != null ? targetPrefab.GetComponent<ItemDrop>() : null;
                if (target == null)
                {
                    return false;
                }

                List<ItemDrop.ItemData> items = player.GetInventory()?.GetAllItems();
                if (items == null)
                {
                    return false;
                }

                bool changed = false;
                foreach (ItemDrop.ItemData item in items)
                {
                    // Items are matched by the name of their drop prefab, not by their shared
                    // data, so helmets are found whatever shared data they currently hold.
                    if (item?.m_shared == null || item.m_dropPrefab == null ||
                        item.m_dropPrefab.name != "valrator_he_berserker_helmet")
                    {
                        continue;
                    }

                    changed = true;
                    // Quality below 1 is raised to 1, so the per-level durability term below is
                    // never negative.
                    int quality = Mathf.Max(1, item.m_quality);
                    float durability = item.m_durability;
                    bool equipped = item.m_equipped;
                    int variant = item.m_variant;
                    long crafterID = item.m_crafterID;
                    string crafterName = item.m_crafterName;

                    item.m_dropPrefab = targetPrefab;
                    // All helmets rebound here share the prefab's shared data object.
                    item.m_shared = target.m_itemData.m_shared;
                    item.m_quality = quality;
                    item.m_variant = variant;
                    item.m_crafterID = crafterID;
                    item.m_crafterName = crafterName;
                    item.m_equipped = equipped;

                    // Maximum durability grows with quality. With max 100, 50 per level and
                    // quality 3, the cap is 200, so a durability of 250 is clamped to 200.
                    float maxDurability = item.m_shared.m_maxDurability +
                                          item.m_shared.m_durabilityPerLevel * (item.m_quality - 1);
                    item.m_durability = Mathf.Clamp(durability, 0f, Mathf.Max(1f, maxDurability));
                }

                return changed;
            }
            catch (Exception e)
            {
                HaldorExpansionPlugin.Log?.LogError($"[Berserker] Helmet inventory rebind error: {e}");
                return false;
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), "Update")]
    internal static class BerserkerHelmetPlayerPatch
    {
        /// <summary>
        /// Keyed by Unity instance ID.
        /// </summary>
        private static readonly HashSet<int> ProcessedPlayers = new HashSet<int>();

        private static void Postfix(Player __instance)
        {
            if (__instance == null || ObjectDB.instance == null)
            {
                return;
            }

            int playerId = __instance.GetInstanceID();
            if (ProcessedPlayers.Contains(playerId))
            {
                return;
            }

            BerserkerHelmetInventoryRebind.FixItemsInInventory(__instance);
            // The ID is recorded whatever the rebind returned, so later frames skip this player.
            // An early return on a missing ObjectDB leaves it unrecorded, so it is tried again.
            ProcessedPlayers.Add(playerId);
        }
    }
}
