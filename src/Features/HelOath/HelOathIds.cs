/*
 * Localization tokens for the oath ability prompts and the touch status, plus helpers that build a
 * name and description key for each touch stage.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace HaldorExpansion.Features.HelOath;

internal static class HelOathIds
{
    internal const string AbilityKey = "$he_hel_ability";
    internal const string PreparedKey = "$he_hel_prepared";
    internal const string SoulSwapKey = "$he_hel_soul_swap";
    internal const string SoulSwapUnavailableKey = "$he_hel_soul_swap_unavailable";
    internal const string SoulSwapNoStaminaKey = "$he_hel_soul_swap_no_stamina";
    internal const string TouchStatus = "SE_HelOathTouch";
    internal const string TouchKeyPrefix = "$se_hel_touch_";

    /// <summary>
    /// Stage 2 yields "$se_hel_touch_2".
    /// </summary>
    internal static string TouchNameKey(int stage)
    {
        return TouchKeyPrefix + stage;
    }

    /// <summary>
    /// Stage 2 yields "$se_hel_touch_2_desc".
    /// </summary>
    internal static string TouchDescriptionKey(int stage)
    {
        return TouchNameKey(stage) + "_desc";
    }
}
