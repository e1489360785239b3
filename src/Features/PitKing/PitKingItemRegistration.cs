/*
 * Registers Pit King's Mantle (ArmorPitKingChest), cloned from the Fenris coat, the vanilla chest of
 * the unarmed fighter's set, with its upgrade durability and armor from ItemUpgradeBalance, the
 * PitKing recolour and a disabled forge recipe.
 */
using HaldorExpansion.Features.Upgrades;
using HaldorExpansion.Integration;
using HaldorExpansion.Presentation;
using UnityEngine;

namespace HaldorExpansion.Features.PitKing;

internal static class PitKingItemRegistration
{
    internal const string Name = "ArmorPitKingChest";
    internal static GameObject PitKingChestPrefab;
    internal static ItemDrop PitKingChestItemDrop;

    internal static bool EnsurePitKingChestReady() => ExpansionItemRegistration.EnsureReady(Name, "ArmorFenringChest", "$item_chest_pitking", ref PitKingChestPrefab, ref PitKingChestItemDrop, (chest, shared) =>
    {
        ExpansionItemRegistration.Durable(shared, ItemUpgradeBalance.PitKingChest.BaseDurability, ItemUpgradeBalance.PitKingChest.DurabilityPerLevel, ItemUpgradeBalance.PitKingChest.ArmorPerLevel);
        CustomApparelAppearance.Apply(chest, CustomApparelAppearance.Style.PitKing);
    });

    internal static void RegisterPitKingChestRecipe() => ExpansionItemRegistration.RegisterRecipe(Name);
}
