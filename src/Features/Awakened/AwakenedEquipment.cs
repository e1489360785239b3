/*
 * Recognizes artifact items and answers whether a player currently benefits from one. Identify
 * maps an item to an Artifact by its prefab name and then by its shared item token. IsAwakened
 * adds the quality threshold. Has checks the held weapon for weapon artifacts and scans equipped
 * inventory items for the rest. StatRefreshSignature condenses the two artifacts that change
 * maximum health and stamina into a bitmask, which the refresh logic compares between calls.
 */
using System.Collections.Generic;

namespace HaldorExpansion.Features.Awakened
{
    internal static class AwakenedEquipment
    {
        /// <summary>
        /// Tries the drop prefab name first and falls back to the shared item token, so an item is
        /// recognized if either name is listed. A null item, or no match on either name, gives
        /// Artifact.None.
        /// </summary>
        internal static Artifact Identify(ItemDrop.ItemData item)
        {
            if (item == null) return Artifact.None;
            Artifact artifact = IdentifyName(item.m_dropPrefab != null
                ? item.m_dropPrefab.name : null);
            return artifact == Artifact.None
                ? IdentifyName(item.m_shared != null ? item.m_shared.m_name : null)
                : artifact;
        }

        private static Artifact IdentifyName(string name)
        {
            // A null name never matches a case label in a C# string switch, so it falls to default
            // and yields None. Each artifact is listed under both its prefab name and its $ token,
            // which lets either lookup in Identify succeed.
            switch (name)
            {
                case "ArmorDelayedDoomChest":
                case "$item_chest_delayeddoom":
                    return Artifact.DelayedDoomChest;
                case "valrator_he_berserker_helmet":
                case "$item_valrator_he_berserker_helmet":
                    return Artifact.BerserkerHelmet;
                case "valrator_he_berserker_cloak":
                case "$item_valrator_he_berserker_cloak":
                    return Artifact.BerserkerCloak;
                case "CapeFracturedBreath":
                case "$item_cape_fracturedbreath":
                    return Artifact.ScorchedEnduranceCloak;
                case "$item_cape_woundedbeast":
                case "CapeWoundedBeast":
                    return Artifact.WoundedBeastCloak;
                case "CapePeltOfHelheim":
                case "$item_cape_peltofhelheim":
                    return Artifact.HelheimPelt;
                case "$item_chest_pitking":
                case "ArmorPitKingChest":
                    return Artifact.PitKingChest;
                case "valrator_he_berserker_axe":
                case "$item_valrator_he_berserker_axe":
                    return Artifact.BerserkerAxe;
                case "$item_weapon_gritcestus":
                case "Bone_crushers":
                    return Artifact.BoneCrushers;
                case "$item_bow_heloath":
                case "BowHelOath":
                    return Artifact.HelOath;
                case "$item_crossbow_silenthunt":
                case "CrossbowSilentHunt":
                    return Artifact.ShadowCrossbow;
                case "$item_brisingamen":
                case "BrisingamenRing":
                    return Artifact.Brisingamen;
                default:
                    return Artifact.None;
            }
        }

        /// <summary>
        /// True only for a recognized artifact at or above the quality threshold. ForItem's choice
        /// between the hidden and the awakened text compares against the same threshold.
        /// </summary>
        internal static bool IsAwakened(ItemDrop.ItemData item)
        {
            return item != null
                && item.m_quality >= AwakenedBalance.QualityThreshold
                && Identify(item) != Artifact.None;
        }

        /// <summary>
        /// Bit 1 means an awakened Wounded Beast cloak is equipped and bit 2 an awakened Helheim
        /// pelt. These are the only artifacts that alter the food totals. A missing player or
        /// inventory gives 0. E.g. wearing both gives 3, and the loop stops as soon as both bits
        /// are set.
        /// </summary>
        internal static int StatRefreshSignature(Player player)
        {
            Inventory inventory = player != null ? player.GetInventory() : null;
            List<ItemDrop.ItemData> items = inventory?.GetAllItems();
            if (items == null)
            {
                return 0;
            }
            int signature = 0;
            foreach (ItemDrop.ItemData item in items)
            {
                if (item == null || !item.m_equipped
                    || item.m_quality < AwakenedBalance.QualityThreshold)
                {
                    continue;
                }
                Artifact artifact = Identify(item);
                if (artifact == Artifact.WoundedBeastCloak)
                {
                    signature |= 1;
                }
                else if (artifact == Artifact.HelheimPelt)
                {
                    signature |= 2;
                }
                if (signature == 3)
                {
                    break;
                }
            }
            return signature;
        }

        internal static bool Has(Player player, Artifact artifact)
        {
            if (player == null || artifact == Artifact.None)
            {
                return false;
            }
            // Weapon artifacts count only when they are the current weapon, not merely when they
            // are marked equipped in the inventory.
            if (artifact == Artifact.BerserkerAxe
                || artifact == Artifact.BoneCrushers
                || artifact == Artifact.HelOath
                || artifact == Artifact.ShadowCrossbow)
            {
                ItemDrop.ItemData weapon = player.GetCurrentWeapon();
                return IsAwakened(weapon) && Identify(weapon) == artifact;
            }
            Inventory inventory = player.GetInventory();
            List<ItemDrop.ItemData> items = inventory?.GetAllItems();
            if (items == null)
            {
                return false;
            }
            // Armor and accessory artifacts count when any equipped item matches. The first match
            // returns, so duplicates change nothing.
            foreach (ItemDrop.ItemData item in items)
            {
                if (item != null && item.m_equipped && IsAwakened(item)
                    && Identify(item) == artifact)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
