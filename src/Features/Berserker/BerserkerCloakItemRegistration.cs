/*
 * Builds and registers the Berserker cloak by cloning the Ashen Cape prefab, restyling it and
 * overwriting its shared item data, and adds a matching forge recipe entry. EnsureReady is the
 * entry point. It returns at once when the lookup still yields the cached prefab, rebinds and
 * reconfigures a prefab that is already registered but not cached, and only otherwise clones a new
 * one and registers it through Jotunn's ItemManager and directly in ObjectDB. Prefab and ItemDrop
 * are the shared cache, and ResetCaches clears them so the next EnsureReady resolves the item
 * again.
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
    internal static class BerserkerCloakItemRegistration
    {
        internal const int Price = 2500;
        internal const string IconFileName = "berserker_cloak.png";
        /// <summary>
        /// Armor at quality 1; ConfigureShared adds 2 per level, so a quality 2 cloak has 8.
        /// </summary>
        internal const float Armor = 6f;

        /// <summary>
        /// FindSourcePrefab tries these ids in order and clones the first one found.
        /// </summary>
        private static readonly string[] SourcePrefabs = { "CapeAsh" };

        /// <summary>
        /// Cache of the prefab last registered or rebound, compared with the lookup result to tell
        /// whether it is still current.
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
                GameObject registered = ItemPrefabLookup.Registered("valrator_he_berserker_cloak");
                if (registered != null && registered == Prefab && ItemDrop != null) return true;
                // The item exists but does not match the cache, for example after ResetCaches. The
                // cache is rebound and shared data, icon, drop prefab and appearance are applied
                // again to that instance.
                if (registered != null)
                {
                    Prefab = registered; ItemDrop = registered.GetComponent<ItemDrop>();
                    if (ItemDrop != null) { ConfigureShared(ItemDrop.m_itemData.m_shared); ApplyIcon(ItemDrop.m_itemData.m_shared); ItemDrop.m_itemData.m_dropPrefab = registered; BerserkerAppearance.Apply(registered, BerserkerAppearance.Style.Cloak); }
                    return ItemDrop != null;
                }
                GameObject source = FindSourcePrefab();
                if (source == null) { HaldorExpansionPlugin.Log?.LogWarning("[Berserker] Source Ashen Cape prefab not found (CapeAsh)"); return false; }
                // No registered copy yet: clone the source under the cloak's prefab name. Each
                // failure below logs a warning and returns false, leaving the cache untouched.
                GameObject prefab = PrefabManager.Instance.CreateClonedPrefab("valrator_he_berserker_cloak", source.name);
                if (prefab == null) { HaldorExpansionPlugin.Log?.LogWarning("[Berserker] Failed to clone Ashen Cape for Berserker cloak."); return false; }
                ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
                if (itemDrop == null) { HaldorExpansionPlugin.Log?.LogWarning("[Berserker] ItemDrop missing on Berserker cloak prefab."); return false; }
                // m_dropPrefab points at the clone itself, so the runtime can match items by this
                // prefab name.
                ConfigureShared(itemDrop.m_itemData.m_shared); ApplyIcon(itemDrop.m_itemData.m_shared); itemDrop.m_itemData.m_dropPrefab = prefab;
                BerserkerAppearance.Apply(prefab, BerserkerAppearance.Style.Cloak);
                ItemManager.Instance.AddItem(new CustomItem(prefab, fixReference: false));
                // The item is also added straight to ObjectDB, so the current database lists it
                // immediately.
                EnsureRegisteredInObjectDB(prefab);
                Prefab = prefab; ItemDrop = itemDrop;
                HaldorExpansionPlugin.DebugLog("[Berserker] Cloak registered: valrator_he_berserker_cloak (source=" + source.name + ")");
                return true;
            }
            catch (Exception ex) { HaldorExpansionPlugin.Log?.LogError($"[Berserker] Ensure cloak error: {ex}"); return false; }
        }

        internal static void RegisterRecipe()
        {
            try
            {
                string recipeName = "recipe_valrator_he_berserker_cloak";
                // Returns early if a recipe with this name exists, so repeated calls add it once.
                if (ItemManager.Instance.GetRecipe(recipeName) != null) return;
                // One cloak at a level 1 forge, with no ingredients and Enabled set to false.
                RecipeConfig cfg = new RecipeConfig { Name = recipeName, Item = "valrator_he_berserker_cloak", Amount = 1, CraftingStation = "forge", RepairStation = "forge", MinStationLevel = 1, Enabled = false, Requirements = Array.Empty<RequirementConfig>() };
                ItemManager.Instance.AddRecipe(new CustomRecipe(cfg));
            }
            catch (Exception ex) { HaldorExpansionPlugin.Log?.LogError($"[Berserker] Register cloak recipe error: {ex}"); }
        }

        private static GameObject FindSourcePrefab()
        {
            if (ObjectDB.instance == null) return null;
            foreach (string id in SourcePrefabs) { GameObject go = ItemPrefabLookup.Source(id); if (go != null) return go; }
            return null;
        }

        private static void ConfigureShared(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null) return;
            shared.m_name = "$item_valrator_he_berserker_cloak"; shared.m_description = "$item_valrator_he_berserker_cloak_desc";
            // Durability is 1000 plus 120 per level, so 1120 at quality 2. Movement and eitr
            // modifiers are zeroed.
            shared.m_armor = Armor; shared.m_armorPerLevel = 2f; shared.m_maxQuality = 2; shared.m_value = 0;
            shared.m_movementModifier = 0f; shared.m_eitrRegenModifier = 0f;
            ReflectionAccess.SetFieldIfExists(shared, "m_attackStaminaModifier", 0f);
            ReflectionAccess.SetFieldIfExists(shared, "m_blockStaminaModifier", 0f);
            shared.m_canBeReparied = true; shared.m_useDurability = true; shared.m_maxDurability = 1000f; shared.m_durabilityPerLevel = 120f; shared.m_weight = 2f;
            BerserkerAppearance.ApplyArmorMaterial(shared, BerserkerAppearance.Style.Cloak);
            // Removes any set bonus and damage modifiers inherited from the cloned cape.
            shared.m_setName = string.Empty; shared.m_setSize = 0; shared.m_setStatusEffect = null; shared.m_damageModifiers?.Clear();
            // A new SE_Stats holding only a name and tooltip becomes the equip status effect. A
            // fresh instance is created on every call.
            SE_Stats visual = ScriptableObject.CreateInstance<SE_Stats>(); visual.name = "valrator_he_berserker_cloak_visual";
            ReflectionAccess.SetFieldIfExists(visual, "m_name", "$se_valrator_he_berserker_cloak"); ReflectionAccess.SetFieldIfExists(visual, "m_tooltip", "$se_valrator_he_berserker_cloak_desc");
            shared.m_equipStatusEffect = visual;
        }

        private static void ApplyIcon(ItemDrop.ItemData.SharedData shared) => EmbeddedIconLoader.TrySetEmbeddedIcon(shared, IconFileName);
        /// <summary>
        /// Adds the prefab to ObjectDB's item list if it is absent, then invokes UpdateItemHashes
        /// through reflection so the hash lookup includes it. If the method is not found, the
        /// invoke is skipped.
        /// </summary>
        private static void EnsureRegisteredInObjectDB(GameObject itemPrefab)
        {
            if (ObjectDB.instance == null || itemPrefab == null) return;
            if (ObjectDB.instance.m_items != null && !ObjectDB.instance.m_items.Contains(itemPrefab)) ObjectDB.instance.m_items.Add(itemPrefab);
            typeof(ObjectDB).GetMethod("UpdateItemHashes", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(ObjectDB.instance, null);
        }
    }
}
