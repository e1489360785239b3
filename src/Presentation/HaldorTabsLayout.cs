/*
 * Holds the tab order and the spacing rule for the category column; the view places tabs in
 * CategoryOrder and spaces them by CalculateStep.
 */
using HaldorExpansion.Trading;
namespace HaldorExpansion.Presentation {
/// <summary>
/// Static layout invariants for Haldor's custom tab strip.
/// </summary>
internal static class HaldorTabsLayout {
    // Make sure that filter Tabs kept inside Shop bounding box without significant distance between buttons.
    internal static float CalculateStep(int count, float availableHeight) {
        // No tabs or no room gives 0, which stacks the tabs; e.g. 540 units over 6 tabs gives 90.
        if (count <= 0 || availableHeight <= 0f) return 0f;
        return availableHeight / count;
    }

    internal static readonly ShopCategory[] CategoryOrder = {
        ShopCategory.All,
        ShopCategory.Equipment,
        ShopCategory.Wood,
        ShopCategory.Metals,
        ShopCategory.Resources,
        ShopCategory.Idols,
        ShopCategory.Other
    };
}
}
