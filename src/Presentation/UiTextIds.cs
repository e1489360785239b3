/*
 * Maps each shop category to the localization key of its tab label, alongside a key for the
 * tooltip scroll hint.
 */
using HaldorExpansion.Trading;

namespace HaldorExpansion.Presentation
{
// Localization keys for the shop's tab labels and tooltip hints.
internal static class UiTextIds
{
    /// <summary>
    /// Used for the tooltip scroll hint and not returned by ShopCategoryKey.
    /// </summary>
    internal const string TooltipScroll = "$he_tooltip_scroll";
    internal const string ShopAll = "$valrator_he_shop_all";
    internal const string ShopEquipment = "$valrator_he_shop_equipment";
    internal const string ShopWood = "$valrator_he_shop_wood";
    internal const string ShopMetals = "$valrator_he_shop_metals";
    internal const string ShopResources = "$valrator_he_shop_resources";
    internal const string ShopOther = "$valrator_he_shop_other";

    internal static string ShopCategoryKey(ShopCategory category)
    {
        switch (category)
        {
            case ShopCategory.Equipment:
                return ShopEquipment;
            case ShopCategory.Wood:
                return ShopWood;
            case ShopCategory.Metals:
                return ShopMetals;
            case ShopCategory.Resources:
                return ShopResources;
            case ShopCategory.Other:
                return ShopOther;
            // Covers All and any value without its own case, including undefined casts.
            default:
                return ShopAll;
        }
    }
}
}
