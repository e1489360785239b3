/*
 * Registers the Cloak of Burned Resolve (CapeFracturedBreath), cloned from the Ashen cape, the
 * vanilla Ashlands cape its scorched look is painted from, with its upgrade durability and armor
 * from ItemUpgradeBalance, the ScorchedEndurance recolour and a disabled forge recipe; and rebinds
 * saved capes to the registered prefab.
 */
using HaldorExpansion.Features.Upgrades;
using HaldorExpansion.Integration;
using HaldorExpansion.Presentation;
using UnityEngine;

namespace HaldorExpansion.Features.StaminaCape;

internal static class StaminaCapeItemRegistration
{
    internal const string Name = "CapeFracturedBreath";
    private static GameObject prefab;
    internal static ItemDrop ItemDrop;

    internal static void ResetCaches() { prefab = null; ItemDrop = null; }

    internal static bool EnsureReady() => ExpansionItemRegistration.EnsureReady(Name, "CapeAsh", "$item_cape_fracturedbreath", ref prefab, ref ItemDrop, (cape, shared) =>
    {
        ExpansionItemRegistration.Durable(shared, ItemUpgradeBalance.ScorchedEnduranceCloak.BaseDurability, ItemUpgradeBalance.ScorchedEnduranceCloak.DurabilityPerLevel, ItemUpgradeBalance.ScorchedEnduranceCloak.ArmorPerLevel);
        CustomApparelAppearance.Apply(cape, CustomApparelAppearance.Style.ScorchedEndurance);
    });

    internal static void RegisterRecipe() => ExpansionItemRegistration.RegisterRecipe(Name);
}

internal static class StaminaCapeInventoryRebind
{
    internal static bool FixItemsInInventory(Player player) => ExpansionItemRegistration.Rebind(player, StaminaCapeItemRegistration.Name);
}
