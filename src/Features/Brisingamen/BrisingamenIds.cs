/*
 * Holds the string identifiers for the Brisingamen carry-weight necklace: its localization tokens
 * and its status effect name.
 */
namespace HaldorExpansion.Features.Brisingamen;

internal static class BrisingamenIds
{
    internal const string ItemKey = "$item_brisingamen";
    internal const string DescriptionKey = "$item_brisingamen_desc";
    internal const string EffectDescriptionKey = "$se_brisingamen_carry_desc";
    internal const string CarryStatus = "SE_BrisingamenCarryWeight";
}
