/*
 * The Wounded Beast cloak's regeneration: while the local player wears it and is badly wounded
 * (health below WoundedFraction of maximum), it heals RegenPerSecond of maximum health per second.
 * ResetWoundedBeastCapeState clears the cloak's cached registration with the other item caches.
 */
using HaldorExpansion.Integration;
using UnityEngine;

namespace HaldorExpansion.Features.WoundedBeast;

internal static class WoundedBeastRuntime
{
    private const float WoundedFraction = 0.5f, RegenPerSecond = 0.01f;

    internal static void ResetWoundedBeastCapeState() { WoundedBeastItemRegistration.Prefab = null; WoundedBeastItemRegistration.ItemDrop = null; }

    internal static void UpdateWoundedBeastCapeRegen(Player player)
    {
        if (player != Player.m_localPlayer || player.IsDead() || !ExpansionItemRegistration.Equipped(player, WoundedBeastItemRegistration.Name)) return;
        float max = player.GetMaxHealth();
        if (player.GetHealth() < max * WoundedFraction) player.Heal(max * RegenPerSecond * Time.deltaTime, false);
    }
}
