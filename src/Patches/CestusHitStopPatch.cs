/*
 * Filters FreezeFrame calls by duration first, then by attacker state and weapon, and cuts the
 * freeze to zero only when all three match.
 */
using HaldorExpansion.Features.Cestus;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace HaldorExpansion.Patches;

// Prefix Character.FreezeFrame so a player attacking with a Cestus weapon
// does not freeze briefly on impact.
//
// Design: zero the duration only for the vanilla melee hit-stop while a
// Cestus weapon attack is running. Other hits keep vanilla hit feedback
// intact.
[UsedImplicitly]
[HarmonyPatch(typeof(Character), nameof(Character.FreezeFrame))]
internal static class CestusHitStopPatch
{
    private const float VanillaMeleeHitStopSeconds = 0.15f;
    private const float DurationEpsilon = 0.001f;

    [HarmonyPrefix]
    private static void Prefix(Character __instance, ref float duration)
    {
        // Float comparison uses a tolerance: 0.1505 is within 0.001 of 0.15 and counts, while 0.16
        // is not and returns early.
        if (Mathf.Abs(duration - VanillaMeleeHitStopSeconds) > DurationEpsilon)
        {
            return;
        }

        // The Unity bool check catches a destroyed player that the pattern match alone would let
        // through.
        if (__instance is not Player player || !player || !player.InAttack())
        {
            return;
        }

        if (!CestusEquipment.IsCestusWeapon(player.GetCurrentWeapon()))
        {
            return;
        }

        duration = 0f;
    }
}
