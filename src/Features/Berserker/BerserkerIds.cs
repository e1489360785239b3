/*
 * Holds every string identifier the berserker set uses: prefab and recipe names, localization
 * tokens, status effect names, ZDO data keys and RPC names. Lookups match by exact string, so
 * every side must use these same constants.
 */
namespace HaldorExpansion.Features.Berserker;

internal static class BerserkerIds
{
    /// <summary>
    /// Every prefab, status, data key and RPC name below starts with this text; tokens carry it
    /// after their dollar sign and category word, and recipe names put recipe_ in front.
    /// </summary>
    internal const string Prefix = "valrator_he_";
    internal const string AxePrefab = "valrator_he_berserker_axe";
    internal const string CloakPrefab = "valrator_he_berserker_cloak";
    internal const string HelmetPrefab = "valrator_he_berserker_helmet";
    internal const string AxeRecipe = "recipe_valrator_he_berserker_axe";
    internal const string CloakRecipe = "recipe_valrator_he_berserker_cloak";
    internal const string HelmetRecipe = "recipe_valrator_he_berserker_helmet";
    /// <summary>
    /// Values starting with $ are localization tokens that resolve to display text, and each item
    /// token has a matching _desc token.
    /// </summary>
    internal const string AxeItemKey = "$item_valrator_he_berserker_axe";
    internal const string AxeDescriptionKey = "$item_valrator_he_berserker_axe_desc";
    internal const string CloakItemKey = "$item_valrator_he_berserker_cloak";
    internal const string CloakDescriptionKey = "$item_valrator_he_berserker_cloak_desc";
    internal const string HelmetItemKey = "$item_valrator_he_berserker_helmet";
    internal const string HelmetDescriptionKey = "$item_valrator_he_berserker_helmet_desc";
    internal const string CloakEffectKey = "$se_valrator_he_berserker_cloak";
    internal const string CloakEffectDescriptionKey = "$se_valrator_he_berserker_cloak_desc";
    internal const string HelmetEffectKey = "$se_valrator_he_berserker_helmet";
    internal const string HelmetEffectDescriptionKey = "$se_valrator_he_berserker_helmet_desc";
    /// <summary>
    /// Plain names without the $ sign, so they are identifiers rather than localization tokens.
    /// </summary>
    internal const string CloakVisualStatus = "valrator_he_berserker_cloak_visual";
    internal const string HelmetVisualStatus = "valrator_he_berserker_helmet_visual";
    internal const string WrathStatus = "valrator_he_berserker_wrath";
    internal const string ExhaustionStatus = "valrator_he_berserker_ragnarok_exhaustion";
    internal const string BloodDebtKey = "$se_valrator_he_berserker_blood_debt";
    /// <summary>
    /// Unlike the complete keys around it, this ends in an underscore and only forms a usable key
    /// once a suffix is appended.
    /// </summary>
    internal const string WrathKeyPrefix = "$se_valrator_he_berserker_wrath_";
    internal const string ExhaustionKey = "$se_valrator_he_berserker_ragnarok_exhaustion";
    internal const string ExhaustionDescriptionKey = "$se_valrator_he_berserker_ragnarok_exhaustion_desc";
    internal const string RagnarokAbilityKey = "$ability_valrator_he_berserker_ragnarok";
    internal const string RagnarokNoTargetKey = "$msg_valrator_he_berserker_ragnarok_no_target";
    internal const string RagnarokCastKey = "$msg_valrator_he_berserker_ragnarok_cast";
    internal const string RagnarokButtonName = "valrator_he_berserker_ragnarok";
    /// <summary>
    /// Keys for values kept in ZDO data; after a rename, values written under the old string are no
    /// longer found.
    /// </summary>
    internal const string WrathStageZdoKey = "valrator_he_berserker_wrath_stage";
    internal const string MeteorOwnerZdoKey = "valrator_he_berserker_ragnarok_meteor_v1";
    internal const string MeteorIntensityZdoKey = "valrator_he_berserker_meteor_intensity_v1";
    /// <summary>
    /// RPC names must be identical on the sending and receiving peers. Suffixes such as _v5 on the
    /// cast call are part of the name and must match too.
    /// </summary>
    internal const string ReckoningDamageRpc = "valrator_he_berserker_reckoning_damage_v1";
    internal const string ReckoningHealRpc = "valrator_he_berserker_reckoning_heal_v1";
    internal const string HelmetLifeStealRpc = "valrator_he_berserker_helmet_lifesteal_v1";
    internal const string ReckoningSwingRpc = "valrator_he_berserker_reckoning_swing_fx_v1";
    internal const string ReckoningImpactRpc = "valrator_he_berserker_reckoning_impact_fx_v1";
    internal const string ReckoningHealFxRpc = "valrator_he_berserker_reckoning_heal_fx_v1";
    internal const string RagnarokCastRpc = "valrator_he_berserker_ragnarok_cast_fx_v5";
    internal const string RagnarokStopRpc = "valrator_he_berserker_ragnarok_stop_fx_v1";
    internal const string RagnarokReleaseRpc = "valrator_he_berserker_ragnarok_release_fx_v1";
    internal const string RagnarokMeteorImpactRpc = "valrator_he_berserker_ragnarok_meteor_impact_fx_v2";
}
