/*
 * Registers the Cloak of the Wounded Beast (CapeWoundedBeast), cloned from the Lox cape, the vanilla
 * beast-pelt cape, with its upgrade durability from ItemUpgradeBalance, the WoundedBeast recolour
 * and a disabled forge recipe; and rebinds saved cloaks to the registered prefab. Its cached fields
 * are cleared through WoundedBeastRuntime.ResetWoundedBeastCapeState.
 */
using HaldorExpansion.Features.Upgrades;
using HaldorExpansion.Integration;
using HaldorExpansion.Presentation;
using UnityEngine;

namespace HaldorExpansion.Features.WoundedBeast;

internal static class WoundedBeastItemRegistration
{
    internal const string Name = "CapeWoundedBeast";
    internal static GameObject Prefab;
    internal static ItemDrop ItemDrop;

    internal static bool EnsureWoundedBeastCapeReady() => ExpansionItemRegistration.EnsureReady(Name, "CapeLox", "$item_cape_woundedbeast", ref Prefab, ref ItemDrop, (cape, shared) =>
    {
        ExpansionItemRegistration.Durable(shared, ItemUpgradeBalance.WoundedBeastCloak.BaseDurability, ItemUpgradeBalance.WoundedBeastCloak.DurabilityPerLevel, 0f);
        CustomApparelAppearance.Apply(cape, CustomApparelAppearance.Style.WoundedBeast);
    });

    internal static void RegisterWoundedBeastCapeRecipe() => ExpansionItemRegistration.RegisterRecipe(Name);
}

internal static class WoundedBeastInventoryRebind
{
    internal static bool FixWoundedBeastCapeItemsInInventory(Player player) => ExpansionItemRegistration.Rebind(player, WoundedBeastItemRegistration.Name);
}
