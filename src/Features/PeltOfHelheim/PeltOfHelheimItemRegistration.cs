/*
 * Registers the Pelt of Helheim (CapePeltOfHelheim), cloned from the Wolf fur cape, the vanilla cold
 * pelt, with its upgrade durability and armor from ItemUpgradeBalance and a disabled forge recipe;
 * and rebinds saved pelts to the registered prefab.
 */
using HaldorExpansion.Features.Upgrades;
using HaldorExpansion.Integration;
using UnityEngine;

namespace HaldorExpansion.Features.PeltOfHelheim;

internal static class PeltOfHelheimItemRegistration
{
    internal const string Name = "CapePeltOfHelheim";
    internal static GameObject Prefab;
    internal static ItemDrop ItemDrop;

    internal static void ResetCaches() { Prefab = null; ItemDrop = null; }

    internal static bool EnsureReady() => ExpansionItemRegistration.EnsureReady(Name, "CapeWolf", "$item_cape_peltofhelheim", ref Prefab, ref ItemDrop, (_, shared) =>
        ExpansionItemRegistration.Durable(shared, ItemUpgradeBalance.HelheimPelt.BaseDurability, ItemUpgradeBalance.HelheimPelt.DurabilityPerLevel, ItemUpgradeBalance.HelheimPelt.ArmorPerLevel));

    internal static void RegisterRecipe() => ExpansionItemRegistration.RegisterRecipe(Name);
}

internal static class PeltOfHelheimInventoryRebind
{
    internal static bool FixItemsInInventory(Player player) => ExpansionItemRegistration.Rebind(player, PeltOfHelheimItemRegistration.Name);
}
