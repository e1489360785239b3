/*
 * Postfix on the adrenaline getter that, for the local player only, reports zero when the Cestus
 * bar must be hidden or the Cestus charge when mirroring applies.
 */
using HaldorExpansion.Features.Cestus;
using HarmonyLib;
using JetBrains.Annotations;

namespace HaldorExpansion.Patches;

[UsedImplicitly]
[HarmonyPatch(typeof(Player), nameof(Player.GetAdrenaline))]
internal static class CestusAdrenalineValuePatch
{
    private static void Postfix(Player __instance, ref float __result)
    {
        if (!__instance || __instance != Player.m_localPlayer)
        {
            return;
        }

        // Hiding wins over mirroring when both hold.
        if (CestusRuntime.ShouldForceHideCestusHudBar(__instance))
        {
            __result = 0f;
            return;
        }

        if (!CestusRuntime.ShouldMirrorCestusToAdrenaline(__instance))
        {
            return;
        }

        __result = CestusChargeRuntime.GetCestusCharge(__instance);
    }
}
