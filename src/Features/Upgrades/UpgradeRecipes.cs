/*
 * Turns a fixed list of artifacts into upgrade-only recipes whose single requirement is the idol,
 * and shows them at upgrade stations. Register rewrites existing recipes in ObjectDB and creates a
 * recipe for the ring if it has none. It needs ObjectDB and the idol to be loaded first.
 * AppendAvailable and CanRefine use IsReady to accept only recipes already in the shape Register
 * produces, so calling them before Register adds nothing and refuses refinement.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HaldorExpansion.Features.Upgrades;

internal static class UpgradeRecipes
{
    private static readonly string[] SupportedPrefabs =
    [
        "valrator_he_berserker_helmet",
        "ArmorDelayedDoomChest",
        "ArmorPitKingChest",
        "BrisingamenRing",
        "valrator_he_berserker_axe",
        "Bone_crushers",
        "BowHelOath",
        "CrossbowSilentHunt",
        "valrator_he_berserker_cloak",
        "CapePeltOfHelheim",
        "CapeWoundedBeast",
        "CapeFracturedBreath"
    ];

    /// <summary>
    /// Matches by drop prefab name, so an item without a drop prefab is never supported.
    /// </summary>
    internal static bool IsSupported(ItemDrop.ItemData item) =>
        item?.m_dropPrefab != null && SupportedPrefabs.Contains(item.m_dropPrefab.name);

    /// <summary>
    /// Compares against the shared name token rather than the localized text, looking up each
    /// prefab on every call.
    /// </summary>
    internal static bool IsSupportedItemName(string name)
    {
        if (string.IsNullOrEmpty(name) || ObjectDB.instance == null)
            return false;

        foreach (string prefab in SupportedPrefabs)
        {
            ItemDrop itemDrop = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            if (itemDrop?.m_itemData?.m_shared?.m_name == name)
                return true;
        }

        return false;
    }

    internal static void Register()
    {
        ObjectDB objectDb = ObjectDB.instance;
        if (objectDb == null || IdolRegistration.ItemDrop == null)
        {
            return;
        }

        foreach (string prefab in SupportedPrefabs)
        {
            ItemDrop itemDrop = objectDb.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                continue;
            }

            Recipe? recipe = objectDb.GetRecipe(itemDrop.m_itemData);
            if (recipe == null)
            {
                // Artifacts without a recipe are skipped, except the ring, which gets a new recipe
                // added to ObjectDB.
                if (prefab != "BrisingamenRing")
                {
                    continue;
                }

                recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "recipe_valrator_he_brisingamen_refinement";
                recipe.m_item = itemDrop;
                objectDb.m_recipes.Add(recipe);
            }

            // Disabled and upgrade-only, so it cannot be crafted from scratch. Its requirements
            // are replaced by one non-recoverable idol flagged as an upgrader resource.
            recipe.m_enabled = false;
            recipe.m_noCraftOnlyUpgrade = true;
            recipe.m_resources =
            [
                new Piece.Requirement
                {
                    m_resItem = IdolRegistration.ItemDrop,
                    m_amount = 1,
                    m_amountPerLevel = 0,
                    m_upgraderResource = true,
                    m_recover = false
                }
            ];
        }
    }

    internal static void AppendAvailable(Player player, List<Recipe> available)
    {
        // Only a crafting station flagged as an upgrader gets these recipes.
        if (player == null || available is null || player.GetCurrentCraftingStation()?.m_upgrader != true)
        {
            return;
        }

        ObjectDB objectDb = ObjectDB.instance;
        if (objectDb == null || IdolRegistration.ItemDrop == null)
        {
            return;
        }

        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (!IsSupported(item) || !MatchesFilter(item))
            {
                continue;
            }

            Recipe? recipe = objectDb.GetRecipe(item);
            // The Contains check keeps a recipe from being added twice when several inventory
            // items share it.
            if (IsReady(recipe) && !available.Contains(recipe!))
            {
                available.Add(recipe!);
            }
        }
    }

    private static bool MatchesFilter(ItemDrop.ItemData item)
    {
        // An empty filter list matches everything.
        if (Player.s_FilterCraft.Count == 0)
        {
            return true;
        }

        string localized = Localization.instance?.Localize(item.m_shared.m_name) ?? item.m_shared.m_name;
        foreach (string filter in Player.s_FilterCraft)
        {
            if (string.IsNullOrEmpty(filter))
            {
                continue;
            }

            // Any non-empty filter matches if it appears, ignoring case, in the prefab name, the
            // name token or the localized name. Example: "axe" matches
            // "valrator_he_berserker_axe".
            if (item.m_dropPrefab.name.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) >= 0
                || item.m_shared.m_name.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) >= 0
                || localized.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Accepts only the shape Register writes: exactly one upgrader resource, which is the idol.
    /// </summary>
    private static bool IsReady(Recipe? recipe) =>
        recipe != null
        && recipe.m_resources is { Length: 1 }
        && recipe.m_resources[0].m_upgraderResource
        && recipe.m_resources[0].m_resItem == IdolRegistration.ItemDrop;

    /// <summary>
    /// Needs an upgrader station, a ready recipe, and a supported item that is in the player's
    /// inventory and shares the recipe item's name token.
    /// </summary>
    internal static bool CanRefine(Player? player, Recipe? recipe, ItemDrop.ItemData? item) =>
        player != null
        && player.GetCurrentCraftingStation()?.m_upgrader == true
        && IsReady(recipe)
        && IsSupported(item)
        && player.GetInventory().ContainsItem(item!)
        && recipe!.m_item.m_itemData.m_shared.m_name == item!.m_shared.m_name;
}
