/*
 * Builds and registers the Berserker helmet by cloning the Flametal helmet, restyling it and
 * overwriting its shared item data, and adds a matching forge recipe entry. EnsureReady reuses the
 * cached Prefab and ItemDrop when the lookup still returns them. Otherwise it rebinds and
 * reconfigures an already registered prefab, and only as a last resort clones the source and
 * registers the clone through Jotunn and directly in ObjectDB. ResetCaches empties the cache so
 * the next EnsureReady resolves the item again.
 */
using System;
using System.Reflection;
using HaldorExpansion.Compatibility;
using HaldorExpansion.Integration;
using HaldorExpansion.Presentation;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace HaldorExpansion.Features.Berserker
{
    internal static class BerserkerHelmetItemRegistration
    {
        internal const string SourcePrefabName = "HelmetFlametal";
        internal const int Price = 2500;
        internal const string IconFileName = "berserker_helmet.png";
        /// <summary>
        /// Armor at quality 1. With 2 per level a quality 2 helmet has 16, before the Wrath bonus
        /// added at runtime.
        /// </summary>
        internal const float BaseArmor = 14f;

        /// <summary>
        /// Cache compared against the lookup result to decide whether reconfiguration is needed.
        /// </summary>
        internal static GameObject Prefab;
        internal static ItemDrop ItemDrop;

        internal static void ResetCaches()
        {
            Prefab = null;
            ItemDrop = null;
        }

        internal static bool EnsureReady()
        {
            try
            {
                if (ObjectDB.instance == null) return false;
                GameObject registered = ItemPrefabLookup.Registered("valrator_he_berserker_helmet");
                if (registered != null && registered == Prefab && ItemDrop != null) return true;
                // Found but not cached: adopt that instance and reapply configuration, icon, drop
                // prefab and appearance to it. Returns false if it has no ItemDrop.
                if (registered != null)
                {
                    Prefab = registered; ItemDrop = registered.GetComponent<ItemDrop>();
                    if (ItemDrop != null) { ConfigureShared(ItemDrop.m_itemData.m_shared); ApplyIcon(ItemDrop.m_itemData.m_shared); ItemDrop.m_itemData.m_dropPrefab = registered; BerserkerAppearance.Apply(registered, BerserkerAppearance.Style.Helmet); }
                    return ItemDrop != null;
                }
                GameObject source = ItemPrefabLookup.Source(SourcePrefabName);
                if (source == null) { HaldorExpansionPlugin.Log?.LogWarning("[Berserker] Source Flametal helmet prefab not found: " + SourcePrefabName); return false; }
                // Clone under the helmet's prefab name. Each failure below logs a warning and
                // returns false, leaving the cache untouched.
                GameObject prefab = PrefabManager.Instance.CreateClonedPrefab("valrator_he_berserker_helmet", source.name);
                if (prefab == null) { HaldorExpansionPlugin.Log?.LogWarning("[Berserker] Failed to clone Flametal helmet for Berserker helmet."); return false; }
                ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
                if (itemDrop == null) { HaldorExpansionPlugin.Log?.LogWarning("[Berserker] ItemDrop missing on Berserker helmet prefab."); return false; }
                // m_dropPrefab is set to the clone, so IsHelmet can match items by this prefab
                // name.
                ConfigureShared(itemDrop.m_itemData.m_shared); ApplyIcon(itemDrop.m_itemData.m_shared); itemDrop.m_itemData.m_dropPrefab = prefab;
                BerserkerAppearance.Apply(prefab, BerserkerAppearance.Style.Helmet);
                ItemManager.Instance.AddItem(new CustomItem(prefab, fixReference: false));
                // ObjectDB's list is updated directly as well as through Jotunn's registration.
                EnsureRegisteredInObjectDB(prefab);
                Prefab = prefab; ItemDrop = itemDrop;
                HaldorExpansionPlugin.DebugLog("[Berserker] Helmet registered: valrator_he_berserker_helmet (source=" + source.name + ")");
                return true;
            }
            catch (Exception ex) { HaldorExpansionPlugin.Log?.LogError($"[Berserker] Ensure helmet error: {ex}"); return false; }
        }

        internal static void RegisterRecipe()
        {
            try
            {
                string recipeName = "recipe_valrator_he_berserker_helmet";
                // Skips registration when a recipe with this name already exists.
                if (ItemManager.Instance.GetRecipe(recipeName) != null) return;
                // One helmet at a level 1 forge, with no ingredients and Enabled set to false.
                RecipeConfig cfg = new RecipeConfig { Name = recipeName, Item = "valrator_he_berserker_helmet", Amount = 1, CraftingStation = "forge", RepairStation = "forge", MinStationLevel = 1, Enabled = false, Requirements = Array.Empty<RequirementConfig>() };
                ItemManager.Instance.AddRecipe(new CustomRecipe(cfg));
            }
            catch (Exception ex) { HaldorExpansionPlugin.Log?.LogError($"[Berserker] Register helmet recipe error: {ex}"); }
        }

        private static void ConfigureShared(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null) return;
            shared.m_name = "$item_valrator_he_berserker_helmet"; shared.m_description = "$item_valrator_he_berserker_helmet_desc";
            // Durability is 1000 plus 200 per level, so 1200 at quality 2.
            shared.m_armor = BaseArmor; shared.m_armorPerLevel = 2f; shared.m_maxQuality = 2; shared.m_maxDurability = 1000f; shared.m_durabilityPerLevel = 200f;
            shared.m_value = 0; shared.m_movementModifier = 0f; shared.m_canBeReparied = true; shared.m_useDurability = true;
            BerserkerAppearance.ApplyArmorMaterial(shared, BerserkerAppearance.Style.Helmet);
            // Removes the set bonus and damage modifiers inherited from the Flametal helmet.
            shared.m_setName = string.Empty; shared.m_setSize = 0; shared.m_setStatusEffect = null; shared.m_damageModifiers?.Clear();
            // The equip status effect carries only a name and tooltip. A new instance is created
            // on each call.
            SE_Stats visual = ScriptableObject.CreateInstance<SE_Stats>(); visual.name = "valrator_he_berserker_helmet_visual";
            ReflectionAccess.SetFieldIfExists(visual, "m_name", "$se_valrator_he_berserker_helmet"); ReflectionAccess.SetFieldIfExists(visual, "m_tooltip", "$se_valrator_he_berserker_helmet_desc");
            shared.m_equipStatusEffect = visual;
        }

        private static void ApplyIcon(ItemDrop.ItemData.SharedData shared) => EmbeddedIconLoader.TrySetEmbeddedIcon(shared, IconFileName);
        /// <summary>
        /// Adds the prefab to ObjectDB's item list once, then refreshes its hashes through a
        /// reflected UpdateItemHashes call. If the method lookup returns null, the call is skipped.
        /// </summary>
        private static void EnsureRegisteredInObjectDB(GameObject itemPrefab)
        {
            if (ObjectDB.instance == null || itemPrefab == null) return;
            if (ObjectDB.instance.m_items != null && !ObjectDB.instance.m_items.Contains(itemPrefab)) ObjectDB.instance.m_items.Add(itemPrefab);
            typeof(ObjectDB).GetMethod("UpdateItemHashes", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(ObjectDB.instance, null);
        }
    }
}
