/*
 * The Thread of the Norns' grace. When a hit would kill the local player (checked last, after every
 * other rule has scaled or deferred it) and the player carries a thread, one thread is spent, the
 * hit is cancelled and a grace of GraceSeconds starts, during which every hit is cancelled too.
 * IsGraceActive lets the shield, Blood Debt and Delayed Doom rules skip the hits the grace absorbs.
 */
using HaldorExpansion.Combat;
using HaldorExpansion.Integration;
using HarmonyLib;
using UnityEngine;

namespace HaldorExpansion.Features.NornThread;

internal static class NornThreadRuntime
{
    private const float GraceSeconds = 3f;
    private static Player gracePlayer;
    private static float graceEnds;

    internal static bool IsGraceActive(Player player) => player != null && ReferenceEquals(player, gracePlayer) && Time.time < graceEnds;

    internal static bool TryStartGrace(Player player, float damage)
    {
        if (damage < player.GetHealth()) return false;
        ItemDrop.ItemData thread = ExpansionItemRegistration.Find(player, NornThreadItemRegistration.Name, false);
        if (thread == null) return false;
        player.GetInventory().RemoveItem(thread, 1);
        gracePlayer = player; graceEnds = Time.time + GraceSeconds;
        return true;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
internal static class NornThreadGracePatch
{
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(Character __instance, HitData __0)
    {
        if (__instance is not Player player || player != Player.m_localPlayer || __0 == null || player.IsDead()) return;
        if (NornThreadRuntime.IsGraceActive(player) || NornThreadRuntime.TryStartGrace(player, HitDamageMath.GetHitTotalDamage(__0)))
            __0.m_damage.Modify(0f);
    }
}
