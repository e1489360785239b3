/*
 * Runs before the game applies damage to a character. For the local, living player it passes the
 * hit's total damage to the cestus shield runtime, which reports how much of it the shield
 * absorbed, and then rescales the hit's damage types from that result.
 */
using HarmonyLib;
using HaldorExpansion.Combat;
using HaldorExpansion.Features.Cestus;
using HaldorExpansion.Features.DelayedDoom;
using HaldorExpansion.Features.NornThread;
using UnityEngine;

namespace HaldorExpansion.Patches;

[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
internal static class CestusShieldDamagePatch
{
    /// <summary>
    /// A priority one above Priority.First makes this prefix run ahead of other prefixes registered
    /// at First, so the hit is rescaled before they see it.
    /// </summary>
    [HarmonyPriority(Priority.First + 1)]
    private static void Prefix(Character __instance, HitData __0)
    {
        // Skips other characters, remote players, dead, teleporting, debug-flying or cutscene
        // states, the delayed-doom feature's own damage and an active Norn thread grace, so the
        // shield only meets ordinary hits.
        if (__instance is not Player player ||
            player == null ||
            player != Player.m_localPlayer ||
            __0 == null ||
            player.IsDead() ||
            player.GetHealth() <= 0f ||
            player.IsTeleporting() ||
            player.IsDebugFlying() ||
            player.InCutscene() ||
            DelayedDoomRuntime.IsDelayedDoomInternalDamage(player) ||
            NornThreadRuntime.IsGraceActive(player))
        {
            return;
        }

        float originalDamage = HitDamageMath.GetHitTotalDamage(__0);
        // A zero-damage hit leaves the shield alone, and this check also keeps the division below
        // from dividing by zero.
        if (originalDamage <= 0f)
        {
            return;
        }

        float absorbedDamage = CestusShieldRuntime.AbsorbCestusShield(player, originalDamage);
        if (absorbedDamage > 0f)
        {
            __0.m_damage.Modify(Mathf.Clamp01((originalDamage - absorbedDamage) / originalDamage));
        }
    }
}
