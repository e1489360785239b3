/*
 * Prefix on SetControls that rewrites the input arguments before the original method receives
 * them, so a lock neutralises every control for that call instead of cancelling actions
 * afterwards.
 */
using HaldorExpansion.Features.Cestus;
using HaldorExpansion.Features.HelOath;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace HaldorExpansion.Patches;

// Clears movement, attack, block, jump and crouch input for the local
// player while a Cestus input lock, a Facebreaker cast lock or a Helheim
// Oath soul swap cast lock is active.
//
// When no lock is active but Facebreaker overrides the vanilla block, only
// the block inputs are cleared.
[UsedImplicitly]
[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
internal static class CestusCastInputLockPatch
{
    [UsedImplicitly]
    private static void Prefix(
        Player __instance,
        ref Vector3 movedir,
        ref bool attack,
        ref bool secondaryAttack,
        ref bool block,
        ref bool blockHold,
        ref bool jump,
        ref bool crouch)
    {
        // Remote players and non-local instances keep their input unchanged.
        if (!__instance || __instance != Player.m_localPlayer)
        {
            return;
        }

        // Same three checks as the StartAttack prefix, so input and attack start are locked
        // together.
        if (!CestusRuntime.IsCestusInputLocked(__instance) &&
            !CestusFacebreaker.IsCastLocked(__instance) &&
            !HelOathSoulSwap.IsCastLocked(__instance))
        {
            if (CestusFacebreaker.OverridesVanillaBlock(__instance))
            {
                block = false;
                blockHold = false;
            }

            return;
        }

        // Zeroing the direction vector cancels movement for this call.
        movedir = Vector3.zero;
        attack = false;
        secondaryAttack = false;
        block = false;
        blockHold = false;
        jump = false;
        crouch = false;
    }

}
