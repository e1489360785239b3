/*
 * Registers the Delayed Doom chest (ArmorDelayedDoomChest), cloned from the Flametal cuirass, the
 * heavy vanilla chest of the same slot, with its upgrade durability and armor from ItemUpgradeBalance,
 * its equip status SE_DelayedDoomChestVisual and a disabled forge recipe.
 */
using HaldorExpansion.Features.Upgrades;
using HaldorExpansion.Integration;
using UnityEngine;

namespace HaldorExpansion.Features.DelayedDoom;

internal static class DelayedDoomItemRegistration
{
    internal const string Name = "ArmorDelayedDoomChest";
    internal static GameObject DelayedDoomChestPrefab;
    internal static ItemDrop DelayedDoomChestItemDrop;

    internal static bool EnsureDelayedDoomChestReady() => ExpansionItemRegistration.EnsureReady(Name, "ArmorFlametalChest", DelayedDoomIds.ItemKey,
        ref DelayedDoomChestPrefab, ref DelayedDoomChestItemDrop, (_, shared) =>
        {
            ExpansionItemRegistration.Durable(shared, ItemUpgradeBalance.DelayedDoomChest.BaseDurability, ItemUpgradeBalance.DelayedDoomChest.DurabilityPerLevel, ItemUpgradeBalance.DelayedDoomChest.ArmorPerLevel);
            SE_Stats visual = ScriptableObject.CreateInstance<SE_Stats>();
            visual.name = DelayedDoomIds.EquipStatus; visual.m_name = DelayedDoomIds.RegenNameKey; visual.m_tooltip = DelayedDoomIds.RegenDescriptionKey;
            shared.m_equipStatusEffect = visual;
        });

    internal static void RegisterDelayedDoomChestRecipe() => ExpansionItemRegistration.RegisterRecipe(Name);
}
