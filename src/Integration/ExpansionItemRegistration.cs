/*
 * The one shape the expansion's cloned items share. EnsureReady clones a vanilla prefab through
 * Jotunn (or re-reads the already registered one), gives it the item's name and description tokens,
 * lets the item set its own stats, points m_dropPrefab at it and registers it once. RegisterRecipe
 * adds the disabled forge recipe the upgrade code needs. Rebind points saved inventory items at the
 * registered prefab's shared data. Find and Equipped answer which of these items a player holds.
 * Each item's registration class keeps its own cached fields and passes them in by ref.
 */
using System;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace HaldorExpansion.Integration;

internal static class ExpansionItemRegistration
{
    internal static bool EnsureReady(string name, string source, string token, ref GameObject prefab, ref ItemDrop itemDrop,
        Action<GameObject, ItemDrop.ItemData.SharedData> configure)
    {
        try
        {
            if (ObjectDB.instance == null) return false;
            GameObject registered = ItemPrefabLookup.Registered(name);
            if (registered != null && registered == prefab && itemDrop != null) return true;
            bool created = registered == null;
            if (created)
            {
                if (ItemPrefabLookup.Source(source) == null) { HaldorExpansionPlugin.Log?.LogWarning($"[Items] Source prefab {source} for {name} not found."); return false; }
                registered = PrefabManager.Instance.CreateClonedPrefab(name, source);
            }
            ItemDrop drop = registered != null ? registered.GetComponent<ItemDrop>() : null;
            if (drop == null) { HaldorExpansionPlugin.Log?.LogWarning($"[Items] No ItemDrop on {name}."); return false; }
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = token; shared.m_description = token + "_desc"; shared.m_value = 0;
            shared.m_setName = string.Empty; shared.m_setSize = 0; shared.m_setStatusEffect = null;
            configure?.Invoke(registered, shared);
            drop.m_itemData.m_dropPrefab = registered;
            if (created)
            {
                ItemManager.Instance.AddItem(new CustomItem(registered, fixReference: false));
                if (!ObjectDB.instance.m_items.Contains(registered)) ObjectDB.instance.m_items.Add(registered);
                typeof(ObjectDB).GetMethod("UpdateItemHashes", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(ObjectDB.instance, null);
                HaldorExpansionPlugin.DebugLog($"[Items] Registered {name} (source={source})");
            }
            prefab = registered; itemDrop = drop;
            return true;
        }
        catch (Exception ex) { HaldorExpansionPlugin.Log?.LogError($"[Items] Ensure {name} error: {ex}"); return false; }
    }

    /// <summary>Upgradeable gear: quality 2 as the Berserker items, durability and armor per level from ItemUpgradeBalance (0 keeps the source's armor per level).</summary>
    internal static void Durable(ItemDrop.ItemData.SharedData shared, float durability, float durabilityPerLevel, float armorPerLevel)
    {
        shared.m_maxQuality = 2; shared.m_useDurability = true; shared.m_canBeReparied = true;
        shared.m_maxDurability = durability; shared.m_durabilityPerLevel = durabilityPerLevel;
        if (armorPerLevel > 0f) shared.m_armorPerLevel = armorPerLevel;
    }

    internal static void RegisterRecipe(string name)
    {
        try
        {
            string recipe = "recipe_" + name;
            if (ItemManager.Instance.GetRecipe(recipe) != null) return;
            ItemManager.Instance.AddRecipe(new CustomRecipe(new RecipeConfig { Name = recipe, Item = name, Amount = 1, CraftingStation = "forge", RepairStation = "forge", MinStationLevel = 1, Enabled = false, Requirements = Array.Empty<RequirementConfig>() }));
        }
        catch (Exception ex) { HaldorExpansionPlugin.Log?.LogError($"[Items] Register {name} recipe error: {ex}"); }
    }

    /// <summary>Re-points saved items of this prefab at the registered shared data, keeping quality at least 1 and durability within the new maximum.</summary>
    internal static bool Rebind(Player player, string name)
    {
        try
        {
            GameObject prefab = player != null ? ObjectDB.instance?.GetItemPrefab(name) : null;
            ItemDrop target = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (target == null) return false;
            bool changed = false;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item?.m_dropPrefab == null || item.m_dropPrefab.name != name) continue;
                changed = true;
                item.m_dropPrefab = prefab; item.m_shared = target.m_itemData.m_shared; item.m_quality = Mathf.Max(1, item.m_quality);
                item.m_durability = Mathf.Clamp(item.m_durability, 0f, Mathf.Max(1f, item.GetMaxDurability()));
            }
            return changed;
        }
        catch (Exception ex) { HaldorExpansionPlugin.Log?.LogError($"[Items] {name} inventory rebind error: {ex}"); return false; }
    }

    internal static ItemDrop.ItemData Find(Player player, string name, bool equipped)
    {
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            if ((item.m_equipped || !equipped) && item.m_dropPrefab != null && item.m_dropPrefab.name == name) return item;
        return null;
    }

    internal static bool Equipped(Player player, string name) => Find(player, name, true) != null;

    internal static Sprite Icon(ItemDrop.ItemData.SharedData shared) => shared?.m_icons is { Length: > 0 } icons ? icons[0] : null;
}
