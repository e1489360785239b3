/*
 * Sorts shop items into ShopCategory values and filters lists by category. The three-argument
 * Classify holds the full rule. Idols always go to Other, and item type strings map to Equipment,
 * Resources or Other. Resources is then split into Wood or Metals when either the prefab name or
 * the shared name is in one of two case-insensitive sets. Filter applies a caller-supplied
 * classifier plus an optional allow predicate, and ClampSelection keeps a selected index inside
 * the filtered list.
 */
using System;
using System.Collections.Generic;

namespace HaldorExpansion.Trading
{
    internal static class ShopCategoryFilter
    {
        // Raw ingredient names that share ItemType "Material" with refined metals/wood.
        private static readonly HashSet<string> WoodIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Wood", "$item_wood",
            "FineWood", "$item_finewood",
            "RoundLog", "$item_roundlog",
            "ElderBark", "$item_elderbark",
            "YggdrasilWood", "$item_yggdrasilwood",
            "Blackwood", "$item_blackwood",
            "Frostwood", "$item_frostwood",
        };

        /// <summary>
        /// Ores, scraps and refined bars are all listed, so every stage of a metal lands in Metals;
        /// both prefab names and $item_ tokens are present, so either argument can match.
        /// </summary>
        private static readonly HashSet<string> MetalIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CopperOre", "$item_copperore",
            "TinOre", "$item_tinore",
            "SilverOre", "$item_silverore",
            "IronScrap", "$item_ironscrap",
            "CopperScrap", "$item_copperscrap",
            "BronzeScrap", "$item_bronzescrap",
            "BlackMetalScrap", "$item_blackmetalscrap",
            "FlametalOre", "$item_flametalore",
            "FlametalOreNew", "$item_flametalore_new",
            "Copper", "$item_copper",
            "Tin", "$item_tin",
            "Bronze", "$item_bronze",
            "Iron", "$item_iron",
            "Silver", "$item_silver",
            "BlackMetal", "$item_blackmetal",
            "Flametal", "$item_flametal",
            "FlametalNew", "$item_flametal_new",
            "Gold", "$item_gold",
        };

        internal static ShopCategory Classify(string itemType, string prefab, string sharedName)
        {
            // The idol check comes first, so an idol is placed in Other whatever its item type is.
            if (HaldorIdolCatalog.IsIdol(prefab))
                return ShopCategory.Other;

            ShopCategory baseCat = Classify(itemType);
            if (baseCat != ShopCategory.Resources)
                return baseCat;

            // Null names become the empty string, which neither set holds; Wood is tested before
            // Metals, so a name in both sets would count as Wood.
            if (WoodIds.Contains(prefab ?? "") || WoodIds.Contains(sharedName ?? ""))
                return ShopCategory.Wood;
            if (MetalIds.Contains(prefab ?? "") || MetalIds.Contains(sharedName ?? ""))
                return ShopCategory.Metals;
            // Example: ("Material", "Resin", "$item_resin") matches neither set and stays
            // Resources.
            return baseCat;
        }

        internal static ShopCategory Classify(string itemType)
        {
            // Case-sensitive matching; any unlisted type, including null, reaches the default
            // branch and gives Other.
            switch (itemType)
            {
                case "OneHandedWeapon":
                case "TwoHandedWeapon":
                case "TwoHandedWeaponLeft":
                case "Bow":
                case "Shield":
                case "Helmet":
                case "Chest":
                case "Hands":
                case "Torch":
                case "Legs":
                case "Tool":
                case "Shoulder":
                case "Utility":
                case "Trinket":
                    return ShopCategory.Equipment;
                case "Material":
                    return ShopCategory.Resources;
                default:
                    return ShopCategory.Other;
            }
        }

        internal static List<T> Filter<T>(List<T> items, ShopCategory category, Func<T, ShopCategory> classify, Func<ShopCategory, bool> allowed = null)
        {
            // With nothing to filter, the input list instance itself is returned, so changing the
            // result also changes the caller's list.
            if (category == ShopCategory.All && allowed == null)
                return items;

            var result = new List<T>();
            foreach (T item in items)
            {
                ShopCategory itemCat = classify(item);
                // Both filters must pass; for example, category Wood with an allowed predicate
                // that rejects Wood yields an empty list.
                if (category != ShopCategory.All && itemCat != category)
                    continue;
                if (allowed != null && !allowed(itemCat))
                    continue;
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Examples: index 5 with count 3 gives 2, while count 0 or index -1 gives -1, meaning no
        /// selection.
        /// </summary>
        internal static int ClampSelection(int index, int count)
        {
            if (count == 0 || index < 0)
                return -1;
            return Math.Min(index, count - 1);
        }
    }
}
