/*
 * Holds the string identifiers for the delayed doom chest: localization tokens plus two status
 * effect names.
 */
namespace HaldorExpansion.Features.DelayedDoom;

internal static class DelayedDoomIds
{
    internal const string ItemKey = "$item_chest_delayeddoom";
    internal const string DescriptionKey = "$item_chest_delayeddoom_desc";
    internal const string RegenNameKey = "$se_delayeddoom_regen";
    internal const string RegenDescriptionKey = "$se_delayeddoom_regen_desc";
    /// <summary>
    /// The two status names follow different patterns, one with SE_ and one with the mod prefix, so
    /// each must be used exactly as written here.
    /// </summary>
    internal const string EquipStatus = "SE_DelayedDoomChestVisual";
    internal const string DebtStatus = "valrator_he_delayeddoom_debt";
    internal const string DebtNameKey = "$se_valrator_he_delayeddoom_debt";
    internal const string DebtDescriptionKey = "$se_valrator_he_delayeddoom_debt_desc";
}
