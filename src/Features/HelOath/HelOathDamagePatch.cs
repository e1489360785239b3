/*
 * Skips Character.Damage entirely whenever HelOathNetwork.Intercept claims the hit, because a
 * false prefix return cancels the original.
 */
using HarmonyLib;


namespace HaldorExpansion.Features.HelOath;
[HarmonyPatch(typeof(Character), "Damage")]
internal static class HelOathDamagePatch
{
    private static bool Prefix(Character __instance, HitData hit)
    {
        return !HelOathNetwork.Intercept(__instance, hit);
    }
}
