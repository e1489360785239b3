/*
 * Recognizes the Bone Crushers (prefab Bone_crushers, token $item_weapon_gritcestus) and registers
 * them as a clone of the game's Flesh Rippers with their own name, durability and per-level damage,
 * plus the disabled forge recipe that the upgrade recipes build on.
 */
using HaldorExpansion.Features.Upgrades;
using HaldorExpansion.Integration;
using UnityEngine;

namespace HaldorExpansion.Features.Cestus
{
    internal static class CestusEquipment
    {
        internal static bool IsCestusWeapon(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            if (item.m_shared.m_name == CestusItemRegistration.NameToken) return true;
            return item.m_dropPrefab != null && item.m_dropPrefab.name == CestusItemRegistration.PrefabName;
        }

        internal static bool HasCestusEquipped(Player player) =>
            player != null && IsCestusWeapon(player.GetCurrentWeapon());
    }

    internal static class CestusItemRegistration
    {
        internal const string PrefabName = "Bone_crushers";
        internal const string NameToken = "$item_weapon_gritcestus";
        internal const string SourcePrefabName = "FistFenrirClaw";

        internal static GameObject GritCestusPrefab;
        internal static ItemDrop GritCestusItemDrop;

        internal static bool EnsureCestusReady() => ExpansionItemRegistration.EnsureReady(PrefabName, SourcePrefabName, NameToken, ref GritCestusPrefab, ref GritCestusItemDrop, (_, shared) =>
        {
            ExpansionItemRegistration.Durable(shared, ItemUpgradeBalance.BoneCrushers.BaseDurability, ItemUpgradeBalance.BoneCrushers.DurabilityPerLevel, 0f);
            shared.m_damagesPerLevel = new HitData.DamageTypes { m_blunt = ItemUpgradeBalance.BoneCrushers.BluntPerLevel, m_lightning = ItemUpgradeBalance.BoneCrushers.LightningPerLevel };
        });

        internal static void RegisterCestusRecipe() => ExpansionItemRegistration.RegisterRecipe(PrefabName);
    }
}
