/*
 * Prefix on StartAttack that refuses a new attack for the local player whenever any of three cast
 * locks is active, and clears leftover attack and block state so neither carries past the lock.
 */
using HaldorExpansion.Features.Cestus;
using HaldorExpansion.Features.HelOath;
using HarmonyLib;
using JetBrains.Annotations;

namespace HaldorExpansion.Patches;

// Locks the player out of starting a new attack or block while Cestus
// Reckoning is casting, channeling, or otherwise hard-locked, or while a
// Facebreaker or Helheim Oath soul swap cast is running.
//
// Patching Humanoid.StartAttack catches both hotbar attacks and basic
// melee swings before they request the animation edge.
[UsedImplicitly]
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
internal static class CestusAttackBlockDuringCastPatch
{
    // Returning false skips the original method for this Harmony patch.
    [UsedImplicitly]
    private static bool Prefix(Humanoid __instance, ref bool __result)
    {
        // Non-player humanoids and remote players fall through to the original method untouched.
        if (__instance is not Player p)
        {
            return true;
        }

        var localPlayer = Player.m_localPlayer;
        if (!localPlayer || p != localPlayer)
        {
            return true;
        }

        if (!CestusRuntime.IsCestusInputLocked(p) &&
            !CestusFacebreaker.IsCastLocked(p) &&
            !HelOathSoulSwap.IsCastLocked(p))
        {
            return true;
        }

        // Both states are cleared before reporting failure, so callers see StartAttack return
        // false with no pending attack or block.
        CestusAbility.ClearHumanoidAttackState(p);
        CestusAbility.ClearHumanoidBlockState(p);
        __result = false;
        return false;
    }
}
