/*
 * Registers Hel's Oath (prefab BowHelOath, token $item_bow_heloath) as a clone of the Ashlands storm
 * bow with the durability and per-level damage of ItemUpgradeBalance.HelOath, and its disabled
 * forge recipe, which the upgrade recipes then fill.
 */
using HaldorExpansion.Features.Upgrades;
using HaldorExpansion.Integration;
using UnityEngine;

namespace HaldorExpansion.Features.HelOath
{
    internal static class HelOathItemRegistration
    {
        private const string PrefabName = "BowHelOath", SourcePrefabName = "BowAshlandsStorm";

        internal static GameObject HelOathPrefab;
        internal static ItemDrop HelOathItemDrop;

        internal static bool EnsureHelOathReady() => ExpansionItemRegistration.EnsureReady(PrefabName, SourcePrefabName, "$item_bow_heloath", ref HelOathPrefab, ref HelOathItemDrop, (_, shared) =>
        {
            ExpansionItemRegistration.Durable(shared, ItemUpgradeBalance.HelOath.BaseDurability, ItemUpgradeBalance.HelOath.DurabilityPerLevel, 0f);
            shared.m_damagesPerLevel = new HitData.DamageTypes { m_pierce = ItemUpgradeBalance.HelOath.PiercePerLevel, m_lightning = ItemUpgradeBalance.HelOath.LightningPerLevel, m_frost = ItemUpgradeBalance.HelOath.FrostPerLevel };
        });

        internal static void RegisterHelOathRecipe() => ExpansionItemRegistration.RegisterRecipe(PrefabName);
    }
}
