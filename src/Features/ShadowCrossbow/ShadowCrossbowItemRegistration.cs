/*
 * Registers the Crossbow of the Shadow Hunt (CrossbowSilentHunt), cloned from the Arbalest, the
 * vanilla crossbow, with its upgrade durability and pierce per level from ItemUpgradeBalance and a
 * disabled forge recipe.
 */
using HaldorExpansion.Features.Upgrades;
using HaldorExpansion.Integration;
using UnityEngine;

namespace HaldorExpansion.Features.ShadowCrossbow;

internal static class ShadowCrossbowItemRegistration
{
    internal const string Name = "CrossbowSilentHunt";
    internal static GameObject ShadowCrossbowPrefab;
    internal static ItemDrop ShadowCrossbowItemDrop;

    internal static bool EnsureShadowCrossbowReady() => ExpansionItemRegistration.EnsureReady(Name, "CrossbowArbalest", "$item_crossbow_silenthunt", ref ShadowCrossbowPrefab, ref ShadowCrossbowItemDrop, (_, shared) =>
    {
        ExpansionItemRegistration.Durable(shared, ItemUpgradeBalance.ShadowCrossbow.BaseDurability, ItemUpgradeBalance.ShadowCrossbow.DurabilityPerLevel, 0f);
        shared.m_damagesPerLevel.m_pierce = ItemUpgradeBalance.ShadowCrossbow.PiercePerLevel;
    });

    internal static void RegisterShadowCrossbowRecipe() => ExpansionItemRegistration.RegisterRecipe(Name);
}
