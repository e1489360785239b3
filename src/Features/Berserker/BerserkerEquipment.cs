/*
 * Identifies the berserker axe and builds it as an item. BerserkerEquipment recognizes the axe
 * either by its shared localization name or by its drop prefab name, and Equipped applies that
 * test to the player's current weapon. BerserkerItemRegistration.EnsureReady needs a live
 * ObjectDB. It adopts an already registered axe prefab when one exists. Otherwise it clones a
 * source greataxe through Jotunn, rewrites the clone's shared stats, and registers it with both
 * ItemManager and ObjectDB, caching the result in the static Prefab and ItemDrop fields.
 * RegisterRecipe adds a disabled forge recipe once per recipe id.
 */
using HaldorExpansion.Compatibility;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Reflection;
using UnityEngine;
using HaldorExpansion.Integration;

using Jotunn.Configs;
using HaldorExpansion.Features.DelayedDoom;
using HaldorExpansion.Features.NornThread;
using HaldorExpansion.Features.Cestus;
using HaldorExpansion.Features.Berserker;
using HaldorExpansion.Presentation;
namespace HaldorExpansion.Features.Berserker
{
    internal static class BerserkerEquipment
    {
        /// <summary>
        /// Checks the shared name first and falls back to the drop prefab name. Shared data
        /// rewritten by ConfigureShared matches the first test, and an item spawned from a prefab
        /// whose m_dropPrefab was set in EnsureReady matches the second. A null item or null shared
        /// data gives false.
        /// </summary>
        internal static bool IsAxe(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            if (item.m_shared.m_name == "$item_valrator_he_berserker_axe")
                return true;
            GameObject dropPrefab = item.m_dropPrefab;
            return dropPrefab != null && dropPrefab.name == "valrator_he_berserker_axe";
        }

        /// <summary>
        /// A null player gives false; a null current weapon also gives false, because IsAxe checks
        /// for it.
        /// </summary>
        internal static bool Equipped(Player player) =>
            player != null && IsAxe(player.GetCurrentWeapon());
    }

    internal static class BerserkerItemRegistration
    {
        internal const string SourcePrefabName = "BattleaxeGold_BloodLightning";
        internal const int Price = 2500;
        internal const string IconFileName = "berserker_axe.png";
        /// <summary>
        /// The secondary damage below is never set as a raw value. ConfigureShared turns it into a
        /// multiplier of this base slash.
        /// </summary>
        internal const float BaseSlashDamage = 95f;
        internal const float SecondaryBaseDamage = 130f;
        internal const float MovementModifier = -0.15f;
        internal const float PrimaryStamina = 14f;
        internal const float AttackForce = 45f;
        internal const float BlockPower = 14f;
        internal const float DeflectionForce = 20f;
        internal const float PrimaryStaggerMultiplier = 1.2f;
        internal const float SecondaryStaggerMultiplier = 3f;
        internal const string SecondaryAttackAnimation = "swing_sledge";
        /// <summary>
        /// Cached axe prefab and its ItemDrop. EnsureReady compares Prefab with the registered
        /// lookup to tell whether setup is already done.
        /// </summary>
        internal static GameObject Prefab;
        internal static ItemDrop ItemDrop;

        /// <summary>
        /// Returns true only when an axe prefab with an ItemDrop is available. It returns false
        /// when ObjectDB is absent, when the source prefab, clone or ItemDrop is missing, or when
        /// any exception is thrown; exceptions are logged.
        /// </summary>
        internal static bool EnsureReady()
        {
            try
            {
                if (ObjectDB.instance == null) return false;
                GameObject existing = ItemPrefabLookup.Registered("valrator_he_berserker_axe");
                // Fast path: the registered prefab is the one already cached, so nothing is
                // reconfigured or registered again.
                if (existing != null && existing == Prefab && ItemDrop != null) return true;
                // A registered prefab that differs from the cache is adopted, and its shared data,
                // icon and appearance are reapplied so it matches a fresh clone.
                if (existing != null)
                {
                    Prefab = existing;
                    ItemDrop = existing.GetComponent<ItemDrop>();
                    if (ItemDrop != null)
                    {
                        ConfigureShared(ItemDrop.m_itemData.m_shared);
                        ApplyIcon(ItemDrop.m_itemData.m_shared);
                        // Pointing m_dropPrefab at the prefab itself is what lets IsAxe's
                        // prefab-name fallback match items spawned from it.
                        ItemDrop.m_itemData.m_dropPrefab = existing;
                        BerserkerAppearance.Apply(existing, BerserkerAppearance.Style.Axe);
                    }
                    return ItemDrop != null;
                }

                GameObject source = ItemPrefabLookup.Source(SourcePrefabName);
                if (source == null)
                {
                    HaldorExpansionPlugin.Log?.LogWarning(
                        "[Berserker] Source prefab not found: "
                        + SourcePrefabName + ". This prototype requires the Valheim build containing the Deep North Thunderblood Greataxe.");
                    return false;
                }

                GameObject clone = PrefabManager.Instance.CreateClonedPrefab(
                    "valrator_he_berserker_axe", source.name);
                if (clone == null)
                {
                    HaldorExpansionPlugin.Log?.LogWarning("[Berserker] Failed to clone Thunderblood Greataxe prefab.");
                    return false;
                }
                ItemDrop drop = clone.GetComponent<ItemDrop>();
                if (drop == null)
                {
                    HaldorExpansionPlugin.Log?.LogWarning("[Berserker] ItemDrop missing on cloned greataxe.");
                    return false;
                }
                ConfigureShared(drop.m_itemData.m_shared);
                ApplyIcon(drop.m_itemData.m_shared);
                drop.m_itemData.m_dropPrefab = clone;
                BerserkerAppearance.Apply(clone, BerserkerAppearance.Style.Axe);
                // The clone goes to Jotunn's ItemManager and is also pushed into the live ObjectDB
                // immediately, because ObjectDB is known to exist at this point.
                ItemManager.Instance.AddItem(new CustomItem(clone, fixReference: false));
                EnsureRegisteredInObjectDB(clone);
                // The cache is written only after every step succeeded. A failure or exception
                // earlier leaves the previous Prefab and ItemDrop untouched.
                Prefab = clone;
                ItemDrop = drop;
                return true;
            }
            catch (Exception ex)
            {
                HaldorExpansionPlugin.Log?.LogError("[Berserker] EnsureReady error: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Registers at most once per id: a later call finds the existing recipe and returns. The
        /// recipe is added disabled with an empty requirement list, and errors are logged rather
        /// than thrown.
        /// </summary>
        internal static void RegisterRecipe()
        {
            try
            {
                string recipeId = "recipe_valrator_he_berserker_axe";
                if (ItemManager.Instance.GetRecipe(recipeId) != null) return;
                var config = new RecipeConfig
                {
                    Name = recipeId,
                    Item = "valrator_he_berserker_axe",
                    Amount = 1,
                    CraftingStation = "forge",
                    RepairStation = "forge",
                    MinStationLevel = 1,
                    Enabled = false,
                    Requirements = Array.Empty<RequirementConfig>()
                };
                ItemManager.Instance.AddRecipe(new CustomRecipe(config));
            }
            catch (Exception ex)
            {
                HaldorExpansionPlugin.Log?.LogError("[Berserker] Register axe recipe error: " + ex);
            }
        }

        private static void ApplyIcon(ItemDrop.ItemData.SharedData shared) =>
            EmbeddedIconLoader.TrySetEmbeddedIcon(shared, IconFileName);

        /// <summary>
        /// Overwrites the cloned greataxe's shared data in place. It sets base value 0, repairable
        /// with durability 550 (+120 per level), 95 slash (+10 per level), two quality levels, and
        /// the movement, force, block and deflection values from the constants. A null argument is
        /// ignored.
        /// </summary>
        private static void ConfigureShared(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null) return;
            shared.m_name = "$item_valrator_he_berserker_axe";
            shared.m_description = "$item_valrator_he_berserker_axe_desc";
            shared.m_value = 0;
            shared.m_canBeReparied = true;
            shared.m_useDurability = true;
            shared.m_damages = new HitData.DamageTypes
            {
                m_slash = BaseSlashDamage
            };
            shared.m_damagesPerLevel = new HitData.DamageTypes
            {
                m_slash = 10f
            };
            shared.m_maxQuality = 2;
            shared.m_maxDurability = 550f;
            shared.m_durabilityPerLevel = 120f;
            shared.m_movementModifier = MovementModifier;
            shared.m_attackForce = AttackForce;
            shared.m_blockPower = BlockPower;
            shared.m_deflectionForce = DeflectionForce;
            shared.m_deflectionForcePerLevel = 0f;
            // Attacks missing on the source prefab stay null; only the attacks that are present
            // get stamina, stagger and damage values.
            if (shared.m_attack != null)
            {
                shared.m_attack.m_attackStamina = PrimaryStamina;
                shared.m_attack.m_staggerMultiplier = PrimaryStaggerMultiplier;
            }
            if (shared.m_secondaryAttack != null)
            {
                shared.m_secondaryAttack.m_staggerMultiplier = SecondaryStaggerMultiplier;
                // Expresses the 130 secondary damage as a ratio of base slash: 130 / 95 ≈ 1.368.
                // The heavy swing therefore deals about 130 slash at 95 base, and about 144 once
                // base slash reaches 105.
                shared.m_secondaryAttack.m_damageMultiplier =
                    SecondaryBaseDamage / BaseSlashDamage;
                shared.m_secondaryAttack.m_attackAnimation = SecondaryAttackAnimation;
            }
            // Strips the source weapon's on-hit status effect, its chance, and both attacks'
            // spawn-on-hit data, so none of the source's extra hit effects carry over.
            shared.m_attackStatusEffect = null;
            ReflectionAccess.SetFieldIfExists(shared, "m_attackStatusEffectChance", 0f);
            ClearSpawnOnHit(shared.m_attack);
            ClearSpawnOnHit(shared.m_secondaryAttack);
            // Clears any armor-set membership and set bonus inherited from the source item.
            shared.m_setName = "";
            shared.m_setSize = 0;
            shared.m_setStatusEffect = null;
        }

        /// <summary>
        /// Adds the prefab to ObjectDB's item list only when it is absent, so repeated calls add no
        /// duplicates. It then calls UpdateItemHashes through reflection so hash lookups include
        /// the new prefab; if that method is not found, the call is skipped.
        /// </summary>
        private static void EnsureRegisteredInObjectDB(GameObject itemPrefab)
        {
            if (ObjectDB.instance == null || itemPrefab == null) return;
            if (ObjectDB.instance.m_items != null && !ObjectDB.instance.m_items.Contains(itemPrefab))
                ObjectDB.instance.m_items.Add(itemPrefab);
            var updateHashes = typeof(ObjectDB).GetMethod("UpdateItemHashes",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            updateHashes?.Invoke(ObjectDB.instance, null);
        }

        /// <summary>
        /// A null attack is ignored. Both fields are written by name through ReflectionAccess.
        /// </summary>
        private static void ClearSpawnOnHit(Attack attack)
        {
            if (attack == null) return;
            ReflectionAccess.SetFieldIfExists(attack, "m_spawnOnHit", null);
            ReflectionAccess.SetFieldIfExists(attack, "m_spawnOnHitChance", 0f);
        }
    }
}
