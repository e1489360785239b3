/*
 * Pairs with the adrenaline value postfix: for the local player the maximum becomes zero when the
 * Cestus bar is hidden, or a fixed 100 while mirroring.
 */
using HaldorExpansion.Features.Cestus;
using HarmonyLib;
using JetBrains.Annotations;

namespace HaldorExpansion.Patches;

[UsedImplicitly]
[HarmonyPatch(typeof(Player), nameof(Player.GetMaxAdrenaline))]
internal static class CestusAdrenalineMaxPatch
{
    private static void Postfix(Player __instance, ref float __result)
    {
        if (!__instance || __instance != Player.m_localPlayer)
        {
            return;
        }

        // Same check order as the value patch, so both getters agree.
        if (CestusRuntime.ShouldForceHideCestusHudBar(__instance))
        {
            __result = 0f;
            return;
        }

        if (!CestusRuntime.ShouldMirrorCestusToAdrenaline(__instance))
        {
            return;
        }

        __result = 100f;
    }
}
