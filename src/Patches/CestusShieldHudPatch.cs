/*
 * Feeds the HUD and the local player to the Cestus view after every HUD update.
 */
using HaldorExpansion.Features.Cestus;
using HarmonyLib;
using JetBrains.Annotations;

namespace HaldorExpansion.Patches;

// Cestus HUD shield bar. Postfixes Hud.Update so the shield overlay is
// refreshed every frame for the local player.
[UsedImplicitly]
[HarmonyPatch(typeof(Hud), nameof(Hud.Update))]
internal static class CestusShieldHudPatch
{
    [UsedImplicitly]
    private static void Postfix(Hud __instance)
    {
        if (!__instance)
        {
            return;
        }

        // The local player is passed even when absent, leaving that case to the view.
        CestusHudView.UpdateCestusShieldOverlay(__instance, Player.m_localPlayer);
    }
}
