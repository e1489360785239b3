/*
 * Sorts shop entries into categories, filters a list by category and keeps a selected index in
 * range. Classification checks the idol catalog first, then the item type string, and narrows
 * Material items to Wood or Metals by prefab name or name token. Filter applies a classifier and
 * an optional allow rule supplied by the caller.
 */
using System;
using System.Collections.Generic;

namespace HaldorExpansion.Trading
{
    /// <summary>Pure filtering helpers for the Haldor buy panel.</summary>
    internal static class ShopCategoryFilter
    {
        /// <summary>
        /// Case-insensitive sets holding both prefab names and $item_ name tokens, so either form
        /// of an item matches.
        /// </summary>
        private static readonly HashSet<string> WoodIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Wood", "$item_wood", "FineWood", "$item_finewood", "RoundLog", "$item_roundlog",
            "ElderBark", "$item_elderbark", "YggdrasilWood", "$item_yggdrasilwood",
            "Blackwood", "$item_blackwood", "Frostwood", "$item_frostwood"
        };

        private static readonly HashSet<string> MetalIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CopperOre", "$item_copperore", "TinOre", "$item_tinore", "SilverOre", "$item_silverore",
            "IronScrap", "$item_ironscrap", "CopperScrap", "$item_copperscrap",
            "BronzeScrap", "$item_bronzescrap", "BlackMetalScrap", "$item_blackmetalscrap",
            "FlametalOre", "$item_flametalore", "FlametalOreNew", "$item_flametalore_new",
            "Copper", "$item_copper", "Tin", "$item_tin", "Bronze", "$item_bronze",
            "Iron", "$item_iron", "Silver", "$item_silver", "BlackMetal", "$item_blackmetal",
            "Flametal", "$item_flametal", "FlametalNew", "$item_flametal_new", "Gold", "$item_gold"
        };

        /// <summary>
        /// An idol is always Idols, whatever its type, and only Resources is refined further. A
        /// Material with prefab Bronze becomes Metals, and one whose prefab and name are both null
        /// stays Resources.
        /// </summary>
        internal static ShopCategory Classify(string itemType, string prefab, string sharedName)
        {
            if (HaldorIdolCatalog.IsIdol(prefab)) return ShopCategory.Idols;
            ShopCategory type = Classify(itemType);
            if (type != ShopCategory.Resources) return type;
            if (WoodIds.Contains(prefab ?? "") || WoodIds.Contains(sharedName ?? "")) return ShopCategory.Wood;
            if (MetalIds.Contains(prefab ?? "") || MetalIds.Contains(sharedName ?? "")) return ShopCategory.Metals;
            return type;
        }

        /// <summary>
        /// Matches the type name exactly, so any type not listed, including null, is Other.
        /// </summary>
        internal static ShopCategory Classify(string itemType)
        {
            switch (itemType)
            {
                case "OneHandedWeapon": case "TwoHandedWeapon": case "TwoHandedWeaponLeft":
                case "Bow": case "Shield": case "Helmet": case "Chest": case "Hands":
                case "Torch": case "Legs": case "Tool": case "Shoulder": case "Utility": case "Trinket":
            return ShopCategory.Equipment;
                case "Material":
                    return ShopCategory.Resources;
                default:
                    return ShopCategory.Other;
            }
        }

        /// <summary>
        /// With All and no allow rule, the input list itself is returned rather than a copy, so
        /// changing the result changes the source.
        /// </summary>
        internal static List<T> Filter<T>(List<T> items, ShopCategory category, Func<T, ShopCategory> classify,
                                           Func<ShopCategory, bool> allowed = null)
        {
            if ((category == ShopCategory.All) && allowed == null) return items;
            List<T> result = new List<T>();
            foreach (T item in items)
            {
                ShopCategory cls = classify(item);
                if (category != ShopCategory.All && cls != category) continue;
                if (allowed != null && !allowed(cls)) continue;
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Gives -1 for an empty list or a negative index, otherwise caps the index at the last
        /// item: index 5 with 3 items gives 2.
        /// </summary>
        internal static int ClampSelection(int index, int count)
        {
            if (count == 0 || index < 0) return -1;
            return Math.Min(index, count - 1);
        }
    }
}
